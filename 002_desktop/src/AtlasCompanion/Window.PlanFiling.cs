/*
 * Handles route planning for the window. A modal dialog picks a map and two different airports,
 * then requests a briefing plan. The planning catalog is loaded once into the aircraft and map
 * lists. The current plan can be filed, or exported as a DTC cartridge saved to disk. Filing and
 * export follow the same pattern: set planSaving, call UpdatePlanAccess and record generation
 * before awaiting the server. The reply is dropped if the form was disposed, generation moved on
 * or access was withdrawn, and a finally block resets planSaving and refreshes access.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AtlasCompanion
{
    sealed partial class Window : Form
    {
        /// <summary>
        /// Fetches the map-to-airports options before showing anything. Returns null if the owner
        /// was disposed during that fetch, if the dialog was not accepted, or if the owner was
        /// disposed while it was open. Otherwise returns the "plan" value from the brief_plan
        /// reply.
        /// </summary>
        static async Task<object> ShareRoute(Form owner, Client client)
        {
            var options = Data.Map(Data.Get(await client.Json("/api/companion/flights", new { request = "brief_options" }), "maps"));
            if (owner.IsDisposed) return null;
            using (var dialog = new Form { Text = "Share a planned route", Size = new Size(450, 253), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, FormBorderStyle = FormBorderStyle.FixedDialog, BackColor = Brand.Paper })
            {
                // Five rows: three labelled choices, a help row that stretches, and the button
                // row.
                var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5, Padding = new Padding(14) };
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 95));
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                var mapChoice = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, AccessibleName = "Map" };
                var origin = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, DisplayMember = "Value", AccessibleName = "Departure" };
                var destination = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, DisplayMember = "Value", AccessibleName = "Destination" };
                // Each label reuses its combo box's AccessibleName, so that one string is both the
                // screen-reader name and the visible caption.
                var choices = new[] { mapChoice, origin, destination };
                for (var row = 0; row < choices.Length; row++)
                {
                    table.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
                    table.Controls.Add(new Label { Text = choices[row].AccessibleName, Anchor = AnchorStyles.Left, AutoSize = true }, 0, row);
                    table.Controls.Add(choices[row], 1, row);
                }
                var help = new Label { Text = "Uses a suggested route where available. Shared routes are for briefing.", Dock = DockStyle.Fill, ForeColor = Brand.Muted };
                table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                table.Controls.Add(help, 0, 3);
                table.SetColumnSpan(help, 2);
                // The button only closes the dialog with OK; the plan request is sent after
                // ShowDialog returns.
                var send = Button("Share route", (sender, args) => dialog.DialogResult = DialogResult.OK);
                send.Enabled = false;
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
                table.Controls.Add(send, 1, 4);
                // Airport items are key/value pairs, with the key as the identifier and the value
                // as display text. Share is enabled only when both lists have a selection and the
                // keys differ, so picking the same airport twice keeps it disabled.
                Action choose = () => send.Enabled = origin.SelectedItem != null && destination.SelectedItem != null && ((KeyValuePair<string, string>)origin.SelectedItem).Key != ((KeyValuePair<string, string>)destination.SelectedItem).Key;
                origin.SelectedIndexChanged += (sender, args) => choose();
                destination.SelectedIndexChanged += (sender, args) => choose();
                // Switching maps clears both airport lists and refills them from that map's entry
                // in options. Clearing drops the selections, so choose runs again and disables
                // Share.
                mapChoice.SelectedIndexChanged += (sender, args) =>
                {
                    origin.Items.Clear();
                    destination.Items.Clear();
                    foreach (var airport in Data.Map(Data.Get(options, Convert.ToString(mapChoice.SelectedItem))))
                    {
                        var item = new KeyValuePair<string, string>(airport.Key, Convert.ToString(airport.Value));
                        origin.Items.Add(item);
                        destination.Items.Add(item);
                    }
                    choose();
                };
                // Setting SelectedIndex fires the handler above, so the airport lists are filled
                // before the dialog appears. With no maps, both lists stay empty and Share stays
                // disabled.
                foreach (var key in options.Keys.OrderBy(key => key)) mapChoice.Items.Add(key);
                if (mapChoice.Items.Count > 0) mapChoice.SelectedIndex = mapChoice.Items.Contains("Caucasus") ? mapChoice.Items.IndexOf("Caucasus") : 0;
                dialog.Controls.Add(table);
                dialog.AcceptButton = send;
                if (dialog.ShowDialog(owner) != DialogResult.OK || owner.IsDisposed) return null;
                var response = await client.Json("/api/companion/flights", new { request = "brief_plan", map = Convert.ToString(mapChoice.SelectedItem), origin = ((KeyValuePair<string, string>)origin.SelectedItem).Key, destination = ((KeyValuePair<string, string>)destination.SelectedItem).Key });
                return Data.Get(response, "plan");
            }
        }

        /// <summary>
        /// Does nothing when a catalog is already held, a load is in progress, or planning is not
        /// allowed. A failed load leaves planCatalog null, so a later call tries again.
        /// </summary>
        async Task LoadPlanCatalog()
        {
            if (planCatalog != null || catalogLoading || !allowed) return;
            catalogLoading = true;
            try
            {
                try
                {
                    var catalog = await client.Json("/api/companion/planning-catalog", null);
                    // Between this check and the fill below there is no await, so the controls
                    // cannot be disposed partway through.
                    if (IsDisposed || !allowed) return;
                    planCatalog = catalog;
                    // planChanging stays raised while both lists are filled and selected, then it
                    // is lowered and ChangePlanMap is called once.
                    planChanging = true;
                    planAircraft.Items.Add("Current aircraft / no DTC");
                    foreach (var entry in Data.Map(Data.Get(catalog, "aircraft_capacity"))) planAircraft.Items.Add(entry.Key);
                    foreach (var entry in Data.Map(Data.Get(catalog, "maps"))) planMap.Items.Add(entry.Key);
                    // Falls back to index 0, the "Current aircraft / no DTC" entry added first,
                    // when the aircraft model is not in the catalog.
                    planAircraft.SelectedIndex = planAircraft.Items.Contains(Data.Str(view.Aircraft, "model")) ? planAircraft.Items.IndexOf(Data.Str(view.Aircraft, "model")) : 0;
                    // If the catalog has no maps, Items[0] throws and the catch below empties both
                    // lists.
                    planMap.SelectedItem = planMap.Items.Contains("Caucasus") ? "Caucasus" : planMap.Items[0];
                    planChanging = false;
                    ChangePlanMap();
                }
                catch
                {
                    // Resetting planCatalog to null is what lets the guard at the top allow a
                    // retry.
                    planCatalog = null; if (!IsDisposed) { planAircraft.Items.Clear(); planMap.Items.Clear(); }
                    if (!IsDisposed) planOutcome.Text = "Could not load airports. Reopen Plan a route to retry.";
                }
            }
            finally
            {
                // Runs on every exit, including the early return after the await, so a later load
                // is never blocked.
                catalogLoading = false;
                planChanging = false;
            }
        }

        /// <summary>
        /// Lets event wiring start FilePlan, which returns a Task.
        /// </summary>
        async void UsePlan()
        {
            await FilePlan();
        }

        async Task FilePlan()
        {
            if (!allowed)
            {
                planOutcome.Text = planningAccessMessage;
                procedureInfo.Text = planOutcome.Text;
                return;
            }
            // planSaving blocks a second submission while one is in flight.
            if (planSaving) return;
            planSaving = true;
            UpdatePlanAccess();
            var started = generation;
            try
            {
                try
                {
                    var record = PlanRecord();
                    // The record is serialized before sending, so that after the await it can be
                    // compared with a fresh serialization of the current form. This shows whether
                    // the user edited the plan while the request was pending.
                    var sent = Data.Json().Serialize(record);
                    var result = await client.Json("/api/companion/file-plan", record);
                    if (IsDisposed || started != generation || !allowed) return;
                    var unchanged = false;
                    // If the current edits no longer build a record, the ArgumentException leaves
                    // unchanged false and the "previous route" message is shown.
                    try { unchanged = sent == Data.Json().Serialize(PlanRecord()); }
                    catch (ArgumentException) { }
                    planOutcome.Text = unchanged ? Data.Str(result, "message") : "The previous route was submitted. Your new edits have not been sent; review and use the updated route.";
                    procedureInfo.Text = planOutcome.Text;
                }
                catch (Exception error)
                {
                    if (!IsDisposed)
                    {
                        // Messages from PlanRequestException and ArgumentException are shown
                        // verbatim; any other failure gets the generic connection message.
                        planOutcome.Text = error is PlanRequestException || error is ArgumentException ? error.Message : "Could not send your plan. Check the connection and try Use this route again.";
                        procedureInfo.Text = planOutcome.Text;
                        if (error is ArgumentException)
                        {
                            // For validation errors, this switches to tab index 2, reveals the
                            // optional details and picks a field from keywords in the message. The
                            // first match wins, checked in the order groundspeed, altitude,
                            // departure, endurance. For example, "Altitude too high" focuses
                            // altitude_ft; a message with none of these keywords focuses nothing.
                            planValidationMessage = error.Message;
                            planningTabs.SelectedIndex = 2;
                            optionalFlightDetails.Visible = true;
                            optionalDetailsToggle.Text = "− Hide optional details";
                            var lower = error.Message.ToLowerInvariant();
                            var field = lower.Contains("groundspeed") ? "speed_kt" : lower.Contains("altitude") ? "altitude_ft" : lower.Contains("departure") ? "departure_z" : lower.Contains("endurance") ? "endurance" : null;
                            if (field != null)
                            {
                                sheetFields[field].Focus();
                                sheetFields[field].SelectAll();
                            }
                        }
                    }
                }
            }
            finally
            {
                planSaving = false;
                if (!IsDisposed) UpdatePlanAccess();
            }
        }

        /// <summary>
        /// The export button's enabled state is the gate here, rather than a planSaving check.
        /// </summary>
        async Task ExportDtc()
        {
            if (!export.Enabled) return;
            planSaving = true;
            UpdatePlanAccess();
            var started = generation;
            try
            {
                try
                {
                    // Each point of the full plan is sent as its route name with latitude and
                    // longitude.
                    var points = FullPlan().ConvertAll(point => new { name = point.RouteName, lat = point.Lat, lon = point.Lon });
                    var result = await client.Json("/api/companion/plan-dtc", new { aircraft = Convert.ToString(planAircraft.SelectedItem), map = Convert.ToString(planMap.SelectedItem), from = ((PlanPoint)planFrom.SelectedItem).Ident, to = ((PlanPoint)planTo.SelectedItem).Ident, waypoints = points });
                    if (IsDisposed || started != generation || !allowed) return;
                    // Any status other than PLANNED_NOT_CLEARED raises IOException, which ends in
                    // the generic export message.
                    if (Data.Str(result, "status") != "PLANNED_NOT_CLEARED") throw new IOException("Invalid planner response.");
                    // A warning about fixed positions is added when a SID or STAR is selected.
                    var procedureNote = SelectedSid != null || SelectedStar != null ? "This cartridge contains FIXED POSITIONS ONLY. Altitude, speed, heading, arc and vector instructions are not encoded. Follow the selected procedure instructions separately.\n\n" : "";
                    // Cancelling returns before any file dialog opens; the finally block still
                    // clears planSaving.
                    if (MessageBox.Show(this, "Importing this planned cartridge in DCS: " + Data.Str(result, "note") + "\n\n" + procedureNote + "Save a separate DTC file?", "Planned route", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk) != DialogResult.OK) return;
                    using (var save = new SaveFileDialog { Filter = "DCS cartridge (*.dtc)|*.dtc", FileName = "ATLAS-Planned-Route.dtc", OverwritePrompt = true })
                    {
                        if (save.ShowDialog(this) == DialogResult.OK)
                        {
                            // UTF8Encoding(false) writes the cartridge without a byte-order mark.
                            File.WriteAllText(save.FileName, Data.Str(result, "content"), new UTF8Encoding(false));
                            planOutcome.Text = "DTC saved. Import it manually in DCS when ready.";
                        }
                    }
                }
                catch (Exception error)
                {
                    // Only ArgumentException and AccessException messages are shown as they are;
                    // any other failure, including the IOException above, gets the generic text.
                    if (!IsDisposed) planOutcome.Text = error is ArgumentException || error is AccessException ? error.Message : "Could not export. Check waypoint capacity and your Premium connection.";
                }
            }
            finally
            {
                planSaving = false;
                if (!IsDisposed) UpdatePlanAccess();
            }
        }

        /// <summary>
        /// Lets event wiring start ConnectAirway.
        /// </summary>
        async void ReconnectAirway()
        {
            await ConnectAirway();
        }
    }
}
