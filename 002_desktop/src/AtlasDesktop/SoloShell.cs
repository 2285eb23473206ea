/*
 * Runs the borderless solo window: a left radio panel, tabs that host a companion web workspace,
 * and a WebView2 settings page. Settings load from a JSON file under host.SoloRoot, are merged
 * with defaults, and are written back by Save. The settings page posts actions that Receive
 * handles, and Send pushes state back while a 100 ms timer captures new bindings and refreshes
 * every fifth tick. The companion runs as a child process; StartPilotCareer polls the connection
 * file it writes before mounting its view. The busy flag blocks overlapping start, repair and
 * launch actions, and it also blocks closing the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace AtlasDesktop
{
    /// <summary>
    /// The normal constructor ties the window to a ControlWindow host, which it disposes when the
    /// form closes. The preview constructor builds only the native layout and records button
    /// requests in previewAction instead of acting on them.
    /// </summary>
    internal sealed class SoloShell : Form
    {
        const string SoloEditionName = "Fly Solo";
        /// <summary>
        /// Placeholder for the voice label until the first refresh replaces it with
        /// host.SoloVoiceLabel.
        /// </summary>
        const string SoloVoicePending = "Local speech";
        /// <summary>
        /// The companion child process is reused while it is running and is replaced only when it
        /// is null or has exited.
        /// </summary>
        Process pilotCareerProcess;
        /// <summary>
        /// Guards against re-entry, because Shown, tab changes and several buttons can all call
        /// StartPilotCareer while its polling loop is still awaiting.
        /// </summary>
        bool pilotCareerStarting;
        /// <summary>
        /// When set, this receives the pilot-view URL instead of the URL being opened through the
        /// shell.
        /// </summary>
        internal Action<string> pilotBrowserOpen;
        AtlasCompanion.Window companionWindow;
        /// <summary>
        /// Remembered so that a different URL, for example from a restarted child with a new key,
        /// makes MountSoloCompanion rebuild the companion window.
        /// </summary>
        string companionEndpoint;
        readonly ControlWindow host;
        readonly WebView2 web = new WebView2();
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Each 100 ms tick polls for a pending binding, and every fifth tick (every 500 ms) calls
        /// Send.
        /// </summary>
        readonly Timer timer = new Timer { Interval = 100 };
        Dictionary<string, object> config;
        /// <summary>
        /// The buttons seen as held on the previous poll; NewSoloBinding compares each new reading
        /// against this set.
        /// </summary>
        HashSet<string> previous = new HashSet<string>();
        /// <summary>
        /// binding is -1 when no capture is in progress; otherwise it is the index in binds being
        /// assigned. ticks only counts timer ticks for the every-fifth refresh.
        /// </summary>
        int binding = -1, ticks = 0;
        /// <summary>
        /// True while a start, repair or launch is running; Receive ignores most actions and
        /// FormClosing cancels while it is set.
        /// </summary>
        bool busy = false;
        /// <summary>
        /// Set when the page posts "ready"; until then Send only updates native controls and posts
        /// nothing to the WebView.
        /// </summary>
        bool ready = false;
        /// <summary>
        /// Status text for the radio panel and the page; Send replaces it with the mismatch message
        /// while the profile is wrong.
        /// </summary>
        string message = "Ready to set up your flight.";
        /// <summary>
        /// Holds three entries, one for each bind index 0 to 2; the radio panel shows labels for
        /// the first two.
        /// </summary>
        string[] binds;
        TabControl soloTabs; TabPage soloMapPage, soloPlanPage, soloInfoPage, soloLogPage, soloSettingsPage, soloTranscriptPage;
        TableLayoutPanel soloBody; Panel soloRadioPanel, soloCompanionHost; Label soloPlaceholder;
        Label soloState, soloIdentity, soloFeedback, soloVoice; Button soloPanelToggle, soloStartButton, soloLaunchButton, soloAccountButton;
        Label[] soloFrequencies, soloBindingLabels;
        RichTextBox soloHeard, soloReply, soloCue, soloTranscript;
        CheckBox soloSidetone;
        /// <summary>
        /// soloApplying stays true while a refresh sets the sidetone checkbox, so that the
        /// CheckedChanged handler does not send that change back as a user action.
        /// </summary>
        bool soloApplying, soloPanelVisible = true, soloPreview;
        /// <summary>
        /// The heard and reply texts from the last refresh, kept so the transcript appends a line
        /// only when the text changes.
        /// </summary>
        string soloLastHeard = "", soloLastReply = "";
        internal string previewAction;

        /// <summary>
        /// Used with SendMessage to hand a mouse press to Windows so that it moves or sizes this
        /// borderless window.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);

        /// <summary>
        /// With open false, the companion is mounted quietly. With companion true, it is mounted
        /// and the map tab is selected. With open true and companion false, the pilot-view URL is
        /// opened in a browser. Failures show in the map placeholder, and they also show in the
        /// status text only when open was requested.
        /// </summary>
        internal async void StartPilotCareer(bool open, bool companion = false)
        {
            if (pilotCareerStarting) return;
            pilotCareerStarting = true;
            try
            {
                // The child is given this folder as --radio-root, and the connection file is read
                // back from the same folder.
                string state = Path.Combine(host.SoloRoot, "runtime", "state");
                if (pilotCareerProcess == null || pilotCareerProcess.HasExited)
                {
                    // The -I and -B flags run the interpreter isolated and without writing
                    // bytecode files. The current process id is passed as --parent, and the
                    // connection file must echo it back before it is accepted.
                    ProcessStartInfo start = new ProcessStartInfo(Path.Combine(host.SoloInstall, "python", "python.exe"),
                        "-I -B \"" + Path.Combine(host.SoloInstall, "app", "radio_premium_companion.py") + "\" --mode solo --radio-root \"" + state + "\" --assets \"" + Path.Combine(host.SoloInstall, "app", "pilot-web") + "\" --parent " + Process.GetCurrentProcess().Id);
                    start.UseShellExecute = false; start.CreateNoWindow = true; start.WorkingDirectory = host.SoloInstall;
                    pilotCareerProcess = Process.Start(start);
                }
                // Polls up to 100 times at 100 ms each, about ten seconds in all, before giving
                // up.
                for (int i = 0; i < 100; i++)
                {
                    await Task.Delay(100);
                    // The form may have closed during the delay; stop without touching any
                    // disposed controls.
                    if (IsDisposed) return;
                    if (pilotCareerProcess.HasExited) throw new IOException("Pilot account could not start. You can keep flying.");
                    try
                    {
                        // The file may not exist yet or may be half-written. The read error, the
                        // JSON parse error (ArgumentException) and a missing key are caught below,
                        // and the next poll retries.
                        var packet = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(state, "companion-connection.json")));
                        // Skips a stale file left by an earlier run: its pid must match the
                        // current child and its parent must match this process.
                        if (packet == null || Convert.ToInt32(packet["pid"]) != pilotCareerProcess.Id || Convert.ToInt32(packet["parent"]) != Process.GetCurrentProcess().Id) continue;
                        Uri url;
                        if (!Uri.TryCreate(Convert.ToString(packet["url"]), UriKind.Absolute, out url) || url.Scheme != "http" || url.Host != "127.0.0.1" || url.AbsolutePath != "/" || !url.Query.StartsWith("?key=")) continue;
                        // The pilot view is the same endpoint with "&view=pilot" appended to the
                        // existing key query.
                        if (companion || !open) MountSoloCompanion(url.AbsoluteUri, Path.Combine(host.SoloInstall, "app", "pilot-web"), companion);
                        else if (pilotBrowserOpen != null) pilotBrowserOpen(url.AbsoluteUri + "&view=pilot");
                        else Process.Start(new ProcessStartInfo(url.AbsoluteUri + "&view=pilot") { UseShellExecute = true });
                        return;
                    }
                    catch (IOException) { }
                    catch (ArgumentException) { }
                    catch (KeyNotFoundException) { }
                }
                // Reached only when all 100 polls found no usable connection file.
                throw new IOException("Pilot account is not ready. Try Sign in again.");
            }
            catch (Exception ex)
            {
                // The placeholder always gets the error; the status line and page get it only for
                // calls the user started with open true.
                if (!IsDisposed) SoloCompanionUnavailable(ex.Message);
                if (open && !IsDisposed) { message = ex.Message; Send(); }
            }
            finally { pilotCareerStarting = false; }
        }

        /// <summary>
        /// Returns the parsed pilot-display.json only when its "updated" Unix time is at most 15
        /// seconds old. For example, updated 1000 read at 1016 gives 16, which is over 15, so the
        /// result is null. Any read, parse or missing-key error also yields null.
        /// </summary>
        object PilotCareerDisplay()
        {
            try
            {
                var packet = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(host.SoloRoot, "runtime", "state", "pilot-display.json")));
                return DateTimeOffset.UtcNow.ToUnixTimeSeconds() - Convert.ToDouble(packet["updated"]) <= 15 ? packet : null;
            }
            catch { return null; }
        }

        internal SoloShell(ControlWindow host)
        {
            this.host = host;
            // The size set here is replaced when InstallSoloUnifiedShell sets a new MinimumSize
            // and a ClientSize fitted to the screen.
            Text = "ATLAS Fly Solo"; Size = new Size(1080, 860); MinimumSize = new Size(650, 620);
            FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterScreen;
            web.Dock = DockStyle.Fill; Controls.Add(web);
            string settingsPath = Path.Combine(host.SoloRoot, "fly-solo.json");
            // A missing settings file starts from an empty dictionary, and the loop below then
            // fills in every default.
            config = File.Exists(settingsPath) ? json.Deserialize<Dictionary<string, object>>(File.ReadAllText(settingsPath)) : new Dictionary<string, object>();
            // Defaults are added only for absent keys, so saved values win. The game folder
            // default comes from the registry lookup in FindDcs.
            foreach (KeyValuePair<string, object> pair in new Dictionary<string, object> { { "game", FindDcs() }, { "mic", null }, { "output", null }, { "cue", true }, { "holdCue", true }, { "radioEffects", true }, { "sidetone", false }, { "subtitles", true }, { "mode", "CLASS_D" }, { "dcsProfile", "" } })
                if (!config.ContainsKey(pair.Key)) config[pair.Key] = pair.Value;
            // If the saved profile raises an IOException, it is cleared and selection runs again,
            // so a bad stored path does not stop the window from opening.
            try { ControlWindow.SelectSoloProfile(config); }
            catch (IOException) { config["dcsProfile"] = ""; ControlWindow.SelectSoloProfile(config); }
            if (!ControlWindow.SoloProfileFound) message = "Choose your DCS Saved Games folder: press Browse.";
            // Saved bindings replace the three defaults; any saved array that is not exactly three
            // long falls back to the defaults.
            binds = config.ContainsKey("bindings") ? json.ConvertToType<string[]>(config["bindings"]) : new[] { "Key 163", "Key 165", "Key 161" };
            if (binds.Length != 3) binds = new[] { "Key 163", "Key 165", "Key 161" };
            // Builds the native layout and moves the WebView into the Settings tab.
            InstallSoloUnifiedShell();
            // Starts the companion quietly on first show; with open false it mounts into the map
            // tab instead of opening a browser.
            Shown += delegate { StartPilotCareer(false); };
            Shown += async delegate
            {
                try
                {
                    // Keeps the WebView2 user data folder under SoloRoot instead of the default
                    // location.
                    CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(host.SoloRoot, "WebView2"), null);
                    await web.EnsureCoreWebView2Async(environment);
                    web.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    // Popup and new-window requests are swallowed so that the page can open
                    // nothing outside this control.
                    web.CoreWebView2.NewWindowRequested += (s, e) => { e.Handled = true; };
                    bool initialNavigation = true;
                    // Only the first navigation, the NavigateToString below, is allowed; every
                    // later navigation is cancelled so the settings UI cannot be replaced.
                    web.CoreWebView2.NavigationStarting += (s, e) => { if (initialNavigation) { initialNavigation = false; return; } e.Cancel = true; };
                    web.CoreWebView2.WebMessageReceived += Receive;
                    web.CoreWebView2.NavigateToString(File.ReadAllText(Path.Combine(host.SoloInstall, "solo-ui.html")));
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, SoloEditionName); }
            };
            timer.Tick += delegate
            {
                if (binding >= 0)
                {
                    // previous is refreshed on every tick, so only a button that newly appears
                    // between two polls counts as the chosen binding.
                    HashSet<string> pressed = ControlWindow.ReadSoloButtons();
                    string chosen = ControlWindow.NewSoloBinding(pressed, previous);
                    previous = pressed;
                    // The new binding lives only in binds until Save writes it with the rest of
                    // the config.
                    if (chosen != null) { binds[binding] = chosen; binding = -1; message = "Binding assigned. Settings save when you start or press Save."; Send(); }
                }
                if (++ticks % 5 == 0) Send();
            };
            timer.Start();
            // Closing is refused while busy; otherwise the host session and the timer stop before
            // the form closes.
            FormClosing += (s, e) => { if (busy) { e.Cancel = true; return; } host.SoloStop(); timer.Stop(); };
            // The host is disposed with the window.
            FormClosed += delegate { timer.Dispose(); web.Dispose(); host.Dispose(); };
        }

        /// <summary>
        /// Preview instances have no host and no WebView initialisation, and their timer is never
        /// started. Passing false throws, so this constructor only builds previews.
        /// </summary>
        internal SoloShell(bool preview)
        {
            if (!preview) throw new ArgumentException();
            soloPreview = true;
            config = new Dictionary<string, object>();
            binds = new[] { "Right Ctrl", "Right Alt", "Right Shift" };
            InstallSoloUnifiedShell();
            FormClosed += (s, e) => { timer.Dispose(); web.Dispose(); };
        }

        /// <summary>
        /// Both constructors call this. It sets the window chrome and builds the header, the radio
        /// column and the tab area, then re-parents the WebView into Settings.
        /// </summary>
        void InstallSoloUnifiedShell()
        {
            Text = "ATLAS Fly Solo"; FormBorderStyle = FormBorderStyle.None; MinimumSize = new Size(1000, 680);
            BackColor = AtlasCompanion.Brand.Paper; Padding = new Padding(8); StartPosition = FormStartPosition.CenterScreen;
            // Fits the window to the current screen's working area. For example, an area of
            // 1366×728 gives ClientSize min(1420, 1334) × min(900, 680) = 1334×680.
            Rectangle area = Screen.FromControl(this).WorkingArea; ClientSize = new Size(Math.Min(1420, area.Width - 32), Math.Min(900, area.Height - 48));
            // The WebView was docked on the form by the normal constructor; it is removed here and
            // re-added to the Settings page further down.
            Controls.Remove(web);
            TableLayoutPanel frame = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(10, 0, 10, 10) };
            // A 66-pixel header row holds the brand and buttons, and the body takes the remaining
            // height.
            frame.RowStyles.Add(new RowStyle(SizeType.Absolute, 66)); frame.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(frame);
            Panel header = new Panel { Dock = DockStyle.Fill };
            AtlasCompanion.BrandMark mark = new AtlasCompanion.BrandMark { Width = 180 };
            Label edition = SoloLabel(SoloEditionName, 12, AtlasCompanion.Brand.Muted);
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 540, Padding = new Padding(0, 10, 0, 0), WrapContents = false };
            soloPanelToggle = SoloButton("Hide Radio", 92, delegate { ToggleSoloRadio(); });
            soloAccountButton = SoloButton("Sign in", 104, delegate { if (!soloPreview) StartPilotCareer(true); });
            soloLaunchButton = SoloButton("Launch DCS", 128, async delegate { await LaunchSoloDcs(); });
            soloLaunchButton.BackColor = AtlasCompanion.Brand.Yellow;
            // The maximise button first sets MaximizedBounds to the working area, so that the
            // borderless window does not cover the taskbar when maximised.
            actions.Controls.AddRange(new Control[] { soloPanelToggle, soloAccountButton, soloLaunchButton, SoloButton("−", 40, delegate { WindowState = FormWindowState.Minimized; }), SoloButton("□", 40, delegate { MaximizedBounds = Screen.FromControl(this).WorkingArea; WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; }), SoloButton("×", 40, delegate { Close(); }) });
            header.Controls.Add(edition); header.Controls.Add(actions); header.Controls.Add(mark); frame.Controls.Add(header, 0, 0);
            // Pressing the left button on the header, logo or edition label sends WM_NCLBUTTONDOWN
            // with HTCAPTION (2), so Windows drags the window as if the title bar were pressed.
            foreach (Control draggable in new Control[] { header, mark, edition })
                draggable.MouseDown += delegate(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); } };
            soloBody = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            // The radio column is 320 pixels wide; ToggleSoloRadio sets it to 0 to hide the panel.
            soloBody.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 320)); soloBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            frame.Controls.Add(soloBody, 0, 1);
            soloRadioPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(23, 33, 41), Padding = new Padding(16), Margin = new Padding(0, 0, 10, 0) };
            soloBody.Controls.Add(soloRadioPanel, 0, 0);
            // The 12 rows are five fixed rows (state, identity, two COMM blocks and Start), three
            // percentage rows for the heard, reply and cue text, then four fixed rows (sidetone,
            // audio, feedback and voice).
            TableLayoutPanel radio = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 12, ColumnCount = 1, Margin = Padding.Empty };
            foreach (float height in new[] { 26f, 42f, 76f, 76f, 40f }) radio.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            radio.RowStyles.Add(new RowStyle(SizeType.Percent, 25)); radio.RowStyles.Add(new RowStyle(SizeType.Percent, 40)); radio.RowStyles.Add(new RowStyle(SizeType.Percent, 35));
            foreach (float height in new[] { 32f, 40f, 64f, 28f }) radio.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            soloRadioPanel.Controls.Add(radio);
            soloState = SoloLabel("READY", 10, Color.FromArgb(131, 217, 173)); soloIdentity = SoloLabel("Waiting for your aircraft", 13, Color.White);
            radio.Controls.Add(soloState, 0, 0); radio.Controls.Add(soloIdentity, 0, 1);
            // Only two COMM blocks are built, so the third binding is not shown in this panel.
            soloFrequencies = new Label[2]; soloBindingLabels = new Label[2];
            for (int ordinal = 0; ordinal < 2; ordinal++)
            {
                TableLayoutPanel block = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = Color.FromArgb(33, 47, 58), Padding = new Padding(8), Margin = new Padding(0, 2, 0, 5) };
                block.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60)); block.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
                block.RowStyles.Add(new RowStyle(SizeType.Absolute, 20)); block.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                block.Controls.Add(SoloLabel("COMM " + (ordinal + 1), 9, Color.LightSteelBlue), 0, 0);
                soloBindingLabels[ordinal] = SoloLabel("", 9, Color.LightGray); block.Controls.Add(soloBindingLabels[ordinal], 1, 0);
                soloFrequencies[ordinal] = SoloLabel("—", 23, AtlasCompanion.Brand.Yellow); block.Controls.Add(soloFrequencies[ordinal], 0, 1); block.SetColumnSpan(soloFrequencies[ordinal], 2);
                // Clicking a COMM block opens Settings and scrolls the page to its .bindings
                // element.
                block.Click += delegate { ShowSoloSettings(".bindings"); }; radio.Controls.Add(block, 0, 2 + ordinal);
            }
            // The button runs the "start" action through the settings page script by way of
            // SoloWebAction, not by calling Receive.
            soloStartButton = SoloButton("Start ATLAS", 270, delegate { SoloWebAction("start"); });
            soloStartButton.Dock = DockStyle.Fill; soloStartButton.BackColor = AtlasCompanion.Brand.Yellow; radio.Controls.Add(soloStartButton, 0, 4);
            soloHeard = SoloRadioText(Color.LightSteelBlue); soloReply = SoloRadioText(Color.White); soloCue = SoloRadioText(Color.FromArgb(243, 229, 160));
            radio.Controls.Add(soloHeard, 0, 5); radio.Controls.Add(soloReply, 0, 6); radio.Controls.Add(soloCue, 0, 7);
            soloSidetone = new CheckBox { Text = "Mic sidetone", ForeColor = Color.LightGray, Dock = DockStyle.Fill };
            // Skipped while a refresh is applying state, so that only a user click sends
            // sidetone-on or sidetone-off.
            soloSidetone.CheckedChanged += delegate { if (!soloApplying) SoloWebAction(soloSidetone.Checked ? "sidetone-on" : "sidetone-off"); };
            radio.Controls.Add(soloSidetone, 0, 8);
            Button audio = SoloButton("Audio & PTT", 270, delegate { ShowSoloSettings(".devices"); }); audio.Dock = DockStyle.Fill; radio.Controls.Add(audio, 0, 9);
            soloFeedback = SoloLabel("Ready to set up your flight.", 9, Color.LightGray); radio.Controls.Add(soloFeedback, 0, 10);
            soloVoice = SoloLabel(SoloVoicePending, 8, Color.LightSteelBlue); radio.Controls.Add(soloVoice, 0, 11);
            soloTabs = new TabControl { Dock = DockStyle.Fill, Multiline = true, Padding = new Point(14, 9), Font = AtlasCompanion.Brand.BodyFont(10) };
            soloBody.Controls.Add(soloTabs, 1, 0);
            // The first four tabs show the companion; one shared host panel is moved to whichever
            // of them is selected.
            soloMapPage = new TabPage("Moving map"); soloPlanPage = new TabPage("Plan a route"); soloInfoPage = new TabPage("Flight info"); soloLogPage = new TabPage("Captain's log"); soloSettingsPage = new TabPage("Settings"); soloTranscriptPage = new TabPage("Transcript");
            soloTabs.TabPages.AddRange(new[] { soloMapPage, soloPlanPage, soloInfoPage, soloLogPage, soloSettingsPage, soloTranscriptPage });
            soloCompanionHost = new Panel { Dock = DockStyle.Fill, BackColor = AtlasCompanion.Brand.Paper }; soloMapPage.Controls.Add(soloCompanionHost);
            soloPlaceholder = SoloLabel("Opening your Companion workspace…\nRadio remains available.", 12, AtlasCompanion.Brand.Ink);
            soloPlaceholder.Padding = new Padding(24); soloCompanionHost.Controls.Add(soloPlaceholder);
            // The retry button and placeholder are hidden once a companion is mounted, and they
            // reappear only when SoloCompanionUnavailable finds no live companion window.
            Button restoreCompanion = SoloButton("Open / retry Companion", 210, delegate { if (!soloPreview) StartPilotCareer(true, true); }); restoreCompanion.Dock = DockStyle.Bottom; soloCompanionHost.Controls.Add(restoreCompanion);
            web.Dock = DockStyle.Fill; soloSettingsPage.Controls.Add(web);
            soloTranscript = SoloRadioText(AtlasCompanion.Brand.Ink); soloTranscript.BackColor = AtlasCompanion.Brand.Paper; soloTranscriptPage.Controls.Add(soloTranscript);
            // Switching tabs moves the companion host and tells the companion which section to
            // show.
            soloTabs.SelectedIndexChanged += delegate { UpdateSoloSection(); };
            FormClosed += delegate { if (companionWindow != null) companionWindow.Dispose(); };
        }
        /// <summary>
        /// SoloResize handles the edge hits first. Otherwise the default hit test runs, and a
        /// client hit (HTCLIENT, 1) within 12 pixels of the bottom-right corner is turned into
        /// HTBOTTOMRIGHT (17) so that corner can size the window.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (SoloResize(ref m)) return;
            base.WndProc(ref m);
            if (m.Msg == 0x84 && m.Result.ToInt32() == 1)
            {
                Point p = PointToClient(new Point(m.LParam.ToInt32()));
                if (p.X > Width - 12 && p.Y > Height - 12) m.Result = (IntPtr)17;
            }
        }
        /// <summary>
        /// Checks the current-user hive before the machine hive, and the release key before the
        /// beta key. It returns the first registered folder whose bin folder holds the game
        /// executable, or "" when none does.
        /// </summary>
        static string FindDcs()
        {
            foreach (string root in new[] { "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE" })
                foreach (string edition in new[] { "DCS World", "DCS World OpenBeta" })
                {
                    string path = Convert.ToString(Registry.GetValue(root + "\\Software\\Eagle Dynamics\\" + edition, "Path", null));
                    if (File.Exists(Path.Combine(path, "bin", "DCS.exe"))) return path;
                }
            return "";
        }
        /// <summary>
        /// Starts the dialog at the current profile if that folder exists, otherwise at the first
        /// Saved Games folder found. It returns the path ResolveProfile makes of the chosen folder,
        /// or null on cancel.
        /// </summary>
        internal static string ChooseProfile(IWin32Window owner, string current)
        {
            using (FolderBrowserDialog chooser = new FolderBrowserDialog())
            {
                string start = current.Length > 0 && Directory.Exists(current) ? current : ControlWindow.SavedGamesFolders().FirstOrDefault();
                if (start != null) chooser.SelectedPath = start;
                chooser.Description = "Choose your DCS Saved Games folder, for example Saved Games\\DCS. It contains the Config folder.";
                chooser.ShowNewFolderButton = false;
                return chooser.ShowDialog(owner) == DialogResult.OK ? ControlWindow.ResolveProfile(chooser.SelectedPath) : null;
            }
        }
        /// <summary>
        /// Disposes every process handle at once, because only the count of matching processes is
        /// needed.
        /// </summary>
        static bool DcsRunning() { Process[] all = Process.GetProcessesByName("DCS"); foreach (Process each in all) each.Dispose(); return all.Length > 0; }
        /// <summary>
        /// Stores the profile ControlWindow resolved, which may differ from the argument, then
        /// persists it through Save with no other values.
        /// </summary>
        void UseProfile(string profile)
        {
            ControlWindow.SelectSoloProfile(new Dictionary<string, object> { { "dcsProfile", profile } });
            config["dcsProfile"] = ControlWindow.SoloProfile;
            Save(new Dictionary<string, object>());
            message = "DCS Saved Games folder: " + ControlWindow.SoloProfile;
        }
        /// <summary>
        /// Only the listed keys are copied from values, so unknown keys from the page are dropped.
        /// The current bindings are always written, and the file is replaced through
        /// IntegratedUpdate.Atomic after its folder is created.
        /// </summary>
        void Save(Dictionary<string, object> values)
        {
            // A new profile is selected first, so ControlWindow reflects it before the config is
            // written.
            if (values.ContainsKey("dcsProfile")) { ControlWindow.SelectSoloProfile(new Dictionary<string, object> { { "dcsProfile", values["dcsProfile"] } }); }
            foreach (string key in new[] {
      "game", "mic", "output", "cue", "holdCue", "radioEffects", "sidetone", "subtitles", "pttVolume", "mode", "dcsProfile" })
                if (values.ContainsKey(key)) config[key] = values[key];
            config["bindings"] = binds; Directory.CreateDirectory(host.SoloRoot); IntegratedUpdate.Atomic(Path.Combine(host.SoloRoot, "fly-solo.json"), json.Serialize(config));
        }
        /// <summary>
        /// The order of the checks is significant. Window and account actions run even while busy.
        /// After the busy gate come sidetone, bind, account, carrier, jtac, update and stop.
        /// Profile and settings changes run only when no session is active. Every exception becomes
        /// the status message, and the finally block always sends state.
        /// </summary>
        async void Receive(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            bool started = false;
            try
            {
                Dictionary<string, object> data = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
                // A message without an "action" key raises KeyNotFoundException, which ends up as
                // the status text.
                string action = Convert.ToString(data["action"]);
                if (action == "pilot-account") { StartPilotCareer(true); return; }
                // The page is usable only from here on, so its first state goes out before the
                // audio device list is fetched.
                if (action == "ready") { ready = true; Send(); await Devices(); return; }
                if (action == "minimize") { WindowState = FormWindowState.Minimized; return; }
                if (action == "close") { Close(); return; }
                if (action == "drag") { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); return; }
                // WM_SYSCOMMAND with SC_SIZE plus 8 (bottom-right) starts a Windows sizing loop
                // from the bottom-right corner.
                if (action == "resize") { ReleaseCapture(); SendMessage(Handle, 0x112, (IntPtr)0xF008, IntPtr.Zero); return; }
                if (action == "logs") { Directory.CreateDirectory(Path.Combine(host.SoloRoot, "runtime", "logs")); Process.Start("explorer.exe", Path.Combine(host.SoloRoot, "runtime", "logs")); return; }
                // While a start, repair or launch is in flight, every action below this line is
                // ignored.
                if (busy) return;
                // Accepts only a real boolean "enabled". The new state is saved straight away, and
                // the finally block sends it.
                if (action == "sidetone" && data.ContainsKey("enabled") && data["enabled"] is bool)
                    { Save(new Dictionary<string, object> { { "sidetone", data["enabled"] } }); message = (bool)data["enabled"] ? "Mic sidetone on." : "Mic sidetone off."; return; }
                // Records the buttons already held, so the key or click that triggered the bind is
                // not itself taken as the new binding.
                if (action == "bind") { if (host.WorkspaceActive) throw new IOException("Stop Flying before changing controls."); binding = Convert.ToInt32(data["index"]); if (binding < 0 || binding > 2) throw new IOException("Invalid radio binding."); previous = ControlWindow.ReadSoloButtons(); message = "Release, then press a keyboard key or HOTAS button."; Send(); return; }
                if (action == "account") { host.SoloPreferences(); return; }
                if (action == "carrier") { host.SoloCarrier(); return; }
                if (action == "jtac") { host.SoloJtac(); return; }
                if (action == "update")
                {
                    // Any failure of the update check is reduced to one generic retry message.
                    try { message = await PilotEditionUpdate.Check("solo-free", 3388, true); }
                    catch { message = "Update check unavailable. Please try again."; }
                    Send();
                    return;
                }
                if (action == "stop") { host.SoloStop(); message = "Fly Solo stopped."; Send(); return; }
                // While a session is active, profile changes, saving and start/repair are all
                // refused with this message.
                if (host.WorkspaceActive) throw new IOException("Stop ATLAS before changing flight settings.");
                if (action == "browseProfile") { string folder = ChooseProfile(this, ControlWindow.SoloProfile); if (folder != null) UseProfile(folder); return; }
                if (action == "findProfile")
                {
                    string detected = ControlWindow.DefaultOwnProfile();
                    if (detected.Length == 0) message = "No DCS Saved Games folder found automatically. Press Browse to choose it.";
                    else UseProfile(detected);
                    return;
                }
                // Values are saved before the action is dispatched, so start and repair always use
                // the settings currently shown on the page.
                if (data.ContainsKey("values")) Save(json.ConvertToType<Dictionary<string, object>>(data["values"]));
                if (action == "save") { message = "Settings saved."; Send(); return; }
                if (action == "start" || action == "repair")
                {
                    // The three bindings must be distinct. For example, {"Key 163","Key 163","Key
                    // 161"} has two distinct values and is rejected.
                    if (binds.Distinct().Count() != 3) throw new IOException("Assign a different button to each radio.");
                    // Marks that this call owns busy, so the finally block clears it only here and
                    // not for calls that returned early.
                    started = true;
                    // busy is sent to the page before the long await, so its controls disable
                    // while the work runs.
                    busy = true; message = action == "repair" ? "Checking Solo integration…" : "Starting Fly Solo…"; Send();
                    if (action == "repair") await host.SoloPrepare(config);
                    else await host.SoloStart(config);
                    // The final message depends on whether the simulator is already running when
                    // the session starts.
                    message = action == "repair" ? "Solo integration is ready."
                        : (DcsRunning() ? "Fly Solo running. Load a mission and click Fly; the cockpit connects automatically." : "Fly Solo running. Start DCS your usual way (Steam, VR launcher or shortcut).");
                }
            }
            catch (Exception ex) { message = ex.Message; } finally { if (started) busy = false; Send(); }
        }
        /// <summary>
        /// Runs the helper with --devices. Standard output and standard error are read concurrently
        /// so that neither pipe can fill and stall the child. A nonzero exit throws IOException,
        /// which Receive shows as the status message; otherwise the parsed output is posted as a
        /// "devices" message.
        /// </summary>
        async Task Devices()
        {
            Process p = Process.Start(new ProcessStartInfo(Path.Combine(host.SoloInstall, "python", "python.exe"), "-I \"" + Path.Combine(host.SoloInstall, "app", "fly_solo.py") + "\" --devices") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true });
            try
            {
                Task<string> output = p.StandardOutput.ReadToEndAsync(), error = p.StandardError.ReadToEndAsync();
                await Task.WhenAll(output, error);
                // The exit wait runs on a pool thread so the UI thread stays free.
                await Task.Run(new Action(p.WaitForExit));
                if (p.ExitCode != 0) throw new IOException("Unable to enumerate audio devices.");
                web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { action = "devices", data = json.DeserializeObject(output.Result) }));
            }
            finally
            {
                if (p != null) p.Dispose();
            }
        }
        /// <summary>
        /// Reads the radio snapshot only while a session is active and the file was written within
        /// the last 3 seconds; a file written 4 seconds ago leaves radio null. Native controls
        /// always refresh, but the page is posted to only after "ready".
        /// </summary>
        void Send()
        {
            if (IsDisposed) return;
            object radio = null;
            string radioPath = Path.Combine(host.SoloRoot, "runtime", "state", "fly-solo-radio.json");
            try { if (host.WorkspaceActive && File.Exists(radioPath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(radioPath) < TimeSpan.FromSeconds(3)) radio = json.DeserializeObject(File.ReadAllText(radioPath)); }
            catch (IOException) { } catch (ArgumentException) { }
            RefreshSoloUnified(radio);
            if (!ready) return;
            bool wrong = ControlWindow.WrongSoloProfile();
            // A profile mismatch replaces the normal status message and sets wrongProfile, so the
            // page can show it.
            web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { action = "state", pilot = PilotCareerDisplay(), running = host.WorkspaceActive, busy = busy, message = wrong ? ControlWindow.MismatchMessage : message, wrongProfile = wrong, profileFound = ControlWindow.SoloProfileFound, dcsRunning =
    DcsRunning(), settings = config, labels = binds.Select(ControlWindow.SoloBindingLabel).ToArray(), radio = radio, profile = ControlWindow.SoloProfile, premium = CloudVoiceSettings.Provider == "ATLAS_PREMIUM", voice = host.SoloVoiceLabel }));
        }
        Button SoloButton(string text, int width, EventHandler action) { Button button = new Button { Text = text, Width = width, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = AtlasCompanion.Brand.Paper, ForeColor = AtlasCompanion.Brand.Ink, Margin = new Padding(2) }; button.FlatAppearance.BorderSize = 0; button.Click += action; return button; }
        Label SoloLabel(string text, int size, Color color) { return new Label { Text = text, Dock = DockStyle.Fill, ForeColor = color, Font = AtlasCompanion.Brand.BodyFont(size), TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty }; }
        RichTextBox SoloRadioText(Color color) { return new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(23, 33, 41), ForeColor = color, Font = AtlasCompanion.Brand.BodyFont(10), DetectUrls = false, ScrollBars = RichTextBoxScrollBars.Vertical }; }
        /// <summary>
        /// Hiding the panel also sets its column to 0 pixels, so the tabs take the full width.
        /// </summary>
        void ToggleSoloRadio() { soloPanelVisible = !soloPanelVisible; soloRadioPanel.Visible = soloPanelVisible; soloBody.ColumnStyles[0].Width = soloPanelVisible ? 320 : 0; soloPanelToggle.Text = soloPanelVisible ? "Hide Radio" : "Show Radio"; }
        bool SoloCompanionPage(TabPage p) { return p == soloMapPage || p == soloPlanPage || p == soloInfoPage || p == soloLogPage; }
        /// <summary>
        /// Moves the shared companion host into the selected companion tab and shows the section
        /// named by the tab text. If no live companion window exists, it starts one quietly; in
        /// preview mode it starts none.
        /// </summary>
        void UpdateSoloSection()
        {
            TabPage page = soloTabs.SelectedTab;
            if (!SoloCompanionPage(page)) return;
            if (soloCompanionHost.Parent != page) page.Controls.Add(soloCompanionHost);
            if (companionWindow != null && !companionWindow.IsDisposed) { companionWindow.ShowSection(page.Text); companionWindow.Show(); companionWindow.BringToFront(); }
            else if (!soloPreview) StartPilotCareer(false);
        }
        /// <summary>
        /// A live window for a different endpoint is disposed and rebuilt. On creation, the
        /// placeholder and retry button are hidden. select switches to the map tab before the
        /// section update runs.
        /// </summary>
        internal void MountSoloCompanion(string endpoint, string assets, bool select)
        {
            if (companionWindow != null && !companionWindow.IsDisposed && companionEndpoint != endpoint)
            {
                companionWindow.Dispose();
                companionWindow = null;
            }
            if (companionWindow == null || companionWindow.IsDisposed)
            {
                companionEndpoint = endpoint;
                // The companion's own sign-in callback reopens the pilot view in a browser, except
                // in preview mode.
                companionWindow = new AtlasCompanion.Window(endpoint, assets, delegate { if (!soloPreview) StartPilotCareer(true); }, true, false) { Dock = DockStyle.Fill };
                companionWindow.UseShellNavigation();
                foreach (Control child in soloCompanionHost.Controls) child.Visible = false;
                soloCompanionHost.Controls.Add(companionWindow); companionWindow.Show();
            }
            if (select) soloTabs.SelectedTab = soloMapPage;
            UpdateSoloSection();
        }
        /// <summary>
        /// The placeholder text is always updated, but it and the retry button are shown again only
        /// when no live companion window exists.
        /// </summary>
        void SoloCompanionUnavailable(string text)
        {
            soloPlaceholder.Text = text + "\n\nRadio remains available.";
            if (companionWindow == null || companionWindow.IsDisposed) foreach (Control child in soloCompanionHost.Controls) child.Visible = true;
        }
        /// <summary>
        /// Preview mode only records the action. Before the page is ready, the user gets a wait
        /// message. The action name is serialized as a JSON string literal, so quotes in it cannot
        /// break the script.
        /// </summary>
        async void SoloWebAction(string action)
        {
            try
            {
                if (soloPreview) { previewAction = action; return; }
                if (!ready || web.CoreWebView2 == null) { message = "Audio controls are still loading. Please wait."; Send(); return; }
                await web.CoreWebView2.ExecuteScriptAsync("window.AtlasSoloAction(" + json.Serialize(action) + ");");
            }
            catch (Exception) { message = "Audio controls are unavailable. Please reopen Fly Solo."; Send(); }
        }
        /// <summary>
        /// The tab switch happens even in preview mode; only the scroll needs the WebView. Script
        /// errors are ignored.
        /// </summary>
        async void ShowSoloSettings(string selector)
        {
            try
            {
                soloTabs.SelectedTab = soloSettingsPage;
                if (soloPreview || web.CoreWebView2 == null) return;
                await web.CoreWebView2.ExecuteScriptAsync("document.querySelector(" + json.Serialize(selector) + ").scrollIntoView({block:'center'});");
            }
            catch { }
        }
        /// <summary>
        /// The cockpit counts as connected only when a session runs, the radio snapshot has a
        /// non-empty callsign, and it lists at least one radio. The state text takes the first
        /// match in this order: mismatch, busy, transmitting, connected, waiting, ready. For
        /// example, running with an empty callsign shows WAITING FOR COCKPIT.
        /// </summary>
        internal void RefreshSoloUnifiedState(object radio, bool running, bool isBusy, bool wrong, bool dcs, object settings, string[] labels, object pilot, string feedback, string voice)
        {
            if (soloTabs == null || IsDisposed) return;
            bool inFlight = running && AtlasCompanion.Data.Str(radio, "callsign") != "" && AtlasCompanion.Data.Rows(AtlasCompanion.Data.Get(radio, "radios")).Length > 0;
            soloState.Text = wrong ? "DCS PROFILE MISMATCH" : isBusy ? "PLEASE WAIT" : AtlasCompanion.Data.Yes(AtlasCompanion.Data.Get(radio, "transmitting")) ?
            "● TRANSMITTING" : inFlight ? "● COCKPIT CONNECTED" : running ? "WAITING FOR COCKPIT" : "READY";
            soloIdentity.Text = inFlight ? AtlasCompanion.Data.Str(radio, "callsign") : "Waiting for your aircraft";
            object[] frequencies = AtlasCompanion.Data.Rows(AtlasCompanion.Data.Get(radio, "radios"));
            // Shows the first two radios in the snapshot, with a dash for any that are missing; a
            // missing label reads "Not bound".
            for (int ordinal = 0; ordinal < 2; ordinal++)
            { soloFrequencies[ordinal].Text = ordinal < frequencies.Length ?
            AtlasCompanion.Data.Frequency(AtlasCompanion.Data.Get(frequencies[ordinal], "freq")) : "—";
soloBindingLabels[ordinal].Text = labels != null && ordinal < labels.Length ? labels[ordinal] : "Not bound"; }
            // With no session running, the heard, reply and suggestion fields are blank, so each
            // box shows its hint text.
            string heard = running ? AtlasCompanion.Data.Str(radio, "heard") : "";
            string reply = running ? AtlasCompanion.Data.Str(radio, "reply") : "";
            string suggestion = running ? AtlasCompanion.Data.Str(radio, "suggestion") : "";
            soloHeard.Text = "YOU · RECOGNIZED\n" + (heard == "" ? "Your transmission appears here." : heard);
            soloReply.Text = "ATLAS · REPLY\n" + (reply == "" ? "ATLAS replies appear here." : reply);
            soloCue.Text = (AtlasCompanion.Data.Str(radio, "cue_title") == "" ? "SUGGESTED REPLY" : AtlasCompanion.Data.Str(radio, "cue_title")) + "\n" + (suggestion == "" ? "No readback pending." : suggestion);
            // Appends only when the text differs from the previous refresh, so a reply that stays
            // in the snapshot across several refreshes is logged once.
            if (heard != "" && heard != soloLastHeard) soloTranscript.AppendText("YOU\n" + heard + "\n\n");
            if (reply != "" && reply != soloLastReply) soloTranscript.AppendText("ATLAS\n" + reply + "\n\n");
            soloLastHeard = heard; soloLastReply = reply;
            // Above 250000 characters, the transcript keeps only its last 200000. For example,
            // 250001 characters are cut to the substring starting at index 50001.
            if (soloTranscript.TextLength > 250000) soloTranscript.Text = soloTranscript.Text.Substring(soloTranscript.TextLength - 200000);
            // Launch is disabled while busy or while the simulator is already running.
            soloStartButton.Text = running ? "Stop ATLAS" : "Start ATLAS"; soloStartButton.Enabled = !isBusy; soloLaunchButton.Enabled = !isBusy && !dcs;
            soloFeedback.Text = feedback; soloVoice.Text = voice;
            // soloApplying brackets the programmatic Checked change, so its handler does not send
            // an action back.
            soloApplying = true; soloSidetone.Checked = AtlasCompanion.Data.Yes(AtlasCompanion.Data.Get(settings, "sidetone")); soloSidetone.Enabled = !isBusy; soloApplying = false;
            soloAccountButton.Text = AtlasCompanion.Data.Yes(AtlasCompanion.Data.Get(pilot, "signed_in")) ? "Pilot account" : "Sign in";
        }
        /// <summary>
        /// Collects the live values and passes them to RefreshSoloUnifiedState, which does the
        /// drawing.
        /// </summary>
        void RefreshSoloUnified(object radio) { RefreshSoloUnifiedState(radio, host.WorkspaceActive, busy, ControlWindow.WrongSoloProfile(), DcsRunning(), config, binds.Select(ControlWindow.SoloBindingLabel).ToArray(), PilotCareerDisplay(), message, host.SoloVoiceLabel); }
        /// <summary>
        /// Looks in bin and then bin-mt under the full path of the folder, returning the first
        /// executable found. A blank folder or no executable throws IOException with a Settings
        /// hint.
        /// </summary>
        internal static string SoloDcsExecutable(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) throw new IOException("Choose your DCS installation folder in Settings first.");
            foreach (string runtime in new[] { "bin", "bin-mt" })
            {
                string path = Path.Combine(Path.GetFullPath(folder), runtime, "DCS.exe"); if (File.Exists(path)) return path;
            }
            throw new IOException("DCS.exe was not found. Choose the DCS installation folder in Settings.");
        }
        /// <summary>
        /// The profile must sit directly inside one of the known Saved Games folders. The
        /// comparison ignores case and trailing slashes. For example, C:\Games\Saved\MyProfile with
        /// the folder C:\Games\Saved returns -w "MyProfile". A name containing a quote is rejected,
        /// because it would break the quoted argument.
        /// </summary>
        internal static string SoloLaunchArguments(string profile, IEnumerable<string> savedFolders)
        {
            string path = Path.GetFullPath(profile).TrimEnd('\\', '/');
            string parent = Path.GetDirectoryName(path);
            if (!savedFolders.Any(p => string.Equals(Path.GetFullPath(p).TrimEnd('\\', '/'), parent, StringComparison.OrdinalIgnoreCase))) throw new IOException("This profile uses a custom location. Launch DCS with your usual shortcut so it keeps that location.");
            string name = Path.GetFileName(path); if (name.IndexOf('"') >= 0) throw new IOException("Invalid DCS profile name.");
            return "-w \"" + name + "\"";
        }
        /// <summary>
        /// In preview mode it only records "launch-dcs", and it does nothing while busy or while
        /// the simulator is running. The executable, profile and arguments are all resolved before
        /// the session starts, so a bad setting fails before anything launches. Errors switch to
        /// the Settings tab, and the finally block always clears busy and sends state.
        /// </summary>
        async Task LaunchSoloDcs()
        { if (soloPreview) { previewAction = "launch-dcs"; return; } if (busy || DcsRunning()) return; busy = true; Send(); try { string executable = SoloDcsExecutable(Convert.ToString(config["game"])); ControlWindow.SelectSoloProfile(config); if (!ControlWindow.SoloProfileFound) throw new IOException("Choose your DCS Saved Games folder in Settings first."); string launchArguments = SoloLaunchArguments(ControlWindow.SoloProfile, ControlWindow.SavedGamesFolders()); if (!host.WorkspaceActive) await host.SoloStart(config); Process.Start(new ProcessStartInfo(executable, launchArguments) { WorkingDirectory = Path.GetDirectoryName(executable), UseShellExecute = true }); message = "DCS launched. Load a mission and click Fly."; } catch (Exception ex) { message = ex.Message; soloTabs.SelectedTab = soloSettingsPage; } finally { busy = false; Send(); } }
        /// <summary>
        /// Handles only WM_NCHITTEST in the Normal window state. The low and high words of LParam
        /// are read as signed shorts, so coordinates on monitors left of or above the primary stay
        /// negative. ResizeHit checks an 8-pixel border, and a client result (1) falls through to
        /// default handling.
        /// </summary>
        bool SoloResize(ref Message m) { if (m.Msg != 0x84 || WindowState != FormWindowState.Normal) return false; long l = m.LParam.ToInt64(); int h = AtlasCompanion.Window.ResizeHit(PointToClient(new Point((int)(short)(l & 0xffff), (int)(short)((l >> 16) & 0xffff))), ClientSize, 8); if (h == 1) return false; m.Result = (IntPtr)h; return true; }
    }
}
