/*
 * Builds the borderless control window for one named instance, keeping its settings and logs under
 * a per-instance data folder. The constructor checks the instance name, resolves the install root
 * and data folder, then builds four section panels that the navigation rail switches between:
 * home, setup cards, the log view, and help with update controls. Buttons feed the session,
 * settings, map, support and update handlers, which share the fields declared at the top. A
 * one-second timer watches the child processes, stops the session when one exits, and refreshes
 * the shell state and status bar. Saved settings are loaded only after every control exists,
 * because loading writes values into those controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Media;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace AtlasDesktop
{
    public partial class ControlWindow : Form
    {
        /// <summary>
        /// Default ports and voice engine; these initializers are the starting values before
        /// LoadSettings runs in the constructor.
        /// </summary>
        int radioPort = 9098;
        int mapPort = 8765;
        string voiceProvider = "POCKET_TTS";
        string boundProfile = "";
        /// <summary>
        /// Multiline slot list for the airports card, capped at 4096 characters and scrolled
        /// vertically once it outgrows its 64-pixel height.
        /// </summary>
        TextBox andersenSfoUnits = new TextBox { Multiline = true, Height = 64, MaxLength = 4096, ScrollBars = ScrollBars.Vertical };
        ComboBox airspaceMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        ComboBox coalition = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        ComboBox sessionMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// The spinner only accepts ports from 1024 to 65535, so a saved value outside that range
        /// cannot be shown; it starts at 9087.
        /// </summary>
        NumericUpDown telemetryPort = new NumericUpDown { Minimum = 1024, Maximum = 65535, Value = 9087 };
        TextBox dcsProfile = new TextBox();
        TextBox otherInstance = new TextBox();
        TextBox dcsInstallFolder = new TextBox();
        Label dcsInstallStatus = new Label();
        /// <summary>
        /// Resolved install root and the message shown beside it, kept apart from the
        /// dcsInstallFolder text the user is still editing.
        /// </summary>
        string dcsInstallRoot = "";
        string dcsInstallMessage = "";
        TextBox server = new TextBox(), password = new TextBox();
        CheckBox autoSrs = new CheckBox { Text = "Start local SRS with ATLAS", Checked = true, AutoSize = true };
        CheckBox rememberEam = new CheckBox { Text = "Saved securely for this instance and Windows account", AutoSize = true, Checked = true };
        /// <summary>
        /// The protected password and the server and coalition it was saved for are kept as
        /// strings, so a saved entry can be tied to the server and coalition it belongs to.
        /// </summary>
        string protectedEam = "";
        string protectedEamServer = "";
        string protectedEamCoalition = "";
        string setupMessage = "Your settings are remembered. Start ATLAS saves changes automatically.";
        /// <summary>
        /// Update state machine; the update button click compares this value against "downloading"
        /// and "available", and it starts at "idle".
        /// </summary>
        string updateStage = "idle";
        string updateDetail = "Checking for updates on launch.";
        string updateReadyPath = "";
        Label updateFallback = new Label { Height = 66, AutoSize = false };
        Button updateButton = new Button();
        string srsServerExecutable = "";
        string srsServerState = "";
        IntegratedUpdate embeddedUpdate;
        TextBox output = new TextBox();
        Label service = new Label(), telemetry = new Label(), aircraft = new Label();
        Button start = new Button(), stop = new Button(), check = new Button();
        StartPill setupStart = new StartPill();
        CheckBox voice = new CheckBox();
        CheckBox videoPlayback = new CheckBox();
        WebView2 videoView = new WebView2();
        Label videoFallback = new Label();
        Timer timer = new Timer();
        /// <summary>
        /// Lock object for log writes; readonly so every thread always locks the same instance.
        /// </summary>
        readonly object logLock = new object();
        readonly ChildJob job = new ChildJob();
        NavigationRail rail = new NavigationRail();
        Panel pages = new Panel(), content = new Panel(), fallbackHome = new Panel(), loadingCover = new Panel();
        /// <summary>
        /// Exactly four pages; rail indices are mapped onto these in the Navigate handler below.
        /// </summary>
        Panel[] sections = new Panel[4];
        Label pageTitle = new Label(), pageSubtitle = new Label(), statusBar = new Label();
        Button carrierSetup = new Button(), openSessionButton = new Button();
        IntegratedProgressBar embeddedProgress = new IntegratedProgressBar { Height = 12, Dock = DockStyle.Bottom, Maximum = 100 };

        /// <summary>
        /// The instance name must pass the regex below; "default" maps to the shared data root, and
        /// any other name gets its own subfolder.
        /// </summary>
        internal ControlWindow(string instance = "default", InstanceWorkspace workspace = null)
        {
            this.workspace = workspace;
            // root is reassigned a few lines down to the update's active root, so BUILD.json and
            // README.txt are read from that folder.
            root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            // The data directory can only be overridden while the UI self-test variable equals
            // "1"; otherwise the shared CommonApplicationData folder is used.
            string testData = Environment.GetEnvironmentVariable("ATLAS_UI_SELF_TEST") == "1" ? Environment.GetEnvironmentVariable("ATLAS_DATA_DIR") : null;
            baseDataRoot = testData ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ATLAS-Fly-Solo");
            // Allows 1–40 characters, the first a letter or digit, so names cannot start with "-"
            // or "_" and cannot contain path separators; for example "Blue_Ops" passes, "../x"
            // throws before any folder is created.
            if (!Regex.IsMatch(instance, "^[a-zA-Z0-9][a-zA-Z0-9_-]{0,39}$")) { throw new Exception("Session name must use 1–40 letters, numbers, hyphens or underscores."); }
            embeddedUpdate = new IntegratedUpdate("atlas", IntegratedUpdate.OriginalRoot(AppDomain.CurrentDomain.BaseDirectory, "atlas"));
            root = embeddedUpdate.ActiveRoot;
            // Lowercasing makes "Default" and "DEFAULT" resolve to the shared root, and "Blue_Ops"
            // to instances\blue_ops, so names differing only in case share one folder.
            instanceName = instance.ToLowerInvariant();
            dataRoot = Path.GetFullPath(instanceName == "default" ? baseDataRoot : Path.Combine(baseDataRoot, "instances", instanceName));
            Directory.CreateDirectory(dataRoot);
            Text = IsPrivateExperiment() ? "ATLAS | PRIVATE IFR TEST" : "ATLAS | Air Traffic Control";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            var workingArea = Screen.PrimaryScreen.WorkingArea;
            // Window size is clamped to the working area: on a 1280×720 work area both Size and
            // MinimumSize become 1280×720 instead of overflowing the screen.
            Size = new Size(Math.Min(1540, workingArea.Width), Math.Min(1020, workingArea.Height));
            MinimumSize = new Size(Math.Min(1360, workingArea.Width), Math.Min(900, workingArea.Height));
            // With no border and no maximize or minimize boxes, the title label below is the
            // visible drag handle and the rail provides closing.
            StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.None; MaximizeBox = false; MinimizeBox = false;
            Font = new Font("Segoe UI", 10F); BackColor = Color.FromArgb(24, 29, 37); ForeColor = Color.FromArgb(236, 239, 245); DoubleBuffered = true;
            var legacySwitch = new Panel { Visible = false };
            content.Padding = new Padding(24, 12, 24, 12);
            content.BackColor = Color.FromArgb(17, 32, 47);
            Controls.Add(content);
            // LayoutShell reruns on every resize, so the full-window layers added later are
            // repositioned by it rather than by docking alone.
            Resize += (sender, eventArgs) => LayoutShell();

            Controls.Add(rail); rail.Location = Point.Empty; rail.Height = ClientSize.Height; rail.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left; rail.BringToFront();
            // Rail indices do not match section indices: 0 and 1 pass through, 2 and 3 both open
            // setup but focus carrier setup or the server box, 4 maps to the log section, 5 to the
            // help section, and 6 closes the window.
            rail.Navigate += delegate(int index)
            {
                if (index == 6) { Close(); return; }
                if (index == 2) { ShowSection(1); carrierSetup.Focus(); return; }
                if (index == 3) { ShowSection(1); server.Focus(); return; }
                ShowSection(index == 5 ? 3 : (index == 4 ? 2 : index));
            };
            var pageHeader = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = content.BackColor };
            pageTitle.Location = new Point(0, 2); pageTitle.Size = new Size(520, 48);
            pageTitle.Font = new Font("Segoe UI", 24F, FontStyle.Bold);
            pageSubtitle.Location = new Point(2, 56);
            pageSubtitle.Size = new Size(570, 28);
            pageSubtitle.ForeColor = Color.FromArgb(173, 195, 219);
            pageSubtitle.Text = "Configure ATLAS for your DCS server";
            string versionText = "Preview";
            // A missing BUILD.json, bad JSON or missing "version" key is swallowed, leaving the
            // badge as "vPreview".
            try { var build = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(root, "BUILD.json"))); versionText = Convert.ToString(build["version"]); } catch { }
            var versionBadge = new Label { Text = "v" + versionText + "     ●  Ready", ForeColor = Color.FromArgb(180, 205, 231), TextAlign = ContentAlignment.MiddleRight, Size = new Size(260, 30), Location = new Point(586, 0), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            // The SizeAll cursor marks the title as the place to drag the window from.
            pageTitle.UseMnemonic = false; pageTitle.Cursor = Cursors.SizeAll; pageTitle.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                // On a left press, mouse capture is released and a message is sent to the form's
                // own handle; only the left button triggers this.
                if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); }
            };
            pageHeader.Controls.Add(pageTitle);
            pageHeader.Controls.Add(pageSubtitle);
            pageHeader.Controls.Add(versionBadge);
            pages.Dock = DockStyle.Fill; content.Controls.Add(pages);
            content.Controls.Add(pageHeader);

            // Each section fills the same pages panel, so only the one ShowSection brings forward
            // is visible.
            for (int pageIndex = 0; pageIndex < sections.Length; pageIndex++)
            {
                sections[pageIndex] = new Panel { Dock = DockStyle.Fill, BackColor = BackColor, AutoScroll = true };
                pages.Controls.Add(sections[pageIndex]);
            }
            var left = Column(); sections[0].Controls.Add(left);
            var video = new Panel { Height = 360, BackColor = Color.FromArgb(12, 17, 24), Margin = new Padding(0, 0, 0, 18) };
            videoPlayback.Text = "Play featured videos"; videoPlayback.Checked = true; videoPlayback.AutoSize = true; videoPlayback.Dock = DockStyle.Bottom;
            videoPlayback.Height = 34; videoPlayback.Padding = new Padding(8, 5, 0, 0); videoPlayback.BackColor = Color.FromArgb(19, 25, 34);
            videoFallback.Text = "ATLAS\nAIR TRAFFIC CONTROL"; videoFallback.TextAlign = ContentAlignment.MiddleCenter; videoFallback.Dock = DockStyle.Fill;
            videoFallback.Font = new Font("Segoe UI", 24F, FontStyle.Bold); videoFallback.ForeColor = Color.FromArgb(98, 132, 184);
            videoView.Dock = DockStyle.Fill; videoView.Visible = false; videoView.DefaultBackgroundColor = Color.FromArgb(12, 17, 24);
            // The browser profile lives in the per-user LocalApplicationData folder, while
            // instance data sits in the shared CommonApplicationData folder.
            videoView.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ATLAS-Fly-Solo", "WebView2") };
            video.Controls.Add(videoView); video.Controls.Add(videoFallback); video.Controls.Add(videoPlayback);
            left.Controls.Add(video);
            left.Controls.Add(Copy("FLIGHT OPERATIONS", 10F, Color.FromArgb(137, 160, 197), 32));
            left.Controls.Add(Copy("Your airspace.\nOne control station.", 29F, ForeColor, 116));
            left.Controls.Add(Copy("Live ATC for Caucasus, Marianas, Kola, Nevada and Syria. Connect DCS and SRS, then start your session from the controls on the right.", 12F, Color.FromArgb(169, 180, 198), 88));
            left.Controls.Add(Copy("Free ATLAS — local speech included; Gemini speech optional", 12F, ForeColor, 42));
            left.Controls.Add(Copy("01   Configure your SRS connection", 12F, ForeColor, 42)); left.Controls.Add(Copy("02   Start DCS, then start ATLAS", 12F, ForeColor, 42));
            var setupButton = MakeButton("Configure radio and voice"); setupButton.Width = 270; setupButton.Click += delegate { ShowSection(1); }; left.Controls.Add(setupButton);
            left.Controls.Add(Copy("Telemetry and active aircraft appear in the status panel. Open System logs for live activity and startup details.", 10F, Color.FromArgb(148, 162, 184), 90));
            var mapButton = MakeButton("Open Map / iPhone and iPad"); mapButton.Width = 310; mapButton.Click += delegate { OpenMap(); }; left.Controls.Add(mapButton);
            var companionButton = MakeButton("Companion access"); companionButton.Width = 310; companionButton.Click += delegate { ConfigureRemoteMap(); }; left.Controls.Add(companionButton);
            var donateButton = MakeButton("Keep us running — Donate"); donateButton.Width = 310; donateButton.Height = 52; donateButton.Click += delegate { Process.Start(new ProcessStartInfo("https://support.example/membership") { UseShellExecute = true }); }; left.Controls.Add(donateButton);
            // The video view and fallback label are taken out of the home video panel and
            // re-parented onto the form itself, sent behind the content panel as full-window
            // layers.
            video.Controls.Remove(videoView); Controls.Add(videoView); videoView.SendToBack();
            fallbackHome.Dock = DockStyle.Fill; fallbackHome.BackColor = Color.FromArgb(16, 28, 47); fallbackHome.Visible = false; video.Controls.Remove(videoFallback); fallbackHome.Controls.Add(videoFallback); Controls.Add(fallbackHome); fallbackHome.SendToBack();

            sections[1].BackColor = content.BackColor;
            // Three rows at 41/41/18 percent: two rows of two cards each, then the quick start
            // strip spanning both columns.
            var setup = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(0, 0, 8, 0), BackColor = content.BackColor };
            setup.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            setup.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            setup.RowStyles.Add(new RowStyle(SizeType.Percent, 41));
            setup.RowStyles.Add(new RowStyle(SizeType.Percent, 41));
            setup.RowStyles.Add(new RowStyle(SizeType.Percent, 18));
            sections[1].Controls.Add(setup);
            var generalCard = SetupCard("1. General", "Basic server configuration", 0);
            var airportsCard = SetupCard("2. ATC & procedures", "Supported airport operations", 1);
            var radioCard = SetupCard("3. Radio (SRS)", "Connect ATLAS to your SRS server", 2);
            var voiceCard = SetupCard("4. Voice & AI", "Configure spoken ATC responses", 3);
            setup.Controls.Add(generalCard, 0, 0); setup.Controls.Add(airportsCard, 1, 0); setup.Controls.Add(radioCard, 0, 1); setup.Controls.Add(voiceCard, 1, 1);
            coalition.Items.AddRange(new object[] { "BLUE", "RED" }); coalition.SelectedIndex = 0; AddSetting(generalCard, "Coalition", coalition);
            generalCard.Controls.Add(Copy("DCS Saved Games Profile", 10F, Color.FromArgb(184, 195, 211), 24));
            var dcsPathRow = new TableLayoutPanel { Height = 38, ColumnCount = 2, RowCount = 1, Margin = new Padding(0, 0, 0, 8) };
            dcsPathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 74)); dcsPathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 26));
            dcsProfile.Dock = DockStyle.Fill; dcsProfile.BackColor = Color.FromArgb(34, 55, 78); dcsProfile.ForeColor = Color.White; dcsProfile.Font = new Font("Segoe UI", 11F); dcsPathRow.Controls.Add(dcsProfile, 0, 0);
            // The leading spaces in the label leave room for the icon drawn over the button's left
            // edge in its Paint handler.
            var profileBrowse = MakeButton("    Browse"); profileBrowse.Dock = DockStyle.Fill; profileBrowse.Paint += new PaintEventHandler(delegate (object sender, PaintEventArgs e) { AtlasIcons.Draw(e.Graphics, 4, 1, new Rectangle(5,7,24,24)); }); profileBrowse.Click += delegate
            {
                // The dialog is disposed by the using block whether or not the user picks a
                // folder; the text box changes only on OK.
                using (var folderPicker = new FolderBrowserDialog { Description = "Select this DCS server's Saved Games profile" })
                    if (GoldDialogs.ShowDialog(folderPicker, DialogOwner) == DialogResult.OK)
                    {
                        dcsProfile.Text = folderPicker.SelectedPath;
                    }
            }; dcsPathRow.Controls.Add(profileBrowse, 1, 0); generalCard.Controls.Add(dcsPathRow);
            StyleButton(openSessionButton, "Open server session"); openSessionButton.Click += StartSessionClicked; generalCard.Controls.Add(openSessionButton); generalCard.Controls.Remove(openSessionButton);
            generalCard.AutoScroll = true;
            // Every edit bumps dcsInstallRevision, so the counter changes on each keystroke in the
            // folder box.
            AddSetting(generalCard, "DCS map & chart files (program folder)", dcsInstallFolder); dcsInstallFolder.TextChanged += delegate { dcsInstallRevision++; };
            var dcsInstallButtons = new TableLayoutPanel { Height = 42, ColumnCount = 3, RowCount = 1, Margin = new Padding(0, 0, 0, 6) };
            // Three columns at 42/33/25 percent for Browse, Find and Use; the loop below fills
            // them left to right by incrementing the column index.
            foreach (int width in new[] { 42, 33, 25 }) { dcsInstallButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, width)); }
            var browseDcs = MakeButton("Browse DCS Folder"); var findDcs = MakeButton("Find Automatically"); var useDcs = MakeButton("Use Folder");
            // Only Use Folder passes the typed text to SaveDcsInstallFolder; Browse and Find go
            // through their own methods.
            browseDcs.Click += delegate { BrowseDcsInstallFolder(); }; findDcs.Click += delegate { FindDcsInstallFolder(); }; useDcs.Click += delegate { SaveDcsInstallFolder(dcsInstallFolder.Text, true); };
            int dcsButtonColumn = 0;
            foreach (Button button in new[] { browseDcs, findDcs, useDcs }) { button.Dock = DockStyle.Fill; dcsInstallButtons.Controls.Add(button, dcsButtonColumn++, 0); }
            generalCard.Controls.Add(dcsInstallButtons);
            dcsInstallStatus.Height = 76;
            // UseMnemonic is off so an ampersand in a folder path is shown as text rather than
            // turned into an access key.
            dcsInstallStatus.Font = new Font("Segoe UI", 9F); dcsInstallStatus.UseMnemonic = false;
            generalCard.Controls.Add(dcsInstallStatus);
            var generalAdvanced = MakeButton("     Advanced Settings"); generalAdvanced.Height = 30; generalAdvanced.Margin = new Padding(0, 4, 0, 0); generalAdvanced.FlatAppearance.BorderSize = 0; generalAdvanced.BackColor = generalCard.BackColor; generalAdvanced.TextAlign = ContentAlignment.MiddleLeft; generalAdvanced.Paint += delegate (object sender, PaintEventArgs e) { AtlasIcons.Draw(e.Graphics, 5, 2, new Rectangle(0, 5, 22, 22)); }; generalAdvanced.Click += (sender, eventArgs) => ShowSection(3); generalCard.Controls.Add(generalAdvanced);
            airspaceMode.Items.AddRange(new object[] { "Realistic airspaces", "Class D everywhere" }); airspaceMode.SelectedIndex = 0;
            AddSetting(airportsCard, "Airspace rules", airspaceMode);
            AddSetting(airportsCard, "Andersen SFO mission slots", andersenSfoUnits);
            airportsCard.Controls.Add(Copy("Realistic: published classes at eight reviewed airports. Other airports retain Class D. Military overhead remains the player default where permitted.", 10F, ForeColor, 76));
            StyleButton(carrierSetup, "Carrier operations"); carrierSetup.Click += delegate { OpenCarrierSetup(); }; airportsCard.Controls.Add(carrierSetup);
            // Changes made while loadingSettings is set are ignored, so restoring the saved mode
            // does not publish state mid-load.
            airspaceMode.SelectedIndexChanged += delegate { if (!loadingSettings) { PublishShellState(); } };
            // Defaults before load: a local server address and a masked password box.
            server.Text = "127.0.0.1:5002"; password.UseSystemPasswordChar = true;
            AddSetting(radioCard, "SRS server address (host:port)", server); AddSetting(radioCard, "EAM password (optional)", password);
            // Index 1 preselects Multiplayer until saved settings say otherwise.
            sessionMode.Items.AddRange(new object[] { "Single Player", "Multiplayer" }); sessionMode.SelectedIndex = 1; AddSetting(radioCard, "Session type", sessionMode);
            var launchSrs = MakeButton("Launch SRS Server"); launchSrs.Click += delegate { LaunchSrsServer(); }; radioCard.Controls.Add(launchSrs);
            radioCard.Controls.Add(autoSrs); radioCard.Controls.Add(rememberEam);
            voice.Text = "Enable spoken ATC responses"; voice.Checked = true; voice.AutoSize = true; voice.Margin = new Padding(0, 12, 0, 12); voiceCard.Controls.Add(voice);
            var demo = new CheckBox { Text = "AI pilot radio demo (unavailable in this build)", Enabled = false, AutoSize = true, Margin = new Padding(0, 10, 0, 12) }; voiceCard.Controls.Add(demo);
            bool preview = IsSpeechPreview();
            bool enhancedAvailable = HasEnhancedSpeech();
            voiceCard.Controls.Add(Copy("Voice Engine                         Local or Gemini (choose below)", 11F, Color.FromArgb(196, 210, 228), 42));
            voiceCard.Controls.Add(Copy(enhancedAvailable
                ? (preview ? "Speech Recognition               Whisper + Qwen (Test25.3)" : "Speech Recognition               Whisper + Qwen (Test25.3)")
                : "Speech Recognition               Whisper + Qwen (Test25.3)", 11F, Color.FromArgb(196, 210, 228), 42));
            var changeVoiceButton = MakeButton("Choose speech output"); changeVoiceButton.Click += delegate { ConfigureSpeechOutput(); }; voiceCard.Controls.Add(changeVoiceButton);

            var quickPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.FromArgb(22, 39, 57), Margin = new Padding(8), Padding = new Padding(22, 18, 22, 18) };
            // Keeps the start pill right-aligned with a 24-pixel gap and vertically centred; for a
            // 600×100 panel and a 220×52 pill it lands at (356, 24), and Math.Max stops it going
            // off the left or top edge.
            quickPanel.Resize += delegate { var s = quickPanel.ClientSize; setupStart.Location = new Point(Math.Max(0, s.Width - setupStart.Width - 24), Math.Max(1, (s.Height - setupStart.Height) / 2)); };
            quickPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 72)); quickPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28));
            quickPanel.Controls.Add(Copy("Quick Start\nSave settings, then start ATLAS.", 12F, Color.White, 70), 0, 0);
            setup.Controls.Add(quickPanel, 0, 2); setup.SetColumnSpan(quickPanel, 2);
            // The save button is pinned to the header's right side on each header resize: with a
            // 1200-pixel-wide, 96-pixel-high header it sits at x = 1200 − 180 − 24 = 996, y = (96
            // − 48) / 2 = 24.
            var save = MakeButton("    Save Settings"); save.Width = 180; save.Height = 48; save.Location = new Point(666, 40); save.Anchor = AnchorStyles.Top | AnchorStyles.Right; save.BackColor = Color.FromArgb(35, 104, 211); save.Paint += delegate(object sender, PaintEventArgs e){ AtlasIcons.Draw(e.Graphics, 5, 1, new Rectangle(12, 8, 30, 30)); }; save.Click += delegate { SaveSessionSettings(); }; pageHeader.Controls.Add(save); pageHeader.Resize += delegate { save.Location = new Point(pageHeader.ClientSize.Width - save.Width - 24, (pageHeader.ClientSize.Height - save.Height) / 2); };
            // The quick start pill toggles the session through ToggleSession rather than the
            // separate start and stop handlers.
            setupStart.Size = new Size(220, 52); setupStart.Anchor = AnchorStyles.Right; setupStart.Margin = new Padding(8, 5, 0, 5); setupStart.AccessibleName = "Start ATLAS"; setupStart.Click += ToggleSession; quickPanel.Controls.Add(setupStart, 1, 0);
            // Read-only, unwrapped monospace output on the log section; WordWrap off keeps long
            // log lines on one row with horizontal reading.
            output.Dock = DockStyle.Fill; output.Multiline = true; output.ReadOnly = true; output.ScrollBars = ScrollBars.Vertical; output.WordWrap = false; output.BackColor = Color.FromArgb(15, 20, 28); output.ForeColor = Color.FromArgb(197, 211, 230); output.Font = new Font("Consolas", 10F); output.BorderStyle = BorderStyle.None; sections[2].Controls.Add(output);

            var right = Column(); sections[3].Controls.Add(right);
            right.Controls.Add(Copy("GETTING STARTED", 10F, Color.FromArgb(137, 160, 197), 36));
            right.Controls.Add(Copy("Setup installs the DCS integration automatically. Restart DCS after installation. Start SRS and a mission, then enter the EAM password and start ATLAS. Rerun Setup to change the DCS profile or repair its integration.", 12F, ForeColor, 140));
            right.Controls.Add(Copy("Telemetry waiting? Check that a mission is running, the DCS integration is installed, and another ATLAS process is not using the telemetry port.\n\nRadio silent? Verify your SRS address, EAM password, frequency, and coalition. Review System logs for details.", 11F, Color.FromArgb(169, 180, 198), 210));
            var guideButton = MakeButton("Open setup guide"); guideButton.Width = 210; guideButton.Click += delegate { Process.Start("notepad.exe", Quote(Path.Combine(root, "README.txt"))); }; right.Controls.Add(guideButton);
            // The handler is async void, so exceptions from ExportSupport are caught here, logged
            // and shown instead of escaping the event handler.
            var bundleButton = MakeButton("Export support bundle"); bundleButton.Width = 270; bundleButton.Click += async delegate
            {
                try { await ExportSupport(); }
                catch (Exception error) { Log(error.Message); MessageBox.Show(error.Message, "ATLAS support bundle", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }; right.Controls.Add(bundleButton);
            var radioOnboardingButton = MakeButton("Copy player radio onboarding code"); radioOnboardingButton.Width = 310; radioOnboardingButton.Click += delegate { ShowRadioOnboarding(); }; right.Controls.Add(radioOnboardingButton);
            var repairButton = MakeButton("Repair / upgrade installation"); repairButton.Width = 270; repairButton.Click += delegate { RepairInstallation(); }; right.Controls.Add(repairButton);

            var rightStack = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 13 };
            // Thirteen rows where a height of 0 means a 100-percent filler row and every other
            // value is an absolute pixel height; for example the 100 in slot 1 holds the brand
            // panel.
            foreach (int height in new[] { 28, 100, 36, 48, 1, 48, 50, 58, 36, 36, 0, 58, 50 }) { rightStack.RowStyles.Add(new RowStyle(height == 0 ? SizeType.Percent : SizeType.Absolute, height == 0 ? 100 : height)); }
            rightStack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); legacySwitch.Controls.Add(rightStack);
            rightStack.Controls.Add(Copy("DCS SERVER SESSION", 9F, Color.FromArgb(137, 160, 197), 28), 0, 0);
            var brand = new Panel { Dock = DockStyle.Fill };
            var logo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(0, 12), Size = new Size(80, 80) };
            // Image.FromStream needs its stream kept open, so the image is copied into a new
            // Bitmap before both are disposed; a missing "AtlasLogo" resource leaves the picture
            // empty.
            using (var stream = typeof(ControlWindow).Assembly.GetManifestResourceStream("AtlasLogo")) if (stream != null) using (var image = Image.FromStream(stream)) logo.Image = new Bitmap(image);
            brand.Controls.Add(logo); brand.Controls.Add(new Label { Text = "ATLAS", Font = new Font("Segoe UI", 23F, FontStyle.Bold), AutoSize = true, Location = new Point(90, 33) });
            rightStack.Controls.Add(brand, 0, 1);
            rightStack.Controls.Add(Copy("SESSION CONTROL", 9F, Color.FromArgb(137, 160, 197), 36), 0, 2);
            // Check, start and stop are styled here; later Add calls re-parent them, since a
            // control belongs to only one container at a time.
            StyleButton(check, "Check installation"); StyleButton(start, "START ATLAS"); StyleButton(stop, "STOP SESSION");
            var logs = MakeButton("Open logs folder");
            foreach (var button in new[] { check, logs }) { button.Dock = DockStyle.Fill; button.Margin = new Padding(0, 0, 0, 12); }
            rightStack.Controls.Add(check, 0, 3); rightStack.Controls.Add(logs, 0, 5);
            service.Text = "Stopped"; telemetry.Text = "Telemetry: waiting"; aircraft.Text = "Aircraft: —";
            foreach (var label in new[] { service, telemetry, aircraft }) { label.Dock = DockStyle.Fill; label.Padding = new Padding(0, 10, 0, 0); label.Font = new Font("Segoe UI", 10F); }
            var sessionDonateButton = MakeButton("Keep us running — Donate"); sessionDonateButton.Dock = DockStyle.Fill; sessionDonateButton.Margin = new Padding(0, 0, 0, 8); sessionDonateButton.Click += delegate { Process.Start(new ProcessStartInfo("https://support.example/membership") { UseShellExecute = true }); }; rightStack.Controls.Add(sessionDonateButton, 0, 6);
            rightStack.Controls.Add(service, 0, 7); rightStack.Controls.Add(telemetry, 0, 8); rightStack.Controls.Add(aircraft, 0, 9);
            start.BackColor = Color.FromArgb(20, 50, 106); start.FlatAppearance.BorderColor = Color.FromArgb(65, 101, 162); start.Dock = DockStyle.Fill; start.Margin = new Padding(0, 6, 0, 6);
            stop.Dock = DockStyle.Fill; stop.Enabled = false;
            rightStack.Controls.Add(start, 0, 11); rightStack.Controls.Add(stop, 0, 12);

            // Adding check, logs and videoPlayback to the help column moves them out of
            // rightStack, and docking is cleared so they flow in the column.
            right.Controls.Add(check); right.Controls.Add(logs); right.Controls.Add(videoPlayback); videoPlayback.Dock = DockStyle.None;
            var startArea = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 96, Padding = new Padding(100, 12, 12, 12) };
            // Start and stop are moved into a bottom strip on the full-window home layer with a
            // fixed width of 180 each.
            start.Dock = stop.Dock = DockStyle.None; start.Width = stop.Width = 180; startArea.Controls.Add(start); startArea.Controls.Add(stop); fallbackHome.Controls.Add(startArea); startArea.BringToFront();
            // The logs folder is created before Explorer opens it, and the path is quoted so
            // spaces do not split the argument.
            logs.Click += delegate { string logPath = Path.Combine(dataRoot, "runtime", "logs"); Directory.CreateDirectory(logPath); Process.Start("explorer.exe", Quote(logPath)); };
            check.Click += async delegate { await CheckInstallation(); };
            start.Click += StartSessionClicked; stop.Click += StopSessionClicked;
            // Handlers run in registration order each second: this failure check, then
            // PublishShellState, then the status bar text.
            timer.Interval = 1000; timer.Tick += delegate {
                // In Fly Solo mode only the controller is watched; its exit stops everything and
                // skips the remaining checks of this handler.
                if (flySolo && controller != null && controller.HasExited) { StopServices("Fly Solo stopped — see System logs"); return; }
                // Otherwise the check needs controller, listener and ATIS listener all present and
                // no stop in progress; any of them exiting stops services, while the training
                // listener counts only if it exited with a non-zero code, so a clean exit with 0
                // is ignored.
                if (!stopping && controller != null && listener != null && atisListener != null && (controller.HasExited || listener.HasExited || atisListener.HasExited || (trainingListener != null && trainingListener.HasExited && trainingListener.ExitCode != 0)))
                    StopServices("A component exited — see System logs"); }; timer.Start();
            timer.Tick += delegate { PublishShellState(); };
            statusBar.Dock = DockStyle.Bottom; statusBar.Height = 36; statusBar.Padding = new Padding(24, 8, 0, 0); statusBar.BackColor = Color.FromArgb(10, 21, 32); statusBar.ForeColor = Color.FromArgb(184, 203, 227); statusBar.Text = "●  ATLAS Ready      │      Profile: " + instanceName + "      │      Coalition: BLUE"; Controls.Add(statusBar); statusBar.BringToFront();
            // Running versus Ready is read from stop.Enabled, and the coalition and server shown
            // are the current, possibly unsaved, control texts.
            timer.Tick += delegate { statusBar.Text = "●  ATLAS " + (stop.Enabled ? "Running" : "Ready") + "      │      Profile: " + instanceName + "      │      Coalition: " + coalition.Text + "      │      SRS: " + server.Text; };
            // The loading cover is shown on normal launches and skipped when the UI self-test
            // variable is "1".
            shellLoading = Environment.GetEnvironmentVariable("ATLAS_UI_SELF_TEST") != "1";
            loadingCover.Dock = DockStyle.Fill; loadingCover.BackColor = Color.FromArgb(8, 25, 40); loadingCover.Visible = shellLoading;
            var loadingMark = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(150, 150) };
            using (var stream = typeof(ControlWindow).Assembly.GetManifestResourceStream("AtlasLogo")) if (stream != null) using (var image = Image.FromStream(stream)) loadingMark.Image = new Bitmap(image);
            var loadingTitle = new Label { Text = "ATLAS", AutoSize = true, Font = new Font("Segoe UI", 32F, FontStyle.Bold), ForeColor = Color.White, TextAlign = ContentAlignment.MiddleCenter };
            var loadingMessage = new Label { Text = "Loading control station…", AutoSize = true, Font = new Font("Segoe UI", 12F), ForeColor = Color.FromArgb(157, 190, 223), TextAlign = ContentAlignment.MiddleCenter };
            loadingCover.Controls.Add(loadingMark); loadingCover.Controls.Add(loadingTitle); loadingCover.Controls.Add(loadingMessage);
            // Centres the logo 60 pixels above the middle, with the title and message stacked
            // beneath; in a 900-pixel-high cover the 150-pixel logo sits at y = (900 − 150) / 2 −
            // 60 = 315.
            loadingCover.Resize += delegate { loadingMark.Location = new Point((loadingCover.ClientSize.Width - loadingMark.Width) / 2, (loadingCover.ClientSize.Height - loadingMark.Height) / 2 - 60); loadingTitle.Location = new Point((loadingCover.ClientSize.Width - loadingTitle.Width) / 2, loadingMark.Bottom + 12); loadingMessage.Location = new Point((loadingCover.ClientSize.Width - loadingMessage.Width) / 2, loadingTitle.Bottom + 16); };
            Controls.Add(loadingCover); loadingCover.BringToFront();
            // Skipped while loading so restoring the saved checkbox does not re-save; a failed
            // save is logged and playback is still switched to the new state.
            videoPlayback.CheckedChanged += delegate { if (!loadingSettings) { try { SaveSettings(); } catch (Exception error) { Log(error.Message); } SetVideoPlayback(videoPlayback.Checked); } };
            // Video starts on normal launches; in self-test mode it starts only when the workspace
            // preview variable is also "1".
            Shown += delegate { if (Environment.GetEnvironmentVariable("ATLAS_UI_SELF_TEST") != "1" || Environment.GetEnvironmentVariable("ATLAS_WORKSPACE_UI_PREVIEW") == "1") InitializeVideo(); };
            FormClosing += delegate(object sender, FormClosingEventArgs closing)
            {
                // While an update is being applied the close is cancelled after signalling
                // cancellation, so services stay up until the update finishes.
                if (updateApplying) { if (updateCancel != null) { updateCancel.Cancel(); } closing.Cancel = true; return; }
                if (updateCancel != null) { updateCancel.Cancel(); }
                // Any helper still running is killed before services stop, then the job is
                // disposed.
                if (helper != null && !helper.HasExited) { helper.Kill(); }
                StopServices("Stopped");
                job.Dispose();
            };
            FormClosed += delegate { timer.Dispose(); };
            Disposed += delegate { timer.Dispose(); job.Dispose(); };
            // Saved settings go into controls that must already exist, then discovered defaults
            // and the install status are applied before the first layout and the home section is
            // shown.
            LoadSettings();
            DiscoverSetupDefaults();
            RefreshDcsInstallStatus();
            LayoutShell();
            ShowSection(0);
            StyleButton(updateButton, "Check for updates"); updateButton.Width = 310; updateButton.Height = 42;
            // Speech preview builds mark the title and disable the update button, so the click
            // handler below cannot start a public update.
            if (IsSpeechPreview()) { Text += " - Private Speech Preview"; updateButton.Text = "Private preview - public updates disabled"; updateButton.Enabled = false; }
            sections[3].Controls.Add(updateButton);
            // Update controls are docked to the bottom of the help section; with bottom docking,
            // each later-added control is placed above the earlier ones.
            updateButton.Dock = DockStyle.Bottom;
            sections[3].Controls.Add(updateFallback);
            updateFallback.Dock = DockStyle.Bottom;
            sections[3].Controls.Add(embeddedProgress);
            // One button serves three stages: cancel while downloading (only if a cancel source
            // exists), apply when an update is available, and otherwise run a user-initiated
            // check.
            updateButton.Click += async delegate { if (updateStage == "downloading" && updateCancel != null) updateCancel.Cancel(); else if (updateStage == "available") await UpdateAction(); else await CheckUpdates(true); };
            // The launch-time check runs without being awaited, so the window stays responsive
            // while it completes.
            Shown += delegate { CheckUpdates(false); };
            // This first log line goes through Log after the whole window is built and settings
            // are loaded.
            Log("Setup and server settings are remembered. Start ATLAS saves changes and can start your local SRS server.");
        }
    }
}
