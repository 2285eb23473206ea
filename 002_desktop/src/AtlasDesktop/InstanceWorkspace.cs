/*
 * Hosts several server instances in one borderless window: a side navigation strip, a header with
 * the title and window buttons, a grid of server cards, a scrolling column view and a single-page
 * area, all stacked inside the same view panel. Each instance's ControlWindow is created on first
 * use by Get and then moved between a column mount, a card's advanced editor, the single panel and
 * a hidden parking panel, depending on the page chosen in SelectPage. The selected id and current
 * page are shared by nearly every method. The refreshing flag silences change handlers while code
 * fills controls, and the installing flag, the Updating property and startingGroups disable
 * commands that would clash. A one-second timer calls RefreshStatuses, which rereads the store and
 * repaints the columns and cards. A server is a parent id plus an optional peer worker for its
 * second coalition side, started in order by StartGroup and stopped again if any start fails.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AtlasDesktop {
    /// <summary>
    /// Main window. Most state lives in dictionaries keyed by instance id, and each per-instance
    /// control is looked up by that id rather than held in a field.
    /// </summary>
    internal sealed class InstanceWorkspace : Form {
        /// <summary>
        /// Persistent instance settings; every status and label is reread from here instead of
        /// cached.
        /// </summary>
        private readonly InstanceStore store;
        /// <summary>
        /// Keyed by worker id, which is either a parent id or a peer id, so a two-sided server has
        /// up to two entries here.
        /// </summary>
        private readonly Dictionary<string, ControlWindow> sessions = new Dictionary<string, ControlWindow>();
        /// <summary>
        /// Outer column panel per parent instance. Its keys drive RefreshStatuses, so every key
        /// here needs matching entries in mounts, names, states, profileFields, modeFields,
        /// integrationButtons and autoStartChecks; RemoveGroup clears them all together.
        /// </summary>
        private readonly Dictionary<string, Panel> hosts = new Dictionary<string, Panel>();
        /// <summary>
        /// Fill-docked panel under each column header where that instance's ControlWindow is placed
        /// while it is shown in the column.
        /// </summary>
        private readonly Dictionary<string, Panel> mounts = new Dictionary<string,Panel>();
        private readonly Dictionary<string, TextBox> names = new Dictionary<string,TextBox>();
        private readonly Dictionary<string, ComboBox> profileFields = new Dictionary<string,ComboBox>();
        private readonly Dictionary<string, ComboBox> modeFields = new Dictionary<string,ComboBox>();
        private readonly Dictionary<string, Button> integrationButtons = new Dictionary<string,Button>();
        private readonly Dictionary<string, Label> states = new Dictionary<string,Label>();
        private readonly Dictionary<string, CheckBox> autoStartChecks = new Dictionary<string,CheckBox>();
        /// <summary>
        /// Keyed by the action string ("session", "setup", "airports", "logs", "updates"), not by
        /// the visible button text.
        /// </summary>
        private readonly Dictionary<string, Button> navigation = new Dictionary<string, Button>();
        private readonly Panel body = new Panel();
        private readonly Panel view = new Panel();
        /// <summary>
        /// Holds one ControlWindow at a time for the Home, Airports, System logs and Help &amp;
        /// updates pages.
        /// </summary>
        private readonly Panel single = new Panel();
        /// <summary>
        /// Horizontal, non-wrapping strip of instance columns; LayoutColumns sizes each column to
        /// fill the strip and shows only the selected one.
        /// </summary>
        private readonly FlowLayoutPanel columns = new FlowLayoutPanel();
        private readonly Label title = new Label();
        private readonly Label subtitle = new Label();
        private readonly Label note = new Label();
        private readonly Label countLabel = new Label();
        private readonly Button plus = new GoldAddButton();
        private readonly ComboBox instancePicker = new ComboBox();
        /// <summary>
        /// Built in the constructor because it closes over local buttons (minimize, close) that are
        /// not fields.
        /// </summary>
        private Action arrangeHeader;
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Current instance id; "" when the store has no instances, which callers test with
        /// selected.Length.
        /// </summary>
        private string selected = "default";
        /// <summary>
        /// Page key: "setup", "servers", "session", "airports", "logs", "companion" or "updates".
        /// SelectPage rewrites "setup" and "overview" to "servers" before storing it.
        /// </summary>
        private string page = "setup";
        /// <summary>
        /// True while code is writing into combo boxes, check boxes or name fields, so their change
        /// handlers return early instead of saving.
        /// </summary>
        private bool refreshing;
        private bool closing;
        /// <summary>
        /// Re-entrancy guard: resizing columns inside LayoutColumns raises Resize, which would call
        /// LayoutColumns again.
        /// </summary>
        private bool layingOut;
        /// <summary>
        /// True only while the integration installer process runs; blocks closing, updates, starts
        /// and edits.
        /// </summary>
        private bool installing;
        /// <summary>
        /// Parent ids whose StartGroup is in progress; counted as active so closing and a second
        /// start are refused meanwhile.
        /// </summary>
        private readonly HashSet<string> startingGroups = new HashSet<string>();
        /// <summary>
        /// Last start failure message per parent, shown on the card's telemetry line until the next
        /// start or stop.
        /// </summary>
        private readonly Dictionary<string, string> groupErrors = new Dictionary<string, string>();
        /// <summary>
        /// Side ("BLUE"/"RED") the user last opened per parent; ViewWorker uses it to choose which
        /// worker a page shows.
        /// </summary>
        private readonly Dictionary<string, string> preferredSide = new Dictionary<string, string>();
        /// <summary>
        /// Hidden container for peer workers' ControlWindows, so they get window handles without
        /// taking space on screen.
        /// </summary>
        private readonly Panel parkedWorkers = new Panel { Visible = false };
        /// <summary>
        /// Card editors, created lazily when a card's settings are first opened.
        /// </summary>
        private readonly Dictionary<string, Editor> editors = new Dictionary<string, Editor>();
        /// <summary>
        /// Wrapping grid of server cards shown on the "servers" page.
        /// </summary>
        private readonly FlowLayoutPanel serverCards = new FlowLayoutPanel();
        private readonly Button headerUpdate = new Button { Text = "Update ATLAS", AccessibleName = "Update ATLAS" };
        /// <summary>
        /// Card panels and their labels and buttons below, all keyed by parent id and filled by
        /// AddCard.
        /// </summary>
        private readonly Dictionary<string, Panel> cards = new Dictionary<string, Panel>();
        private readonly Dictionary<string, Label> cardNames = new Dictionary<string, Label>();
        private readonly Dictionary<string, Label> cardStates = new Dictionary<string, Label>();
        private readonly Dictionary<string, Label> cardAddresses = new Dictionary<string, Label>();
        private readonly Dictionary<string, Label> cardTelemetry = new Dictionary<string, Label>();
        private readonly Dictionary<string, Label> cardProfiles = new Dictionary<string, Label>();
        private readonly Dictionary<string, Button> cardStarts = new Dictionary<string, Button>();

        /// <summary>
        /// True while any hosted session reports that it is running an update.
        /// </summary>
        internal bool Updating {
            get { return sessions.Values.Any(s => s.WorkspaceUpdating); }
        }

        /// <summary>
        /// Any session active, or any group still inside StartGroup; used by RequireIdle and to
        /// disable integration changes window-wide.
        /// </summary>
        internal bool AnyActive {
            get { return startingGroups.Count > 0 || sessions.Values.Any(s => s.WorkspaceActive); }
        }

        internal string Root {
            get { return store.Root; }
        }

        /// <summary>
        /// Builds the whole UI, loads or creates instances, and wires the timer and close handling.
        /// The initial id is selected when it exists after the store checks below.
        /// </summary>
        internal InstanceWorkspace(string initial = "default") {
            store = new InstanceStore(InstanceStore.DataRoot);
            Text = "ATLAS";
            ForeColor = Color.FromArgb(23, 23, 21);
            BackColor = Color.FromArgb(246, 244, 238);
            Font = new Font("Segoe UI", 10);
            FormBorderStyle = FormBorderStyle.None;
            Padding = new Padding(1);
            StartPosition = FormStartPosition.CenterScreen;
            // Reuses the icon embedded in the running executable as the window icon.
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // Sizing example: a 1920×1040 working area gives width min(1600, 1840) = 1600 and
            // height min(1040, 970) = 970; a 1024×728 area gives 944×658.
            var area = Screen.PrimaryScreen.WorkingArea;
            Size = new Size(Math.Min(1600, Math.Max(800, area.Width - 80)), Math.Min(1040, Math.Max(560, area.Height - 70)));
            // Clamped to the working area so the minimum never exceeds a small screen.
            MinimumSize = new Size(Math.Min(800, area.Width), Math.Min(560, area.Height));

            // Fixed 190-pixel side strip docked left; the nav buttons below use the same width.
            var side = new Panel { Dock = DockStyle.Left, Width = 190, BackColor = Color.White };
            Controls.Add(side);
            var brand = new Panel { Dock = DockStyle.Top, Height = 120, BackColor = Color.White };
            side.Controls.Add(brand);
            // Copied into a new Bitmap so the resource stream can be closed; an Image created by
            // FromStream needs its stream to stay open for its whole lifetime.
            Image mark = null;
            using (Stream markStream = typeof(ControlWindow).Assembly.GetManifestResourceStream("AtlasLogo")) {
                if (markStream != null)
                    using (Image embedded = Image.FromStream(markStream)) mark = new Bitmap(embedded);
            }
            // Paints a cropped region of the logo scaled into a 47×59 box, then the product name
            // beside it; if the resource is missing only the text is drawn.
            brand.Paint += (sender, e) => {
                if (mark != null) e.Graphics.DrawImage(mark, new Rectangle(18, 24, 47, 59),
                    new Rectangle(250, 125, 800, 980), GraphicsUnit.Pixel);
                using (var brandFont = new Font("Segoe UI", 20))
                using (var brandBrush = new SolidBrush(ForeColor))
                    e.Graphics.DrawString("ATLAS", brandFont, brandBrush, 73, 34);
            };
            // The bitmap copy outlives the stream, so it is released with the panel that paints
            // it.
            brand.Disposed += (_, __) => { if (mark != null) mark.Dispose(); };
            // Top-down, non-wrapping list so the nav buttons and the solo button stack in one
            // column.
            var nav = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
            side.Controls.Add(nav);
            // Brought to front so its Fill docking takes what remains after the top-docked brand
            // and the bottom-docked support button.
            nav.BringToFront();
            // Parallel arrays: index i pairs a visible label with the action key used for
            // navigation and for the button's icon.
            var tabNames = new[] { "Home", "Server Setup", "Airports", "System logs", "Help & updates" };
            var tabActions = new[] { "session", "setup", "airports", "logs", "updates" };
            // Each iteration copies its action into a local so every click handler keeps its own
            // value.
            for (int i = 0; i < tabNames.Length; i++) {
                string action = tabActions[i];
                var button = new GoldNavigationButton {
                    UseMnemonic = false, Text = tabNames[i], IconName = action, Width = 190, Height = 54, Margin = Padding.Empty,
                    FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Color.FromArgb(104, 102, 93),
                    TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(61, 0, 0, 0), Cursor = Cursors.Hand
                };
                button.FlatAppearance.BorderSize = 0;
                button.FlatAppearance.MouseOverBackColor = Color.FromArgb(246, 244, 238);
                button.FlatAppearance.MouseDownBackColor = Color.FromArgb(247, 240, 223);
                // The "setup" button opens the card grid; SelectPage then highlights this same
                // button because it treats "servers" as matching "setup".
                button.Click += (_, __) => SelectPage(action == "setup" ? "servers" : action);
                navigation[action] = button;
                nav.Controls.Add(button);
            }
            // Acts on the selected instance's ControlWindow rather than on a server group.
            var solo = new Button { Text = "Fly Solo", Name = "FlySolo", AccessibleName = "Fly Solo radio", Height = 43, Width = 166,
                Margin = new Padding(12, 6, 12, 6), BackColor = Color.FromArgb(211, 173, 82), FlatStyle = FlatStyle.Flat };
            // Ignored during an update or install, or when no instance exists; any error from Get
            // is shown in the note bar.
            solo.Click += (_, __) => {
                if (!Updating && !installing && selected.Length > 0)
                    try { Get(selected).FlySoloPanel(); } catch (Exception error) { Error(error); }
            };
            nav.Controls.Add(solo);
            var support = new Button {
                Name = "Patreon",
                AccessibleName = "Support ATLAS through Patreon or PayPal",
                Text = "Support Us", UseMnemonic = false, Dock = DockStyle.Bottom, Height = 58,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(211, 173, 82),
                ForeColor = Color.FromArgb(32, 27, 16), Font = new Font("Segoe UI", 10, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(58, 0, 0, 0),
                Cursor = Cursors.Hand
            };
            support.FlatAppearance.BorderSize = 0;
            support.FlatAppearance.MouseOverBackColor = Color.FromArgb(224, 189, 108);
            support.FlatAppearance.MouseDownBackColor = Color.FromArgb(195, 155, 65);
            // Reloads the embedded logo on every paint and draws it 23×23, vertically centred on
            // the left; nothing is drawn if the resource is absent.
            support.Paint += (sender, e) => {
                using (Stream logoStream = typeof(ControlWindow).Assembly.GetManifestResourceStream("PatreonLogo")) {
                    if (logoStream == null) return;
                    using (Image logo = Image.FromStream(logoStream))
                        e.Graphics.DrawImage(logo, new Rectangle(22, (support.ClientSize.Height - 23) / 2, 23, 23));
                }
            };
            // A fresh menu per click, disposed when it closes; the negative y of its preferred
            // height places it above the button, which sits at the bottom of the window.
            support.Click += (_, __) => {
                var choices = new ContextMenuStrip();
                // The first choice is handled by the selected instance's session; the second opens
                // an external page through the shell.
                choices.Items.Add("Patreon", null, (sender, ev) => { try { Get(selected).WorkspaceAction("donate"); } catch (Exception error) { Error(error); } });
                choices.Items.Add("PayPal", null, (sender, ev) =>
                    Process.Start(new ProcessStartInfo("https://www.paypal.com/qrcodes/p2pqrc/EXAMPLE00000") { UseShellExecute = true }));
                choices.Closed += (sender, ev) => choices.Dispose();
                choices.Show(support, new Point(0, -choices.PreferredSize.Height));
            };
            side.Controls.Add(support);
            new ToolTip().SetToolTip(support, "Support development through Patreon or PayPal");

            // Body fills the area right of the side strip; BringToFront makes it dock after the
            // side panel so it does not overlap it.
            body.Dock = DockStyle.Fill;
            Controls.Add(body);
            body.BringToFront();
            // Initial header height; arrangeHeader recomputes it from the title, subtitle and
            // picker.
            var header = new Panel { Dock = DockStyle.Top, Height = 137, Padding = new Padding(24, 12, 24, 8) };
            body.Controls.Add(header);
            title.Text = "Server Setup";
            title.Font = new Font("Segoe UI", 25);
            title.SetBounds(24, 37, 620, 44);
            header.Controls.Add(title);
            subtitle.Text = "Your servers, in one window.";
            subtitle.ForeColor = Color.FromArgb(104, 102, 93);
            subtitle.SetBounds(26, 88, 690, 26);
            header.Controls.Add(subtitle);
            // The add button draws its own content, so its text is left empty.
            plus.Text = "";
            plus.Name = "AddInstance";
            plus.AccessibleName = "Add instance column";
            plus.Font = new Font("Segoe UI", 22);
            plus.Size = new Size(54, 44);
            plus.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            Style(plus);
            plus.Click += (_, __) => AddInstance();
            header.Controls.Add(plus);
            countLabel.ForeColor = Color.FromArgb(104, 102, 93);
            countLabel.TextAlign = ContentAlignment.MiddleRight;
            countLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            countLabel.Size = new Size(210, 25);
            header.Controls.Add(countLabel);
            // Items are instance names in store.Ids() order, filled by RefreshHeader.
            instancePicker.DropDownStyle = ComboBoxStyle.DropDownList;
            instancePicker.AccessibleName = "Instance for this page";
            instancePicker.Size = new Size(250, 34);
            instancePicker.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            header.Controls.Add(instancePicker);
            // Selection index maps straight back into store.Ids() because RefreshHeader adds names
            // in that order; re-selecting the current page reloads it for the new instance.
            instancePicker.SelectedIndexChanged += (_, __) => {
                // Skipped while RefreshHeader is refilling the list, which would otherwise change
                // pages on every refill.
                if (refreshing || instancePicker.SelectedIndex < 0) return;
                selected = store.Ids()[instancePicker.SelectedIndex];
                SelectPage(page);
            };
            // Custom minimize and close buttons stand in for the title bar, since the border style
            // is None.
            var minimize = new Button { Text = "−", Name = "MinimizeATLAS", AccessibleName = "Minimize ATLAS", Size = new Size(30, 28),
                Anchor = AnchorStyles.Top | AnchorStyles.Right, FlatStyle = FlatStyle.Flat, BackColor = BackColor, ForeColor = Color.FromArgb(104, 102, 93), TabStop = true };
            minimize.FlatAppearance.BorderSize = 0;
            minimize.FlatAppearance.MouseOverBackColor = Color.FromArgb(247, 240, 223);
            minimize.FlatAppearance.MouseDownBackColor = Color.FromArgb(227, 223, 213);
            minimize.Click += (_, __) => WindowState = FormWindowState.Minimized;
            header.Controls.Add(minimize);
            var close = new Button { Text = "×", Name = "ExitATLAS", AccessibleName = "Exit ATLAS", Size = new Size(30, 28),
                Anchor = AnchorStyles.Top | AnchorStyles.Right, FlatStyle = FlatStyle.Flat, BackColor = BackColor, ForeColor = Color.FromArgb(104, 102, 93), TabStop = true };
            close.FlatAppearance.BorderSize = 0;
            close.FlatAppearance.MouseOverBackColor = Color.FromArgb(247, 240, 223);
            close.FlatAppearance.MouseDownBackColor = Color.FromArgb(227, 223, 213);
            close.Click += (_, __) => Close();
            header.Controls.Add(close);
            // Keeps the window buttons pinned to the top-right corner, 49 and 85 pixels from the
            // right edge.
            header.Resize += (_, __) => {
                minimize.Location = new Point(header.ClientSize.Width - 85, 8);
                close.Location = new Point(header.ClientSize.Width - 49, 8);
            };
            // Placed once immediately as well, because no Resize has happened yet.
            minimize.Location = new Point(header.ClientSize.Width - 85, 8);
            close.Location = new Point(header.ClientSize.Width - 49, 8);
            // Left-press on the header, title, subtitle or brand drags the borderless window:
            // mouse capture is released and a message is sent to the form's own handle so the
            // system takes over the drag.
            MouseEventHandler drag = (sender, e) => {
                if (e.Button != MouseButtons.Left) return;
                ReleaseCapture();
                SendMessage(Handle, 0xA1, new IntPtr(0x2), IntPtr.Zero);
            };
            // Clicks on the buttons and picker are not wired, so they keep their normal behaviour.
            header.MouseDown += drag; title.MouseDown += drag; subtitle.MouseDown += drag; brand.MouseDown += drag;
            // Lays out the header for the current width, font and page; re-run on header and body
            // resize and by SelectPage.
            arrangeHeader = () => {
                // Scale factor from the font height relative to 17 pixels, never below 1. With
                // Font.Height 17, px(24) = 24; with Font.Height 25 the factor is about 1.47 and
                // px(24) = 35.
                float factor = Math.Max(1f, Font.Height / 17f);
                Func<int, int> px = value => (int)Math.Round(value * factor);
                int margin = px(24);
                int gap = px(16);
                int width = header.ClientSize.Width;
                // Below px(740) of width, the picker moves onto its own line under the subtitle
                // instead of sitting beside the title.
                bool stack = width < px(740);
                // The picker only appears on per-instance pages; the card grid, column view and
                // updates page work without it.
                bool showPicker = page != "setup" && page != "servers" && page != "updates";
                int titleTop = px(37);
                int titleHeight = Math.Max(px(44), title.PreferredHeight);
                int subtitleTop = titleTop + titleHeight + px(7);
                int subtitleHeight = Math.Max(px(26), subtitle.PreferredHeight);
                // At most px(250) wide but never less than 120, narrowed to the space inside the
                // margins.
                int pickerWidth = Math.Min(px(250), Math.Max(120, width - margin * 2));
                int pickerHeight = instancePicker.PreferredHeight;
                // Stacked: just under the subtitle. Side by side: vertically centred against the
                // title and subtitle block.
                int pickerTop = stack ? subtitleTop + subtitleHeight + px(8) : titleTop + (titleHeight + subtitleHeight + px(7) - pickerHeight) / 2;
                instancePicker.SetBounds(width - margin - pickerWidth, pickerTop, pickerWidth, pickerHeight);
                // Right limit for the title text: left of the picker when it sits beside it,
                // otherwise leaving px(242) for the add and update buttons on "servers", px(94) on
                // "setup", or just the margin elsewhere.
                int right = showPicker && !stack ? instancePicker.Left - gap :
                    page == "servers" ? width - px(242) : page == "setup" ? width - px(94) : width - margin;
                // Long instance names in the subtitle are cut with an ellipsis rather than running
                // under the buttons.
                title.AutoEllipsis = subtitle.AutoEllipsis = true;
                title.SetBounds(margin, titleTop, Math.Max(80, right - margin), titleHeight);
                subtitle.SetBounds(margin, subtitleTop, Math.Max(80, right - margin), subtitleHeight);
                // The add button sits at the right margin and the update button 143 scaled pixels
                // left of it; both are only visible on "servers".
                plus.SetBounds(width - margin - px(54), px(36), px(54), px(44));
                headerUpdate.SetBounds(plus.Left - px(143), px(36), px(132), px(44));
                minimize.SetBounds(width - px(85), px(7), px(30), px(28));
                close.SetBounds(width - px(49), px(7), px(30), px(28));
                countLabel.SetBounds(Math.Max(margin, width - px(350)), px(7), px(210), px(25));
                // Header grows to fit whichever is lower, the subtitle or the stacked picker, plus
                // px(16).
                header.Height = Math.Max(subtitle.Bottom, showPicker ? instancePicker.Bottom : 0) + px(16);
                plus.BringToFront(); instancePicker.BringToFront(); minimize.BringToFront(); close.BringToFront();
            };
            header.Resize += (_, __) => arrangeHeader();
            body.Resize += (_, __) => arrangeHeader();
            // Initial layout before any resize event has fired.
            arrangeHeader();
            // Bottom status line; Error and most commands write their result text here.
            note.Text = "Settings are remembered · Ports assigned automatically";
            note.Dock = DockStyle.Bottom;
            note.Height = 34;
            note.Padding = new Padding(24, 8, 0, 0);
            note.Font = new Font("Segoe UI", 9);
            note.ForeColor = Color.FromArgb(104, 102, 93);
            body.Controls.Add(note);

            // View stacks the column strip, the single page, the card grid and the parking panel;
            // visibility and BringToFront decide which is seen.
            view.Dock = DockStyle.Fill;
            body.Controls.Add(view);
            view.BringToFront();
            columns.Dock = DockStyle.Fill;
            columns.FlowDirection = FlowDirection.LeftToRight;
            columns.WrapContents = false;
            columns.AutoScroll = true;
            columns.Padding = new Padding(12, 0, 12, 0);
            columns.BackColor = BackColor;
            view.Controls.Add(columns);
            // Hidden until SelectPage chooses a single-instance page.
            single.Dock = DockStyle.Fill;
            view.Controls.Add(single);
            single.Visible = false;

            // Adds the card grid and parking panel to view and the update button to the header.
            BuildServerCards(header);
            columns.Resize += (_, __) => LayoutColumns();
            columns.Scroll += (_, __) => EnsureVisibleColumns();
            // Form resize only re-lays out columns while the setup page is current.
            Resize += (_, __) => { if (page == "setup") LayoutColumns(); };
            // A requested instance that is valid, not deleted, not a peer and not yet listed is
            // created before the list is read.
            if (InstanceStore.Valid(initial) && !store.Deleted(initial) && !store.IsPeer(initial) && !store.Ids().Contains(initial))
                store.Ensure(initial, false);
            // Touches each listed instance; an IOException from one of them is ignored so the
            // remaining instances still load.
            foreach (string existingId in store.Ids()) {
                try { store.Ensure(existingId, false); } catch (IOException) {}
            }
            // Falls back to the first listed id, or "" when the store is empty.
            selected = InstanceStore.Valid(initial) && store.Ids().Contains(initial) ? initial : store.Ids().FirstOrDefault() ?? "";
            RefreshList();
            // Work that needs a visible window: show the card grid, check for updates, then
            // auto-start instances.
            Shown += async (_, __) => {
                SelectPage("servers");
                // Self-test mode stops here, skipping the update check and auto-starts.
                if (Environment.GetEnvironmentVariable("ATLAS_UI_SELF_TEST") == "1") return;
                // The update check runs through the selected instance's session, and only if that
                // instance is not active in another window.
                if (selected.Length > 0 && !store.ExternalActive(selected))
                    await Get(selected).WorkspaceCheckUpdates();
                // All auto-start instances run concurrently; each one waits up to 20 seconds for
                // its SRS port.
                await Task.WhenAll(store.AutoStartIds().Select(AutoStartOnLaunch).ToArray());
                RefreshStatuses();
            };
            // One-second status poll; EnsureVisibleColumns also mounts the selected column's
            // session once it scrolls into view.
            timer.Interval = 1000;
            timer.Tick += (_, __) => {
                RefreshStatuses();
                EnsureVisibleColumns();
            };
            timer.Start();
            // Refuses to close while an update, install or group start is running, and explains
            // why in the note bar.
            FormClosing += (sender, e) => {
                if (Updating || installing || startingGroups.Count > 0) {
                    e.Cancel = true;
                    note.Text = installing ? "Wait for DCS integration to finish installing before closing." :
                        "Wait for the update to finish or cancel its download before closing."; return;
                }
                // Set before sessions close so their WorkspaceChanged callbacks, and any pending
                // column focus, skip refreshing a closing form.
                closing = true;
                timer.Stop();
                foreach (ControlWindow session in sessions.Values) session.Close();
            };
            // Timer is disposed only after the form has actually closed, since closing can be
            // cancelled above.
            FormClosed += (_, __) => timer.Dispose();
        }

        /// <summary>
        /// Shared gold button look with a darker border and hover and press shades.
        /// </summary>
        private static void Style(Button b) {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.BorderColor = Color.FromArgb(177, 138, 53);
            b.BackColor = Color.FromArgb(211, 173, 82);
            b.ForeColor = Color.FromArgb(23, 23, 21);
            b.Cursor = Cursors.Hand;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(225, 193, 114);
            b.FlatAppearance.MouseDownBackColor = Color.FromArgb(189, 149, 60);
        }

        /// <summary>
        /// Errors surface as text in the note bar; only the integration install also shows a
        /// message box.
        /// </summary>
        private void Error(Exception error) { note.Text = error.Message; }

        /// <summary>
        /// Mode for a profile when no explicit choice is stored.
        /// </summary>
        internal static string IntegrationMode(string profile)
        {
            return DcsIntegrationSelection.Resolve(profile, "");
        }

        /// <summary>
        /// Resolves this instance's integration mode from its profile and stored choice, then
        /// rejects it if another instance using the same profile resolves to a different mode,
        /// because one profile can hold only one installed integration.
        /// </summary>
        private string SelectedIntegrationMode(string id)
        {
            Dictionary<string, object> selectedConfig = store.Read(id);
            string profile = InstanceStore.Text(selectedConfig, "dcsProfile", "");
            string selectedChoice = DcsIntegrationSelection.Choice(selectedConfig);
            string mode = DcsIntegrationSelection.Resolve(profile, selectedChoice);
            // Reads every other instance's config on each call; the first conflicting instance
            // found is named in the error.
            foreach (string otherId in store.Ids()) {
                if (otherId == id) continue;
                Dictionary<string, object> otherConfig = store.Read(otherId);
                string otherProfile = InstanceStore.Text(otherConfig, "dcsProfile", "");
                string otherChoice = DcsIntegrationSelection.Choice(otherConfig);
                if (DcsIntegrationSelection.SameProfile(profile, otherProfile) && mode != DcsIntegrationSelection.Resolve(otherProfile, otherChoice))
                    throw new InvalidDataException(
                        "Instances sharing one DCS profile must use the same DCS type. Check " + store.Name(otherId) + " before installing integration.");
            }
            return mode;
        }

        /// <summary>
        /// Sets the column's type box from the stored choice, or from the mode suggested for the
        /// profile when none is stored. Index 1 is "Dedicated server"; any other mode shows index
        /// 0.
        /// </summary>
        private void RefreshIntegrationMode(string id)
        {
            ComboBox selector;
            // Columns are created before this is first called, so an unknown id only means no
            // column exists yet.
            if (!modeFields.TryGetValue(id, out selector)) return;
            // Saves and restores the previous flag instead of clearing it, because RefreshList
            // calls this while its own guard is already set.
            bool wasRefreshing = refreshing;
            refreshing = true;
            try {
                Dictionary<string, object> c = store.Read(id);
                string mode = DcsIntegrationSelection.Choice(c);
                if (mode.Length == 0) mode = DcsIntegrationSelection.Suggested(InstanceStore.Text(c, "dcsProfile", ""));
                selector.SelectedIndex = mode == "Dedicated" ? 1 : 0;
            } catch (Exception error) {
                // Index -1 leaves the box empty, and the change handler ignores negative indexes,
                // so nothing is saved.
                selector.SelectedIndex = -1;
                Error(error);
            } finally {
                refreshing = wasRefreshing;
            }
        }

        /// <summary>
        /// Runs the bundled Setup-DCS.ps1 for one instance's profile and chosen mode, off the UI
        /// thread, and reports the result.
        /// </summary>
        internal async Task InstallIntegration(string id)
        {
            // Checked before the try, so a second click during an install returns without touching
            // the installing flag the first call owns.
            if (installing || Updating) return;
            try {
                // Integration changes need every instance stopped, here and in other windows.
                RequireIdle();
                string profile = InstanceStore.Text(store.Read(id), "dcsProfile", "");
                // Throws when instances sharing this profile disagree on mode, before anything is
                // launched.
                string mode = SelectedIntegrationMode(id);
                var session = Get(id);
                // The installer is taken from the session's install root, which is also used as
                // the process working directory.
                string installer = Path.Combine(session.WorkspaceInstallRoot, "Setup-DCS.ps1");
                if (!File.Exists(installer)) throw new FileNotFoundException("The current ATLAS build has no DCS integration installer. Update ATLAS and retry.", installer);
                // One log file per instance under runtime/logs; its path is passed to the script
                // and quoted in the failure message.
                string log = Path.Combine(store.Root, "runtime", "logs", "integration-" + id + ".log");
                Directory.CreateDirectory(Path.GetDirectoryName(log));
                // Windows PowerShell from the system directory, run without profile or prompts and
                // with script policy bypassed for this run only. The profile path is made absolute
                // before being passed.
                var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,
                    "WindowsPowerShell", "v1.0", "powershell.exe"),
                    "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + Quote(installer) +
                    " -Profile " + Quote(Path.GetFullPath(profile.Trim())) +
                    " -Mode " + mode + " -LogPath " + Quote(log)) {
                    UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = session.WorkspaceInstallRoot
                };
                // The script receives the data root through this variable rather than a
                // command-line argument.
                info.EnvironmentVariables["ATLAS_DATA_DIR"] = store.Root;
                // Set only after validation, so a failed check never reaches the disabled state;
                // the finally block clears it either way.
                installing = true;
                note.Text = "Installing DCS integration for " + store.Name(id) + "…"; RefreshStatuses();
                // Waits for the process on a pool thread so the window keeps painting; only the
                // exit code comes back.
                int exit = await Task.Run(() => {
                using (Process p = Process.Start(info)) { p.WaitForExit(); return p.ExitCode; }});
                // The form may have closed while the script ran, so no controls are touched then.
                if (IsDisposed || closing) return;
                // Any non-zero exit is reported as a failure that points to the log.
                if (exit != 0) throw new IOException("DCS integration did not complete. Close DCS and check the selected profile. Details: " + log);
                session.WorkspaceIntegrationInstalled();
                note.Text = "DCS integration installed for " + store.Name(id) + ". Restart DCS to load it.";
            } catch (Exception error) {
                if (!IsDisposed && !closing) {
                    Error(error);
                    MessageBox.Show(this, error.Message, "DCS integration", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            } finally {
                // Reset even when returning early after the process, so the controls unlock again.
                installing = false;
                if (!IsDisposed && !closing) RefreshStatuses();
            }
        }

        /// <summary>
        /// Same quoting rules as ControlWindow uses for its own command lines.
        /// </summary>
        private static string Quote(string value) { return ControlWindow.Quote(value); }

        /// <summary>
        /// Returns the ControlWindow for a worker id, creating and embedding it on first request;
        /// later calls return the same instance.
        /// </summary>
        internal ControlWindow Get(string id) {
            ControlWindow window;
            // Existing sessions are returned even if the store now reports the id active
            // elsewhere.
            if (sessions.TryGetValue(id, out window)) return window;
            // A new session is refused while another window runs this id; EnsureVisibleColumns
            // catches this IOException to show "Active elsewhere".
            if (store.ExternalActive(id)) throw new IOException("This instance is running in another ATLAS window. Stop it there before using it here.");
            bool peer = store.IsPeer(id);
            // Non-peer sessions go into mounts[id], which only exists once RefreshList has built
            // that instance's column.
            if (!peer && !hosts.ContainsKey(id)) RefreshList();
            // Embedded as a borderless child form filling its container instead of a separate
            // top-level window.
            window = new ControlWindow(id, this) {
                TopLevel = false,
                FormBorderStyle = FormBorderStyle.None,
                MinimumSize = Size.Empty,
                Dock = DockStyle.Fill
            };
            // Registered before it is parented, so re-entrant lookups during parenting find it.
            sessions[id] = window;
            // Peers go into the hidden parking panel; CreateControl gives them a handle even
            // though they are never visible there.
            if (peer) { parkedWorkers.Controls.Add(window); window.CreateControl(); }
            else mounts[id].Controls.Add(window);
            // Subscribed once per created session; later moves between containers reuse the same
            // subscription.
            window.WorkspaceChanged += () => { if (!closing) RefreshStatuses(); };
            return window;
        }

        /// <summary>
        /// Creates a new instance, selects it and shows the card grid; refused during an update.
        /// </summary>
        internal void AddInstance() {
            if (Updating) { note.Text = "Wait for the update to finish before adding an instance."; return; }
            try {
                // The store returns the new instance's id, which becomes the selection.
                selected = store.Create(selected);
                RefreshList(); SelectPage("setup");
                note.Text = "Instance added. Ports are assigned automatically; configure it and Start ATLAS.";
            } catch (Exception error) { Error(error); }
        }

        /// <summary>
        /// Saves the column's name box; on failure the box reverts to the stored name.
        /// </summary>
        private void RenameColumn(string id) {
            try {
                store.Rename(id, names[id].Text);
                RefreshHeader();
            } catch (Exception error) { Error(error); names[id].Text = store.Name(id); }
        }

        /// <summary>
        /// Adds a column for each instance that has none yet; existing columns are left as they
        /// are. Refreshing is held true so filling the new controls saves nothing.
        /// </summary>
        private void RefreshList() {
            refreshing = true;
            columns.SuspendLayout();
            try {
                // Removed instances are not handled here; RemoveGroup disposes their columns
                // itself.
                foreach (string id in store.Ids()) {
                    if (hosts.ContainsKey(id)) continue;
                    // Each column's handlers close over this copy of the id.
                    string key = id;
                    // Initial 410×650 size; LayoutColumns resizes every column to the strip.
                    var host = new Panel {
                        Width = 410, Height = 650, Margin = new Padding(0, 0, 12, 0),
                        BackColor = Color.FromArgb(227, 223, 213), Padding = new Padding(1)
                    };
                    // Name and accessible name identify the column for automation.
                    host.Name = "InstanceColumn-" + id;
                    host.AccessibleName = store.Name(id) + " instance column";
                    hosts[id] = host;
                    columns.Controls.Add(host);
                    // Fixed 220-pixel header above the mount area, holding name, state, profile,
                    // type, install button and auto-start box.
                    var header = new Panel {
                        Dock = DockStyle.Top, Height = 220, BackColor = Color.White,
                        Padding = new Padding(12, 8, 12, 6)
                    };
                    host.Controls.Add(header);
                    var name = new TextBox {
                        Text = store.Name(id), BorderStyle = BorderStyle.None, BackColor = header.BackColor,
                        ForeColor = Color.FromArgb(23, 23, 21), Font = new Font("Segoe UI", 15),
                        MaxLength = 64, AccessibleName = "Instance name: " + id
                    };
                    names[id] = name; header.Controls.Add(name);
                    // Focusing a name box also makes that instance the selection.
                    name.Enter += (_, __) => selected = key;
                    // Leave is skipped while refreshing, so focus moves caused by rebuilding do
                    // not trigger renames.
                    name.Leave += (_, __) => { if (!refreshing) RenameColumn(key); };
                    // Return saves and then moves focus to the column; that focus move raises
                    // Leave, which saves the same text again. SuppressKeyPress stops the key being
                    // typed or beeping.
                    name.KeyDown += (sender, e) => { if (e.KeyCode == Keys.Return) { RenameColumn(key); host.Focus(); e.SuppressKeyPress = true; } };
                    var state = new Label {
                        Text = "Ready", ForeColor = Color.FromArgb(40, 97, 70), Font = new Font("Segoe UI", 9),
                        TextAlign = ContentAlignment.MiddleRight
                    };
                    states[id] = state; header.Controls.Add(state);
                    var label = new Label {
                        Text = "DCS profile", ForeColor = Color.FromArgb(104, 102, 93), Font = new Font("Segoe UI", 9)
                    };
                    label.SetBounds(12, 51, 200, 20);
                    header.Controls.Add(label);
                    var profiles = new ComboBox {
                        DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
                        BackColor = Color.FromArgb(255, 255, 255), ForeColor = Color.FromArgb(23, 23, 21),
                        AccessibleName = "DCS profile: " + id, Font = new Font("Segoe UI", 9)
                    };
                    profileFields[id] = profiles; header.Controls.Add(profiles);
                    // Index 0 is a prompt entry meaning "no profile"; real profiles follow it.
                    profiles.Items.Add("Choose DCS Saved Games profile…");
                    foreach (string profile in store.Profiles()) profiles.Items.Add(profile);
                    string profilePath = InstanceStore.Text(store.Read(id), "dcsProfile", "");
                    // A saved path missing from the discovered list is appended so it can still be
                    // shown selected.
                    if (profilePath.Length > 0 && !profiles.Items.Contains(profilePath)) profiles.Items.Add(profilePath);
                    // IndexOf returns -1 for an empty or unknown path, which Math.Max turns into
                    // the prompt at index 0.
                    profiles.SelectedIndex = Math.Max(0, profiles.Items.IndexOf(profilePath));
                    // Applies the chosen profile through the instance's session, then updates the
                    // suggested type and statuses.
                    profiles.SelectedIndexChanged += (_, __) => {
                        if (refreshing || profiles.SelectedIndex < 0) return;
                        try {
                            selected = key;
                            var session = Get(key);
                            // Choosing the prompt at index 0 clears the profile by passing an
                            // empty string.
                            session.WorkspaceProfile(profiles.SelectedIndex == 0 ? "" : Convert.ToString(profiles.SelectedItem));
                            RefreshIntegrationMode(key);
                            RefreshStatuses();
                        } catch (Exception error) {
                            Error(error);
                            // On failure the box goes back to the stored profile under the
                            // refreshing guard.
                            RefreshProfile(key);
                        }
                    };
                    var modeLabel = new Label {
                        Text = "DCS type", ForeColor = Color.FromArgb(104, 102, 93), Font = new Font("Segoe UI", 9)
                    };
                    modeLabel.SetBounds(12, 112, 85, 22);
                    header.Controls.Add(modeLabel);
                    var mode = new ComboBox {
                        Name = "DcsIntegrationMode-" + id, AccessibleName = "DCS installation type: " + id,
                        DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
                        BackColor = Color.White, ForeColor = Color.FromArgb(23, 23, 21),
                        Font = new Font("Segoe UI", 9)
                    };
                    // Index 0 is saved as "FullClient" and index 1 as "Dedicated", matching
                    // RefreshIntegrationMode.
                    mode.Items.AddRange(new object[] { "Full client", "Dedicated server" });
                    modeFields[id] = mode;
                    header.Controls.Add(mode);
                    // Set before the handler is attached, so the initial selection is not saved
                    // back.
                    RefreshIntegrationMode(id);
                    mode.SelectedIndexChanged += (_, __) => {
                        if (refreshing || mode.SelectedIndex < 0) return;
                        try {
                            RequireIdle();
                            selected = key;
                            Dictionary<string, object> c = store.Read(key);
                            // Only the stored choice changes; applying it needs the integration to
                            // be reinstalled.
                            c["dcsIntegrationMode"] = mode.SelectedIndex == 1 ? "Dedicated" : "FullClient";
                            store.Save(key, c);
                            note.Text = "DCS type saved. Use Install / repair DCS integration to apply it with DCS closed.";
                        } catch (Exception error) { Error(error); RefreshIntegrationMode(key); }
                    };
                    var integration = new Button {
                        Name = "InstallIntegration-" + id, AccessibleName = "Install DCS integration for " + store.Name(id),
                        Text = "Install / repair DCS integration", Height = 32,
                        UseMnemonic = false, FlatStyle = FlatStyle.Flat, BackColor = Color.White,
                        ForeColor = Color.FromArgb(121, 89, 21), Cursor = Cursors.Hand,
                        Font = new Font("Segoe UI", 9)
                    };
                    integration.FlatAppearance.BorderColor = Color.FromArgb(177, 138, 53);
                    integration.FlatAppearance.MouseOverBackColor = Color.FromArgb(247, 240, 223);
                    integration.FlatAppearance.MouseDownBackColor = Color.FromArgb(227, 223, 213);
                    integrationButtons[id] = integration;
                    header.Controls.Add(integration);
                    integration.Click += async (_, __) => await InstallIntegration(key);
                    // Checked when "autoStartWithAtlas" is "True" in any case; an older
                    // "autoStartWithSrs" value is used only when the new key is missing.
                    var autoStart = new CheckBox {
                        Text = "Start when SRS is ready (20s max)", AccessibleName = "Auto-start instance when SRS port is ready: " + id,
                        Checked = InstanceStore.Text(store.Read(id), "autoStartWithAtlas",
                            InstanceStore.Text(store.Read(id), "autoStartWithSrs", ""))
                            .Equals("True", StringComparison.OrdinalIgnoreCase), AutoSize = true,
                        ForeColor = Color.FromArgb(23, 23, 21), BackColor = header.BackColor,
                        Location = new Point(12, 187)
                    };
                    autoStartChecks[id] = autoStart; header.Controls.Add(autoStart);
                    // Saves the new key and removes the old one, so the fallback no longer applies
                    // afterwards.
                    autoStart.CheckedChanged += (_, __) => {
                        if (refreshing) return;
                        try {
                            var c = store.Read(key);
                            c["autoStartWithAtlas"] = autoStart.Checked; c.Remove("autoStartWithSrs"); store.Save(key, c);
                        } catch (Exception error) {
                            // On a failed save the box flips back under the refreshing guard, so
                            // the handler does not try to save the reverted value.
                            Error(error); refreshing = true; autoStart.Checked = !autoStart.Checked; refreshing = false;
                        }
                    };
                    // Widths follow the header width; the state label keeps a fixed 92 pixels at
                    // the right and the name is never narrower than 130.
                    Action arrangeColumn = () => {
                        name.SetBounds(12, 10, Math.Max(130, header.Width - 123), 30);
                        state.SetBounds(header.Width - 105, 13, 92, 25);
                        profiles.SetBounds(12, 75, header.Width - 24, 28);
                        mode.SetBounds(100, 108, header.Width - 112, 28);
                        integration.SetBounds(12, 148, header.Width - 24, 32);
                    };
                    // Re-run on every header resize; the first call below gives the controls their
                    // initial bounds.
                    header.Resize += (_, __) => arrangeColumn();
                    arrangeColumn();
                    // Hosts the placeholder until EnsureVisibleColumns or ToggleAdvanced adds the
                    // session here.
                    var mount = new Panel { Dock = DockStyle.Fill, BackColor = BackColor };
                    mounts[id] = mount;
                    host.Controls.Add(mount);
                    // Brought in front of the header so its Fill docking takes the space below the
                    // top-docked header.
                    mount.BringToFront();
                    var placeholder = new Label {
                        Dock = DockStyle.Fill, Text = "Scroll here to configure this instance.",
                        TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(104, 102, 93)
                    };
                    mount.Controls.Add(placeholder);
                }
            } finally {
                // Layout resumes and the guard drops even if building a column threw.
                columns.ResumeLayout();
                refreshing = false;
            }
            // Sizing, picker contents and statuses are refreshed after any new columns exist.
            LayoutColumns();
            RefreshHeader(); RefreshStatuses();
        }

        /// <summary>
        /// Puts a column's profile box back on the stored profile, appending it if it is not
        /// listed.
        /// </summary>
        private void RefreshProfile(string id) {
            refreshing = true;
            try {
                var box = profileFields[id];
                string profile = InstanceStore.Text(store.Read(id), "dcsProfile", "");
                if (profile.Length > 0 && !box.Items.Contains(profile)) box.Items.Add(profile);
                box.SelectedIndex = Math.Max(0, box.Items.IndexOf(profile));
            } finally { refreshing = false; }
        }

        /// <summary>
        /// Gives every column in the strip the strip's full visible size and shows only the
        /// selected one, so one column is seen at a time.
        /// </summary>
        private void LayoutColumns() {
            // Skipped while already laying out, or while the strip is under 100 pixels wide, as it
            // is before its first real layout.
            if (layingOut || columns.ClientSize.Width < 100) return; layingOut = true;
            try {
                // Height leaves room for the horizontal scroll bar, with a 240-pixel floor. A
                // 700-pixel strip with a 17-pixel bar gives 681.
                int height = Math.Max(240, columns.ClientSize.Height - SystemInformation.HorizontalScrollBarHeight - 2);
                foreach (var item in hosts) {
                    // Columns moved into a card's advanced editor are no longer children of the
                    // strip and are left alone.
                    if (item.Value.Parent != columns) continue;
                    item.Value.Visible = item.Key == selected;
                    // Width is the strip minus its padding and 12 pixels, at least 365. A
                    // 1200-pixel strip with 24 pixels of padding gives 1164.
                    item.Value.Size = new Size(Math.Max(365, columns.ClientSize.Width - columns.Padding.Horizontal - 12), height);
                }
                // Cleared so the scroll range comes only from the columns' own sizes.
                columns.AutoScrollMinSize = Size.Empty;
                columns.PerformLayout();
                // Focusing and mounting are posted to run after the current layout finishes, and
                // only once the form has a handle to post to.
                if (IsHandleCreated) BeginInvoke((Action)(() => { FocusSelectedColumn(); EnsureVisibleColumns(); }));
            } finally { layingOut = false; }
        }

        /// <summary>
        /// Scrolls the strip so the selected column's left edge meets the padding.
        /// </summary>
        private void FocusSelectedColumn() {
            if (closing || page != "setup" || !columns.Visible) return;
            Panel host;
            if (!hosts.TryGetValue(selected, out host)) return;
            // Host.Left is in scrolled client coordinates and AutoScrollPosition.X is negative
            // when scrolled, so this gives the column's offset in the content. Scrolled 200 pixels
            // with Left = -188 gives left = 12.
            int left = host.Left - columns.AutoScrollPosition.X;
            // AutoScrollPosition is set with positive values even though it reads back negative.
            columns.AutoScrollPosition = new Point(Math.Max(0, left - columns.Padding.Left), 0);
        }

        /// <summary>
        /// Mounts and shows the selected instance's session when its column intersects the strip's
        /// visible area; other columns keep their placeholder.
        /// </summary>
        private void EnsureVisibleColumns() {
            if (closing || page != "setup" || !Visible || !columns.Visible) return;
            foreach (var item in hosts) {
                // Only the selected column, and only once part of it is within the client
                // rectangle.
                if (item.Key != selected || !item.Value.Bounds.IntersectsWith(columns.ClientRectangle)) continue;
                try {
                    var session = Get(item.Key);
                    // The session may be in the single panel, the parking panel or an editor; it
                    // is moved back into this column's mount.
                    if (session.Parent != mounts[item.Key]) mounts[item.Key].Controls.Add(session);
                    session.WorkspaceNavigate("setup");
                    session.Show(); session.BringToFront();
                } catch (IOException error) {
                    states[item.Key].Text = "Active elsewhere";
                    note.Text = error.Message;
                }
            }
        }

        /// <summary>
        /// Rewrites every column's status and enablement from live sessions and the store, then the
        /// cards and the instance counter. Runs every second and after most commands.
        /// </summary>
        private void RefreshStatuses() {
            foreach (string id in hosts.Keys) {
                ControlWindow session; bool has = sessions.TryGetValue(id, out session);
                // A column without a session is never counted as active; it shows "Active
                // elsewhere" or "Ready" from the store.
                bool active = has && session.WorkspaceActive;
                states[id].Text = active ? session.WorkspaceStatus :
                    (store.ExternalActive(id) ? "Active elsewhere" : "Ready");
                states[id].ForeColor = active ? Color.FromArgb(40, 97, 70) : Color.FromArgb(104, 102, 93);
                names[id].ReadOnly = Updating || installing;
                // The profile is locked while this instance runs, and everything is locked during
                // an update or install.
                profileFields[id].Enabled = !Updating && !installing && !active;
                autoStartChecks[id].Enabled = !Updating && !installing;
                // Type and install are locked while any instance in this window is active, not
                // just this one, and while this instance runs elsewhere.
                modeFields[id].Enabled = !Updating && !installing && !AnyActive && !store.ExternalActive(id);
                // Installing also needs a non-blank profile, because the installer receives that
                // path.
                integrationButtons[id].Enabled = !Updating && !installing && !AnyActive &&
                    !store.ExternalActive(id) &&
                    !string.IsNullOrWhiteSpace(InstanceStore.Text(store.Read(id), "dcsProfile", ""));
                // A name box being edited is left alone; otherwise it follows the stored name, for
                // example after a rename from a card.
                if (!names[id].Focused && names[id].Text != store.Name(id)) names[id].Text = store.Name(id);
            }
            // Cards are rebuilt from the same state, so columns and cards agree after each
            // refresh.
            RefreshServerCards();
            plus.Enabled = !Updating && !installing;
            // Example: "1 instance · 0 running" or "3 instances · 2 running", where running means
            // every enabled side of a group is up.
            countLabel.Text = hosts.Count + " instance" + (hosts.Count == 1 ? "" : "s") + " · " +
                store.Ids().Count(GroupRunning) + " running";
        }

        /// <summary>
        /// Switches the visible page: hides every session, shows the container for the target,
        /// embeds the needed session, and updates nav highlighting, title and header. Errors go to
        /// the note bar.
        /// </summary>
        internal void SelectPage(string target) {
            bool setupRequested = target == "setup";
            // "setup", "overview" and any page requested while no instances exist all become the
            // card grid; the "setup" request is remembered so the selected card's settings open.
            if (setupRequested || target == "overview" || store.Ids().Count == 0) target = "servers";
            page = target;
            bool setup = page == "setup";
            try {
                // Every session is hidden first; each branch below shows only the sessions that
                // page needs.
                foreach (var session in sessions.Values) session.Hide();
                // Exactly one of the strip, the single panel and the card grid is visible at a
                // time.
                columns.Visible = setup; single.Visible = !setup && page != "servers"; serverCards.Visible = page == "servers";
                plus.Visible = page == "servers"; headerUpdate.Visible = plus.Visible && store.Ids().Count > 0;
                // Picker visibility matches the showPicker rule in arrangeHeader.
                instancePicker.Visible = !setup && page != "servers" && page != "updates";
                // Title and subtitle come from the page; the subtitle names the selected instance
                // on per-instance pages.
                title.Text = (setup || page == "servers") ? "Server setup" : (page == "session" ? "Home" : (page == "airports" ? "Airports" :
                    (page == "logs" ? "System logs" : (page == "companion" ? "Companion" : "Help & updates")))); subtitle.Text = setup ? "Settings · " + store.Name(selected) :
                    (page == "servers" ? "Your servers, in one window." :
                     (page == "updates" ? "Updates apply to ATLAS after every instance is stopped." : "Selected instance: " + store.Name(selected)));
                // Card page: refresh the cards, open the selected card's settings when setup was
                // asked for, and show sessions again inside any advanced editors that are open,
                // since they were hidden above.
                if (page == "servers") {
                    serverCards.BringToFront(); RefreshServerCards();
                    // Opens the editor only when the selected id has a column, which is needed for
                    // its advanced section.
                    if (setupRequested && hosts.ContainsKey(selected)) ToggleEditor(selected, true);
                    // Get is called for each open advanced editor, so a session refused by Get
                    // aborts the rest of this method into the catch.
                    foreach (var item in editors) if (item.Value.AdvancedOpen) {
                        var session = Get(item.Key); mounts[item.Key].Controls.Add(session);
                        session.WorkspaceNavigate("setup"); session.Show();
                    }
                } else if (setup) { columns.BringToFront(); LayoutColumns(); EnsureVisibleColumns(); }
                else { var session = Get(page == "updates" ? selected : ViewWorker(selected)); single.Controls.Add(session); session.WorkspaceNavigate(page); session.Show(); session.BringToFront(); single.BringToFront(); }
                // Highlighting treats the card page as the "setup" nav button's page, since that
                // button navigates there.
                foreach (var item in navigation) {
                    bool current = item.Key == page || (page == "servers" && item.Key == "setup");
                    item.Value.BackColor = current ? Color.FromArgb(247, 240, 223) : Color.White;
                    item.Value.ForeColor = current ? Color.FromArgb(121, 89, 21) : Color.FromArgb(104, 102, 93);
                    ((GoldNavigationButton)item.Value).Selected = current; item.Value.Invalidate();
                }
                // Re-arranged last because the header layout depends on the page just set.
                arrangeHeader(); RefreshHeader(); RefreshStatuses();
            } catch (Exception error) { Error(error); }
        }

        /// <summary>
        /// Refills the picker with instance names in store order and selects the current instance
        /// without firing its handler.
        /// </summary>
        private void RefreshHeader() {
            refreshing = true;
            try {
                instancePicker.Items.Clear();
                var ids = store.Ids();
                foreach (string id in ids) instancePicker.Items.Add(store.Name(id));
                // If the selection is not listed, the first entry is shown; an empty store gives
                // index -1 and no selection.
                instancePicker.SelectedIndex = ids.Count == 0 ? -1 : Math.Max(0, ids.IndexOf(selected));
            } finally { refreshing = false; }
        }

        /// <summary>
        /// A peer id is mapped to its parent, since columns, cards and the picker only list
        /// parents.
        /// </summary>
        internal void SelectInstancePage(string id, string target) { selected = ParentOf(id); SelectPage(target); }
        /// <summary>
        /// Called by a session after it starts so counters and buttons update at once instead of at
        /// the next tick.
        /// </summary>
        internal void InstanceStarted(string id) { RefreshStatuses(); }

        /// <summary>
        /// Adds one window style bit to the borderless form's creation parameters.
        /// </summary>
        protected override CreateParams CreateParams {
            // OR keeps every style bit the base class already set.
            get { var p = base.CreateParams; p.Style |= 0x00020000; return p; }
        }

        /// <summary>
        /// Lets the borderless form be resized from its edges: after the base handler, a 7-pixel
        /// band inside each edge returns a result code for that edge or corner.
        /// </summary>
        protected override void WndProc(ref Message m) {
            // The base runs first, so this override only replaces the result for points in the
            // edge bands.
            base.WndProc(ref m);
            // Only one message is handled, and never while maximized, because a maximized window
            // must not resize.
            if (m.Msg != 0x84 || WindowState == FormWindowState.Maximized) return;
            // Screen x and y are the low and high 16-bit halves of LParam; the short casts keep
            // coordinates left of or above the primary screen negative.
            Point p = PointToClient(new Point((short)(m.LParam.ToInt64() & 0xffff), (short)((m.LParam.ToInt64() >> 16) & 0xffff)));
            const int border = 7;
            // A point may be in two bands at once near a corner.
            bool left = p.X < border, right = p.X >= ClientSize.Width - border, top = p.Y < border, bottom = p.Y >= ClientSize.Height - border;
            // Corners are tested before single edges, so a point in two bands gets the corner
            // code; points outside every band keep the base result.
            if (top && left) m.Result = (IntPtr)13;
            else if (top && right) m.Result = (IntPtr)14;
            else if (bottom && left) m.Result = (IntPtr)16;
            else if (bottom && right) m.Result = (IntPtr)17;
            else if (left) m.Result = (IntPtr)10;
            else if (right) m.Result = (IntPtr)11;
            else if (top) m.Result = (IntPtr)12;
            else if (bottom) m.Result = (IntPtr)15;
        }

        /// <summary>
        /// Shows the updates page and, unless an update is already running, asks the selected
        /// instance's session to begin updating.
        /// </summary>
        internal void OpenUpdates() { SelectPage("updates"); if (!Updating) try { Get(selected).WorkspaceAction("update"); } catch (Exception error) { Error(error); } }

        /// <summary>
        /// Throws unless no instance is active or starting here and no listed instance is active in
        /// another window.
        /// </summary>
        internal void RequireIdle() {
            if (AnyActive) throw new InvalidOperationException("Stop all ATLAS instances before updating. This window will stay open.");
            // The external check covers every listed id, including instances without a session in
            // this window.
            foreach (string id in store.Ids()) if (store.ExternalActive(id)) throw new InvalidOperationException("An instance in another ATLAS window is active. Stop it before updating.");
        }

        /// <summary>
        /// After an update, each hosted session reloads its runtime and the picker is refilled.
        /// </summary>
        internal void UpdateFinished() {
            foreach (var session in sessions.Values) session.WorkspaceReloadRuntime();
            RefreshHeader();
        }

        /// <summary>
        /// Brings the window forward on a given instance, for example when another launch asks for
        /// it; peers, deleted and invalid ids are ignored.
        /// </summary>
        internal void ActivateInstance(string id) {
            if (!InstanceStore.Valid(id) || store.Deleted(id) || store.IsPeer(id)) return;
            // An instance unknown to this window is registered and gets its column before being
            // selected.
            if (!store.Ids().Contains(id)) { store.Ensure(id, false); RefreshList(); }
            selected = id; SelectPage("servers");
            // Restores a minimized window before activating it, so it actually comes forward.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show(); Activate();
        }

        /// <summary>
        /// Stops every hosted session without closing the form.
        /// </summary>
        internal void StopForTests() { foreach (var session in sessions.Values) session.WorkspaceStop(); }

        /// <summary>
        /// A peer's parent id is read from its "coalitionParent" setting; a missing value gives "".
        /// Any other id is its own parent.
        /// </summary>
        private string ParentOf(string id) {
            return store.IsPeer(id) ? InstanceStore.Text(
                store.Read(id), "coalitionParent", "") : id;
        }

        /// <summary>
        /// Worker ids for the parent's enabled sides, BLUE before RED; the store decides whether a
        /// side maps to the parent or to its peer.
        /// </summary>
        private IEnumerable<string> EnabledWorkers(string id) {
            foreach (string side in new[] { "BLUE", "RED" })
                if (store.Enabled(id, side)) {
                    yield return store.SideId(id, side);
                }
        }

        /// <summary>
        /// True only for a session in this window that reports itself active; unknown ids count as
        /// inactive.
        /// </summary>
        private bool WorkerActive(string id) {
            ControlWindow session;
            return sessions.TryGetValue(id, out session) && session.WorkspaceActive;
        }

        /// <summary>
        /// A group counts as active while it is starting or while any of its workers is active
        /// here.
        /// </summary>
        private bool GroupActive(string id) {
            return startingGroups.Contains(id) || store.Workers(id).Any(WorkerActive);
        }

        /// <summary>
        /// A worker counts as external only when it is not active here but the store reports it
        /// active.
        /// </summary>
        private bool ExternalGroup(string id) {
            return store.Workers(id).Any(w => !WorkerActive(w) && store.ExternalActive(w));
        }

        /// <summary>
        /// Running means at least one enabled side and every enabled side's session running here.
        /// Blue running with Red still starting gives false.
        /// </summary>
        private bool GroupRunning(string id) {
            string[] workers = EnabledWorkers(id).ToArray();
            return workers.Length > 0 && workers.All(
                w => sessions.ContainsKey(w) && sessions[w].WorkspaceRunning);
        }

        /// <summary>
        /// Chooses which worker a single-instance page shows: the last chosen side if still enabled
        /// and it maps to the parent or a real peer, otherwise the first such enabled worker,
        /// otherwise the parent itself.
        /// </summary>
        private string ViewWorker(string id) {
            string side;
            if (preferredSide.TryGetValue(id, out side) && store.Enabled(id, side)) {
                string worker = store.SideId(id, side);
                if (worker == id || store.IsPeer(worker)) return worker;
            }
            return EnabledWorkers(id).FirstOrDefault(w => w == id || store.IsPeer(w)) ?? id;
        }

        /// <summary>
        /// Starts every enabled side of a server in order and returns true once all run. On failure
        /// the sides already started are stopped, the message is stored for the card, and false is
        /// returned instead of throwing.
        /// </summary>
        private async Task<bool> StartGroup(string id, bool automatic = false) {
            // Normalised to the parent, so starting from either side starts the whole group.
            id = ParentOf(id);
            // If the group is already active or starting, nothing new starts and the current
            // running state is returned.
            if (GroupActive(id) || !startingGroups.Add(id)) return GroupRunning(id);
            // Tracks only sessions that finished starting, for rollback.
            var started = new List<ControlWindow>();
            try {
                // Checked inside the try, so these failures are also recorded in groupErrors and
                // the note bar.
                if (installing || Updating || ExternalGroup(id)) throw new IOException("This server is busy or active in another window.");
                string[] workers = EnabledWorkers(id).ToArray();
                if (workers.Length == 0) throw new InvalidDataException("Enable Blue or Red before starting.");
                // When the peer side is enabled, the peer's setup is ensured, the parent's runtime
                // options are copied to it, and the installed scripts are checked before anything
                // starts.
                if (workers.Contains(store.PeerId(id))) {
                    store.EnsurePeer(id);
                    store.CopyRuntimeOptions(id);
                    VerifySharedIntegration(id);
                }
                // Every worker reloads saved settings and checks its password before any starts,
                // so one bad side stops the whole group with nothing running.
                foreach (string worker in workers) {
                    var probe = Get(worker);
                    probe.RefreshSavedSettings();
                    probe.CheckSidePassword();
                }
                // Two sides sharing one EAM password are rejected.
                if (workers.Length == 2 && Get(workers[0]).SameEamPassword(Get(workers[1])))
                    throw new InvalidDataException("Blue and Red need distinct SRS EAM passwords.");
                // Workers of disabled sides are detached; the flag is true for any of them other
                // than the parent itself.
                foreach (string stale in store.Workers(id).Except(workers)) store.DetachIdleWorker(stale, stale != id);
                // Clears the previous failure so the card no longer shows it during this attempt.
                groupErrors.Remove(id);
                // Sides start one after another, so the second begins only after the first reports
                // running.
                foreach (string worker in workers) {
                    var session = Get(worker);
                    await session.StartSide(automatic);
                    // A side that returns without running fails the group with that side's name
                    // and its card status detail.
                    if (!session.WorkspaceRunning) throw new IOException(store.Name(worker) + ": " + session.CardStatusDetail);
                    // Added only after success, so rollback stops completed sides and leaves the
                    // failing side as it ended.
                    started.Add(session);
                }
                return true;
            } catch (Exception error) {
                // Rollback also covers failures thrown before any start, when this list is empty.
                foreach (var session in started) session.WorkspaceStop();
                groupErrors[id] = error.Message;
                note.Text = store.Name(id) + ": " + error.Message;
                return false;
            } finally {
                // Always released, allowing a new start and ending the "Starting…" card state.
                startingGroups.Remove(id);
                if (!closing) RefreshStatuses();
            }
        }

        /// <summary>
        /// Throws unless the profile holds byte-identical copies of the two bundled scripts: the
        /// hook under Scripts/Hooks and the snapshot script under Scripts/ATLAS.
        /// </summary>
        private void VerifySharedIntegration(string id) {
            string profile = InstanceStore.Text(store.Read(id), "dcsProfile", "");
            if (string.IsNullOrWhiteSpace(profile)) throw new InvalidDataException("Choose the DCS profile for this server.");
            // The same SHA-256 instance hashes both files of each pair.
            foreach (string name in new[] { "atlas_server_hook.lua", "mission_snapshot.lua" }) {
                string directory = name == "atlas_server_hook.lua" ? "Hooks" : "ATLAS";
                // The reference copy comes from the session's install root; if it is missing,
                // OpenRead throws and that error propagates instead.
                string expected = Path.Combine(Get(id).WorkspaceInstallRoot, "app", "dcs", "dedicated", name);
                string installed = Path.Combine(profile, "Scripts", directory, name);
                // A missing installed file skips the comparison and reaches the throw below.
                if (File.Exists(installed)) {
                    using (var hash = System.Security.Cryptography.SHA256.Create())
                    using (FileStream left = File.OpenRead(expected), right = File.OpenRead(installed))
                        if (hash.ComputeHash(left).SequenceEqual(hash.ComputeHash(right))) continue;
                }
                // Reached for a missing or different file; the message points the user to Install
                // / Repair.
                throw new InvalidDataException("Use Install / Repair on this card to update the selected DCS profile, then restart DCS.");
            }
        }

        /// <summary>
        /// Stops every worker of the group that is active here and clears its stored failure;
        /// ignored while the group is still starting.
        /// </summary>
        private void StopGroup(string id) {
            id = ParentOf(id);
            // A stop during start is dropped; StartGroup's own rollback runs only if a side fails.
            if (startingGroups.Contains(id)) return;
            foreach (string worker in store.Workers(id)) if (WorkerActive(worker)) sessions[worker].WorkspaceStop();
            groupErrors.Remove(id); RefreshStatuses();
        }

        /// <summary>
        /// Entry point for start or stop from a session. Async void, so every exception is caught
        /// here and shown rather than escaping the event loop.
        /// </summary>
        internal async void GroupCommand(string id, bool stop) {
            try {
                // Before starting, unsaved card edits are saved; that save throws if the group is
                // busy, which skips the start.
                if (stop) StopGroup(id);
                else { SaveEditor(ParentOf(id)); await StartGroup(id); }
            } catch (Exception error) { Error(error); }
        }

        private async Task<bool> AutoStartGroup(string id) {
            string address = InstanceStore.Text(store.Read(id), "server", "127.0.0.1:5002");
            // Gives up without starting when the port stays closed or the form began closing
            // during the wait.
            if (!await InstanceStore.WaitForSrsPort(address, 20000) || closing) return false;
            return await StartGroup(id, true);
        }

        /// <summary>
        /// Launch-time auto-start for one instance; every outcome is reported in the note bar and
        /// nothing is rethrown.
        /// </summary>
        private async Task AutoStartOnLaunch(string id) {
            try {
                // An instance already running in another window is left alone.
                if (store.ExternalActive(id)) {
                    note.Text = store.Name(id) + " is already active in another window."; return;
                }
                // A false result covers both a port timeout and a start that failed inside
                // StartGroup.
                if (!await AutoStartGroup(id))
                    note.Text = store.Name(id) + " did not start: its SRS port was unavailable within 20 seconds, or startup failed.";
            } catch (Exception error) { note.Text = store.Name(id) + ": " + error.Message; }
        }

        /// <summary>
        /// Remembers the side so ViewWorker shows that worker, then opens the page for the parent.
        /// </summary>
        private void NavigateSide(string id, string side, string pageName) {
            preferredSide[id] = side;
            SelectInstancePage(id, pageName);
        }

        /// <summary>
        /// With one shown worker, logs open directly; with two, a small menu offers each side's
        /// logs.
        /// </summary>
        private void LogsFor(string id, Control anchor) {
            // Only workers that are the parent itself or real peers are offered.
            var pair = EnabledWorkers(id).Where(w => w == id || store.IsPeer(w)).ToArray();
            if (pair.Length < 2) { SelectInstancePage(id, "logs"); return; }
            var menu = new ContextMenuStrip();
            foreach (string worker in pair) {
                // Menu labels come from each worker's "coalition" setting, defaulting to "BLUE".
                string side = InstanceStore.Text(store.Read(worker), "coalition", "BLUE");
                menu.Items.Add(side + " logs", null, (_, __) => NavigateSide(id, side, "logs"));
            }
            // Disposed on close so menus do not pile up on repeated clicks.
            menu.Closed += (_, __) => menu.Dispose();
            menu.Show(anchor, 0, anchor.Height);
        }

        /// <summary>
        /// Deletes a server and its workers from the store, then closes their sessions and removes
        /// every control and dictionary entry for it. Throws while any part of the group is busy.
        /// </summary>
        private void RemoveGroup(string id, bool confirm) {
            // The same conditions disable the menu's delete item in ShowServerMenu.
            if (GroupActive(id) || ExternalGroup(id) || Updating || installing) throw new IOException("Stop this server before deleting it.");
            // "No" is the default button, so pressing Enter does not delete.
            if (confirm && MessageBox.Show(this, "Delete " + store.Name(id) + " and its saved instance settings? Its DCS profile and logs are kept.",
                "Delete instance", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // The worker list is taken before DeleteInstance so the sessions to close are known
            // from the group as it was.
            string[] workers = store.Workers(id).ToArray();
            store.DeleteInstance(id);
            // Each session is closed, disposed and unregistered; a later Get for the same id would
            // create a fresh one.
            foreach (string worker in workers) if (sessions.ContainsKey(worker)) { sessions[worker].Close(); sessions[worker].Dispose(); sessions.Remove(worker); }
            // Disposing the column also disposes its child controls, so only the dictionary
            // entries remain to remove.
            if (hosts.ContainsKey(id)) {
                hosts[id].Dispose(); hosts.Remove(id); mounts.Remove(id); names.Remove(id); states.Remove(id);
                profileFields.Remove(id); modeFields.Remove(id); integrationButtons.Remove(id); autoStartChecks.Remove(id);
            }
            // Card entries are removed whether or not a card was built.
            if (cards.ContainsKey(id)) { cards[id].Dispose(); cards.Remove(id); }
            editors.Remove(id); cardStarts.Remove(id); cardStates.Remove(id); cardNames.Remove(id);
            cardProfiles.Remove(id); cardAddresses.Remove(id); cardTelemetry.Remove(id); groupErrors.Remove(id);
            preferredSide.Remove(id);
            // Selection moves to the first remaining instance, or "" when none remain.
            selected = store.Ids().FirstOrDefault() ?? "";
            RefreshHeader(); SelectPage("servers"); note.Text = "Instance deleted.";
        }

        /// <summary>
        /// Per-card settings form. Open shows it, AdvancedOpen also moves the instance's column
        /// inside it, and Dirty marks edits not yet saved.
        /// </summary>
        private sealed class Editor {
            /// <summary>
            /// Dirty is set by any field change and cleared only after a successful SaveEditor.
            /// </summary>
            public bool Open, AdvancedOpen, Dirty;
            public Panel Panel = new Panel { BackColor = Color.White };
            public TableLayoutPanel Fields = new TableLayoutPanel {
                ColumnCount = 2, Padding = new Padding(8), BackColor = Color.White, Dock = DockStyle.Top, AutoSize = true
            };
            /// <summary>
            /// Password boxes start empty; a stored password is only noted in the caption with "·
            /// saved".
            /// </summary>
            public TextBox Server = new TextBox(), BluePass = new TextBox { UseSystemPasswordChar = true },
                RedPass = new TextBox { UseSystemPasswordChar = true };
            public CheckBox Blue = new GoldToggle { Text = "Blue coalition" }, Red = new GoldToggle { Text = "Red coalition" };
            public CheckBox Carrier = new GoldToggle { Text = "Carrier operations" }, Jtac = new GoldToggle { Text = "Axeman JTAC" };
            public CheckBox Auto = new GoldToggle { Text = "Auto-start when SRS is ready" };
            public ComboBox Profile = new ComboBox();
            public ProcedureChoice Mode = new ProcedureChoice();
            public ComboBox RadioIdentity = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Full Sim radio identity" };
            public Button Save = new Button { Text = "Save settings", MinimumSize = new Size(0, 36) },
                Advanced = new Button { Text = "Advanced settings   ⌄", MinimumSize = new Size(0, 36) };
        }

        /// <summary>
        /// Grey caption with a top margin that lines it up with the inputs beside it.
        /// </summary>
        private static Label Caption(string text) {
            return new Label { Text = text, AutoSize = true, ForeColor = Color.FromArgb(99, 91, 72),
                Margin = new Padding(3, 7, 3, 0) };
        }

        /// <summary>
        /// Appends an auto-sized row; a single control spans both columns, otherwise left and right
        /// take one column each.
        /// </summary>
        private static void Row(TableLayoutPanel panel, Control left, Control right = null) {
            // RowCount is read and then incremented, so the first call uses row 0.
            int row = panel.RowCount++;
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.Dock = DockStyle.Fill; panel.Controls.Add(left, 0, row);
            // A single-control row spans both halves of the two-column table.
            if (right == null) panel.SetColumnSpan(left, 2);
            else { right.Dock = DockStyle.Fill; panel.Controls.Add(right, 1, row); }
        }

        /// <summary>
        /// Builds a card's settings form from the stored config and the instance's session, wires
        /// the edit and button handlers, and adds it hidden to the card. Needs cards[id] to exist.
        /// </summary>
        private Editor MakeEditor(string id) {
            var editor = new Editor();
            editor.Panel.Controls.Add(editor.Fields);
            editor.Fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            editor.Fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // One config read supplies every field below.
            Dictionary<string, object> c = store.Read(id);
            editor.Server.Text = InstanceStore.Text(c, "server", "127.0.0.1:5002");
            foreach (string profile in store.Profiles()) editor.Profile.Items.Add(profile);
            editor.Profile.Text = InstanceStore.Text(c, "dcsProfile", "");
            editor.Blue.Checked = store.Enabled(id, "BLUE"); editor.Red.Checked = store.Enabled(id, "RED");
            // "CLASS_D" selects index 0; any other value, including the default "REALISTIC",
            // selects index 1.
            editor.Mode.SelectedIndex = InstanceStore.Text(c, "airportProcedureMode", "REALISTIC") == "CLASS_D" ? 0 : 1;
            editor.RadioIdentity.Items.AddRange(new object[] { "Tactical callsign", "Player username" });
            // Only "USERNAME" selects index 1; anything else shows the tactical callsign.
            editor.RadioIdentity.SelectedIndex = InstanceStore.Text(c, "radioIdentity", "TACTICAL") == "USERNAME" ? 1 : 0;
            // Unlike the column check box, this compares case-sensitively with "True".
            editor.Auto.Checked = InstanceStore.Text(c, "autoStartWithAtlas", InstanceStore.Text(c, "autoStartWithSrs", "")) == "True";
            // Carrier and JTAC states come from the session, not the config, so Get can throw here
            // for an instance active elsewhere.
            ControlWindow session = Get(id);
            editor.Carrier.Checked = session.CardCarrier; editor.Jtac.Checked = session.CardJtac;
            // Row order fixes positions: row 3 holds the password captions that SaveEditor reads
            // back by table position.
            Row(editor.Fields, Caption("SRS server"), Caption("DCS Saved Games profile"));
            Row(editor.Fields, editor.Server, editor.Profile);
            Row(editor.Fields, editor.Blue, editor.Red);
            // Captions show whether each side already has a saved password.
            Row(editor.Fields, Caption(PassLabel(id, "BLUE")), Caption(PassLabel(id, "RED")));
            Row(editor.Fields, editor.BluePass, editor.RedPass);
            Row(editor.Fields, Caption("ATC procedures"), editor.Mode);
            Row(editor.Fields, Caption("Full Sim radio identity"), editor.RadioIdentity);
            Row(editor.Fields, editor.Carrier, editor.Jtac);
            Row(editor.Fields, editor.Auto);
            Row(editor.Fields, editor.Save, editor.Advanced);
            Style(editor.Save); Style(editor.Advanced);
            editor.Advanced.BackColor = Color.White;
            // Change handlers are attached after the fields are filled, so loading does not mark
            // the editor dirty.
            foreach (var field in new Control[] { editor.BluePass, editor.RedPass, editor.Server, editor.Profile })
                field.TextChanged += (_, __) => editor.Dirty = true;
            editor.Mode.SelectedIndexChanged += (_, __) => editor.Dirty = true;
            editor.RadioIdentity.SelectedIndexChanged += (_, __) => editor.Dirty = true;
            foreach (var box in new CheckBox[] { editor.Blue, editor.Red, editor.Jtac, editor.Carrier, editor.Auto })
                box.CheckedChanged += (_, __) => editor.Dirty = true;
            // Save reports success in the note bar; validation and busy errors appear there too.
            editor.Save.Click += (_, __) => {
                try { SaveEditor(id); note.Text = "Settings saved for " + store.Name(id) + "."; }
                catch (Exception error) { Error(error); }
            };
            // Toggling advanced saves pending edits first when opening it.
            editor.Advanced.Click += (_, __) => {
                try { ToggleAdvanced(id); }
                catch (Exception error) { Error(error); }
            };
            editor.BluePass.AccessibleName = "Blue EAM password";
            editor.RedPass.AccessibleName = "Red EAM password";
            editor.Server.AccessibleName = "SRS server";
            editor.Profile.AccessibleName = "DCS Saved Games profile";
            editor.Mode.AccessibleName = "ATC procedures";
            // Starts hidden; ToggleEditor shows it.
            editor.Panel.Visible = false;
            // The editor lives inside the card, which grows to fit it in LayoutServerCards.
            cards[id].Controls.Add(editor.Panel);
            return editor;
        }

        /// <summary>
        /// Caption for a side's password box, such as "Blue EAM password" or "Red EAM password ·
        /// saved" when that side's worker has a protected password stored.
        /// </summary>
        private string PassLabel(string id, string side) {
            string worker = store.SideId(id, side);
            // "BLUE" becomes "Blue": first letter kept, the rest lower-cased.
            return side.Substring(0,1) + side.Substring(1).ToLowerInvariant() + " EAM password" +
                (InstanceStore.Text(store.Read(worker), "protectedEam", "").Length > 0 ? " · saved" : "");
        }

        /// <summary>
        /// Opens or closes a card's settings. The editor is built on first open; a close before any
        /// open does nothing.
        /// </summary>
        private void ToggleEditor(string id, bool open) {
            Editor editor;
            // Closing a card that never had an editor creates nothing.
            if (!editors.TryGetValue(id, out editor)) {
                if (!open) return;
                editor = MakeEditor(id); editors.Add(id, editor);
            }
            // The Open flag drives both visibility and the card's height in LayoutServerCards.
            editor.Open = open; editor.Panel.Visible = open;
            // Closing also collapses the advanced section so the column returns to the strip.
            if (!open && editor.AdvancedOpen) ToggleAdvanced(id);
            // Card sizes change with the editor, so the grid and this card are laid out again.
            LayoutServerCards(); cards[id].PerformLayout();
        }

        /// <summary>
        /// Moves the instance's column into the card's editor or back to the strip, and shows the
        /// session inside it when opening.
        /// </summary>
        private void ToggleAdvanced(string id) {
            Editor editor = editors[id];
            // Pending edits are saved before opening, so the session shows saved values; a failed
            // save throws before anything moves.
            if (!editor.AdvancedOpen && editor.Dirty) SaveEditor(id);
            editor.AdvancedOpen = !editor.AdvancedOpen;
            // The column must exist, so this needs an instance with a built column.
            Panel host = hosts[id];
            if (editor.AdvancedOpen) {
                // Docking is turned off so the card's layout handler can place the column under
                // the fields.
                editor.Panel.Controls.Add(host); host.Dock = DockStyle.None; host.Visible = true;
                ControlWindow session = Get(id); mounts[id].Controls.Add(session);
                session.WorkspaceNavigate("setup"); session.Show(); session.BringToFront();
            } else { host.Visible = false; columns.Controls.Add(host); }
            // The button text shows which way the next click goes.
            editor.Advanced.Text = editor.AdvancedOpen ? "Hide advanced   ⌃" : "Advanced settings   ⌄";
            LayoutServerCards(); cards[id].PerformLayout();
        }

        /// <summary>
        /// Validates the editor, saves parent settings, ensures the peer when a second side is
        /// needed, stores new passwords per side and updates the session. On any failure the two
        /// settings files of both workers are restored and the error is rethrown.
        /// </summary>
        private void SaveEditor(string id) {
            Editor editor;
            // No editor or no edits means nothing to save, so start and repair can call this
            // freely.
            if (!editors.TryGetValue(id, out editor) || !editor.Dirty) return;
            // Settings cannot change while any part of the group is busy here or elsewhere.
            if (GroupActive(id) || ExternalGroup(id) || installing || Updating) throw new IOException("Stop the instance before saving settings.");
            var endpoint = Regex.Match(editor.Server.Text.Trim(), "^[a-zA-Z0-9.\\-]+:([0-9]{1,5})$");
            int port;
            if (!endpoint.Success || !int.TryParse(endpoint.Groups[1].Value, out port) || port < 1 || port > 65535)
                throw new InvalidDataException("Enter the SRS server as host:port.");
            // An empty profile is allowed; a non-empty one must be an existing folder.
            string profile = editor.Profile.Text.Trim();
            if (profile.Length > 0 && !Directory.Exists(profile)) throw new InvalidDataException("Choose an existing DCS Saved Games profile.");
            // Snapshots two files for both the parent and its peer id; null records that a file
            // did not exist, so rollback deletes it.
            var protectedSettings = new Dictionary<string, string>();
            foreach (string settingsId in new[] { id, store.PeerId(id) })
                foreach (string name in new[] { "desktop-settings.json", "station-frequencies.json" }) {
                    // Paths come from IntegratedUpdate.Safe on each worker's folder.
                    string path = IntegratedUpdate.Safe(store.Folder(settingsId), name, true); protectedSettings[path] = File.Exists(path) ? File.ReadAllText(path) : null;
                }
            // Read outside the try; the coalition before editing decides which side the peer
            // covers.
            var c = store.Read(id);
            string oldSide = InstanceStore.Text(c, "coalition", "BLUE");
            try {
                // Both side flags and the shared fields are written together in one save of the
                // parent config.
                c["enableBLUE"] = editor.Blue.Checked; c["enableRED"] = editor.Red.Checked;
                c["server"] = editor.Server.Text.Trim();
                c["airportProcedureMode"] = editor.Mode.SelectedIndex == 1 ? "REALISTIC" : "CLASS_D";
                c["autoStartWithAtlas"] = editor.Auto.Checked;
                c["radioIdentity"] = editor.RadioIdentity.SelectedIndex == 1 ? "USERNAME" : "TACTICAL";
                c["dcsProfile"] = profile; store.Save(id, c);
                // The peer is needed when the side the parent does not cover is enabled or gets a
                // new password. A BLUE parent needs it when Red is checked or a Red password is
                // typed.
                bool sharedNeeded = oldSide == "BLUE" ? editor.Red.Checked || editor.RedPass.TextLength > 0
                    : editor.Blue.Checked || editor.BluePass.TextLength > 0;
                // An existing peer is also ensured so it keeps matching the parent.
                if (sharedNeeded || store.IsPeer(store.PeerId(id))) store.EnsurePeer(id);
                // Only sides with a newly typed password are updated; an empty box keeps the
                // stored one.
                foreach (string side in new[] { "BLUE", "RED" }) {
                    TextBox secret = side == "BLUE" ? editor.BluePass : editor.RedPass;
                    // Skips a side whose box is empty, so clearing a box never removes a saved
                    // password.
                    if (secret.TextLength == 0) continue;
                    string worker = store.SideId(id, side);
                    var sideSettings = store.Read(worker);
                    // Protected with a purpose string built from the worker id, and saved with
                    // version 2 and the remember flag.
                    sideSettings["protectedEam"] = WindowsSecret.Protect(secret.Text, "instance|" + worker);
                    sideSettings["protectedEamVersion"] = 2; sideSettings["rememberEam"] = true; store.Save(worker, sideSettings);
                }
                // The parent's session reloads settings and applies carrier and JTAC, which are
                // not part of the config.
                ControlWindow session = Get(id);
                session.RefreshSavedSettings(); session.ApplyFeatures(editor.Carrier.Checked, editor.Jtac.Checked);
                // Runtime options are copied only when a real peer exists.
                if (store.IsPeer(store.PeerId(id))) store.CopyRuntimeOptions(id);
                // After success the passwords are cleared from memory and the captions rechecked;
                // the captions are found at table row 3.
                editor.BluePass.Clear(); editor.RedPass.Clear(); editor.Dirty = false;
                ((Label)editor.Fields.GetControlFromPosition(0, 3)).Text = PassLabel(id, "BLUE");
                ((Label)editor.Fields.GetControlFromPosition(1, 3)).Text = PassLabel(id, "RED");
            } catch {
                // Rollback rewrites each snapshot atomically, or deletes files that did not exist
                // before, then rethrows.
                foreach (var item in protectedSettings)
                    if (item.Value != null) IntegratedUpdate.Atomic(item.Key, item.Value);
                    else if (File.Exists(item.Key)) File.Delete(item.Key);
                // The session reloads the restored settings so it does not keep half-saved values.
                Get(id).RefreshSavedSettings(); throw;
            }
            // Statuses refresh only after a successful save.
            RefreshStatuses();
        }

        /// <summary>
        /// Card menu: rename, a session entry per enabled side, and delete.
        /// </summary>
        private void ShowServerMenu(string id, Control anchor) {
            var menu = new ContextMenuStrip();
            // Rename overlays a text box on the card's name label.
            menu.Items.Add("Rename", null, (_, __) => OpenInlineRename(id));
            // Side entries exist only for enabled sides, and each opens that side's session page.
            foreach (string side in new[] { "BLUE", "RED" })
                if (store.Enabled(id, side)) {
                    // The side is copied into a local used by this item's handler.
                    string label = side; menu.Items.Add(label + " session", null, (_, __) => NavigateSide(id, label, "session"));
                }
            // Delete asks for confirmation; a refusal from RemoveGroup appears in the note bar.
            var delete = menu.Items.Add("Delete instance", null, (_, __) => { try { RemoveGroup(id, true); } catch (Exception e) { Error(e); } });
            // Greyed out under the same conditions RemoveGroup refuses.
            delete.Enabled = !GroupActive(id) && !ExternalGroup(id) && !Updating && !installing;
            menu.Closed += (_, __) => menu.Dispose();
            menu.Show(anchor, 0, anchor.Height);
        }

        /// <summary>
        /// Puts a text box over the card's name label. Return saves, Escape or leaving discards.
        /// </summary>
        private void OpenInlineRename(string id) {
            var label = cardNames[id];
            // Same 64-character limit as the column name box.
            var box = new TextBox { Text = label.Text, Bounds = label.Bounds, MaxLength = 64 };
            cards[id].Controls.Add(box); box.BringToFront(); box.Focus(); box.SelectAll();
            // A failed rename keeps the box open with the typed text, so it can be corrected.
            box.KeyDown += (sender, e) => {
                if (e.KeyCode == Keys.Return) {
                    // The box is disposed only after the store accepts the name and the labels are
                    // refreshed.
                    try { store.Rename(id, box.Text); RefreshHeader(); RefreshStatuses(); box.Dispose(); }
                    catch (Exception error) { Error(error); }
                    e.SuppressKeyPress = true;
                }
                else if (e.KeyCode == Keys.Escape) box.Dispose();
            };
            // Leaving the box discards it; the check avoids a second dispose after Return or
            // Escape already removed it.
            box.Leave += (_, __) => { if (!box.IsDisposed) box.Dispose(); };
        }

        /// <summary>
        /// Adds the card grid and hidden parking panel to the view and the update button to the
        /// header; cards themselves are added by RefreshServerCards.
        /// </summary>
        private void BuildServerCards(Panel header) {
            serverCards.Name = "ServerCards";
            serverCards.Dock = DockStyle.Fill; serverCards.AutoScroll = true; serverCards.WrapContents = true;
            serverCards.Padding = new Padding(20, 4, 12, 20); serverCards.BackColor = BackColor;
            // The grid starts hidden; SelectPage shows it.
            view.Controls.Add(serverCards); serverCards.Visible = false;
            // The parking panel is hidden, so peer sessions placed there never show.
            view.Controls.Add(parkedWorkers);
            serverCards.Resize += (_, __) => LayoutServerCards();
            Style(headerUpdate); headerUpdate.BackColor = Color.White;
            // Update opens only when an instance exists to run it through.
            headerUpdate.Click += (_, __) => { if (selected.Length > 0) OpenUpdates(); };
            header.Controls.Add(headerUpdate); headerUpdate.BringToFront();
        }

        /// <summary>
        /// Card text label added to the card; long text ends in an ellipsis.
        /// </summary>
        private static Label CardLabel(Panel card, string name, float size, Color color) {
            var label = new Label { Name = name, Font = new Font("Segoe UI", size), ForeColor = color,
                AutoEllipsis = true, BackColor = Color.White };
            card.Controls.Add(label); return label;
        }

        /// <summary>
        /// Card button whose action runs inside a try, so an error thrown synchronously by the
        /// action reaches the note bar.
        /// </summary>
        private Button CardAction(Panel card, string name, string text, Action<Button> action, bool primary = false) {
            var button = new Button { Name = name, Text = text, UseMnemonic = false, AccessibleName = text,
                Font = new Font("Segoe UI", 9) };
            // Primary buttons keep the gold look; others turn white with a light border.
            Style(button); if (!primary) { button.BackColor = Color.White; button.FlatAppearance.BorderColor = Color.FromArgb(219, 213, 198); }
            // Only the synchronous part of an async action is covered by this catch, so async
            // actions catch their own errors.
            button.Click += (_, __) => { try { action(button); } catch (Exception error) { Error(error); } };
            card.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Builds one server card with its labels, buttons and settings disclosure, plus paint and
        /// layout handlers keyed by the parent id.
        /// </summary>
        private void AddCard(string id) {
            var card = new Panel { Name = "ServerCard-" + id, BackColor = Color.White,
                Margin = new Padding(0, 0, 14, 14) };
            cards[id] = card;
            cardNames[id] = CardLabel(card, "CardName-" + id, 14, ForeColor);
            cardStates[id] = CardLabel(card, "CardState-" + id, 9, ForeColor);
            cardAddresses[id] = CardLabel(card, "CardSrs-" + id, 10, ForeColor);
            cardProfiles[id] = CardLabel(card, "CardProfile-" + id, 9, ForeColor);
            cardTelemetry[id] = CardLabel(card, "CardTelemetry-" + id, 9, ForeColor);
            // Start stops an active group; otherwise it saves pending edits and starts. The second
            // save inside GroupCommand finds the editor clean and returns at once.
            var start = CardAction(card, "CardStart-" + id, "Start", button => {
                if (GroupActive(id)) StopGroup(id);
                else { SaveEditor(id); GroupCommand(id, false); }
            }, true);
            cardStarts[id] = start;
            var logs = CardAction(card, "CardLogs-" + id, "Logs", button => LogsFor(id, button));
            // Repair saves pending edits first so the installer sees the current profile and type.
            var repair = CardAction(card, "CardRepair-" + id, "Install / Repair",
                async button => {
                    try { SaveEditor(id); await InstallIntegration(id); }
                    catch (Exception error) { Error(error); }
                });
            // Menu button, borderless and with a plain accessible name instead of its symbol text.
            var more = CardAction(card, "CardMenu-" + id, "⋯", button => ShowServerMenu(id, button));
            more.AccessibleName = "Instance actions"; more.FlatAppearance.BorderSize = 0;
            // Disclosure toggles the editor; its text and expanded state follow editor.Open in the
            // layout handler.
            var settings = new SettingsDisclosure { Name = "CardDisclosure-" + id,
                Text = "Show settings", AccessibleName = "Show settings for " + store.Name(id),
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(11, 0, 0, 0) };
            Style(settings); settings.BackColor = Color.FromArgb(250, 246, 232);
            card.Controls.Add(settings);
            // First click opens; later clicks flip the editor's Open flag.
            settings.Click += (_, __) => { try { ToggleEditor(id, editors.TryGetValue(id, out Editor e) ? !e.Open : true); } catch (Exception error) { Error(error); } };
            // Green 2-pixel border while the group runs, thin beige otherwise; Invalidate in
            // RefreshServerCards repaints it.
            card.Paint += (sender, ev) => {
                bool running = GroupRunning(id);
                using (Pen pen = new Pen(running ? Color.FromArgb(94, 157, 115) : Color.FromArgb(221, 215, 201),
                    running ? 2 : 1)) {
                    ev.Graphics.DrawRectangle(pen, 1, 1, card.Width - 3, card.Height - 3);
                }
            };
            // Fixed vertical slots: name, state, SRS, profile and telemetry lines, then the
            // buttons at y 146, the disclosure at 189 and the editor from 240.
            card.Layout += (_, __) => {
                int width = card.ClientSize.Width, pad = 14;
                cardNames[id].SetBounds(pad, 11, width - 68, 30);
                more.SetBounds(width - 47, 11, 32, 29);
                cardStates[id].SetBounds(pad, 44, width - pad * 2, 20);
                cardAddresses[id].SetBounds(pad, 71, width - pad * 2, 21);
                cardProfiles[id].SetBounds(pad, 96, width - pad * 2, 20);
                cardTelemetry[id].SetBounds(pad, 119, width - pad * 2, 21);
                // Button widths split the usable width. At card width 400, usable = 360, start =
                // 111, logs = 82, repair = 167; the 12 pixels are the two 6-pixel gaps.
                int usable = width - pad * 2 - 12, startWidth = usable * 31 / 100, logsWidth = usable * 23 / 100;
                start.SetBounds(pad, 146, startWidth, 34);
                logs.SetBounds(pad + startWidth + 6, 146, logsWidth, 34);
                repair.SetBounds(pad + startWidth + logsWidth + 12, 146, usable - startWidth - logsWidth, 34);
                settings.SetBounds(pad, 189, width - pad * 2, 42);
                // Disclosure text and editor bounds follow the editor state, if an editor exists.
                Editor editor;
                if (editors.TryGetValue(id, out editor)) {
                    settings.Expanded = editor.Open; settings.Text = editor.Open ? "Hide settings" : "Show settings";
                    settings.AccessibleName = settings.Text + " for " + store.Name(id);
                    if (editor.Open) {
                        // Editor fills the card below y 240, with 6 pixels left at the bottom.
                        editor.Panel.SetBounds(pad, 240, width - pad * 2, card.Height - 246);
                        // The advanced column sits just below the fields at 650 pixels high, which
                        // LayoutServerCards allows for with 660.
                        if (editor.AdvancedOpen) hosts[id].SetBounds(0, editor.Fields.Bottom + 4,
                            editor.Panel.Width, 650);
                    }
                }
            };
            serverCards.Controls.Add(card);
        }

        /// <summary>
        /// Makes sure each listed instance has a card, then rewrites its status, address, profile,
        /// telemetry and button states, and re-lays out the grid.
        /// </summary>
        private void RefreshServerCards() {
            foreach (string id in store.Ids()) {
                // Cards are created here on first sight of an id, so new instances appear at the
                // next refresh.
                if (!cards.ContainsKey(id)) AddCard(id);
                // Computed once per card so every label below uses the same snapshot.
                bool external = ExternalGroup(id), active = GroupActive(id), running = GroupRunning(id);
                var c = store.Read(id);
                // Enabled sides in BLUE, RED order, shown after the state, e.g. "● Running  ·
                // BLUE + RED".
                string[] sides = new[] { "BLUE", "RED" }.Where(side => store.Enabled(id, side)).ToArray();
                // Needs attention when a start failure is stored or any worker's session reports a
                // failure.
                bool attention = groupErrors.ContainsKey(id) || store.Workers(id).Any(w => sessions.ContainsKey(w) && sessions[w].WorkspaceFailed);
                cardNames[id].Text = store.Name(id);
                // Priority: active elsewhere, running, starting, then needs attention (which
                // includes active but not fully running), else stopped.
                cardStates[id].Text = (external ? "● Active elsewhere" : running ? "● Running" : startingGroups.Contains(id) ? "● Starting…" :
                    (attention || active ? "● Needs attention" : "● Stopped")) + "  ·  " + string.Join(" + ", sides);
                // Green when running, maroon when attention is needed, grey otherwise.
                cardStates[id].ForeColor = running ? Color.FromArgb(35, 119, 70) : attention ? Color.Maroon : Color.FromArgb(108, 99, 79);
                cardAddresses[id].Text = "SRS   " + InstanceStore.Text(c, "server", "127.0.0.1:5002");
                string profile = InstanceStore.Text(c, "dcsProfile", "");
                // Only the profile folder name is shown; trailing slashes are trimmed first, so
                // "D:\Games\Profile\" shows "Profile".
                cardProfiles[id].Text = profile.Length == 0 ? "DCS profile not configured" : Path.GetFileName(profile.TrimEnd('\\', '/'));
                // First worker whose session runs here supplies the telemetry text.
                string runningWorker = store.Workers(id).FirstOrDefault(w => sessions.ContainsKey(w) && sessions[w].WorkspaceRunning);
                // A stored start error takes the telemetry line's place until the next start or
                // stop clears it.
                cardTelemetry[id].Text = groupErrors.ContainsKey(id) ? groupErrors[id] : (runningWorker != null ? sessions[runningWorker].WorkspaceTelemetry : "DCS telemetry —");
                // Start becomes Stop while the group is active, and is disabled during its own
                // start, an external run, an update or an install.
                var start = cardStarts[id]; start.Text = active ? "Stop" : "Start"; start.Enabled = !startingGroups.Contains(id) &&
                    !external && !Updating && !installing;
                // Repair is found by control name and needs every instance in this window idle.
                cards[id].Controls["CardRepair-" + id].Enabled = !AnyActive && !external && !Updating && !installing;
                Editor editor;
                // Every field except the Advanced button is locked while the group is busy, so the
                // advanced section can still be opened.
                if (editors.TryGetValue(id, out editor))
                    foreach (Control control in editor.Fields.Controls) if (control != editor.Advanced)
                        control.Enabled = !active && !external && !Updating && !installing;
                cards[id].Invalidate();
            }
            LayoutServerCards();
        }

        /// <summary>
        /// Sizes every card for the grid's width and each card's editor state; the wrapping grid
        /// places them.
        /// </summary>
        private void LayoutServerCards() {
            var clientSize = serverCards.ClientSize;
            // Skipped before the grid has a usable width.
            if (clientSize.Width < 100) return;
            // Space left for cards after padding and a vertical scroll bar's width.
            int width = clientSize.Width - serverCards.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth;
            // One to three columns at 340 pixels per column. At 1151 pixels, 1151 / 340 = 3
            // columns.
            int columnsNow = Math.Max(1, Math.Min(3, width / 340));
            // Card width is the column share minus the 14-pixel right margin, at least 285. At
            // 1151 pixels and 3 columns: 383 − 14 = 369.
            int cardWidth = Math.Max(285, width / columnsNow - 14);
            serverCards.SuspendLayout();
            foreach (var item in cards) {
                // Collapsed cards are 244 pixels tall, enough for the slots down to the disclosure
                // button.
                int height = 244;
                Editor editor;
                // An open editor adds the fields' preferred height plus 14, and 660 more when the
                // 650-pixel advanced column is shown.
                if (editors.TryGetValue(item.Key, out editor) && editor.Open) height += editor.Fields.PreferredSize.Height + 14 + (editor.AdvancedOpen ? 660 : 0);
                item.Value.Size = new Size(cardWidth, height); item.Value.PerformLayout();
            }
            serverCards.ResumeLayout();
        }
        /// <summary>
        /// Native calls used by the header drag: release mouse capture, then send a message to the
        /// form's own handle.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    }
}
