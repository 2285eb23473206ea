/*
 * Runs the formation-flight dialog against an ATLAS host over JSON. Each user action sends an
 * anonymous request object, plus a background flag, through `call`. Refresh posts such a request
 * to the flights endpoint and rebuilds the flight list, the user's own flight, the lead flag and
 * the notice. It can also return a shared plan. The busy flag keeps a second Refresh from starting
 * while one is pending, and every await is followed by a check that the dialog still exists.
 * ChooseSharedFlightPlan is a modal route picker used when no current plan delegate is supplied.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AtlasCompanion {
  internal sealed partial class Window : Form { sealed partial class FormationContext {
    /// <summary>
    /// Loads flight options, then shows a modal map, airport, aircraft and regime picker. It
    /// returns null unless Send closed it. Otherwise it returns a dictionary of map id, airport
    /// ids, player name, aircraft and lowercased regime, so "IFR" becomes "ifr".
    /// </summary>
    private static async Task<object> ChooseSharedFlightPlan(Form owner, Client client) {
      Dictionary<string, object> options = await client.Json("/api/companion/flight-options", new Dictionary<string, object>());
      using (Form dialog = new Form { Text = "Share route with flight", Size = new Size(470, 230), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, BackColor = Brand.Paper, Font = Brand.BodyFont(11) }) {
        TableLayoutPanel body = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 2, RowCount = 5 };
        Label notice = new Label { Text = "", ForeColor = Brand.Warning, AutoSize = false, Height = 46, Dock = DockStyle.Fill };
        // The catalogue maps each map id to its airport rows, and its keys fill the map selector.
        Dictionary<string, object> catalogue = Data.Map(options.ContainsKey("catalogue") ? options["catalogue"] : null);
        ComboBox mapChoice = Combo(catalogue.Keys.ToArray(), Data.Str(options, "map_id"));
        ComboBox origin = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        ComboBox destination = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        ComboBox aircraft = Combo(new [] { "any" }, Data.Str(options, "default_aircraft", "any"));
        foreach (object record in Data.Rows(options["aircraft"])) {
          string value = Data.Str(record, "catalog_id");
          aircraft.Items.Add(value);
          // The entry matching the default aircraft becomes selected; if several rows match, the
          // last one wins.
          if (value == Data.Str(options, "default_aircraft", "any")) { aircraft.SelectedIndex = aircraft.Items.Count - 1; }
        }
        ComboBox regime = Combo(new [] { "IFR", "VFR" }, "IFR");
        // Rebuilds both airport lists from the selected map's rows. Clearing the lists drops any
        // earlier airport choice, so Send has to be re-evaluated afterwards.
        EventHandler refresh = delegate {
          origin.Items.Clear(); destination.Items.Clear();
          foreach (object row in Data.Rows(Data.Get(catalogue, Convert.ToString(mapChoice.SelectedItem)))) {
            // The key is the airport id, which is the only part returned. The value is a label, so
            // name "North Field" with ident "NF1" gives "North Field (NF1)".
            KeyValuePair<string, string> airport = new KeyValuePair<string, string>(Data.Str(row, "id"), Data.Str(row, "name") + " (" + Data.Str(row, "ident") + ")");
            origin.Items.Add(airport); destination.Items.Add(airport);
          }
        };
        Button send = new Button { Text = "Send", BackColor = Brand.Gold, ForeColor = Brand.Ink, FlatStyle = FlatStyle.Flat, Height = 34, Dock = DockStyle.Right, Width = 112 };
        // Setting DialogResult on a modal form closes it, so ShowDialog below returns OK.
        send.Click += delegate { dialog.DialogResult = DialogResult.OK; };
        Action choose = delegate {
          // Send is enabled only when both airports are chosen and differ. KeyValuePair equality
          // compares key and label, so picking the same airport twice keeps it disabled.
          send.Enabled = origin.SelectedItem is KeyValuePair<string, string> && destination.SelectedItem is KeyValuePair<string, string> && !origin.SelectedItem.Equals(destination.SelectedItem);
        };
        origin.SelectedIndexChanged += delegate { choose(); };
        destination.SelectedIndexChanged += delegate { choose(); };
        mapChoice.SelectedIndexChanged += refresh;
        // Fills the airports once before showing and sets Send's initial disabled state, since no
        // selection event has fired yet.
        refresh(mapChoice, EventArgs.Empty); choose();
        int row = 0;
        string[] labels = { "Map", "Start airport", "Destination airport", "Aircraft", "Regime" };
        ComboBox[] selectors = { mapChoice, origin, destination, aircraft, regime };
        // Places rows 0 to 4 with labels in column 0 and selectors in column 1, leaving row 5 for
        // the hint and the notice.
        for (int index = 0; index < labels.Length; index++) {
          body.Controls.Add(new Label { Text = labels[index], AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(2, 13, 2, 9) }, 0, row);
          selectors[index].Margin = new Padding(2, 7, 2, 3);
          body.Controls.Add(selectors[index], 1, row);
          row += 1;
        }
        body.Controls.Add(new Label { Text = "Airports are matched from the shared location names.", ForeColor = Brand.Muted, AutoSize = false, Dock = DockStyle.Fill, Height = 46 }, 0, row);
        body.Controls.Add(notice, 1, row);
        dialog.Controls.Add(body);
        FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 52 };
        buttons.Controls.Add(send);
        dialog.Controls.Add(buttons);
        // Closing the window any other way returns null, which SharePlan treats as nothing to
        // send.
        if (dialog.ShowDialog(owner) != DialogResult.OK) { return null; }
        // The casts hold because Send can only be pressed while both airports hold KeyValuePair
        // items.
        return new Dictionary<string, object> {
          { "map_id", Convert.ToString(mapChoice.SelectedItem) },
          { "origin", ((KeyValuePair<string, string>)origin.SelectedItem).Key },
          { "destination", ((KeyValuePair<string, string>)destination.SelectedItem).Key },
          { "player_name", Data.Str(options, "player_name") },
          { "aircraft", Convert.ToString(aircraft.SelectedItem) },
          { "regime", Convert.ToString(regime.SelectedItem).ToLowerInvariant() }
        };
      }
    }

    /// <summary>
    /// Returns null at once if a request is pending or the dialog is gone. It returns the
    /// response's plan when present and null in every other case. A background call skips the
    /// "Contacting" notice so timer polls do not overwrite the status.
    /// </summary>
    private static async Task<object> Refresh(FormationContext context, object request, bool background) {
      if (context.busy || context.dialog.IsDisposed) { return null; }
      context.busy = true; context.enabled();
      if (!background) { context.notice.Text = "Contacting the ATLAS host…"; }
      try {
        Dictionary<string, object> response = await context.client.Json("/api/companion/flights", request);
        // The dialog may be closed while the request was awaited, and its controls must not be
        // touched then.
        if (context.dialog.IsDisposed) { return null; }
        context.accountButton.Visible = false;
        // A plan response skips the list rebuild; the finally block still clears busy.
        if (Data.Get(response, "plan") != null) { return Data.Get(response, "plan"); }
        // The selected flight id is captured before the list is cleared so the same flight can be
        // reselected by id below.
        string selectedId = Data.Str(context.selected(), "id");
        context.mine = Data.Get(response, "mine"); context.online = true;
        // The suggested name is applied only on the first successful response and only if the user
        // has typed nothing.
        if (!context.seeded && context.name.TextLength == 0) { context.name.Text = Data.Str(response, "suggested_name"); }
        context.seeded = true;
        string callsign = ""; context.leader = false;
        context.list.BeginUpdate(); context.list.Items.Clear();
        foreach (object row in Data.Rows(Data.Get(response, "flights"))) {
          ListViewItem item = new ListViewItem(Data.Str(row, "name")) { Tag = row };
          object slots = Data.Get(row, "slots");
          item.SubItems.Add(Data.Str(row, "route")); item.SubItems.Add(Data.Str(row, "phase"));
          string lead = "";
          // The Lead column shows the callsign of the first slot flagged as lead, or stays empty.
          foreach (KeyValuePair<string, object> slot in Data.Map(slots)) { if (Data.Yes(Data.Get(slot.Value, "lead"))) { lead = Data.Str(slot.Value, "callsign"); break; } }
          item.SubItems.Add(lead);
          // Four position columns are filled from slots "1" to "4". A column shows the callsign if
          // taken, "—" past the seat count, or otherwise Open or Closed from can_join. With seats
          // 2 and no callsigns, slots 3 and 4 show "—".
          for (int slot = 1; slot <= 4; slot++) {
            string value = Data.Str(Data.Get(slots, slot.ToString()), "callsign");
            item.SubItems.Add(value != "" ? value : (slot > Data.Number(Data.Get(row, "seats")) ? "—" : (Data.Yes(Data.Get(row, "can_join")) ? "Open" : "Closed")));
          }
          context.list.Items.Add(item);
          if (Data.Str(row, "id") == selectedId) { item.Selected = true; }
        }
        context.list.EndUpdate();
        // The user's callsign and leader flag come from the slot of their own flight marked "you".
        if (context.mine != null) {
          foreach (KeyValuePair<string, object> slot in Data.Map(Data.Get(context.mine, "slots"))) {
            if (Data.Yes(Data.Get(slot.Value, "you"))) { callsign = Data.Str(slot.Value, "callsign"); context.leader = Data.Yes(Data.Get(slot.Value, "lead")); break; }
          }
        }
        // Leave reads this text to decide whether to ask for confirmation first.
        context.leave.Text = context.leader ? "Close flight" : "Leave flight";
        // A joined user sees, for example, "Flight lead · callsign · phase". Otherwise the notice
        // suggests creating a flight when the list is empty, or picking a flight and position.
        context.notice.Text = context.mine != null ? (context.leader ? "Flight lead · " : "Joined · ") + callsign + " · " + Data.Str(context.mine, "phase") : (context.list.Items.Count == 0 ? "No flights in your coalition. You can create one." : "Select a flight and an open position.");
        context.updateSlots();
      } catch (FlightSignInException error) {
        if (context.dialog.IsDisposed) { return null; }
        context.online = false; context.mine = null; context.leader = false; context.list.Items.Clear(); context.slots.Items.Clear();
        context.accountButton.Visible = context.signIn != null; context.notice.Text = error.Message;
      } catch (Exception error) {
        if (context.dialog.IsDisposed) { return null; }
        // Only plan and access errors show their own message; any other failure gets the generic
        // host message.
        context.online = false; context.notice.Text = error is PlanRequestException || error is AccessException ? error.Message : "Could not reach the multiplayer ATLAS host.";
      } finally { context.busy = false; if (!context.dialog.IsDisposed) { context.enabled(); } }
      return null;
    }

    private async void Create() {
      // Size index 0 means two seats and any other index four. When attach is checked the current
      // plan is sent, and an ArgumentException from building it shows in the notice.
      try { await call(new { action = "create", name = name.Text.Trim(), seats = size.SelectedIndex == 0 ? 2 : 4, plan = attach.Checked ? currentPlan() : null }, false); } catch (ArgumentException error) { notice.Text = error.Message; }
    }
    private async void Join() {
      // Joining needs a selected flight and an integer position in the slots list.
      if (selected() == null || !(slots.SelectedItem is int)) { return; }
      await call(new { action = "join", id = Data.Str(selected(), "id"), slot = (int)slots.SelectedItem }, false);
    }
    private async void SharePlan() {
      // Share stays disabled while the plan is chosen and sent; the finally block's enabled() call
      // re-evaluates it.
      share.Enabled = false;
      try {
        // Without a current plan delegate, the user picks a route in the modal picker instead.
        object plan = currentPlan != null ? currentPlan() : await ChooseSharedFlightPlan(dialog, client);
        if (plan == null || dialog.IsDisposed) { return; }
        await call(new { action = "publish_plan", plan }, false);
      } catch (ArgumentException error) { notice.Text = error.Message; } catch (FlightSignInException error) { notice.Text = error.Message; accountButton.Visible = signIn != null; } catch (IOException error) { notice.Text = error.Message; } finally { if (!dialog.IsDisposed) { enabled(); } }
    }
    private async void ViewPlan() {
      // A null result, meaning no plan or nothing returned, ends the method without a message.
      object sharedPlan = await call(new { action = "brief" }, false);
      if (sharedPlan == null || dialog.IsDisposed) { return; }
      try {
        // If openPlan accepts the route, the dialog closes; if it declines, the user is told their
        // route is kept.
        if (openPlan != null) {
          if (openPlan(dialog, sharedPlan)) { dialog.Close(); } else { notice.Text = "Current route retained."; }
          return;
        }
        // Builds a text preview instead. Airports keep only the part after the last colon, so
        // "m:ABC" shows "ABC". The order is origin, SID, airway, waypoints, STAR, destination.
        List<string> waypoints = new List<string> { Data.Str(sharedPlan, "origin").Split(':').Last() };
        foreach (string key in new [] { "sid", "airway" }) { if (Data.Str(sharedPlan, key) != "") { waypoints.Add(Data.Str(sharedPlan, key)); } }
        foreach (object point in Data.Rows(Data.Get(sharedPlan, "waypoints"))) { waypoints.Add(Data.Str(point, "name")); }
        if (Data.Str(sharedPlan, "star") != "") { waypoints.Add(Data.Str(sharedPlan, "star")); }
        // With nothing between the airports, "Direct" is inserted, giving origin, Direct,
        // destination.
        if (waypoints.Count == 1) { waypoints.Add("Direct"); }
        waypoints.Add(Data.Str(sharedPlan, "destination").Split(':').Last());
        using (Form preview = new Form { Text = "Shared flight route", Size = new Size(490, 360), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, BackColor = Brand.Paper }) {
          RichTextBox summary = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, DetectUrls = false, BackColor = Brand.Paper, ForeColor = Brand.Ink, Font = Brand.BodyFont(11), Text = "Planned route\n\n" + string.Join("\n", waypoints) };
          Button close = Button("Close", delegate { preview.Close(); }); close.Dock = DockStyle.Bottom;
          preview.Controls.Add(summary); preview.Controls.Add(close); preview.CancelButton = close;
          preview.ShowDialog(dialog);
        }
        notice.Text = "Shared route viewed.";
      } catch (ArgumentException error) { notice.Text = error.Message; }
    }
    private async void Leave() {
      // Only a leader, whose button reads "Close flight", must confirm, because closing releases
      // the whole roster.
      if (leave.Text == "Close flight" && MessageBox.Show(dialog, "Close the flight and release its roster?", "Close flight", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { return; }
      await call(new { action = "leave" }, false);
    }

    /// <summary>
    /// Lists flights as a background call, so no "Contacting" notice is shown.
    /// </summary>
    private async void EnsureServer() { await call(new { action = "list" }, true); }

    private async void Reload() { await call(new { action = "list" }, false); }

    /// <summary>
    /// Focuses the name box in create mode or the list otherwise. It then loads flights and starts
    /// the refresh timer only if the dialog survived the await.
    /// </summary>
    private async void Start() {
      if (createMode) { name.Focus(); } else { list.Focus(); }
      await call(new { action = "list" }, false);
      if (!dialog.IsDisposed) { refreshTimer.Start(); }
    }
  } }
}
