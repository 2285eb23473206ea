/*
 * Runs two areas of the main window: a modal dialog for coalition flights and the flight-planning
 * tab. ShowFlights builds its dialog from local controls and closures that share a few flags, such
 * as busy, online, mine and leader. Each server call goes through one helper that locks the
 * controls while it runs, and a five-second timer repeats the refresh. The planning code loads a
 * catalog, keeps the intermediate legs in planLegs and rebuilds the grid from FullPlan on each
 * edit. Plans become records through PlanRecord for filing, sharing or files, and RestorePlan
 * checks every field before it changes any control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace AtlasCompanion {
internal sealed partial class Window : Form {
    /// <summary>
    /// Returns null when nothing is selected or the selected item is not a PlanProcedure, so
    /// callers must check for null before reading Id or Points.
    /// </summary>
    private PlanProcedure SelectedSid { get { return sidChoice.SelectedItem as PlanProcedure; } }
    private PlanProcedure SelectedStar { get { return starChoice.SelectedItem as PlanProcedure; } }
    /// <summary>
    /// Shows the flights dialog modally and returns once it closes. signIn is only called from the
    /// hidden Sign in button. currentPlan, when given, supplies the route to attach or share.
    /// openPlan, when given, receives a loaded shared route and returns true if the dialog should
    /// close. createMode starts a create on the first successful refresh.
    /// </summary>
    internal static void ShowFlights(IWin32Window owner, Client client, Action signIn, bool createMode = false,
        string callsignSeed = "", Func<object> currentPlan = null, Func<Form, object, bool> openPlan = null) {
        // The dialog and the timer are disposed together when ShowDialog returns, so the timer
        // cannot tick after the dialog is gone.
        using (Form dialog = new Form { Text = createMode ? "Create flight" : "Flights", Size = new Size(790, 500),
                StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false,
                FormBorderStyle = FormBorderStyle.FixedDialog, BackColor = Brand.Paper, ForeColor = Brand.Ink,
                Font = Brand.BodyFont(10) })
        using (Timer refreshTimer = new Timer { Interval = 5000 }) {
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(12) };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            dialog.Controls.Add(layout);
            FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
            TextBox name = new TextBox { Width = 145, MaxLength = 31, AccessibleName = "Flight callsign",
                Text = Regex.Replace(callsignSeed.Trim(), @"(?<=\d)[ -]\d+$", "") };
            ComboBox size = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 104, AccessibleName = "Flight size" };
            // Index 0 means two seats and index 1 means four; the create handler relies on this
            // order when it computes slot_count.
            size.Items.AddRange(new object[] { "Two-ship", "Four-ship" }); size.SelectedIndex = 1;
            // The checkbox exists only when the caller can supply a route, and then it starts
            // checked.
            CheckBox attach = new CheckBox { Text = "Share current route", AutoSize = true,
                Checked = currentPlan != null, Visible = currentPlan != null, Margin = new Padding(8, 7, 4, 0) };
            top.Controls.Add(new Label { Text = "Flight callsign", AutoSize = true, Margin = new Padding(0, 8, 6, 0) });
            top.Controls.Add(name); top.Controls.Add(size); top.Controls.Add(attach);
            Button create = Button("Create flight", null); top.Controls.Add(create);
            Button account = Button("Sign in", delegate {
                if (signIn != null) signIn();
            }); account.Visible = false; top.Controls.Add(account);
            layout.Controls.Add(top, 0, 0);
            ListView list = new ListView { Dock = DockStyle.Fill, View = System.Windows.Forms.View.Details, FullRowSelect = true,
                MultiSelect = false, HideSelection = false, AccessibleName = "Flights in your coalition" };
            list.Columns.Add("Flight", 84); list.Columns.Add("Route", 106); list.Columns.Add("Status", 110); list.Columns.Add("Lead", 96);
            // Four seat columns are always created, even for two-ship flights; the refresh handler
            // fills the unused ones with a dash.
            foreach (string seat in new[] { "1", "2", "3", "4" }) list.Columns.Add(seat, 80);
            layout.Controls.Add(list, 0, 1);
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            ComboBox slots = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 54, AccessibleName = "Join position" };
            Button join = Button("Join seat", null),
                open = Button(openPlan == null ? "View shared route" : "Open shared route", null),
                share = Button(currentPlan == null ? "Share route…" : "Share current route", null),
                leave = Button("Leave flight", null), refresh = Button("Refresh", null);
            actions.Controls.Add(slots); actions.Controls.Add(join);
            actions.Controls.Add(open); actions.Controls.Add(share); actions.Controls.Add(leave); actions.Controls.Add(refresh);
            layout.Controls.Add(actions, 0, 2);
            Label notice = new Label { Dock = DockStyle.Fill, ForeColor = Brand.Muted };
            layout.Controls.Add(notice, 0, 3);

            // These locals are shared by every handler below. mine is the flight the user belongs
            // to, or null. leader is true when the account leads that flight. seeded makes the
            // createMode action happen only on the first successful refresh.
            object mine = null; bool busy = false, online = false, seeded = false, leader = false;
            // Each list item's Tag holds the server's flight object, so the selection maps
            // straight back to the raw data.
            Func<object> selected = delegate { return list.SelectedItems.Count == 0 ? null : list.SelectedItems[0].Tag; };
            Action enabled = delegate {
                // Recomputes the text, enabled state and visibility of every control from the
                // shared flags. It runs after every state change instead of each handler setting
                // controls itself.
                bool ready = online && !busy, has = selected() != null, creator = mine != null && leader;
                name.Enabled = ready && mine == null; size.Enabled = ready && mine == null;
                attach.Enabled = ready && mine == null && currentPlan != null;
                create.Text = mine == null ? "Create flight" : "Update flight";
                create.Enabled = ready && (mine == null || creator);
                join.Text = mine == null ? "Join seat" : "Move to seat";
                // A flight leader can use Move to seat only on a different flight than their own.
                // A non-leader member, or a user in no flight, can use it on any selected flight.
                join.Enabled = ready && has && (mine == null || !creator || (selected() != null && Convert.ToInt64(Data.Get(selected(), "id")) != Convert.ToInt64(Data.Get(mine, "id"))));
                open.Enabled = ready && has;
                share.Visible = mine != null && creator; share.Enabled = ready;
                leave.Visible = mine != null; leave.Enabled = ready; refresh.Enabled = !busy;
            };
            Action updateSlots = delegate {
                slots.Items.Clear(); object flight = selected();
                if (flight == null) { slots.Enabled = false; return; }
                object[] rows = Data.Rows(Data.Get(flight, "slots"));
                // Lists the free seats as one-based labels. For slots [A, null, null, B] the
                // choices are "2" and "3".
                for (int seat = 0; seat < rows.Length; seat++) if (rows[seat] == null) slots.Items.Add((seat + 1).ToString(CultureInfo.InvariantCulture));
                if (slots.Items.Count > 0) slots.SelectedIndex = 0;
                slots.Enabled = slots.Items.Count > 0;
            };
            // Sends to the single flights endpoint: a POST when post is true, a PATCH otherwise.
            // The finally block clears busy even when the request throws, so controls are unlocked
            // again after a failure.
            Func<object, bool, Task<object>> call = async delegate(object body, bool post) {
                busy = true; notice.Text = ""; enabled();
                try { return await client.Request(post ? HttpMethod.Post : new HttpMethod("PATCH"), "flight-plan-sharing/flights", body); }
                finally { busy = false; enabled(); }
        };

            name.TextChanged += delegate { enabled(); };
            list.SelectedIndexChanged += delegate { updateSlots(); enabled(); };
            slots.SelectedIndexChanged += delegate { enabled(); };
            create.Click += async delegate {
                notice.ForeColor = Brand.Muted;
                // A member who already has a flight and a route source updates that flight's route
                // with a PATCH. In every other case the handler builds a creation request.
                if (mine != null && currentPlan != null) {
                    try {
                        object plan = currentPlan();
                        // currentPlan may return null when no route exists yet; the request is
                        // then skipped.
                        if (plan == null) { notice.ForeColor = Brand.Muted; notice.Text = "You do not have a route to share yet."; return; }
                        await call(new Dictionary<string, object> { { "plan", plan } }, false);
                        dialog.DialogResult = DialogResult.OK; dialog.Close();
                    } catch (ArgumentException problem) {
                        notice.ForeColor = Brand.Warning;
                        notice.Text = problem.Message;
                    }
                    catch (HttpRequestException) { notice.ForeColor = Brand.Warning; notice.Text = "Could not update your flight route. Checked again just now."; }
                    return;
                }
                // Maps the size choice to a seat count: Two-ship gives 2 and Four-ship gives 4.
                int count = size.SelectedIndex == 0 ? 2 : 4;
                if (attach.Checked && currentPlan() == null) { notice.Text = "You do not have a route to share yet."; return; }
                // The creation body always holds the trimmed callsign and slot_count. plan is
                // added only when the share box is checked.
                Dictionary<string, object> body = new Dictionary<string, object> { { "callsign", name.Text.Trim() }, { "slot_count", count } };
                if (attach.Checked) body["plan"] = currentPlan();
                try { await call(body, true); }
                catch (ArgumentException problem) { notice.ForeColor = Brand.Warning; notice.Text = problem.Message; return; }
                catch (HttpRequestException) { notice.ForeColor = Brand.Warning; notice.Text = "Could not create your flight. Checked again just now."; return; }
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            };
            // When Create is enabled, this button performs a Create click instead. Otherwise it
            // sends a PATCH with slot_index, turning the one-based seat label back into a
            // zero-based index, so "3" becomes 2.
            join.Click += async delegate { if (create.Enabled) create.PerformClick(); else try { await call(new Dictionary<string, object> { { "slot_index", Convert.ToInt32(slots.SelectedItem, CultureInfo.InvariantCulture) - 1 } }, false); }
                catch (ArgumentException problem) { notice.ForeColor = Brand.Warning; notice.Text = problem.Message; }
                catch (HttpRequestException) { notice.ForeColor = Brand.Warning; notice.Text = "Could not join this seat. Checked again just now."; } };
            share.Click += async delegate {
                try {
                    // Without a currentPlan delegate, the user picks one of the account's saved
                    // routes in a second dialog; cancelling that dialog returns null.
                    object plan = currentPlan == null ? await ChooseSharedFlightPlan(dialog, client) : currentPlan();
                    if (plan == null) { notice.Text = "You do not have a route to share yet."; return; }
                    notice.Text = "Sending route…";
                    notice.ForeColor = Brand.Muted;
                    await call(new Dictionary<string, object> { { "plan", plan } }, false);
                }
                catch (ArgumentException problem) { notice.ForeColor = Brand.Warning; notice.Text = problem.Message; }
                catch (HttpRequestException) { notice.ForeColor = Brand.Warning; notice.Text = "Could not share this route. Checked again just now."; }
            };
            open.Click += delegate {
                try {
                    object plan = Data.Get(selected(), "plan");
                    if (plan == null) { notice.Text = "This flight does not have a shared route."; return; }
                    // Serializing and deserializing the plan produces a new object graph, so the
                    // viewer or the caller never holds the list row's own plan object.
                    object loaded = Data.Json().DeserializeObject(Data.Json().Serialize(plan));
                    // Without an openPlan callback, the route is only displayed and the flights
                    // dialog stays open.
                    if (openPlan == null) { client.ShowArtifact(dialog, Data.Str(selected(), "callsign", "Shared route") + " route", loaded); return; }
                    if (!openPlan(dialog, loaded)) return;
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                } catch (ArgumentException problem) { notice.Text = problem.Message; }
                catch (Exception problem) { if (Data.Fatal(problem)) throw; notice.Text = "The shared route could not be displayed."; }
            };
            leave.Click += async delegate {
                try { await call(null, false); }
                catch (ArgumentException problem) { notice.ForeColor = Brand.Warning; notice.Text = problem.Message; return; }
                catch (HttpRequestException) { notice.ForeColor = Brand.Warning; notice.Text = "Could not leave your flight. Checked again just now."; return; }
                // Leaving closes the dialog with Cancel, while a successful create or route update
                // closes it with OK.
                dialog.DialogResult = DialogResult.Cancel; dialog.Close(); };
            // Checks the account before listing flights: Discord must be linked, a coalition must
            // be set, and the list returned must belong to that same coalition. Any failed check
            // raises ArgumentException, which sets online false and empties the list.
            refresh.Click += async delegate {
                busy = true; enabled();
                try {
                    object me = await client.Request(HttpMethod.Get, "me");
                    Data.Require(System.Convert.ToString(Data.Get(me, "discord_link_status")) == "active", "Discord must be linked before using coalition flights.");
                    Data.Require(Convert.ToInt64(Data.Get(me, "coalition_id")) > 0, "Choose your public coalition on the ATLAS website before using coalition flights.");
                    object result = await client.Request(HttpMethod.Get, "flight-plan-sharing/flights");
                    Data.Require(Convert.ToInt64(Data.Get(result, "coalition_id")) == Convert.ToInt64(Data.Get(me, "coalition_id")), "Flights unavailable.");
                    mine = Data.Get(result, "mine"); online = true; notice.ForeColor = Brand.Muted;
                    // The user counts as leader only if they belong to a flight, the client has an
                    // account id, and the leader's id in the result equals that account id.
                    leader = mine != null && client.AccountId.Length > 0 && Convert.ToInt64(Data.Get(Data.Get(result, "leader"), "id")) == Convert.ToInt64(client.AccountId);
                    // Copies the user's flight into the callsign and size inputs. Any slot_count
                    // other than 2 shows as Four-ship.
                    if (mine != null) { name.Text = Data.Str(mine, "callsign"); size.SelectedIndex = Convert.ToInt32(Data.Get(mine, "slot_count")) == 2 ? 0 : 1; }
                    attach.Visible = currentPlan != null && mine == null;
                    list.BeginUpdate(); list.Items.Clear();
                    foreach (object flight in Data.Rows(Data.Get(result, "flights"))) {
                        object[] rows = Data.Rows(Data.Get(flight, "slots"));
                        // Counts occupied seats; a null entry in slots means the seat is free.
                        int filled = 0; foreach (object row in rows) if (row != null) filled++;
                        ListViewItem item = new ListViewItem(Data.Str(flight, "callsign"));
                        bool mineFlight = mine != null && Convert.ToInt64(Data.Get(flight, "id")) == Convert.ToInt64(Data.Get(mine, "id"));
                        string origin = Data.Str(flight, "origin"), destination = Data.Str(flight, "destination");
                        item.SubItems.Add(origin == "" && destination == "" ? "No route yet" : origin + " → " + destination);
                        // Shows "Your flight" for the user's own flight and an occupancy count
                        // otherwise, followed by the server's status text. Two filled seats of
                        // four give "2/4 · " plus the status.
                        item.SubItems.Add((mineFlight ? "Your flight" : filled + "/" + rows.Length) + " · " + Data.Str(flight, "status"));
                        item.SubItems.Add(Data.Str(Data.Get(flight, "lead"), "display_name"));
                        for (int slot = 0; slot < 4; slot++) {
                            // Seats beyond the flight's slot count show a dash, so a two-ship has
                            // dashes in columns 3 and 4.
                            if (slot >= rows.Length) { item.SubItems.Add("—"); continue; }
                            object occupant = rows[slot];
                            // Only seat 1 shows the occupant's name; other taken seats show
                            // "Filled".
                            item.SubItems.Add(occupant == null ? "Available" : slot == 0 ? Data.Str(occupant, "display_name") : "Filled");
                        }
                        item.Tag = flight; list.Items.Add(item);
                    }
                    list.EndUpdate();
                    // In create mode, the first successful refresh either closes the dialog with
                    // OK when the user already has a flight, or queues a Create click to run after
                    // this handler returns.
                    if (!seeded && createMode) {
                        if (mine != null) dialog.DialogResult = DialogResult.OK;
                        else dialog.BeginInvoke(new Action(create.PerformClick));
                    }
                    seeded = true;
                } catch (ArgumentException problem) {
                    online = false; list.Items.Clear(); notice.ForeColor = Brand.Warning; notice.Text = problem.Message;
                } catch (HttpRequestException) {
                    online = false; list.Items.Clear(); notice.ForeColor = Brand.Warning; notice.Text = "Flights are unavailable. Checked again just now.";
                }
                finally { busy = false; updateSlots(); enabled(); }
            };
            // A tick is skipped while any request is in progress, so polling never overlaps a user
            // action.
            refreshTimer.Tick += delegate { if (!busy) refresh.PerformClick(); };
            // The first refresh waits until the dialog is shown, and polling starts only after
            // that refresh has been queued.
            dialog.Shown += delegate { enabled(); refresh.PerformClick(); refreshTimer.Enabled = true; };
            enabled(); dialog.ShowDialog(owner);
        }
    }
    /// <summary>
    /// Returns a detached copy of one saved route's plan, or null when the user cancels. It throws
    /// ArgumentException if Discord is not linked, no coalition is set, the coalition does not
    /// match, or no routes are saved.
    /// </summary>
    private static async Task<object> ChooseSharedFlightPlan(Form owner, Client client) {
        object me = await client.Request(HttpMethod.Get, "me");
        Data.Require(Convert.ToString(Data.Get(me, "discord_link_status")) == "active", "Discord must be linked before sharing a coalition route.");
        Data.Require(Convert.ToInt64(Data.Get(me, "coalition_id")) > 0, "Choose your public coalition on the ATLAS website before sharing a route.");
        object result = await client.Request(HttpMethod.Get, "flight-plan-sharing/saved");
        Data.Require(Convert.ToInt64(Data.Get(result, "coalition_id")) == Convert.ToInt64(Data.Get(me, "coalition_id")), "Saved routes unavailable.");
        object[] rows = Data.Rows(Data.Get(result, "routes"));
        // This check guarantees at least one row, which the preselection of item 0 below depends
        // on.
        Data.Require(rows.Length > 0, "Open or make a route, then save it before sharing. Pressing Save plan alone is not enough.");
        using (Form dialog = new Form { Text = "Share saved route", Width = 560, Height = 440, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, BackColor = Brand.Paper, Font = client.Font }) {
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(16) };
            dialog.Controls.Add(layout);
            layout.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Recently saved route", TextAlign = ContentAlignment.MiddleLeft, Font = Brand.BodyFont(10, FontStyle.Bold) }, 0, 0);
            ListView list = new ListView { Dock = DockStyle.Fill, View = System.Windows.Forms.View.Details, FullRowSelect = true, HideSelection = false, AccessibleName = "Recently saved routes" };
            list.Columns.Add("Name", 190); list.Columns.Add("Aircraft", 100); list.Columns.Add("Route", 136); list.Columns.Add("Saved", 110);
            foreach (object row in rows) {
                string endpoints = Data.Str(row, "origin") + " → " + Data.Str(row, "destination");
                string aircraftType = Data.Str(row, "aircraft");
                ListViewItem item = new ListViewItem(Data.Str(row, "name"));
                item.SubItems.Add(aircraftType == "" ? "Not specified" : aircraftType);
                // With both airports empty, the text trims to "→", and "No airports yet" is shown
                // instead.
                item.SubItems.Add(endpoints.Trim() == "→" ? "No airports yet" : endpoints);
                item.SubItems.Add(Data.Str(row, "saved_at"));
                item.Tag = row; list.Items.Add(item);
            }
            list.Items[0].Selected = true;
            layout.Controls.Add(list, 0, 1);
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            Button cancel = Button("Cancel", null), share = Button("Share selected route", null);
            // Share closes the dialog only when a row is selected; with no selection the click
            // does nothing.
            share.Click += delegate { if (list.SelectedItems.Count > 0) { dialog.DialogResult = DialogResult.OK; dialog.Close(); } };
            cancel.DialogResult = DialogResult.Cancel;
            buttons.Controls.Add(cancel); buttons.Controls.Add(share); layout.Controls.Add(buttons, 0, 2);
            // The plan is copied through the serializer, so the result does not share objects with
            // the server response.
            return dialog.ShowDialog(owner) == DialogResult.OK && list.SelectedItems.Count > 0
                ? Data.Json().DeserializeObject(Data.Json().Serialize(Data.Get(list.SelectedItems[0].Tag, "plan")))
                : null;
        }
    }

    /// <summary>
    /// Clears the previous route and hides the planning tabs until access is confirmed. It then
    /// loads the aircraft and map catalog and offers to continue the most recent saved route.
    /// Accepting restores that plan; declining falls through to a fresh map setup.
    /// </summary>
    private async Task LoadPlanningCatalog() {
        client.PlannedRoute = null;
        planningAccessMessage = "";
        planningTabs.Visible = false;
        object me = await client.Request(HttpMethod.Get, "me");
        // Without planning access, the tabs stay hidden and the method returns before any catalog
        // request is made.
        if (!Data.Yes(Data.Get(me, "can_access_flight_planning"))) {
            planningTabs.SelectedTab = null;
            planOutcome.Text = "Log in with Discord";
            UpdatePlanAccess();
            return;
        }
        planningTabs.Visible = true;
        planningTabs.SelectedIndex = 0;
        planCatalog = Data.Get(await client.Request(HttpMethod.Get, "flight-plan-sharing/catalog"), "catalog");
        planAircraft.Items.Clear(); planMap.Items.Clear();
        foreach (object item in Data.Rows(Data.Get(planCatalog, "aircraft"))) planAircraft.Items.Add(Data.Str(item, "name"));
        // Maps are listed from maps.items by name; SelectedPlanMap later looks each one up under
        // maps by that same name.
        foreach (object item in Data.Rows(Data.Get(Data.Get(planCatalog, "maps"), "items"))) planMap.Items.Add(Data.Str(item, "name"));
        if (planAircraft.Items.Count > 0) planAircraft.SelectedIndex = 0;
        if (planMap.Items.Count > 0) planMap.SelectedIndex = 0;
        object saved = await client.Request(HttpMethod.Get, "flight-plan-sharing/saved");
        object[] savedPlans = Data.Rows(Data.Get(saved, "routes"));
        // Only the first saved route is offered, so the server's order decides which plan is
        // suggested.
        if (savedPlans.Length > 0) {
            object savedDispatch = Data.Get(Data.Get(savedPlans[0], "plan"), "dispatch");
            if (savedDispatch != null) RestoreFlightDetails(Data.Map(savedDispatch));
            using (Form opening = new Form { Text = "Welcome back", Width = 500, Height = 190,
                    StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false, MinimizeBox = false, BackColor = Brand.Paper, Font = client.Font }) {
                TableLayoutPanel prompt = new TableLayoutPanel { Dock =DockStyle.Fill, ColumnCount=1, RowCount=2, Padding=new Padding(18) };
                opening.Controls.Add(prompt);
                prompt.Controls.Add(new Label { Dock=DockStyle.Fill, Text = "Would you like to continue with your upcoming flight?", TextAlign=ContentAlignment.MiddleLeft, Font = Brand.BodyFont(10) });
                string lastAircraft = Data.Str(savedPlans[0], "aircraft");
                lastPlanMap = Data.Str(savedPlans[0], "map");
                if (savedDispatch != null) RestoreFlightDetails(Data.Map(savedDispatch));
                prompt.Controls.Add(Button("Continue with " + (lastAircraft == "" ? "our last saved plan" : lastAircraft + " · " + lastPlanMap +
                    " · " + Data.Str(savedPlans[0], "departure") + " → " + Data.Str(savedPlans[0], "arrival")), delegate {
                        LoadSavedPlan(savedPlans[0], saved);
                    opening.DialogResult = DialogResult.OK; opening.Close(); }));
                // Continuing restores the saved plan, which already runs ChangePlanMap, so the
                // fresh map setup below is skipped.
                if (opening.ShowDialog(this) == DialogResult.OK) return;
            }
        }
        ChangePlanMap();
    }
    private void LoadSavedPlan(object route, object saved) { RestorePlan(Data.Get(route, "plan")); }
    private Task ApplyPlanToMap(object record) {
        // The record is serialized and parsed back, so anonymous-type members become dictionary
        // entries that Data.Get can read. Waypoints that Geo.Read rejects are skipped, and the
        // rest are added to the view's route before the map is fitted to it.
        foreach (object p in Data.Rows(Data.Get(Data.Parse(Data.Json().Serialize(record)), "waypoints"))) { Geo g; if (Geo.Read(p, out g)) view.Route.Add(g); }
        map.SetFlight(view); map.Fit(); return Task.CompletedTask;
    }
    private object SelectedPlanMap() { return Data.Get(Data.Get(planCatalog, "maps"), Convert.ToString(planMap.SelectedItem)); }
    private void ChangePlanMap() {
        // planChanging is held true while the lists are rebuilt, so RenderPlan calls made by
        // selection changes return early. Legs, airports and navigation points from the previous
        // map are all discarded.
        lastPlanEndpoints = ""; lastPlanMap = Convert.ToString(planMap.SelectedItem); planChanging = true; planLegs.Clear(); planFrom.Items.Clear(); planTo.Items.Clear(); planNavigation.Clear();
        object map = SelectedPlanMap();
        foreach (object row in Data.Rows(Data.Get(map, "airports"))) { PlanPoint point = PlanPoint.Read(row); planFrom.Items.Add(point); planTo.Items.Add(point); }
        foreach (object row in Data.Rows(Data.Get(map, "waypoints"))) planNavigation.Add(PlanPoint.Read(row));
        ResetFlightDetails();
        // The flag is cleared before procedures load and the plan is rendered, so this RenderPlan
        // call actually rebuilds the grid.
        planSearch.Text = ""; FilterPlanPoints(); planChanging = false; LoadMapProcedures(); RenderPlan();
        planOutcome.Text = planNavigation.Count > 0 ? planNavigation.Count + " navigation points · search by identifier or name" : "No published fix catalog on this map yet. Add custom coordinates.";
        SuggestRouteAsync();
    }
    private void FilterPlanPoints() {
        // The search text is trimmed and upper-cased before matching; an empty search lists every
        // navigation point.
        string needle = planSearch.Text.Trim().ToUpperInvariant(); planFix.BeginUpdate(); planFix.Items.Clear();
        foreach (PlanPoint point in planNavigation) if (needle == "" || point.Search.Contains(needle)) planFix.Items.Add(point);
        if (planFix.Items.Count > 0) planFix.SelectedIndex = 0; planFix.EndUpdate();
    }
    /// <summary>
    /// Returns the planLegs index of the current grid row, or -1 when no row is current or the row
    /// is an airport or procedure point, whose Tag is -1.
    /// </summary>
    private int SelectedLeg() { return planGrid.CurrentRow == null || !(planGrid.CurrentRow.Tag is int) ? -1 : (int)planGrid.CurrentRow.Tag; }
    internal void AddPlanPoint(PlanPoint p) {
        if (p == null) return; ClearAirwaySelection();
        // Up to 126 legs are allowed, so with the departure and destination airports a plan holds
        // at most 128 points.
        if (planLegs.Count >= 126) { planOutcome.Text = "A saved plan can hold at most 128 points including its airports."; return; }
        // A new point goes right after the selected leg, or at the end when no leg is selected.
        // With leg 2 selected it is inserted at index 3.
        int selected = SelectedLeg(); int insertion = selected >= 0 ? selected + 1 : planLegs.Count;
        planLegs.Insert(insertion, p); RenderPlan(insertion);
    }
    internal void MovePlanPoint(int delta) {
        // Moves that would leave the list are ignored; moving the first leg up by -1 does nothing.
        int selected = SelectedLeg(); if (selected < 0 || selected + delta < 0 || selected + delta >= planLegs.Count) return; ClearAirwaySelection();
        PlanPoint point = planLegs[selected]; planLegs.RemoveAt(selected); planLegs.Insert(selected + delta, point); RenderPlan(selected + delta);
    }
    /// <summary>
    /// The selection moves to the leg that took the removed one's place, or to the new last leg.
    /// Removing the only leg passes -1, so no row is selected.
    /// </summary>
    internal void RemovePlanPoint() { int selected = SelectedLeg(); if (selected < 0) return; ClearAirwaySelection(); planLegs.RemoveAt(selected); RenderPlan(Math.Min(selected, planLegs.Count - 1)); }
    /// <summary>
    /// Builds the whole route in flying order: departure, SID points, user legs, STAR points,
    /// destination. The airports and procedure points are not kept in planLegs.
    /// </summary>
    private List<PlanPoint> FullPlan() {
        List<PlanPoint> points = new List<PlanPoint>();
        if (planFrom.SelectedItem is PlanPoint) points.Add((PlanPoint)planFrom.SelectedItem);
        if (SelectedSid != null) points.AddRange(SelectedSid.Points);
        points.AddRange(planLegs);
        if (SelectedStar != null) points.AddRange(SelectedStar.Points);
        if (planTo.SelectedItem is PlanPoint) points.Add((PlanPoint)planTo.SelectedItem);
        return points;
    }
    private void RenderPlan(int select = -1) {
        if (planChanging) return;
        planGrid.Rows.Clear(); List<PlanPoint> plan = FullPlan(); double distance = 0;
        for (int i=0;i<plan.Count;i++) {
            // Only legs that IsDrawnPlanLeg accepts count toward the total distance; the others
            // show a dash for bearing and length.
            PlanPoint point = plan[i]; bool inRoute = i>0 && IsDrawnPlanLeg(plan[i-1], point); double leg = inRoute ? PlanPoint.Distance(plan[i-1], point) : 0;
            // IndexOf finds the row's place in planLegs; points from airports or procedures are
            // not found and are shown as read-only rows.
            distance += leg; int edit = planLegs.IndexOf(point); bool editable = edit >= 0;
            string badge = editable ? "" : point.Kind=="SID" || point.Kind=="STAR" ? " · "+point.Kind : i==0 ? " · departure" : " · destination";
            int row = planGrid.Rows.Add(i+1, point.RouteName+badge, point.Lat.ToString("0.00000", CultureInfo.InvariantCulture), point.Lon.ToString("0.00000", CultureInfo.InvariantCulture),
                inRoute && leg > .001 ? PlanPoint.Bearing(plan[i-1],point).ToString("000") : "—", inRoute ? leg.ToString("0.0") : "—");
            // The Tag holds the leg index for editable rows and -1 otherwise, which is what
            // SelectedLeg reads back.
            planGrid.Rows[row].Tag = editable ? edit : -1;
            if (!editable) planGrid.Rows[row].DefaultCellStyle.ForeColor = Brand.Muted;
            if (editable && edit == select) planGrid.CurrentCell = planGrid.Rows[row].Cells[1];
        }
        // An aircraft missing from aircraft_capacity gets a limit of 0, which chooses the no-DTC
        // summary.
        int limit = (int)(Data.Number(Data.Get(Data.Get(planCatalog, "aircraft_capacity"), Convert.ToString(planAircraft.SelectedItem))) ?? 0);
        planSummary.Text = limit == 0 ? string.Format("{0:0.0} NM drawn legs · {1} points · Moving map and ATLAS filing available; no DTC for this aircraft", distance, plan.Count) :
            string.Format("{0:0.0} NM drawn legs · {1} points / {2} DTC limit\n{3}", distance, plan.Count, limit,
                Data.Yes(Data.Get(SelectedPlanMap(), "dtc_supported")) ? "DTC contains fixed positions only. Follow procedure altitude and speed instructions separately." : "Plan saving available; DTC export is not supported on this map yet.");
        UpdatePlanAccess(); UpdatePlanningMap(); RefreshFlightSheet();
    }
    /// <summary>
    /// Creates a button that uses the current plan and registers it in planUseButtons, so
    /// UpdatePlanAccess can enable or disable it.
    /// </summary>
    private Button UsePlanButton(string text) {
        Button button = Button(text, async delegate {
            // When a review control exists, the tabs jump to index 2 first, which UpdatePlanAccess
            // treats as the review step.
            if (planReview != null) planningTabs.SelectedIndex = 2;
            // Nothing is sent while a save is in progress, or unless two different airports are
            // selected.
            if (planSaving || !(planFrom.SelectedItem is PlanPoint) || !(planTo.SelectedItem is PlanPoint) ||
                    ((PlanPoint)planFrom.SelectedItem).Id == ((PlanPoint)planTo.SelectedItem).Id) {
                planOutcome.Text = "Select two different airports before using the plan."; return; }
            if (!client.HasAccount || !allowed) { planOutcome.Text = "Log in to use flight planning."; return;
            }
            try {
                // VFR plans are only drawn on the moving map; no request is sent to the server.
                if (SheetRules == "VFR") {
                    planSaving = true; UpdatePlanAccess();
                    await ApplyPlanToMap(PlanRecord());
                    planOutcome.Text = "VFR route sent to the moving map. Notify ATC by radio.";
                    planSaving = false; UpdatePlanAccess();
                    if (!client.UsesClientMap && MessageBox.Show(this,
                        "This route is on the map. VFR flight does not need an ATLAS flight sheet. Preview the route as a flight plan card?",
                        "ATLAS Flight Planning", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2) == DialogResult.Yes) FlightSheet.ShowPlanCard(this, PlanRecord());
                    return;
                }
                // The clearance box is cleared and tagged as a plan before the request, then
                // filled with the filed_text the server returns.
                clearance.Clear(); clearance.Tag = new Dictionary<string,object>{{"kind","PLAN"}}; planSaving = true; UpdatePlanAccess();
                // ArgumentException from the request is caught here so planSaving is reset.
                // HttpRequestException goes to the outer handler, which resets it as well.
                object result; try { result = await client.Request(HttpMethod.Post, "flight-plan-sharing/plans", PlanRecord()); }
                catch (ArgumentException problem) { planOutcome.Text = problem.Message; planSaving = false; UpdatePlanAccess(); return; }
                planSaving = false; UpdatePlanAccess();
                clearance.Text = Data.Str(result, "filed_text");
                clearance.Select(0,0); planOutcome.Text = Data.Str(result, "message", "Plan saved. Open ATLAS while flying to use it on the moving map.");
            } catch (HttpRequestException) {
                planSaving = false; UpdatePlanAccess();
                planOutcome.Text = "Could not save this plan. Checked again just now.";
            }
        });
        planUseButtons.Add(button);
        return button;
    }
    private void UpdatePlanAccess() {
        // A plan is complete when both endpoints are airports with different Ids.
        bool complete = planFrom.SelectedItem is PlanPoint && planTo.SelectedItem is PlanPoint && ((PlanPoint)planFrom.SelectedItem).Id != ((PlanPoint)planTo.SelectedItem).Id;
        bool enabled = allowed && !planSaving && complete;
        // Use buttons also require view.Live; review and export do not.
        foreach (Button button in planUseButtons) button.Enabled = enabled && view.Live;
        if (planReview != null) { planReview.Enabled = enabled; planReview.Visible = planningTabs.SelectedIndex != 2; sheetUse.Visible = planningTabs.SelectedIndex == 2; }
        double? capacity = Data.Number(Data.Get(Data.Get(planCatalog, "aircraft_capacity"), Convert.ToString(planAircraft.SelectedItem)));
        // Export needs a positive capacity for the aircraft, a full plan no larger than that
        // capacity, and a map with dtc_supported. A missing capacity makes the comparison false.
        export.Enabled = enabled && capacity > 0 && FullPlan().Count <= capacity && Data.Yes(Data.Get(SelectedPlanMap(), "dtc_supported"));
        planFooterSummary.Text = complete ? ((PlanPoint)planFrom.SelectedItem).Name + " → " + ((PlanPoint)planTo.SelectedItem).Name +
            " · " + FullPlan().Count + " points · Planned, not cleared" : "Start with your departure and destination";
        // Checks run in order and the first that applies wins: no access, incomplete airports, a
        // save in progress, not on the review tab, not live, VFR, and then IFR.
        planHelp.Text = !allowed ? planningAccessMessage :
            !complete ? "Choose two different airports above. Suggestions appear automatically." :
            planSaving ? "Sending your plan…" :
            planningTabs.SelectedIndex != 2 ? "Apply a suggestion or customize your route, then review it." :
            !view.Live ? "You can save this plan now. Enter your DCS cockpit to use it on the moving map or file it." :
            SheetRules == "VFR" ? "Shows your VFR route on the moving map. Contact ATC by radio." :
            "Shows your route on the moving map and sends it to ATLAS when connected. Request clearance by radio.";
    }
    /// <summary>
    /// Edits the selected leg when edit is true, or adds a new custom point when it is false. Only
    /// intermediate legs can be edited.
    /// </summary>
    private void EditPlanPoint(bool edit) {
        int index = SelectedLeg();
        if (edit && index < 0) { planOutcome.Text = "Select an intermediate waypoint to edit. Use the airport dropdowns for the endpoints."; return; }
        PlanPoint point = edit ? planLegs[index] : null;
        using (Form dialog = new Form { Text = edit ? "Edit waypoint" : "Custom waypoint", Width = 480, Height = 260, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Brand.Paper, Font = Font })
        {
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, Padding = new Padding(16) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            dialog.Controls.Add(layout); TextBox[] fields = new TextBox[3];
            string[] titles = {"Name", "Latitude (−90 to 90)", "Longitude (−180 to 180)"};
            for (int i=0;i<3;i++) { fields[i] = new TextBox{Dock=DockStyle.Fill, MaxLength=64}; layout.Controls.Add(new Label{Text=titles[i],AutoSize=true},0,i); layout.Controls.Add(fields[i],1,i); }
            // The round-trip format shows the stored coordinates without rounding, so saving
            // without changes keeps the same values.
            if (point != null) { fields[0].Text = point.RouteName; fields[1].Text = point.Lat.ToString("R", CultureInfo.InvariantCulture); fields[2].Text = point.Lon.ToString("R", CultureInfo.InvariantCulture); }
            Button save = Button("Save waypoint", delegate {
                try {
                    // Both fields are parsed with the invariant culture and without thousands
                    // separators, so "42.1234" is accepted and "42,1234" is rejected.
                    double lat, lon; if (!double.TryParse(fields[1].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out lat) || !double.TryParse(fields[2].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out lon)) throw new ArgumentException("Enter decimal coordinates, for example 42.1234.");
                    PlanPoint replacement = PlanPoint.Read(new Dictionary<string,object>{{"name",fields[0].Text.Trim()},{"kind","CUSTOM"},{"latitude",lat},{"longitude",lon}});
                    // An edit replaces the leg in place, while a new point goes through
                    // AddPlanPoint and its 126-leg limit. Setting DialogResult then closes the
                    // dialog.
                    if (edit) { ClearAirwaySelection(); planLegs[index] = replacement; RenderPlan(index); } else AddPlanPoint(replacement);
                    dialog.DialogResult = DialogResult.OK;
                } catch (ArgumentException problem) { MessageBox.Show(dialog,problem.Message,"Waypoint",MessageBoxButtons.OK,MessageBoxIcon.Information); }
            });
            layout.Controls.Add(save,1,3); dialog.AcceptButton = save; dialog.ShowDialog(this);
        }
    }
    /// <summary>
    /// Builds the plan record, schema 1, that is filed, shared, saved to files and read back by
    /// RestorePlan. waypoints holds only the user legs; SID and STAR are stored by Id and the
    /// airports by their Ids.
    /// </summary>
    internal object PlanRecord() {
        if (!(planFrom.SelectedItem is PlanPoint) || !(planTo.SelectedItem is PlanPoint)) throw new ArgumentException("Select departure and destination airports.");
        List<object> points = planLegs.ConvertAll<object>(delegate(PlanPoint p) { return p.Record(); });
        return new { schema=1, dispatch=SheetRecord(), theater=Convert.ToString(planMap.SelectedItem), aircraft=Convert.ToString(planAircraft.SelectedItem),
            origin=((PlanPoint)planFrom.SelectedItem).Id, destination=((PlanPoint)planTo.SelectedItem).Id,
            callsign=NormalizePlanCallsign(planCallsign.Text), sid=SelectedSid==null?"":SelectedSid.Id, star=SelectedStar==null?"":SelectedStar.Id,
            airway=selectedAirway, edge_ids=selectedAirwayEdges, routing_kind=plannedRoutingKind,
            departure_runway=plannedDeparture, arrival_runway=plannedArrival, waypoints=points };
    }
    private object SharedRouteRecord() {
        // Copying the record through the serializer gives a mutable dictionary, so dispatch can be
        // removed without touching the record PlanRecord built.
        Dictionary<string,object> record = Data.Map(Data.Json().DeserializeObject(Data.Json().Serialize(PlanRecord())));
        record.Remove("dispatch");
        return record;
    }
    private void SavePlan() {
        try {
            // PlanRecord runs first, so a plan with missing airports shows its message and never
            // opens the save dialog.
            object record = PlanRecord(); using (SaveFileDialog dialog = new SaveFileDialog { Filter = "ATLAS plan (*.atlasplan)|*.atlasplan", FileName = "My-flight.atlasplan", OverwritePrompt = true }) {
            // Writes UTF-8 without a byte-order mark.
            if (dialog.ShowDialog(this) == DialogResult.OK) { System.IO.File.WriteAllText(dialog.FileName, Data.Json().Serialize(record), new System.Text.UTF8Encoding(false)); planOutcome.Text = "Plan saved. Reopen it here to continue editing."; }
        } } catch (Exception problem) { planOutcome.Text = problem is ArgumentException ? problem.Message : "Could not save this plan."; }
    }
    private void OpenPlan() {
        // Nothing happens until the catalog has loaded, because RestorePlan looks up maps,
        // airports and procedures in it.
        if (planCatalog == null) return;
        using (OpenFileDialog dialog = new OpenFileDialog { Filter = "ATLAS plan (*.atlasplan)|*.atlasplan" })
        if (dialog.ShowDialog(this) == DialogResult.OK) {
            // Files larger than 131072 bytes are rejected before being read.
            try { if (new System.IO.FileInfo(dialog.FileName).Length > 131072) throw new ArgumentException("Plan file is too large.");
                RestorePlan(Data.Json().DeserializeObject(System.IO.File.ReadAllText(dialog.FileName)));
                planOutcome.Text = "Plan reopened. It has not changed your ATC clearance."; }
            catch (Exception problem) { planOutcome.Text = problem is ArgumentException ? problem.Message : "This plan could not be opened."; }
        }
    }
    /// <summary>
    /// Checks the whole record before changing any control. It checks the schema, the map and
    /// aircraft names, the leg count, the routing kind and runways, the airports, the dispatch
    /// details and the procedures. Any failure throws ArgumentException, and the current plan is
    /// left as it was.
    /// </summary>
    internal void RestorePlan(object value) {
        string theater = Data.Str(value, "theater"), aircraft = Data.Str(value, "aircraft");
        object[] points = Data.Rows(Data.Get(value, "waypoints"));
        double? schema = Data.Number(Data.Get(value, "schema"));
        // A missing schema falls back to 0 and is rejected; only a number equal to 1 passes. More
        // than 126 legs are also rejected.
        if (!Equals(schema ?? 0, 1.0) || !planMap.Items.Contains(theater) || !planAircraft.Items.Contains(aircraft) || points.Length > 126) throw new ArgumentException("Unsupported plan format, aircraft or map.");
        string restoredCallsign = NormalizePlanCallsign(Data.Get(value, "callsign"));
        string restoredRouting = Data.Str(value, "routing_kind");
        string restoredDeparture = Data.Str(value, "departure_runway"), restoredArrival = Data.Str(value, "arrival_runway");
        // A routing kind must be empty or ATLAS_CHARTED. In the second case both runways must be
        // 01 to 36 with an optional L, R or C, so "09L" passes and "00" or "37" fail.
        if (restoredRouting != "" && (restoredRouting != "ATLAS_CHARTED"
                || !Regex.IsMatch(restoredDeparture, @"^(0[1-9]|[12][0-9]|3[0-6])[LRC]?$")
                || !Regex.IsMatch(restoredArrival, @"^(0[1-9]|[12][0-9]|3[0-6])[LRC]?$")))
            throw new ArgumentException("Invalid planned route type or runways.");
        List<PlanPoint> restored = new List<PlanPoint>();
        foreach (object row in points) restored.Add(PlanPoint.Read(row));
        PlanPoint origin = null, destination = null;
        // Origin and destination are looked up by Id among the saved map's airports, not the
        // currently selected map.
        foreach (object row in Data.Rows(Data.Get(Data.Get(Data.Get(planCatalog,"maps"),theater),"airports"))) { PlanPoint point=PlanPoint.Read(row); if (point.Id==Data.Str(value,"origin")) origin=point; if (point.Id==Data.Str(value,"destination")) destination=point; }
        if (origin == null || destination == null) throw new ArgumentException("Plan airports are not in this map's catalog.");
        object savedDispatch = Data.Get(value, "dispatch");
        // dispatch may be absent, but when present it must be a dictionary.
        if (savedDispatch != null && !(savedDispatch is Dictionary<string,object>)) throw new ArgumentException("Invalid flight plan details.");
        Dictionary<string,object> dispatch = Data.Map(savedDispatch);
        CheckFlightDetails(dispatch, Enumerable.Select(Data.Rows(Data.Get(Data.Get(Data.Get(planCatalog,"maps"),theater),"airports")), delegate(object p) { return Data.Str(p,"id"); }), destination.Id);
        List<PlanProcedure> procedures = new List<PlanProcedure>();
        foreach (object row in Data.Rows(Data.Get(Data.Get(Data.Get(planCatalog,"maps"),theater),"procedures"))) procedures.Add(PlanProcedure.Read(row));
        PlanProcedure restoredSid = FindSavedProcedure(procedures, Data.Str(value,"sid"), "SID", origin);
        PlanProcedure restoredStar = FindSavedProcedure(procedures, Data.Str(value,"star"), "STAR", destination);
        // The flag is held while the map item is set and then cleared so ChangePlanMap does its
        // full rebuild. It is set again while the aircraft, airports, legs and callsign are filled
        // in, so RenderPlan calls made along the way return early.
        planChanging=true; planMap.SelectedItem=theater; planChanging=false; ChangePlanMap(); planChanging=true; planAircraft.SelectedItem=aircraft;
        foreach (PlanPoint point in planFrom.Items) if (point.Id==origin.Id) planFrom.SelectedItem=point;
        foreach (PlanPoint point in planTo.Items) if (point.Id==destination.Id) planTo.SelectedItem=point;
        // The procedure lists are rebuilt for the restored airports before the saved SID and STAR
        // are selected again.
        RestoreFlightDetails(dispatch); planLegs.AddRange(restored); planCallsign.Text = restoredCallsign; planChanging=false; RefreshProcedureAirports();
        RestoreProcedureChoice(restoredSid, true); RestoreProcedureChoice(restoredStar, false);
        selectedAirway = Data.Str(value,"airway"); selectedAirwayEdges = Data.Rows(Data.Get(value,"edge_ids"));
        plannedRoutingKind = restoredRouting; plannedDeparture = restoredDeparture; plannedArrival = restoredArrival;
        // The saved airway is selected only if it is among the current choices; the field keeps
        // the saved value either way.
        if (airwayChoice.Items.Contains(selectedAirway)) airwayChoice.SelectedItem = selectedAirway;
        // Stored as origin Id and destination Id joined by a slash, for example "A/B".
        lastPlanEndpoints = origin.Id + "/" + destination.Id;
        RenderPlan(); SuggestRouteAsync();
    }
}
}
