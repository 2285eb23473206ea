/*
 * Builds and drives the route-planning side of the main window: a tab set holding the waypoint
 * editor, a map page with a sidebar, and a dispatch page, all editing one shared plan. The sidebar
 * asks a route service for a suggestion, guarded by a revision counter so only the newest request
 * may update the screen, and applying a suggestion rewrites the procedure choices and legs
 * together. Runway and SID/STAR combo boxes are rebuilt from the selected map's catalog, with a
 * filtering flag that stops their change events from firing again during a rebuild. The map canvas
 * is fed from the same state and refit whenever the map tab is shown. Small helper types package a
 * flight and its JSON form, and Net.Get hands back a task that has already failed with an
 * IOException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AtlasCompanion {
internal sealed partial class Window : Form {
    /// <summary>
    /// Only picks the wording of fallback messages when a suggestion is refused or fails; nothing
    /// else here reads it.
    /// </summary>
    private readonly bool dev;
    /// <summary>
    /// Builds a new wrapper on every read, so each use looks up the selected map's metadata again
    /// instead of holding a cached copy.
    /// </summary>
    private PlanMap selectedPlanMap { get { return new PlanMap { Meta = Data.Map(SelectedPlanMap()) }; } }

    private void SetupPlanningMap(Control editor) {
        // There is one plan, one route and one waypoint list. The map merely
        // shows the same state; it is never a second planner that can disagree.
        planPage.Controls.Remove(editor);
        // The editor moves into the first tab, so from here on the tab control owns it.
        planPage.Controls.Add(planningTabs);

        // Tab order is relied on later: index 0 is the waypoint editor, 1 is the map and 2 is the
        // dispatch page added further down.
        TabPage waypointPage = new TabPage("Waypoints");
        waypointPage.Controls.Add(editor);
        planningTabs.TabPages.Add(waypointPage);
        TabPage mapPage = new TabPage("Map & route"); planningTabs.TabPages.Add(mapPage);

        // The sidebar scrolls because its stack of rows can be taller than the window; the
        // single-column shell inside grows to fit its content.
        Panel sidebar = new Panel { Dock = DockStyle.Left, Width = 350, AutoScroll = true, BackColor = Brand.Paper };
        TableLayoutPanel shell = new TableLayoutPanel {
            Dock = DockStyle.Top, ColumnCount = 1, AutoSize = true, Padding = new Padding(10)
        };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); sidebar.Controls.Add(shell);
        // Appends one row to the shell: a negative height gives an AutoSize row, any other value a
        // fixed height in pixels. For example add(x, -1) sizes to content while add(x, 30) is
        // always 30 pixels.
        Action<Control, int> add = delegate(Control control, int height) {
            shell.RowCount++; shell.RowStyles.Add(new RowStyle(height < 0 ? SizeType.AutoSize : SizeType.Absolute, height < 0 ? 0 : height));
            control.Dock = DockStyle.Fill; shell.Controls.Add(control, 0, shell.RowCount - 1);
        };
        add(PlanHeading("Suggested route"), 30);
        add(
            RouteSuggestionControls(true),138);
        // Hidden at first; the toggle button below shows and hides this block of runway, procedure
        // and airway controls.
        manualRouteControls = new Panel { Dock = DockStyle.Top, Height = 310, Visible = false };
        TableLayoutPanel routeOptions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 10 };
        routeOptions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        int rowIndex = 0;
        // Each control takes its own fixed 31-pixel row in this order, so the panel's 310-pixel
        // height fits exactly these ten rows.
        foreach (Control row in new Control[] {
            procedureOrigin, sidRunway, sidChoice, procedureDestination, starRunway, starChoice,
            new Label{ Text = "Connect via a published airway", AutoSize = true }, airwayChoice,
            Button("Connect selected airway", async delegate(object s, EventArgs ev) { await ConnectAirwayAsync(); }),
            Secondary(Button("Edit / add waypoints", delegate(object s, EventArgs ev) { planningTabs.SelectedIndex = 0; }))
        }) {
            routeOptions.RowStyles.Add(new RowStyle(SizeType.Absolute, 31));
            row.Dock = DockStyle.Fill;
            routeOptions.Controls.Add(row, 0, rowIndex++);
        }
        manualRouteControls.Controls.Add(routeOptions);
        manualRouteToggle = Secondary(Button("+ Customize route (optional)",
            delegate(object s, EventArgs ev) {
                // Flipping visibility and relabelling the toggle together keeps its text in step
                // with what is shown.
                manualRouteControls.Visible = !manualRouteControls.Visible;
                manualRouteToggle.Text = manualRouteControls.Visible ? "− Hide route options" : "+ Customize route (optional)";
            }));
        // The options block gets an AutoSize row so the shell reflows when it is shown or hidden.
        add(manualRouteToggle, 36); add(manualRouteControls, -1);
        sidRunway.AccessibleName = "Departure runway"; sidChoice.AccessibleName = "SID and transition";
        starRunway.AccessibleName = "Arrival runway"; starChoice.AccessibleName = "STAR and transition";
        airwayChoice.AccessibleName = "Published airway";
        add(PlanHeading("On the map"), 30);
        FlowLayoutPanel layers = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        // Each checkbox handler captures its own name, because a foreach variable is fresh on
        // every pass, and that name picks which canvas layer it switches.
        foreach (string name in new string[] { "Fixes", "SIDs", "STARs", "Airways" }) {
            CheckBox layer = new CheckBox { Text = name, Checked = true, AutoSize = true };
            layer.CheckedChanged += delegate(object s, EventArgs ev) {
                if (name == "Fixes") planningCanvas.ShowFixes = layer.Checked;
                else if (name == "SIDs") planningCanvas.ShowSids = layer.Checked;
                else if (name == "STARs") planningCanvas.ShowStars = layer.Checked;
                else planningCanvas.ShowAirways = layer.Checked;
                // The canvas flags only matter on the next paint, so a redraw is requested
                // straight away.
                planningCanvas.Invalidate();
            };
            layers.Controls.Add(layer);
        }
        add(layers, 30);
        FlowLayoutPanel viewControls = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        viewControls.Controls.Add(Secondary(Button("Fit route", delegate(object s, EventArgs ev) { FitPlanningMap(); })));
        // The zoom steps are inverses, 1.4 and 1/1.4, so one press of + followed by − returns to
        // the same scale.
        viewControls.Controls.Add(Secondary(Button("+", delegate(object s, EventArgs ev) { planningCanvas.Zoom(1.4); })));
        viewControls.Controls.Add(Secondary(Button("−", delegate(object s, EventArgs ev) { planningCanvas.Zoom(1 / 1.4); })));
        viewControls.Controls.Add(Secondary(Button("Symbols", delegate(object s, EventArgs ev) { ChartSymbols.Legend(this); })));
        // The two text buttons get 86 pixels and the single-symbol + and − buttons 44, all 30
        // pixels tall.
        foreach (Control b in viewControls.Controls) {
            b.AutoSize = false;
            b.Width = (b.Text == "Symbols" || b.Text == "Fit route") ? 86 : 44; b.Height = 30;
        }
        add(viewControls, 38);
        procedureInfo.Font = Brand.BodyFont(10);
        add(procedureInfo, 100);
        // Copies the selected point as a plain FIX entry, keeping its id, names and position, so
        // it joins the plan as an enroute waypoint whatever kind it was on the map.
        addMapFix = Secondary(Button("Add selected fix", delegate(object s, EventArgs ev) {
            if (planningCanvas.Selected == null) return;
            PlanPoint p = planningCanvas.Selected;
            AddPlanPoint(new PlanPoint { Id = p.Id, Name = p.Name, Ident = p.Ident, Kind = "FIX", Lat = p.Lat, Lon = p.Lon });
            planOutcome.Text = p.RouteName + " added. Open Waypoints to reorder or remove it."; }));
        // Stays disabled until a point is chosen on the map or in the fix list.
        addMapFix.Enabled = false;
        add(addMapFix, 34);
        add(CallsignControls(mapCallsign), 34);
        FlowLayoutPanel transfer = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
        transfer.Controls.Add(Secondary(Button("Save plan…", delegate(object s, EventArgs ev) { SavePlan(); })));
        transfer.Controls.Add(Secondary(Button("Open plan…", delegate(object s, EventArgs ev) { OpenPlan(); })));
        // Flight buttons are added only when multiplayer flights are on, before the colour reset
        // below so they share the same back colour.
        if (multiplayerFlights) AddFlightButtons(transfer);
        foreach (Control b in transfer.Controls) b.BackColor = System.Drawing.SystemColors.Control;
        add(transfer, -1);
        mapPage.Controls.Add(planningCanvas); mapPage.Controls.Add(sidebar);
        // Choosing an airway only highlights it on the canvas; adding it to the plan waits for the
        // Connect button.
        airwayChoice.SelectedIndexChanged += delegate(object s, EventArgs ev) {
            planningCanvas.HighlightAirway = Convert.ToString(airwayChoice.SelectedItem); planningCanvas.Invalidate();
        };
        // SelectedIndexChanged refilters the procedure lists for any index change, including ones
        // made in code, while SelectionChangeCommitted fires only when the user picks a runway and
        // is what marks it chosen and requests a new suggestion.
        sidRunway.SelectedIndexChanged += delegate(object s, EventArgs ev) { FilterProcedureChoices(true); };
        starRunway.SelectedIndexChanged += delegate(object s, EventArgs ev) { FilterProcedureChoices(false); };
        sidRunway.SelectionChangeCommitted += delegate(object s, EventArgs ev) { departureRunwayChosen = true; SuggestRouteAsync(); };
        starRunway.SelectionChangeCommitted += delegate(object s, EventArgs ev) { arrivalRunwayChosen = true; SuggestRouteAsync(); };
        sidChoice.SelectedIndexChanged += delegate(object s, EventArgs ev) { ProcedureChanged(true); };
        starChoice.SelectedIndexChanged += delegate(object s, EventArgs ev) { ProcedureChanged(false); };
        // The Add button follows plan access rather than just whether something is selected. The
        // info panel shows position to six decimal places with invariant culture, so a dot is
        // always the decimal separator.
        planningCanvas.PointSelected = delegate(PlanPoint p) { addMapFix.Enabled = allowed;
            procedureInfo.Text = p.RouteName + "\n" + p.Name + "\n" + p.Kind + "\n\n" +
            p.Lat.ToString("0.000000", CultureInfo.InvariantCulture) + ", " +
            p.Lon.ToString("0.000000", CultureInfo.InvariantCulture) + "\n\nChoose Add selected fix to include it in your route."; };
        // A procedure clicked on the map is pushed into the matching combo box, which then runs
        // ProcedureChanged as if the user had picked it.
        planningCanvas.ProcedureSelected = delegate(PlanProcedure p) {
            ComboBox box = p.Kind == "SID" ? sidChoice : starChoice; box.SelectedItem = p;
        };
        // Items that are not PlanPoint, such as placeholder entries, are ignored.
        planFix.SelectedIndexChanged += delegate(object s, EventArgs ev) {
            PlanPoint point = planFix.SelectedItem as PlanPoint; if (point == null) return;
            planningCanvas.Selected = point; if (addMapFix != null) addMapFix.Enabled = allowed;
            // The map is only recentred while a search is active, so browsing the plain list does
            // not pan the view.
            if (planSearch.Text.Trim() != "")
                planningCanvas.CenterPoint(new Geo { Lat = point.Lat, Lon = point.Lon, Name = point.RouteName }, 3000);
            planningCanvas.Invalidate();
        };
        planPage.Controls.Add(PlannerHeader());
        planPage.Controls.Add(PlannerFooter());
        planningTabs.TabPages.Add(DispatchPage());
        planningTabs.SelectedIndexChanged += delegate(object s, EventArgs ev) {
            // On reaching the dispatch page, every panel on it is scrolled back to the top.
            if (planningTabs.SelectedIndex == 2) {
                foreach (Control child in planningTabs.TabPages[2].Controls) {
                    Panel scroller = child as Panel; if (scroller != null) scroller.AutoScrollPosition = System.Drawing.Point.Empty;
                }
            }
            // The flight sheet and access state are refreshed on every tab change; the map is
            // rebuilt and fitted only when the map tab is the one selected.
            RefreshFlightSheet(); UpdatePlanAccess();
            if (planningTabs.SelectedIndex == 1) { UpdatePlanningMap(); FitPlanningMap(); }
        };
        // Opens on the map tab; when this changes the selected index the handler above runs and
        // builds and fits the map.
        planningTabs.SelectedIndex = 1;
    }

    /// <summary>
    /// Builds one suggestion block, a message row over a 36-pixel button row, and registers its
    /// label and buttons in the shared lists so ShowRouteSuggestion updates every copy at once.
    /// </summary>
    private Control RouteSuggestionControls(bool vertical = false) {
        TableLayoutPanel box = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
        box.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        box.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        box.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        Label message = new Label {
            Dock = DockStyle.Fill, ForeColor = Brand.Ink,
            Text = planningAccessMessage, TextAlign = System.Drawing.ContentAlignment.MiddleLeft
        };
        // Clicking the message applies the suggestion too, but only when access is allowed and a
        // suggestion is loaded.
        message.Click += delegate(object sender, EventArgs ev) { if (allowed && routeSuggestion != null) ApplyRouteSuggestion(); };
        FlowLayoutPanel actions = new FlowLayoutPanel {
            Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty
        };
        Button apply = Button("Apply suggestion", delegate(object sender, EventArgs ev) { ApplyRouteSuggestion(); });
        // Apply starts disabled; ShowRouteSuggestion enables it once a route arrives.
        apply.AutoSize = false; apply.Width = 145; apply.Height = 31; apply.Enabled = false;
        Button retry = Secondary(Button("Refresh", delegate(object sender, EventArgs ev) { SuggestRouteAsync(); }));
        retry.Enabled = false;
        Button account = Button("Sign in", delegate(object sender, EventArgs ev) { if (signIn != null) signIn(); });
        account.Visible = false;
        actions.Controls.Add(apply); actions.Controls.Add(retry); actions.Controls.Add(account);
        box.Controls.Add(message, 0, 0); box.Controls.Add(actions, 0, 1);
        routeSuggestionLabels.Add(message); routeSuggestionButtons.Add(apply);
        routeRetryButtons.Add(retry); routeAccountButtons.Add(account);
        return box;
    }

    /// <summary>
    /// Stores the route, or null to clear it, then sets every registered label and button from that
    /// and from access. Apply and the hand cursor need both access and a route; Refresh is shown
    /// whenever access is allowed but enabled only when both airports are chosen.
    /// </summary>
    private void ShowRouteSuggestion(string text, object route = null) {
        routeSuggestion = route;
        foreach (Label label in routeSuggestionLabels) {
            label.Text = text;
            label.Cursor = allowed && route != null ? Cursors.Hand : Cursors.Default;
        }
        foreach (Button button in routeSuggestionButtons) button.Enabled = allowed && route != null;
        foreach (Button button in routeRetryButtons) {
            button.Visible = allowed;
            button.Enabled = allowed && planFrom.SelectedItem is PlanPoint && planTo.SelectedItem is PlanPoint;
        }
        // Sign in appears only when access is denied and the current message starts with "Sign in"
        // (ordinal comparison, so case must match).
        foreach (Button button in routeAccountButtons)
            button.Visible = !allowed && planningAccessMessage.StartsWith("Sign in", StringComparison.Ordinal);
    }

    private void SuspendPlanning(string message) {
        // Raising the revision first makes any request still running see that it is stale and drop
        // its result.
        routeSuggestionRevision++; planningAccessMessage = message; ShowRouteSuggestion(message, null); UpdatePlanAccess();
    }

    /// <summary>
    /// Async void, so it runs fire-and-forget from event handlers. The revision taken here is
    /// checked after each await; if another refresh or SuspendPlanning has run since, this call
    /// returns without touching the screen.
    /// </summary>
    private async void RefreshRouteSuggestion() {
        int revision = ++routeSuggestionRevision;
        // The old suggestion is dropped straight away so Apply cannot use it while a new one
        // loads.
        routeSuggestion = null;
        PlanPoint from = planFrom.SelectedItem as PlanPoint, to = planTo.SelectedItem as PlanPoint;
        if (!allowed) {
            planningAccessMessage = "Official airac+ required for suggested routes";
            ShowRouteSuggestion(planningAccessMessage, null); return;
        }
        if (from == null || to == null) {
            planningAccessMessage = "Select departure and arrival airports to generate a route suggestion."; ShowRouteSuggestion(planningAccessMessage, null); return;
        }
        ShowRouteSuggestion("Loading official airac+ route data…", null);
        try {
            // Destination is filled in only when the arrival ident is one of the selected map's
            // airports; otherwise it stays empty.
            Flight flight = new Flight { Origin = from.Ident };
            foreach (object v in Data.Rows(Data.Get(SelectedPlanMap(), "airports")))
                if (Data.Str(v, "ident") == to.Ident) flight.Destination = to.Ident;
            // Current legs are sent as the route so the service can see what is already planned.
            foreach (PlanPoint p in planLegs) {
                flight.Route.Add(new Geo { Lat = p.Lat, Lon = p.Lon, Name = p.RouteName });
            }
            // If the map's country converts to null, an empty string is used instead.
            FlightSheet sheet = new FlightSheet(Convert.ToString(selectedPlanMap.Meta["country"]) ?? "");
            sheet.Use(flight);
            // Latitude and longitude are rounded to five places and written with invariant
            // culture, and every value is URL-escaped, including the whole sheet JSON.
            Task<object> load = Net.Get("/api/app/flight-planning/suggestion?from=" + Uri.EscapeDataString(from.Ident)
                + "&to=" + Uri.EscapeDataString(to.Ident) + "&lat=" + Math.Round(from.Lat, 5).ToString(CultureInfo.InvariantCulture)
                + "&lon=" + Math.Round(from.Lon, 5).ToString(CultureInfo.InvariantCulture) + "&sheet=" + Uri.EscapeDataString(sheet.Json()));
            // Waits up to 15 seconds. If the request is still running, a stale caller returns
            // silently and a current one shows the timeout message; the task itself is not
            // cancelled.
            if (load != await Task.WhenAny(load, Task.Delay(15000))) {
                if (revision != routeSuggestionRevision) return;
                planningAccessMessage = "Route data are taking longer than expected. Choose Refresh or retry in a moment.";
                ShowRouteSuggestion(planningAccessMessage, null); return;
            }
            if (revision != routeSuggestionRevision) return;
            // Reading Result on a faulted task throws an AggregateException, which the catch below
            // turns into the unavailable message.
            object response = load.Result, route = Data.Get(response, "route");
            if (!Data.Bool(response, "authorized") || route == null) {
                // The stored access message and the text shown can differ here: the label shows
                // the service's own message, or a default when it sent none.
                planningAccessMessage = dev ? "The published route is unavailable; Atlas is showing its offline planning path." : "Official airac+ required for suggested routes";
                ShowRouteSuggestion(Data.Str(response, "message", "No suggestion is available for the current data."), null); return;
            }
            // Only a response that is authorized and carries a route reaches this point; the
            // summary and note are joined with " - " for display.
            routeSuggestion = route;
            ShowRouteSuggestion(Data.Str(route, "summary", "Suggested route") + " - " + Data.Str(route, "note", ""), route);
        } catch (Exception ex) {
            // A late failure from an older request is ignored so it cannot overwrite a newer
            // result.
            if (revision != routeSuggestionRevision) return;
            planningAccessMessage = dev ? "Connect to a data authority to refresh route suggestions."
                : "Route suggestions are temporarily unavailable (" + ex.Message + ")";
            ShowRouteSuggestion(planningAccessMessage, null);
        }
    }

    /// <summary>
    /// Does nothing unless a suggestion is loaded, both airports are chosen and access is allowed.
    /// </summary>
    private void ApplyRouteSuggestion() {
        object suggestion = routeSuggestion; PlanPoint from = planFrom.SelectedItem as PlanPoint, to = planTo.SelectedItem as PlanPoint;
        if (suggestion == null || from == null || to == null || !allowed) return;
        try {
            // FindSavedProcedure returns null for an empty id and throws ArgumentException when an
            // id is given but not found for that airport, which lands in the catch below.
            PlanProcedure sid = FindSavedProcedure(planProcedures, Data.Str(suggestion, "sid"), "SID", from);
            PlanProcedure star = FindSavedProcedure(planProcedures, Data.Str(suggestion, "star"), "STAR", to);
            bool authoritative = Data.Str(suggestion, "routing_kind") == "ATLAS_CHARTED";
            // A charted suggestion must name neither a SID nor a STAR, while any other must name
            // both; any other mix is rejected as a mismatch.
            if (authoritative ? (sid != null || star != null) : (sid == null || star == null)) throw new ArgumentException();
            // Waypoints are all read before anything is changed, so a bad point leaves the current
            // plan as it was.
            List<PlanPoint> suggestedLegs = new List<PlanPoint>();
            foreach (object point in Data.Rows(Data.Get(suggestion, "waypoints"))) suggestedLegs.Add(PlanPoint.Read(point));
            // Confirmation is asked only when there is something to replace: a chosen procedure or
            // at least one leg.
            if (SelectedSid != null || SelectedStar != null || planLegs.Count > 0) {
                if (MessageBox.Show(this, "Replace the current plan with the suggested route?", "Apply suggestion", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            }
            // planChanging is held for the whole rewrite so RefreshProcedureAirports skips itself;
            // the finally block resets it even if a step throws.
            planChanging = true; try {
                RestoreProcedureChoice(sid, true); RestoreProcedureChoice(star, false);
                planLegs.Clear();
                planLegs.AddRange(suggestedLegs);
                selectedAirway = Data.Str(suggestion, "airway"); selectedAirwayEdges = Data.Rows(Data.Get(suggestion, "edge_ids"));
                // The planned departure, arrival and routing kind are kept only for charted
                // suggestions and blanked for the rest.
                plannedRoutingKind = authoritative ? "ATLAS_CHARTED" : "";
                plannedDeparture = authoritative ? Data.Str(suggestion, "dep") : "";
                plannedArrival = authoritative ? Data.Str(suggestion, "arr") : "";
            }
            finally { planChanging = false; } RenderPlan(-1); planningTabs.SelectedIndex = 1; FitPlanningMap();
            planOutcome.Text = "Suggestion applied. Review route when you are ready.";
            // Charted routes show the service's note; others show the SID details and then the
            // STAR details, separated by a blank line.
            procedureInfo.Text = authoritative ? Data.Str(suggestion, "note")
                : (SelectedSid == null ? "" : SelectedSid.Details()) + "\r\n\r\n" + (SelectedStar == null ? "" : SelectedStar.Details());
        } catch (ArgumentException) {
            ShowRouteSuggestion("This suggestion no longer matches the available procedures.", null);
        }
    }

    /// <summary>
    /// Searches the selected airway's fixes for the departure airport's position. A match followed
    /// by another fix puts that next fix at the front of the legs, while the last candidate fix,
    /// named direct, is centred on the map for the user to add by hand.
    /// </summary>
    private async Task ConnectAirway() {
        // Without access it only refreshes the locked state.
        if (!allowed) { UpdatePlanAccess(); return; }
        object ways = selectedPlanMap.Meta["airways"];
        object edge = null, direct = null; PlanPoint origin = planFrom.SelectedItem as PlanPoint, destination = planTo.SelectedItem as PlanPoint; int index = -1;
        foreach (object way in Data.Rows(Data.Get(ways, "airways"))) {
            // Only the airway whose text matches the current choice is walked.
            if (Convert.ToString(way) != Convert.ToString(airwayChoice.SelectedItem)) continue;
            foreach (object fix in Data.Rows(way)) {
                // index counts the fixes visited until edge is set, so afterwards index + 1 points
                // at the fix after the origin.
                if (edge == null) index++;
                // A fix that matches the origin's name and position clears edge, so the check
                // below can choose it again.
                if (origin != null && Data.Str(fix, "name") == origin.Name && (double)fix.Get("lat") == origin.Lat && (double)fix.Get("lon") == origin.Lon) edge = null;
                // direct takes the first fix visited and is then replaced by any fix lying exactly
                // on the origin's coordinates.
                if (origin != null && (direct == null || (double)fix.Get("lat") == origin.Lat && (double)fix.Get("lon") == origin.Lon)) direct = fix;
                // edge is set only when a fix sits on the origin and at least one fix follows it;
                // for a 4-fix airway, a match at index 3 is skipped because 3 + 1 is not below 4.
                if (edge == null && origin != null && (double)fix.Get("lat") == origin.Lat && (double)fix.Get("lon") == origin.Lon && index + 1 < ((object[])way).Length) edge = way;
                // Once a candidate is held, reaching the destination's position ends the walk of
                // this airway.
                if (direct != null && destination != null && (double)fix.Get("lat") == destination.Lat && (double)fix.Get("lon") == destination.Lon) break;
            }
        }
        if (edge != null) {
            object next = ((object[])edge)[index + 1]; PlanPoint p = new PlanPoint {
                Kind = "FIX", Ident = Data.Str(next, "name"), Name = Data.Str(next, "name"), Lat = (double)next.Get("lat"), Lon = (double)next.Get("lon")
            }; p.Id = p.Kind + ":" + p.Name + ":" + p.Lat + ":" + p.Lon; p.EnsureSearchText(); planLegs.Insert(0, p);
        }
        // When a fix was found the view centres on it at 7000 and returns, so the fit below is
        // reached only when there is an edge but no such fix.
        if (direct != null) {
            planSearch.Clear(); RenderPlan(-1); planningTabs.SelectedIndex = 1;
            planningCanvas.CenterPoint(new Geo { Lat = (double)direct.Get("lat"), Lon = (double)direct.Get("lon"), Name = Data.Str(direct, "name") }, 7000);
            planOutcome.Text = "Centered " + Data.Str(direct, "name") + " on " + Convert.ToString(airwayChoice.SelectedItem) + ". Use Add selected fix to include it."; return;
        }
        if (edge != null) { planSearch.Clear(); RenderPlan(-1); planningTabs.SelectedIndex = 1; FitPlanningMap(); }
    }

    /// <summary>
    /// Clears both the chosen airway and the planned charted-route details; the procedure and
    /// runway handlers call it on every change, so any manual edit drops a charted route.
    /// </summary>
    private void ClearAirwaySelection() {
        selectedAirway = ""; selectedAirwayEdges = new object[0];
        plannedRoutingKind = ""; plannedDeparture = ""; plannedArrival = "";
    }

    /// <summary>
    /// Reloads everything that depends on the selected map: procedures, airways, fixes and
    /// airports, then rebuilds the runway lists and refits the view.
    /// </summary>
    private void LoadMapProcedures() {
        planProcedures.Clear();
        foreach (object p in Data.Rows(Data.Get(SelectedPlanMap(), "procedures"))) planProcedures.Add(PlanProcedure.Read(p));
        ClearAirwaySelection(); planningCanvas.Airways = Data.Rows(Data.Get(SelectedPlanMap(), "airways"));
        airwayChoice.Items.Clear();
        // A SortedSet drops duplicate airway names and sorts the rest, and the first name is
        // preselected when there is one.
        SortedSet<string> ways = new SortedSet<string>(); foreach (object w in planningCanvas.Airways) ways.Add(Data.Str(w, "airway"));
        foreach (string w in ways) airwayChoice.Items.Add(w); if (airwayChoice.Items.Count > 0) airwayChoice.SelectedIndex = 0;
        // Airports on the canvas are copied from the departure list, so both pickers and the map
        // show the same set.
        planningCanvas.Fixes = planNavigation; planningCanvas.Airports = new List<PlanPoint>(); foreach (PlanPoint p in planFrom.Items) planningCanvas.Airports.Add(p);
        // The map selection is cleared and the Add button disabled, since a point from the old map
        // no longer applies.
        planningCanvas.Selected = null; if (addMapFix != null) addMapFix.Enabled = false; RefreshProcedureAirports(); FitPlanningMap();
    }

    private void RefreshProcedureAirports() {
        // Skipped while a suggestion is being applied, so the procedure choices being restored are
        // not wiped.
        if (planChanging) return;
        RefreshProcedureAirport(true); RefreshProcedureAirport(false);
    }

    /// <summary>
    /// Rebuilds one side's runway and procedure lists for the chosen airport. The runway box's Tag
    /// remembers the airport id already loaded, so choosing the same airport again changes nothing.
    /// </summary>
    private void RefreshProcedureAirport(bool departure) {
        PlanPoint airport = (departure ? planFrom : planTo).SelectedItem as PlanPoint;
        ComboBox runway = departure ? sidRunway : starRunway, procedures = departure ? sidChoice : starChoice;
        string airportId = airport == null ? "" : airport.Id;
        if (Convert.ToString(runway.Tag) == airportId) return; runway.Tag = airportId;
        // A new airport resets the flag that records a runway picked by the user.
        if (departure) departureRunwayChosen = false; else arrivalRunwayChosen = false;
        // The filtering flag stops the change events from these clears and selections from
        // filtering again halfway through the rebuild.
        filteringProcedures = true; runway.Items.Clear(); procedures.Items.Clear(); procedures.Items.Add("None / direct"); procedures.SelectedIndex = 0;
        SortedSet<string> runways = new SortedSet<string>();
        if (airport != null) {
            foreach (object a in Data.Rows(Data.Get(SelectedPlanMap(), "airports")))
                if (Data.Str(a, "id") == airport.Id) foreach (object r in Data.Rows(Data.Get(a, "runways"))) runways.Add(Data.Text(r));
            foreach (PlanProcedure p in planProcedures)
                if (p.Airport == airport.Ident && p.Kind == (departure ? "SID" : "STAR")) runways.Add(p.Runway);
        }
        foreach (string name in runways) runway.Items.Add(name);
        if (runway.Items.Count > 0) runway.SelectedIndex = 0;
        (departure ? procedureOrigin : procedureDestination).Text =
            (departure ? "SID · " : "STAR · ") + (airport == null ? "Choose an airport above" : airport.ToString());
        // With the lists built and the flag lowered, the procedures are filtered once for the
        // first runway.
        filteringProcedures = false; FilterProcedureChoices(departure);
    }

    /// <summary>
    /// Fills the procedure box with "None / direct" and the procedures for the chosen airport,
    /// runway and kind. The flag makes calls nested inside this one return at once.
    /// </summary>
    private void FilterProcedureChoices(bool departure) {
        if (filteringProcedures) return; filteringProcedures = true; ClearAirwaySelection();
        PlanPoint airport = (departure ? planFrom : planTo).SelectedItem as PlanPoint;
        ComboBox runway = departure ? sidRunway : starRunway, procedures = departure ? sidChoice : starChoice;
        procedures.Items.Clear(); procedures.Items.Add("None / direct");
        if (airport != null)
            foreach (PlanProcedure p in planProcedures)
                if (p.Airport == airport.Ident && p.Runway == Convert.ToString(runway.SelectedItem) && p.Kind == (departure ? "SID" : "STAR")) procedures.Items.Add(p);
        // Index 0 is always "None / direct", so the box is enabled only when at least one real
        // procedure follows it.
        procedures.SelectedIndex = 0; procedures.Enabled = procedures.Items.Count > 1;
        runway.Enabled = runway.Items.Count > 0;
        // The hint text says whether any modeled procedure exists, naming SID or STAR by the side
        // being filtered.
        filteringProcedures = false; procedureInfo.Text = procedures.Items.Count > 1 ? "Choose a SID or STAR to highlight its fixes, review its instructions and include its fixed positions in your plan." : "No modeled " + (departure ? "SID" : "STAR") + " for this airport/runway. Plan direct or follow ATC instructions.";
        RenderPlan(-1);
    }

    private void ProcedureChanged(bool departure) {
        // Ignores selection changes made while the lists are being rebuilt.
        if (filteringProcedures) return; ClearAirwaySelection();
        PlanProcedure p = departure ? SelectedSid : SelectedStar;
        // Details are converted to CRLF line breaks for display in the info control.
        if (p != null) procedureInfo.Text = p.Details().Replace("\n", "\r\n");
        RenderPlan(-1); FitPlanningMap();
    }

    /// <summary>
    /// Sends the current procedures and route to the canvas. The enroute line runs from the SID's
    /// last point, or the origin when there is no usable SID, through the legs, to the STAR's first
    /// point or else the destination. For example SID ending at A, legs B and C, and no STAR gives
    /// A, B, C, destination.
    /// </summary>
    private void UpdatePlanningMap() {
        planningCanvas.Sid = SelectedSid; planningCanvas.Star = SelectedStar;
        planningCanvas.Procedures.Clear();
        // Every procedure listed for the current runways is drawn, so the canvas shows
        // alternatives as well as the chosen ones.
        foreach (object p in sidChoice.Items) if (p is PlanProcedure) planningCanvas.Procedures.Add((PlanProcedure)p);
        foreach (object p in starChoice.Items) if (p is PlanProcedure) planningCanvas.Procedures.Add((PlanProcedure)p);
        planningCanvas.Enroute.Clear();
        PlanProcedure sid = SelectedSid, star = SelectedStar; PlanPoint origin = planFrom.SelectedItem as PlanPoint, destination = planTo.SelectedItem as PlanPoint;
        if (sid != null && sid.Points.Count > 0) planningCanvas.Enroute.Add(sid.Points[sid.Points.Count - 1]);
        else if (origin != null) planningCanvas.Enroute.Add(origin);
        planningCanvas.Enroute.AddRange(planLegs);
        if (star != null && star.Points.Count > 0) planningCanvas.Enroute.Add(star.Points[0]);
        else if (destination != null) planningCanvas.Enroute.Add(destination);
        planningCanvas.Invalidate();
    }

    /// <summary>
    /// Fits the view to the full plan, or to all airports when the plan has no points yet. A fresh
    /// View is built on each call, so earlier route points do not remain.
    /// </summary>
    private void FitPlanningMap() {
        List<PlanPoint> full = FullPlan();
        if (full.Count == 0) full = planningCanvas.Airports;
        planningCanvas.Flight = new View();
        foreach (PlanPoint p in full) planningCanvas.Flight.Route.Add(new Geo { Lat = p.Lat, Lon = p.Lon, Name = p.RouteName });
        planningCanvas.Fit();
    }

    /// <summary>
    /// An empty id means the saved plan named no procedure and yields null; a given id must match
    /// the id, kind and airport ident, otherwise ArgumentException is thrown.
    /// </summary>
    private static PlanProcedure FindSavedProcedure(List<PlanProcedure> procedures, string id, string kind, PlanPoint airport) {
        if (id == "") return null;
        foreach (PlanProcedure p in procedures)
            if (p.Id == id && p.Kind == kind && p.Airport == airport.Ident) return p;
        throw new ArgumentException("Saved procedure does not match its airport or is no longer in this catalog.");
    }

    /// <summary>
    /// Setting the runway first lets its handler rebuild the procedure list, and then the matching
    /// procedure is chosen by id; a null procedure leaves that side as it is.
    /// </summary>
    private void RestoreProcedureChoice(PlanProcedure p, bool departure) {
        if (p == null) return;
        ComboBox runway = departure ? sidRunway : starRunway, choice = departure ? sidChoice : starChoice;
        runway.SelectedItem = p.Runway;
        foreach (object item in choice.Items) if (item is PlanProcedure && ((PlanProcedure)item).Id == p.Id) { choice.SelectedItem = item; break; }
    }

    /// <summary>
    /// Tells whether the pair a to b is a leg to draw. The first selected SID or STAR holding both
    /// points decides: true only if some segment has a then b in order, each coordinate within
    /// 1e-8.
    /// </summary>
    private bool IsDrawnPlanLeg(PlanPoint a, PlanPoint b) {
        foreach (PlanProcedure p in new PlanProcedure[] { SelectedSid, SelectedStar }) {
            if (p == null || !p.Points.Contains(a) || !p.Points.Contains(b)) continue;
            foreach (List<Geo> segment in p.Segments())
                for (int i = 1; i < segment.Count; i++) if (Math.Abs(segment[i - 1].Lat - a.Lat) < 1E-8 && Math.Abs(segment[i - 1].Lon - a.Lon) < 1E-8 && Math.Abs(segment[i].Lat - b.Lat) < 1E-8 && Math.Abs(segment[i].Lon - b.Lon) < 1E-8) return true;
            return false;
        }
        // With no procedure holding both points, a leg into a SID point or out of a STAR point is
        // not drawn; every other leg is.
        if (b.Kind == "SID" || a.Kind == "STAR") return false; return true;
    }
}

/// <summary>
/// Holds the selected map's metadata as a dictionary of raw values.
/// </summary>
internal sealed class PlanMap { internal Dictionary<string, object> Meta; }
/// <summary>
/// Origin and Destination start empty and the route list starts empty, so an unfilled flight still
/// serializes.
/// </summary>
internal sealed class Flight { internal string Origin = "", Destination = ""; internal List<Geo> Route = new List<Geo>(); }
/// <summary>
/// Pairs a country with one flight and serializes them for the suggestion request.
/// </summary>
internal sealed class FlightSheet {
    private readonly string country; private Flight flight = new Flight();
    internal FlightSheet(string country) { this.country = country; }
    /// <summary>
    /// Replaces the stored flight with the one given, not a copy of it.
    /// </summary>
    internal void Use(Flight flight) { this.flight = flight; }
    /// <summary>
    /// The JSON has country, origin and destination plus a route list whose entries use the keys
    /// name, latitude and longitude.
    /// </summary>
    internal string Json() { return Data.Json().Serialize(new { country, origin = flight.Origin, destination = flight.Destination, route = flight.Route.ConvertAll(p => new { name = p.Name, latitude = p.Lat, longitude = p.Lon }) }); }
    /// <summary>
    /// Shows a record as serialized JSON in a message box owned by the given window.
    /// </summary>
    internal static void ShowPlanCard(IWin32Window owner, object record) { MessageBox.Show(owner, Data.Json().Serialize(record), "Flight plan"); }
}
internal static class Net {
    /// <summary>
    /// The path is ignored, and the task returned has already failed with an IOException carrying
    /// the message shown.
    /// </summary>
    internal static Task<object> Get(string path) { return Task.FromException<object>(new System.IO.IOException("The route data service is not reachable from Companion.")); }
}
}
