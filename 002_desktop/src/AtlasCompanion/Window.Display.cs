/*
 * Provides the companion window's display side: a borderless, resizable frame, map, chart and
 * planner tabs, and the text panels, all fed by a local HTTP service on port 28315. Apply is the
 * one place that turns a snapshot into on-screen state. It stores the current view, bumps a
 * generation counter when the flight identity changes, and rewrites the status, taxi, clearance,
 * comms and briefing texts. PollLocalPort fetches snapshots and falls back to sample or waiting
 * views when frames stop arriving, and a generation change makes it reload the chart list. The
 * offline-background and VR helpers each open a short-lived HttpClient and show errors in a
 * MessageForm.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace AtlasCompanion
{
    internal sealed partial class Window : Form
    {
        private void ToggleMaximize()
        {
            // Maximizing a borderless form would otherwise cover the taskbar, so the maximized
            // bounds are first limited to the working area of whichever screen currently holds the
            // window.
            MaximizedBounds = Screen.FromControl(this).WorkingArea;
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        }

        /// <summary>
        /// Returns a Win32 hit-test code for a client point: corners win over edges, and anything
        /// inside the border band returns 1, the client area. Example with size 800x600 and border
        /// 8: point (3,3) is top and left, so 13; point (400,595) is only bottom, so 15; point
        /// (400,300) gives 1.
        /// </summary>
        internal static int ResizeHit(Point point, Size size, int border)
        {
            bool left = point.X < border, right = point.X >= size.Width - border;
            bool top = point.Y < border, bottom = point.Y >= size.Height - border;
            if (top && left) return 13;
            if (top && right) return 14;
            if (bottom && left) return 16;
            if (bottom && right) return 17;
            if (left) return 10;
            if (right) return 11;
            if (top) return 12;
            if (bottom) return 15;
            return 1;
        }

        protected override void WndProc(ref Message m)
        {
            // Only the non-client hit-test message is handled, and only for a top-level window in
            // normal state. This keeps a maximized window from being resized by its edges.
            if (TopLevel && m.Msg == 0x84 && WindowState == FormWindowState.Normal)
            {
                // LParam carries the screen cursor with x in the low word and y in the high word.
                // The casts to short keep coordinates signed, so a monitor left of the primary
                // gives a negative x: 0xFFF6 becomes -10.
                long cursor = m.LParam.ToInt64();
                Point point = PointToClient(new Point((short)(cursor & 0xffff), (short)((cursor >> 16) & 0xffff)));
                int hit = ResizeHit(point, ClientSize, 8);
                // A nonzero edge or corner code is returned directly so Windows performs the
                // resize. Interior points fall through to normal processing.
                if (hit != 1) { m.Result = (IntPtr)hit; return; }
            }
            base.WndProc(ref m);
        }

        private static RichTextBox ReadOnlyRichTextBox()
        {
            // URL detection is off here; the chart fallback turns it back on for the one control
            // that shows a link.
            return new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Brand.Paper, ForeColor = Brand.Ink, Font = Brand.BodyFont(12), DetectUrls = false };
        }

        private static Button Button(string label, EventHandler action)
        {
            // All shared buttons use the flat yellow style with no border, and the handler is
            // attached at creation.
            Button button = new Button { Text = label, AutoSize = true, BackColor = Brand.Yellow, ForeColor = Brand.Ink, FlatStyle = FlatStyle.Flat, Padding = new Padding(6, 2, 6, 2) };
            button.FlatAppearance.BorderSize = 0;
            button.Click += action;
            return button;
        }

        private void AddText(string name, Control child)
        {
            TabPage page = new TabPage(name) { Padding = new Padding(16) };
            page.Controls.Add(child);
            tabs.TabPages.Add(page);
        }

        /// <summary>
        /// Builds a map tab with a toolbar of view buttons. Taxi canvases get the docked
        /// instruction label. Other canvases get the airport finder, the background menu and, if
        /// requested, the VR link button.
        /// </summary>
        private void AddMap(string name, MapCanvas canvas, bool vrAvailable = false)
        {
            TabPage page = new TabPage(name);
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(0, 42) };
            bar.Controls.Add(Button("Follow aircraft", (_, __) => canvas.CenterFlight()));
            bar.Controls.Add(Button("Fit route", (_, __) => canvas.Fit()));
            // Zoom steps are reciprocal, so one "+" and one "−" return the scale to where it was
            // (1.4 × 1/1.4 = 1).
            bar.Controls.Add(Button("+", (_, __) => canvas.Zoom(1.4)));
            bar.Controls.Add(Button("−", (_, __) => canvas.Zoom(1 / 1.4)));
            bar.Controls.Add(Button("Symbols", (_, __) => ChartSymbols.Legend(this)));
            // The fill-docked canvas is added before the top-docked bar. WinForms docks
            // later-added controls first, so the bar takes its strip and the canvas fills what
            // remains.
            page.Controls.Add(canvas);
            page.Controls.Add(bar);
            if (canvas.TaxiMode)
            {
                taxiInstruction.Dock = DockStyle.Bottom;
                taxiInstruction.Height = 62;
                taxiInstruction.Padding = new Padding(8);
                page.Controls.Add(taxiInstruction);
            }
            else
            {
                // Starts disabled; Apply enables it only while a nearby airport layout exists for
                // the current view.
                airportButton = Button("Fit airport", (_, __) => canvas.FitAirport());
                airportButton.Enabled = false;
                airportButton.Visible = airportLayouts.Available;
                bar.Controls.Add(airportButton);
                if (airportLayouts.Available)
                {
                    findAirport = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 238, DropDownWidth = 270, DropDownHeight = 400, IntegralHeight = false, Margin = new Padding(3, 6, 3, 3), AccessibleName = "Find an airport" };
                    // Index 0 is a placeholder prompt and index 1 the overview entry. Layouts
                    // start at index 2, which the commit handler relies on.
                    findAirport.Items.Add("Find airport…"); findAirport.Items.Add("Airport overview");
                    foreach (AirportLayout layout in airportLayouts.Fields) findAirport.Items.Add(layout);
                    findAirport.SelectedIndex = 0;
                    findAirport.DropDown += (_, __) =>
                    {
                        // The list is rebuilt each time it opens, so it shows only the fields
                        // visible for the latest view rather than the full set loaded at creation.
                        findAirport.Items.Clear(); findAirport.Items.Add("Find airport…"); findAirport.Items.Add("Airport overview");
                        foreach (AirportLayout layout in airportLayouts.VisibleFields(view)) findAirport.Items.Add(layout);
                    };
                    findAirport.SelectionChangeCommitted += (_, __) =>
                    {
                        AirportLayout layout = findAirport.SelectedItem as AirportLayout;
                        if (layout != null) canvas.ShowAirport(layout);
                        else if (findAirport.SelectedIndex == 1) canvas.ShowAirportOverview();
                        // Resetting to the placeholder after every commit lets the same airport be
                        // chosen again and keeps the box from holding a stale choice.
                        findAirport.SelectedIndex = 0;
                    };
                    bar.Controls.Add(findAirport);
                }
                bar.Controls.Add(Button("Background", async (sender, e) => await ModifyOfflineBackgroundAsync((Button)sender)));
                if (vrAvailable) bar.Controls.Add(Button("VR kneeboard", async (_, __) => await CopyVrLinkAsync()));
            }
            tabs.TabPages.Add(page);
        }

        /// <summary>
        /// Picks the pack whose id matches the catalog's "selected" value. If no row matches, the
        /// background is cleared with null.
        /// </summary>
        private void UseOfflineBackground(object catalog)
        {
            string id = Data.Str(catalog, "selected");
            foreach (object row in Data.Rows(Data.Get(catalog, "packs")))
            {
                if (Data.Str(row, "id") == id) { offlineBackground.SetPack(row); return; }
            }
            offlineBackground.SetPack(null);
        }

        private async Task LoadOfflineBackground()
        {
            try
            {
                // Failures, including the two-second timeout, are swallowed, so an absent service
                // simply leaves the current background unchanged.
                using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) })
                {
                    string value = await client.GetStringAsync("http://127.0.0.1:28315/api/offline-background/status");
                    UseOfflineBackground(Data.Parse(value));
                }
            }
            catch { }
        }

        private async Task ChangeLocalBackground(string action, object value)
        {
            try
            {
                using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) })
                {
                    const string root = "http://127.0.0.1:28315/api/offline-background";
                    // "download" sends the id taken from a catalog pack object, "select" sends the
                    // id string as given, and "delete" passes the escaped id in the query string.
                    // Any other action gives a null response and the method returns without
                    // change.
                    HttpResponseMessage response = action == "download"
                        ? await client.PostAsync(root, new StringContent(Json.Stringify(new Dictionary<string, object> { { "id", Data.Str(value, "id") } }), Encoding.UTF8, "application/json"))
                        : action == "select" ? await client.PostAsync(root, new StringContent(Json.Stringify(new Dictionary<string, object> { { "id", (string)value } }), Encoding.UTF8, "application/json"))
                        : action == "delete" ? await client.DeleteAsync(root + "?id=" + Uri.EscapeDataString((string)value)) : null;
                    if (response == null) return;
                    string body = await response.Content.ReadAsStringAsync();
                    // A non-success status turns the response body into an exception. The catch
                    // below shows that text in an error dialog.
                    if (!response.IsSuccessStatusCode) throw new InvalidOperationException(body);
                    // Successful responses carry the updated catalog, which is applied at once so
                    // the map reflects the change before the notice appears.
                    UseOfflineBackground(Data.Parse(body));
                    bool openSettings = await Confirm.Notice(this, action == "delete" ? "Background removed." : action == "select" ? "Offline background active." : "Offline background installed.", "Offline Background", "Open Settings", "Close");
                    // Settings is an HTML file under the shared data root, opened through the
                    // shell so the default browser handles it.
                    if (openSettings) OpenPath(ConnectionFile.Root() + "\\Settings - ATLAS Companion.html");
                }
            }
            catch (Exception exception) { using (MessageForm error = MessageForm.Error("Offline Background", exception.Message)) error.ShowDialog(this); }
        }

        /// <summary>
        /// The menu is built only after the status request completes or fails, so it appears up to
        /// three seconds after the click. The disabled first item acts as a title.
        /// </summary>
        private async Task ShowBackgroundMenu(Button button)
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add(new ToolStripMenuItem("Offline background...") { Enabled = false });
            try
            {
                using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) })
                {
                    string value = await client.GetStringAsync("http://127.0.0.1:28315/api/offline-background/status");
                    UseOfflineBackground(Data.Parse(value));
                    // The check mark is shown only while a downloaded pack is active. The "Use
                    // bundled map" item sends a select with an empty id.
                    if (offlineBackground.Available)
                    {
                        menu.Items.Add(new ToolStripMenuItem("Use downloaded background") { Checked = true, CheckState = CheckState.Checked });
                        ToolStripMenuItem off = new ToolStripMenuItem("Use bundled map"); off.Click += (_, __) => ChangeLocalBackground("select", ""); menu.Items.Add(off);
                    }
                    foreach (object pack in Data.Rows(Data.Get(Data.Parse(value), "packs")))
                    {
                        // Each installed pack gets a select item, checked when its id equals the
                        // active id, and a separate remove item. Both capture the id, so every
                        // closure targets its own pack.
                        string id = Data.Str(pack, "id"); bool selected = id == offlineBackground.SelectedId;
                        ToolStripMenuItem item = new ToolStripMenuItem(Data.Str(pack, "title") + " · " + Data.Measure(Data.Get(pack, "size_mb"), 1d, " MB") + (selected ? " · selected" : ""));
                        item.Checked = selected; item.CheckState = selected ? CheckState.Checked : CheckState.Unchecked;
                        item.Click += (_, __) => ChangeLocalBackground("select", id); ToolStripMenuItem remove = new ToolStripMenuItem("Remove " + Data.Str(pack, "title")); remove.Click += (_, __) => ChangeLocalBackground("delete", id);
                        menu.Items.Add(item); menu.Items.Add(remove);
                    }
                    // Packs listed under "available" are not yet installed. They get download
                    // items that pass the whole pack object, from which ChangeLocalBackground
                    // reads the id.
                    foreach (object pack in Data.Rows(Data.Get(Data.Parse(value), "available")))
                    {
                        ToolStripMenuItem item = new ToolStripMenuItem("Download offline " + Data.Str(pack, "title") + " · " + Data.Measure(Data.Get(pack, "size_mb"), 1d, " MB"));
                        item.Click += (_, __) => ChangeLocalBackground("download", pack); menu.Items.Add(item);
                    }
                }
            }
            catch { menu.Items.Add(new ToolStripMenuItem("Offline background catalog unreachable") { Enabled = false }); }
            // The settings entry is added after the try, so it appears even when the catalog is
            // unreachable.
            ToolStripMenuItem settings = new ToolStripMenuItem("Open Settings..."); settings.Click += (_, __) => OpenPath(ConnectionFile.Root() + "\\Settings - ATLAS Companion.html"); menu.Items.Add(settings);
            // Disposal is deferred through BeginInvoke so the menu is not torn down inside its own
            // Closed event.
            menu.Closed += (_, __) => BeginInvoke(new Action(menu.Dispose));
            menu.Show(button, new Point(0, button.Height));
        }

        /// <summary>
        /// Fetches the VR access record, copies vr_url to the clipboard, and shows pc_url as the
        /// alternative. A timeout or parse failure lands in the error dialog.
        /// </summary>
        private async Task CopyVrLink()
        {
            try
            {
                using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) })
                {
                    string value = await client.GetStringAsync("http://127.0.0.1:28315/vr-access");
                    object vr = Data.Parse(value);
                    Clipboard.SetText(Data.Str(vr, "vr_url"));
                    await Confirm.Notice(this, "VR link copied.\n\nPC fallback:\n" + Data.Str(vr, "pc_url"), "Meta Quest", "OK");
                }
            }
            catch (Exception exception)
            {
                using (MessageForm error = MessageForm.Error("Meta Quest", exception.Message)) error.ShowDialog(this);
            }
        }

        private async Task LoadGeography(string assets)
        {
            // Polls every 100 ms for up to 80 tries, about eight seconds, for the geography script
            // to appear. It stops early if the form is disposed or once the file has been loaded.
            for (int tries = 0; !IsDisposed && tries < 80; tries++)
            {
                if (!map.HasGeography && File.Exists(Path.Combine(assets, "caucasus.geojson.js")))
                {
                    map.LoadGeography(File.ReadAllText(Path.Combine(assets, "caucasus.geojson.js"))); break;
                }
                await Task.Delay(100);
            }
        }

        internal void Apply(object snapshot)
        {
            // lastFrame advances only for live views. Non-live snapshots therefore do not reset
            // the staleness timers that PollLocalPort checks.
            view = View.Read(snapshot); if (view.Live) lastFrame = DateTime.UtcNow;
            // A new flight identity starts a new generation. Both maps go back to following the
            // aircraft, and the previous airport and taxi diagram are dropped. PollLocalPort
            // compares generation to decide when to reload charts.
            if (view.Identity != identity) { identity = view.Identity; generation++; map.Follow = taxi.Follow = true; airport = ""; taxi.Diagram = null; }
            map.SetFlight(view); taxi.SetFlight(view);
            // Invalidation is skipped for hidden canvases; they repaint when their tab is shown.
            if (map.Visible) map.Invalidate(); if (taxi.Visible) taxi.Invalidate();
            if (airportButton != null) airportButton.Enabled = airportLayouts.Nearby(view) != null;
            if (findAirport != null) findAirport.Enabled = airportLayouts.Supports(view);
            // Raw SI values are scaled for display: metres × 3.28084 gives feet (1000 m → 3280.84
            // ft), and m/s × 1.94384 gives knots (100 m/s → 194.384 kt).
            instruments.Text = view.Live ? Data.Str(view.Aircraft, "unit") + "   ·   " + Data.Str(view.Aircraft, "model") + "   |   " + Data.Measure(Data.Get(view.Aircraft, "altitude_m"), 3.28084, " ft MSL") + "   |   " + Data.Measure(Data.Get(view.Aircraft, "heading_deg"), 1, "° TRUE") + "   |   " + Data.Measure(Data.Get(view.Aircraft, "ground_speed_mps"), 1.94384, " kt GS") : "No current aircraft data";
            object procedure = view.Procedure, pilot = view.Details, instruction = view.Instruction;
            object route = Data.Get(procedure, "surface_route");
            List<string> taxiways = new List<string>();
            foreach (object taxiway in Data.Rows(Data.Get(route, "taxiways"))) taxiways.Add(Data.Text(taxiway));
            taxiInstruction.Text = view.Live ? view.Airport + "   ·   Runway " + Data.Str(procedure, "runway") + "   ·   Taxi " + String.Join(" → ", taxiways) + "   ·   Hold: " + Data.Str(route, "holding_point") + "\nRunway entry and crossing require explicit ATC clearance. Caucasus layouts are for DCS simulation." : "Waiting for your taxi assignment.";
            // The route status line checks accepted first, then filed, so an accepted readback is
            // never shown as "planned". The suggested reply appears only when the guidance cue is
            // ready.
            clearance.Text = !view.Live ? "Waiting for your pilot session." : "ATC CLEARANCE\n\n" + Data.Str(instruction, "response_text") + "\n\nRunway: " + Data.Str(procedure, "runway") + "\nAssigned altitude: " + Data.Measure(Data.Get(pilot, "assigned_altitude_ft"), 1, " ft") + "\nSquawk: " + Data.Str(pilot, "assigned_squawk") + "\n\n" + (view.Accepted ? "Readback accepted" : view.Filed ? "PLANNED · NOT CLEARED" : "No accepted IFR route") + "\n" + String.Join(" → ", view.Route.ConvertAll(delegate(Geo point) { return point.Name; })) + "\n\nSUGGESTED REPLY\n" + (Data.Yes(Data.Get(Data.Get(procedure, "pilot_guidance"), "cue_ready")) ? Data.Str(Data.Get(procedure, "pilot_guidance"), "suggestion") : "No reply currently requested.");
            StringBuilder frequencies = new StringBuilder(!view.Live ? "Waiting for your pilot session." : "CURRENT\n" + Data.Str(procedure, "station") + "   " + Data.Frequency(Data.Get(instruction, "frequency_hz")) + "\n\nHANDOFF\n" + Data.Str(instruction, "next_facility") + "   " + Data.Frequency(Data.Get(instruction, "next_frequency_hz")) + "\n\nAIRFIELD & MISSION SUPPORT\n");
            // Each comms row adds one line of airport, facilities, frequency and modulation. TACAN
            // and ICLS lines are added only when those keys are present.
            if (view.Live) foreach (object row in Data.Rows(Data.Get(procedure, "comms")))
            {
                List<string> facilities = new List<string>(); foreach (object facility in Data.Rows(Data.Get(row, "facilities"))) facilities.Add(Data.Text(facility));
                frequencies.Append(Data.Str(row, "airport") + "   " + String.Join(" / ", facilities) + "   " + Data.Frequency(Data.Get(row, "frequency_hz")) + " " + Data.Str(row, "modulation") + "\n");
                if (Data.Get(row, "tacan") != null) frequencies.Append("TACAN " + Data.Str(row, "tacan") + Data.Str(row, "tacan_band") + "\n");
                if (Data.Get(row, "icls") != null) frequencies.Append("ICLS " + Data.Str(row, "icls") + "\n");
            }
            // The text is assigned only when it differs, so identical text is not rewritten on
            // every poll.
            string support = frequencies.ToString(); if (comms.Text != support) comms.Text = support;
            briefing.Text = view.Live ? BriefingText(view.Mission) : "Waiting for your mission briefing.";
            UpdatePlanAccess();
        }

        private async Task PollLocalPort()
        {
            try
            {
                // After more than 90 seconds without a live frame, the service is no longer
                // queried. Instead, a sample view is built at the last known aircraft position.
                if ((DateTime.UtcNow - lastFrame).TotalSeconds > 90)
                {
                    PointF p = Data.Position(view.Aircraft);
                    Apply(View.Sample(p.X, p.Y).Snapshot);
                    return;
                }
                using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(1) })
                {
                    string value = await client.GetStringAsync("http://127.0.0.1:28315/api/snapshot");
                    // Charts are refreshed only when this snapshot changed the flight identity,
                    // which Apply marks by bumping generation.
                    int before = generation; Apply(Data.Parse(value)); if (before != generation) CacheCharts();
                }
            }
            catch { if ((DateTime.UtcNow - lastFrame).TotalSeconds > 30) Apply(View.Waiting.Snapshot); }
        }

        private async Task LoadLocalCharts()
        {
            // An unreachable service or a missing charts array gives an empty list. The list box
            // is then cleared and rebuilt from chartRows either way.
            try { using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) }) { string value = await client.GetStringAsync("http://127.0.0.1:28315/api/charts"); chartRows = (object[])Data.Get(Data.Parse(value), "charts"); } }
            catch { chartRows = new object[0]; } chartList.Items.Clear();
            foreach (object chart in chartRows) chartList.Items.Add(new ChartEntry(chart));
            // The first chart is selected and loaded automatically. With no entries, the status
            // label says no packs are installed.
            if (chartList.Items.Count > 0) { chartList.SelectedIndex = 0; await LoadChart(); } else { chartStatus.Text = "No chart packs installed."; }
        }

        private async Task LoadChart()
        {
            ChartEntry entry = chartList.SelectedItem as ChartEntry;
            // Exactly one control other than the list and status label is removed. That is the
            // previous web view or fallback text, so chart bodies never stack.
            if (entry == null) return; chartDocument = null; chartStatus.Text = "Loading " + entry.Label + "..."; Control removable = chartArea.Controls.OfType<Control>().FirstOrDefault(delegate(Control control) { return control != chartList && control != chartStatus; }); if (removable != null) chartArea.Controls.Remove(removable);
            // Host objects and web messages are disabled before navigation, so the page can only
            // display content. The web view is re-added on every load because the step above
            // removed it.
            try { await chartView.EnsureCoreWebView2Async(); chartView.CoreWebView2.Settings.AreHostObjectsAllowed = false; chartView.CoreWebView2.Settings.IsWebMessageEnabled = false; chartView.Source = new Uri(entry.StaticUrl); chartView.Dock = DockStyle.Fill; chartArea.Controls.Add(chartView); chartView.BringToFront(); chartDocument = chartView; chartStatus.Text = entry.Label; }
            catch (Exception exception) { chartDocument = null; RichTextBox fallback = ReadOnlyRichTextBox(); fallback.DetectUrls = true; fallback.SelectionColor = Brand.Muted; fallback.AppendText("The standard Windows web control is not available.\r\n\r\nThis chart still works in the desktop browser:\r\n"); fallback.SelectionStart = fallback.TextLength; fallback.SelectionLength = 0; fallback.SelectionColor = Brand.Yellow; fallback.SelectionFont = new Font("Consolas", 10.5f, FontStyle.Bold); fallback.AppendText(entry.StaticUrl + "\r\n\r\n" + exception.Message); fallback.SelectAll(); fallback.SelectionAlignment = HorizontalAlignment.Center; fallback.SelectionStart = 0; fallback.SelectionLength = 0; chartArea.Controls.Add(fallback); }
        }

        private readonly ListBox chartList = new ListBox { Dock = DockStyle.Top };
        private readonly Label chartStatus = new Label { Dock = DockStyle.Top };
        private readonly Panel chartArea = new Panel { Dock = DockStyle.Fill };
        /// <summary>
        /// A single WebView2 instance is reused for every chart; LoadChart only swaps its Source.
        /// </summary>
        private WebView2 chartView = new WebView2();
        /// <summary>
        /// Holds the control now showing a chart, or null while loading or when only the fallback
        /// text is present.
        /// </summary>
        private Control chartDocument;
        private object[] chartRows = new object[0];
        /// <summary>
        /// This async void wrapper lets PollLocalPort start a chart reload without awaiting it.
        /// Exceptions are already caught inside LoadLocalCharts.
        /// </summary>
        private async void CacheCharts() { await LoadLocalCharts(); }
        private static void OpenPath(string path) { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        private static ComboBox Combo(string[] items, string selected) { ComboBox box = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList }; box.Items.AddRange(items); box.SelectedItem = selected; return box; }
        private static ComboBox PlanCombo() { return new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, AutoCompleteSource = AutoCompleteSource.ListItems, AutoCompleteMode = AutoCompleteMode.SuggestAppend, DropDownWidth = 600 }; }
        /// <summary>
        /// Clears the outcome label only if it still shows the validation message, so a newer
        /// message written by other code survives.
        /// </summary>
        private void ClearPlanValidation() { if (planValidationMessage != "" && planOutcome.Text == planValidationMessage) planOutcome.Text = ""; planValidationMessage = ""; }
        private static Button Secondary(Button button) { button.BackColor = SystemColors.Control; return button; }
        private static Label PlanHeading(string text) { return new Label { Text = text, Dock = DockStyle.Top, Height = 30, Font = Brand.DisplayFont(12), ForeColor = Brand.Ink }; }
        private Control PlannerHeader()
        {
            // Arranges four label and control pairs in a 2x2 grid: labels use the fixed-width
            // columns 0 and 2, and controls share the two percentage columns.
            TableLayoutPanel header = new TableLayoutPanel { Dock = DockStyle.Top, Height = 98, Padding = new Padding(10, 4, 10, 4), ColumnCount = 4, RowCount = 2, BackColor = Color.White };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            header.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            header.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            string[] names = { "Map", "Aircraft", "Departure", "Destination" }; Control[] controls = { planMap, planAircraft, planFrom, planTo };
            // Each index maps to row = index / 2 and column = (index % 2) × 2. For example,
            // Destination at index 3 lands in row 1, with its label in column 2 and its combo in
            // column 3. The label text also becomes the control's accessible name.
            for (int index = 0; index < controls.Length; index++) { int row = index / 2, column = (index % 2) * 2; header.Controls.Add(new Label { Text = names[index], AutoSize = true, Anchor = AnchorStyles.Left }, column, row); controls[index].AccessibleName = names[index]; controls[index].Anchor = AnchorStyles.Left | AnchorStyles.Right; header.Controls.Add(controls[index], column + 1, row); }
            return header;
        }
        private Control PlannerFooter()
        {
            // The rows are a 24 px summary spanning both columns, a 38 px row with help text and
            // actions, and a fill row with the outcome message.
            TableLayoutPanel footer = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 120, Padding = new Padding(10, 4, 10, 4), ColumnCount = 2, RowCount = 3, BackColor = Color.White };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
            footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            footer.Controls.Add(planFooterSummary, 0, 0); footer.SetColumnSpan(planFooterSummary, 2);
            planHelp.Text = "Choose your airports above. A route suggestion will appear automatically.";
            footer.Controls.Add(planHelp, 0, 1);
            // Jumps to the third planning tab, index 2, and refreshes the flight sheet before it
            // is seen.
            planReview = Button("Review route →", (_, __) => { planningTabs.SelectedIndex = 2; RefreshFlightSheet(); }); planReview.Dock = DockStyle.Fill;
            // Starts hidden and is registered in planUseButtons, so other code can show and enable
            // it together with the other "use" buttons.
            sheetUse = Button("Use this route", FileClicked); sheetUse.Dock = DockStyle.Fill; sheetUse.Visible = false; planUseButtons.Add(sheetUse);
            Panel actions = new Panel { Dock = DockStyle.Fill }; actions.Controls.Add(planReview); actions.Controls.Add(sheetUse);
            footer.Controls.Add(actions, 1, 1);
            footer.Controls.Add(planOutcome, 0, 2); footer.SetColumnSpan(planOutcome, 2); planOutcome.ForeColor = Brand.Muted;
            return footer;
        }
        private void PlannerEndpointsChanged()
        {
            PlanPoint from = planFrom.SelectedItem as PlanPoint, to = planTo.SelectedItem as PlanPoint;
            // Builds a key such as "A/B" from the selected ids, using an empty part when nothing
            // is selected. It always contains the slash, so it is never empty.
            string endpoints = (from == null ? "" : from.Id) + "/" + (to == null ? "" : to.Id);
            if (lastPlanEndpoints != endpoints) planOutcome.Text = "";
            // Legs and airway choices are cleared only on a real change after an earlier key was
            // recorded, and only if there is something to clear. The first selection never wipes a
            // plan.
            if (lastPlanEndpoints != "" && lastPlanEndpoints != endpoints && (planLegs.Count > 0 || !String.IsNullOrEmpty(selectedAirway)))
            {
                planLegs.Clear();
                ClearAirwaySelection();
                planOutcome.Text = "Airports changed. Choose a new suggestion or add your own waypoints.";
            }
            lastPlanEndpoints = endpoints;
        }
        /// <summary>
        /// Any selection other than exactly "VFR", including none, counts as IFR.
        /// </summary>
        private string SheetRules { get { return Convert.ToString(sheetRules.SelectedItem) == "VFR" ? "VFR" : "IFR"; } }
        private static string AlternateId(ComboBox choice) { PlanPoint point = choice.SelectedItem as PlanPoint; return point == null ? "" : point.Id; }
    }
    internal static class Json
    {
        internal static string Stringify(object value) { return Data.Json().Serialize(value); }
    }
    internal static class Confirm
    {
        /// <summary>
        /// MessageBox buttons cannot be relabeled, so the meanings of OK and Cancel are appended to
        /// the text. The result is returned as an already-completed task, which is true only when
        /// OK was pressed.
        /// </summary>
        internal static Task<bool> Notice(IWin32Window owner, string text, string title, string accept, string cancel = null) { return Task.FromResult(MessageBox.Show(owner, text + "\n\nOK: " + accept + (cancel == null ? "" : "\nCancel: " + cancel), title, cancel == null ? MessageBoxButtons.OK : MessageBoxButtons.OKCancel) == DialogResult.OK); }
    }
    internal sealed class MessageForm : Form
    {
        /// <summary>
        /// Builds a small dialog centred on its owner with the text in a padded label. Callers
        /// dispose it after ShowDialog.
        /// </summary>
        internal static MessageForm Error(string title, string text) { MessageForm form = new MessageForm { Text = title, Size = new Size(420, 200), StartPosition = FormStartPosition.CenterParent, BackColor = Brand.Paper }; form.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, Padding = new Padding(14) }); return form; }
    }
    internal static class ConnectionFile
    {
        /// <summary>
        /// The service's shared folder sits under the machine-wide application data directory, and
        /// the settings HTML is opened from there.
        /// </summary>
        internal static string Root() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ATLAS-Fly-Solo"); }
    }
    internal sealed class ChartEntry
    {
        internal readonly string Label, StaticUrl;
        /// <summary>
        /// Both values are read once from the chart row. ToString returns the title so the list box
        /// displays it.
        /// </summary>
        internal ChartEntry(object chart) { Label = Data.Str(chart, "title"); StaticUrl = Data.Str(chart, "url"); }
        public override string ToString() { return Label; }
    }
}
