/*
 * Builds and drives the control window's setup side: switching visible sections, the modal
 * advanced-port dialog, shared card, label and button styling helpers, and the thread-safe log. It
 * also covers choosing, validating and remembering the DCS program folder, launching the SRS
 * server, and persisting desktop settings. Settings live in desktop-settings.json under dataRoot.
 * Each writer reads the existing file, changes only its keys, and swaps a temporary file into
 * place, so keys it does not touch survive. Most state changes end in PublishShellState so the
 * shell sees current status.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AtlasDesktop
{
    public partial class ControlWindow : Form
    {
        /// <summary>
        /// Shows one content section and updates the title, rail and chrome. Index 4 (Airports) has
        /// no panel of its own and reuses section 1; for example, ShowSection(4) shows sections[1],
        /// selects rail page 1 and titles the page "Airports". The title array is indexed by the
        /// caller's index, so it must keep exactly five entries in this order.
        /// </summary>
        private void ShowSection(int index)
        {
            selectedSection = index;
            int dest = index == 4 ? 1 : index;
            for (int i = 0; i < sections.Length; i++) sections[i].Visible = i == dest;
            sections[dest].BringToFront();
            pageTitle.Text = new[] { "Overview", "Server Setup", "System logs", "Help & updates", "Airports" }[index];
            pageSubtitle.Visible = index == 1;
            rail.SelectPage(dest);
            // The native content, status bar and rail are shown only while the shell is neither
            // ready nor loading; content is also hidden on the Overview (index 0).
            content.Visible = !shellReady && !shellLoading && index != 0;
            statusBar.Visible = !shellReady && !shellLoading;
            rail.Visible = !shellReady && !shellLoading;
            // Z-order is reapplied every time so the status bar and rail stay above content, and
            // the loading cover stays on top of everything while loading.
            content.BringToFront();
            rail.BringToFront();
            statusBar.BringToFront();
            if (shellLoading) loadingCover.BringToFront();
            PublishShellState();
        }

        /// <summary>
        /// Opens a modal dialog for choosing instance ports. It does nothing while a workspace is
        /// active or updating.
        /// </summary>
        private void OpenAdvancedSettings(Button openSession)
        {
            if (WorkspaceActive || (workspace != null && workspace.Updating)) return;
            using (Form dialog = new Form { Text = "Advanced server settings", ClientSize = new Size(480, 300),
                StartPosition = FormStartPosition.CenterParent, BackColor = Color.FromArgb(22, 39, 57),
                ForeColor = Color.White, Font = this.Font, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false })
            {
                FlowLayoutPanel area = Column();
                area.Padding = new Padding(20);
                area.AutoScroll = false;
                dialog.Controls.Add(area);
                // telemetryPort is the window's own control, moved into this dialog. Its value is
                // kept here so a cancelled dialog can put it back.
                int sessionTelemetryPort = (int)telemetryPort.Value;
                // Radio and map ports are edited through local copies of the radioPort and mapPort
                // fields. Those fields are not written here; the new values reach the store and
                // are picked up through LoadSettings.
                NumericUpDown radioValue = new NumericUpDown { Minimum = 1024, Maximum = 65535, Value = radioPort };
                NumericUpDown mapValue = new NumericUpDown { Minimum = 1024, Maximum = 65535, Value = mapPort };
                CheckBox automatic = new CheckBox { Text = "Assign ports automatically", AutoSize = true, Checked = true };
                InstanceStore store = new InstanceStore(baseDataRoot);
                var saved = store.Read(instanceName);
                // The checkbox is left unchecked only when the stored manualPorts value reads as
                // the text "True"; a missing key falls back to "" and keeps automatic assignment
                // on.
                automatic.Checked = InstanceStore.Text(saved, "manualPorts", "") != "True";
                area.AutoScroll = true;
                dialog.ClientSize = new Size(480, 400);
                area.Controls.Add(automatic);
                AddSetting(area, "Telemetry UDP port", telemetryPort);
                AddSetting(area, "Radio TCP port", radioValue);
                AddSetting(area, "Local map TCP port", mapValue);
                // All three port fields are editable only when automatic assignment is off; the
                // handler keeps this in step with the checkbox.
                Action enabled = () => telemetryPort.Enabled = radioValue.Enabled = mapValue.Enabled = !automatic.Checked;
                automatic.CheckedChanged += (s2, e2) => enabled();
                enabled();
                Button apply = MakeButton("Save ports");
                area.Controls.Add(apply);
                // The instance is re-read on each click so keys changed elsewhere since the dialog
                // opened are merged rather than lost. Any exception in this handler is shown in a
                // message box and leaves the dialog open for another try.
                apply.Click += (s, e) => { try { saved = store.Read(instanceName); saved["manualPorts"] = !automatic.Checked; saved["telemetryPort"] = (int)telemetryPort.Value;
                    saved["radioPort"] = (int)radioValue.Value; saved["mapPort"] = (int)mapValue.Value;
                    if (!automatic.Checked)
                    {
                        // Manual ports must be three different numbers; for example 9087, 9087,
                        // 8765 gives a Distinct count of 2 and is rejected.
                        int[] chosen = { (int)telemetryPort.Value, (int)radioValue.Value, (int)mapValue.Value }; if (chosen.Distinct().Count() != 3) throw new System.IO.IOException("Use separate ports for each service.");
                        foreach (string other in store.Ids().Where(p => p != instanceName))
                        {
                            // Other instances are checked against their saved ports, or against
                            // the defaults 9087, 9098 and 8765 when a key is absent. Any overlap
                            // with the chosen three rejects the save.
                            var settingsValue = store.Read(other); if (chosen.Any(p => p == InstanceStore.Port(settingsValue, "telemetryPort", 9087) || p == InstanceStore.Port(settingsValue, "radioPort", 9098) || p == InstanceStore.Port(settingsValue, "mapPort", 8765)))
                                throw new System.IO.IOException("A port belongs to another instance.");
                        }
                        // Telemetry is probed as UDP (true) and the radio and map ports as TCP
                        // (false), so each port is tested with the protocol its service uses.
                        if (!InstanceStore.Free(chosen[0], true) || !InstanceStore.Free(chosen[1], false) || !InstanceStore.Free(chosen[2], false)) throw new System.IO.IOException("A selected port is already in use.");
                    }
                    store.Save(instanceName, saved);
                    // Saving happens before LoadSettings so the window reloads the values just
                    // written; only then is the dialog closed with OK.
                    store.Ensure(instanceName, true);
                    LoadSettings(); dialog.DialogResult = DialogResult.OK; dialog.Close(); }
                    catch (Exception ex) { MessageBox.Show(dialog, ex.Message, "Instance ports"); } };
                // On any result other than OK, the telemetry control gets back the value it had
                // when the dialog opened.
                if (GoldDialogs.ShowDialog(dialog, this.DialogOwner) != DialogResult.OK) telemetryPort.Value = sessionTelemetryPort;
                // The shared telemetry control is taken out of the dialog before the using block
                // disposes the dialog and its child controls. It is also re-enabled, because the
                // automatic checkbox may have disabled it.
                area.Controls.Remove(telemetryPort); telemetryPort.Enabled = true;
                PublishShellState();
            }
        }

        /// <summary>
        /// Creates a fill-docked, top-down, non-wrapping scrolling column. On each resize every
        /// child is set to the client width minus 24 pixels, but never below 150.
        /// </summary>
        private FlowLayoutPanel Column()
        {
            FlowLayoutPanel column = new FlowLayoutPanel { Dock=DockStyle.Fill, FlowDirection=FlowDirection.TopDown, WrapContents=false, AutoScroll=true };
            column.SizeChanged += (s,e) => { foreach (Control child in column.Controls) child.Width = Math.Max(150, column.ClientSize.Width - 24); };
            return column;
        }

        /// <summary>
        /// Creates a rounded, non-scrolling card with an icon and title heading. iconColumn selects
        /// which icon AtlasIcons draws in the 43-pixel square at the left. Children are stretched
        /// to the card width minus 30 (minimum 150), the same way as in Column.
        /// </summary>
        private FlowLayoutPanel SetupCard(string title, string subtitle, int iconColumn)
        {
            RoundedCard card = new RoundedCard { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoScroll = false, BackColor = Color.FromArgb(22, 39, 57) };
            card.SizeChanged += (s, e) => { foreach (Control child in card.Controls) child.Width = Math.Max(150, card.ClientSize.Width - 30); };
            card.Padding = new Padding(14, 10, 14, 8);
            card.Margin = new Padding(8);
            Panel heading = new Panel { Height = 54, Width = 460, Margin = new Padding(0, 0, 0, 4) };
            heading.Paint += (sender, e) => AtlasIcons.Draw(e.Graphics, iconColumn, 1, new Rectangle(0, 7, 43, 43));
            heading.Controls.Add(new Label { Text = title, UseMnemonic=false, Font = new Font("Segoe UI", 15F, FontStyle.Bold), ForeColor = Color.White,
                Location = new Point(55, 2), Size = new Size(390, 30) });
            heading.Controls.Add(new Label { Text = subtitle, UseMnemonic=false, Font = new Font("Segoe UI", 10F), ForeColor = Color.FromArgb(172, 194, 222),
                Location = new Point(55, 33), Size = new Size(390, 24) });
            card.Controls.Add(heading);
            return card;
        }

        /// <summary>
        /// Builds a fixed-size row for a procedure choice. An inactive row gets a darker
        /// background, a hollow marker and is disabled. The rounded clip is reapplied on each
        /// resize so the corners follow the new size.
        /// </summary>
        private Panel ProcedurePreview(string title, string detail, bool active)
        {
            Panel panel = new Panel { Height = 62, Width = 400, Margin = new Padding(0, 4, 0, 6),
                BackColor = active ? Color.FromArgb(27, 61, 94) : Color.FromArgb(25, 48, 71), Enabled = active };
            panel.Resize += (s, e) => RoundedUi.Clip(panel, 10);
            panel.Controls.Add(new Label { Text = active ? "●" : "○", Location=new Point(16, 13), Size=new Size(35, 36),
                Font=new Font("Segoe UI", 18F), ForeColor = active ? Color.FromArgb(47, 153, 255) : Color.FromArgb(126, 162, 203) });
            panel.Controls.Add(new Label { Text = title, Location=new Point(58, 7), Size=new Size(330, 27),
                Font=new Font("Segoe UI", 11F, FontStyle.Bold), ForeColor=Color.White });
            panel.Controls.Add(new Label { Text = detail, Location=new Point(58, 34), Size=new Size(330, 26),
                Font=new Font("Segoe UI", 9F), ForeColor=Color.FromArgb(173, 191, 214) });
            return panel;
        }

        /// <summary>
        /// Creates a 500-pixel-wide label with mnemonics off, so an ampersand in text is shown as
        /// written.
        /// </summary>
        private Label Copy(string text, float size, Color color, int height)
        {
            return new Label { Text = text, UseMnemonic=false, Font = new Font("Segoe UI", size), ForeColor = color, Width = 500, Height = height, Margin = new Padding(0,0,0,4) };
        }

        /// <summary>
        /// Adds a caption and then the field to a column, restyling the field to the dark input
        /// look. The field keeps any event handlers and value it already had.
        /// </summary>
        private void AddSetting(FlowLayoutPanel column, string title, Control field)
        {
            column.Controls.Add(Copy(title, 10F, Color.FromArgb(184, 195, 211), 22));
            field.Width = 470; field.Margin = new Padding(0,0,0,8); field.Font = new Font("Segoe UI", 11F);
            field.ForeColor = Color.White; field.BackColor = Color.FromArgb(34, 55, 78);
            column.Controls.Add(field);
        }

        private Button MakeButton(string title)
        {
            Button button = new Button();
            StyleButton(button, title);
            return button;
        }

        /// <summary>
        /// Applies the flat dark button style. The Resize hook reapplies the 9-pixel rounded clip
        /// so it matches the current size.
        /// </summary>
        private void StyleButton(Button button, string title)
        {
            button.Text = title; button.Height = 42; button.FlatStyle = FlatStyle.Flat;
            button.BackColor = Color.FromArgb(28, 36, 49); button.ForeColor = Color.White;
            button.FlatAppearance.BorderColor = Color.FromArgb(69, 86, 113);
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(20, 50, 106);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(15, 39, 83);
            button.Cursor = Cursors.Hand;
            button.Resize += (sender, e) => RoundedUi.Clip(button, 9);
        }

        /// <summary>
        /// Wraps a value in double quotes for a command line. Embedded quotes are removed and a
        /// trailing run of backslashes is doubled, so the closing quote is not escaped; for example
        /// C:\dir\ becomes "C:\dir\\".
        /// </summary>
        internal static string Quote(string value) { return "\"" + System.Text.RegularExpressions.Regex.Replace(value.Replace("\"", ""), @"(\\+)$", "$1$1") + "\""; }
        /// <summary>
        /// Appends a line to the log box from any thread, and updates the aircraft and telemetry
        /// labels from status lines.
        /// </summary>
        private void Log(string text)
        {
            if (this.IsDisposed || this.Disposing) return;
            // Calls from other threads are re-posted to the UI thread. InvalidOperationException
            // from BeginInvoke, raised when the window handle is gone, is swallowed so late log
            // lines are dropped quietly.
            if (this.InvokeRequired)
            {
                try { this.BeginInvoke((Action<string>)Log, text); }
                catch (InvalidOperationException) { }
                return;
            }
            // Once the text passes 100,000 characters, the oldest 30,000 are cut, keeping the box
            // bounded.
            if (output.TextLength > 100000) { output.Select(0, 30000); output.SelectedText = ""; }
            output.AppendText(text + Environment.NewLine);
            output.SelectionStart = output.TextLength;
            output.ScrollToCaret();
            // Status lines carry JSON-like fields that are read with regular expressions instead
            // of a full parser.
            if (text.Contains("[ATLAS STATUS]"))
            {
                var aircraftMatch = System.Text.RegularExpressions.Regex.Match(text, "\"aircraft_active\"\\s*:\\s*(\\d+)");
                if (aircraftMatch.Success) aircraft.Text = "Aircraft active: " + aircraftMatch.Groups[1].Value;
                // The age may be a number or null. null fails TryParse and reads as stale, as does
                // any age of 3 seconds or more; for example 2.4 shows receiving and 3.0 shows
                // waiting. Parsing uses the invariant culture so "2.4" parses the same on any
                // locale.
                var ageMatch = System.Text.RegularExpressions.Regex.Match(text, "\"last_telemetry_seconds_ago\"\\s*:\\s*([\\d.]+|null)");
                double age;
                telemetry.Text = ageMatch.Success && double.TryParse(ageMatch.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out age) && age < 3.0
                    ? "Telemetry: receiving" : "Telemetry: waiting / stale";
            }
        }

        /// <summary>
        /// Normalizes a settings dictionary to the values this build supports, adding a
        /// human-readable note to migrations for each change it wants reported. A null dictionary
        /// becomes an empty one, so callers always get a dictionary back.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, object> MigrateDesktopSettings(
            System.Collections.Generic.Dictionary<string, object> settings, System.Collections.Generic.List<string> migrations)
        {
            settings = settings ?? new System.Collections.Generic.Dictionary<string, object>();
            object airportMode;
            // Only CLASS_D and REALISTIC are kept for airport procedure mode; a missing or other
            // value becomes REALISTIC, and no note is added.
            if (!settings.TryGetValue("airportProcedureMode", out airportMode)
                || (Convert.ToString(airportMode) != "CLASS_D" && Convert.ToString(airportMode) != "REALISTIC"))
                settings["airportProcedureMode"] = "REALISTIC";
            object caseIII;
            // CASE III authority is always forced to AUTHORITATIVE; a note is added only when the
            // stored value was missing or different.
            if (!settings.TryGetValue("caseIIIAuthority", out caseIII) || Convert.ToString(caseIII) != "AUTHORITATIVE")
                migrations.Add("CASE III procedure authority enabled for the integrated RC; live validation remains pending.");
            settings["caseIIIAuthority"] = "AUTHORITATIVE";
            object radioMode;
            // Radio realism is always set to RELIABLE; unlike CASE III, a missing key adds no
            // note, only a different existing value does.
            if (settings.TryGetValue("radioRealismMode", out radioMode) && Convert.ToString(radioMode) != "RELIABLE")
                migrations.Add("Unsupported radio realism mode reset to RELIABLE.");
            settings["radioRealismMode"] = "RELIABLE";

            object provider;
            // Voice provider is kept only if it is POCKET_TTS or GEMINI_LIVE_GUARDED; anything
            // else, including a missing key, becomes POCKET_TTS with a note.
            if (!settings.TryGetValue("voiceProvider", out provider)
                || (Convert.ToString(provider) != "POCKET_TTS" && Convert.ToString(provider) != "GEMINI_LIVE_GUARDED"))
            {
                migrations.Add("Speech output set to Local (Pocket TTS).");
                settings["voiceProvider"] = "POCKET_TTS";
            }

            settings["diagnosticsEnabled"] = true;
            return settings;
        }
        /// <summary>
        /// Session mode index 0 is single player; every other index maps to MULTIPLAYER.
        /// </summary>
        private string SelectedSessionMode() { return sessionMode.SelectedIndex == 0 ? "SINGLE_PLAYER" : "MULTIPLAYER"; }

        /// <summary>
        /// Saves the connection settings, handling a changed DCS folder first.
        /// </summary>
        private void SaveSessionSettings()
        {
            // The folder is validated and saved only when the trimmed text differs from the
            // remembered root, ignoring case. If that save fails, the other edits are not saved
            // either.
            bool validateInstallFolder = !string.Equals(dcsInstallFolder.Text.Trim(), dcsInstallRoot, StringComparison.OrdinalIgnoreCase);
            if (validateInstallFolder && !SaveDcsInstallFolder(dcsInstallFolder.Text, true)) return;
            // If the folder changed while ATLAS is running, only the folder is kept. The status
            // message from that save is extended to say the other edits were skipped.
            if (validateInstallFolder && (stop.Enabled || controller != null || listener != null || atisListener != null))
            {
                SetDcsInstallStatus(dcsInstallMessage + " Other connection edits were not saved; stop ATLAS before saving those.", false);
                return;
            }
            try
            {
                // The EAM password check and telemetry configuration run before SaveSettings. If
                // either throws, nothing is persisted, and the message is both logged and shown.
                RequiredEamPassword();
                ConfigureTelemetry();
                SaveSettings();
                setupMessageError = false;
                setupMessage = "Settings saved securely for this instance. Next time, just press Start ATLAS.";
                PublishShellState();
                Log("Connection settings saved. Restart DCS if its telemetry destination changed.");
            }
            catch (Exception ex) { Log(ex.Message); MessageBox.Show(DialogOwner, ex.Message, "Session settings"); }
        }

        /// <summary>
        /// Records the DCS folder message and attention flag in fields, because other methods read
        /// dcsInstallMessage back. It then updates the label colour (amber when attention is
        /// needed) and republishes shell state.
        /// </summary>
        private void SetDcsInstallStatus(string message, bool attention)
        {
            dcsInstallMessage = message;
            dcsInstallNeedsAttention = attention;
            dcsInstallStatus.Text = message;
            dcsInstallStatus.ForeColor = attention ? Color.FromArgb(255, 206, 130) : Color.FromArgb(172, 194, 222);
            PublishShellState();
        }

        /// <summary>
        /// Picks the status text by precedence: a remembered folder first, then the
        /// DCS_INSTALL_ROOT environment variable, then automatic discovery. Only the first source
        /// present is examined.
        /// </summary>
        private void RefreshDcsInstallStatus()
        {
            if (!string.IsNullOrWhiteSpace(dcsInstallRoot))
            {
                string normalized, issue;
                bool valid = DcsInstallFolders.Validate(dcsInstallRoot, out normalized, out issue);
                SetDcsInstallStatus(valid
                    ? "Remembered DCS program folder. This is separate from Saved Games."
                    : "Remembered DCS folder needs attention. " + issue + " ATC and the regional map remain available.", !valid);
                return;
            }
            string hostRoot = Environment.GetEnvironmentVariable("DCS_INSTALL_ROOT");
            if (!string.IsNullOrWhiteSpace(hostRoot))
            {
                string normalized, issue;
                bool valid = DcsInstallFolders.Validate(hostRoot, out normalized, out issue);
                SetDcsInstallStatus(valid ? "Using host DCS_INSTALL_ROOT: " + normalized
                    : "Host DCS_INSTALL_ROOT needs attention. " + issue + " Browse to choose a different installation.", !valid);
                return;
            }
            // Discovery with exactly one result is reported without attention but is not saved;
            // zero or several results ask the user to browse.
            System.Collections.Generic.List<string> found = DcsInstallFolders.Discover();
            if (found.Count == 1) SetDcsInstallStatus("Automatically found: " + found[0] + ". Choose Find Automatically to remember it, or Browse to choose another.", false);
            else if (found.Count > 1) SetDcsInstallStatus("More than one DCS installation was found. Browse DCS Folder to choose which installation supplies maps and charts.", true);
            else SetDcsInstallStatus("DCS program files were not found automatically. Browse DCS Folder to enable installed DCS maps and charts. ATC and the regional map remain available.", true);
        }

        /// <summary>
        /// Validates and persists the DCS folder choice, returning whether it was saved. A blank
        /// candidate skips validation and saves an empty root, which means automatic discovery. On
        /// any failure the text box is reset to the previous root, and notify controls whether a
        /// message box is also shown.
        /// </summary>
        private bool SaveDcsInstallFolder(string candidate, bool notify)
        {
            string normalized = "", issue = "";
            if (!string.IsNullOrWhiteSpace(candidate) && !DcsInstallFolders.Validate(candidate, out normalized, out issue))
            {
                dcsInstallFolder.Text = dcsInstallRoot;
                SetDcsInstallStatus(issue + " Previous selection was kept.", true);
                if (notify) MessageBox.Show(DialogOwner, dcsInstallMessage, "DCS map & chart files", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            try
            {
                string path = System.IO.Path.Combine(dataRoot, "desktop-settings.json");
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                // A settings file that deserializes to null is treated as unreadable, so it is not
                // overwritten with a file holding only this key.
                var settings = System.IO.File.Exists(path) ? serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(System.IO.File.ReadAllText(path))
                    : new System.Collections.Generic.Dictionary<string, object>();
                if (settings == null) throw new System.IO.IOException("The existing settings file could not be read.");
                settings["dcsInstallRoot"] = normalized;
                // The JSON is written to a .tmp file first and then replaces the real file (or is
                // moved in when none exists), so a failed write does not leave a half-written
                // settings file.
                string next = path + ".tmp";
                System.IO.File.WriteAllText(next, serializer.Serialize(settings), new System.Text.UTF8Encoding(false));
                if (System.IO.File.Exists(path)) System.IO.File.Replace(next, path, null);
                else System.IO.File.Move(next, path);
                bool changed = !string.Equals(dcsInstallRoot, normalized, StringComparison.OrdinalIgnoreCase);
                dcsInstallRoot = normalized;
                // A manual browse must supersede a concurrent automatic lookup for a different folder.
                dcsInstallFolder.Text = normalized;
                // Bumping the revision lets an automatic lookup that started earlier detect this
                // newer choice and discard its own result.
                dcsInstallRevision++;
                string detail = normalized.Length == 0 ? "Automatic DCS folder discovery selected. The host environment setting is preserved." : "DCS map & chart folder saved.";
                // When the folder really changed while ATLAS or any listener is running, the
                // message says a restart is needed; ATC is left running.
                if (changed && (stop.Enabled || controller != null || listener != null || atisListener != null))
                    detail += " Restart ATLAS when convenient to apply it. ATC has not been stopped.";
                else detail += " It will be used on the next ATLAS start.";
                SetDcsInstallStatus(detail, false);
                Log(detail);
                return true;
            }
            catch (Exception ex)
            {
                dcsInstallFolder.Text = dcsInstallRoot;
                SetDcsInstallStatus("DCS folder was not saved. " + ex.Message + " Previous selection was kept.", true);
                if (notify) MessageBox.Show(DialogOwner, dcsInstallMessage, "DCS map & chart files", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
        }

        /// <summary>
        /// Shows a folder picker that starts at the remembered folder only when it still validates.
        /// Confirming the picker saves the choice with notification.
        /// </summary>
        private void BrowseDcsInstallFolder()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Select the local DCS program installation containing bin (or bin-mt) and Mods\\terrains, not Saved Games", ShowNewFolderButton = false })
            {
                string normalized, ignored;
                if (DcsInstallFolders.Validate(dcsInstallRoot, out normalized, out ignored)) dialog.SelectedPath = normalized;
                if (GoldDialogs.ShowDialog(dialog, DialogOwner) == DialogResult.OK) SaveDcsInstallFolder(dialog.SelectedPath, true);
            }
        }

        /// <summary>
        /// Called when a lookup finishes after the choice changed. The status text is replaced only
        /// if it still shows the lookup's own in-progress message, so a newer status is not
        /// overwritten.
        /// </summary>
        private void KeepNewerDcsFolderChoice()
        {
            if (dcsInstallMessage.StartsWith("Looking in known local", StringComparison.Ordinal)) SetDcsInstallStatus("Automatic lookup finished. Your edited folder was kept. Choose Use Folder to save it.", false);
            Log("Automatic DCS lookup result discarded because the folder choice changed during lookup.");
        }

        /// <summary>
        /// Saves the lookup result only if no folder choice was made since the lookup began and
        /// exactly one installation was found. A revision mismatch reports the discard and returns
        /// false.
        /// </summary>
        private bool CompleteAutomaticDcsFolder(System.Collections.Generic.List<string> found, int revision, bool notify)
        {
            if (revision != dcsInstallRevision) { KeepNewerDcsFolderChoice(); return false; }
            return found.Count == 1 && SaveDcsInstallFolder(found[0], notify);
        }

        /// <summary>
        /// Runs discovery on a worker thread and continues on the UI thread after the await. The
        /// revision captured before the await is what detects a manual choice made meanwhile.
        /// </summary>
        private async void FindDcsInstallFolder()
        {
            int revision = dcsInstallRevision;
            SetDcsInstallStatus("Looking in known local folders... This does not scan the whole drive.", false);
            System.Collections.Generic.List<string> found = await System.Threading.Tasks.Task.Run(() => DcsInstallFolders.Discover());
            // Returns when the single result was saved, or when the choice changed. The second
            // check also covers a failed save that itself bumped no revision but found the
            // revision already moved.
            if (CompleteAutomaticDcsFolder(found, revision, true) || revision != dcsInstallRevision) return;
            if (found.Count > 1) SetDcsInstallStatus("More than one DCS installation was found. Browse DCS Folder to choose which one ATLAS should use.", true);
            else SetDcsInstallStatus("No complete DCS installation was found automatically. Browse DCS Folder to choose it manually.", true);
            // Any remaining case (none found, several found, or a failed save) falls through to
            // the manual folder picker.
            BrowseDcsInstallFolder();
        }
        /// <summary>
        /// Locates SRS-Server.exe, asking the user when it is not found, and writes the session
        /// mode into its server.cfg. It then points the server address at the local port, saves
        /// settings and starts the server.
        /// </summary>
        private void LaunchSrsServer()
        {
            try
            {
                string executable = SrsServerSetup.FindExecutable(srsServerExecutable);
                if (string.IsNullOrEmpty(executable))
                {
                    using (System.Windows.Forms.OpenFileDialog choose = new System.Windows.Forms.OpenFileDialog { Filter = "SRS Server (SRS-Server.exe)|SRS-Server.exe", Title = "Locate SRS Server" })
                    {
                        if (GoldDialogs.ShowDialog(choose, DialogOwner) != DialogResult.OK) return;
                        executable = choose.FileName;
                    }
                }
                // Launch is refused while any SRS server process is still running, because the
                // config change would not reach a server that is already up. Each Process object
                // is disposed after the check.
                foreach (string name in new[] { "SRS-Server", "SRS-Server-Commandline" })
                    foreach (System.Diagnostics.Process running in System.Diagnostics.Process.GetProcessesByName(name))
                        using (running) if (!running.HasExited) throw new System.InvalidOperationException(
                            "SRS Server is already running. Close it before changing the session type, then click Launch SRS Server again.");
                string mode = SelectedSessionMode();
                string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(executable), "server.cfg");
                SrsServerSetup.ApplyMode(path, mode);
                server.Text = "127.0.0.1:" + SrsServerSetup.ServerPort(path);
                srsServerExecutable = executable;
                SaveSettings();
                // The executable path is remembered and saved before starting, so a failed start
                // still keeps the location the user chose.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(executable) { UseShellExecute = true, WorkingDirectory = System.IO.Path.GetDirectoryName(executable) });
                srsServerState = mode == "SINGLE_PLAYER" ? "Single Player ready · coalition security off" : "Multiplayer ready · coalition security on";
                Log("SRS Server launched for " + (mode == "SINGLE_PLAYER" ? "Single Player; coalition audio security is off." : "Multiplayer; coalition audio security is on."));
            }
            catch (Exception ex)
            {
                srsServerState = "SRS setup needs attention";
                Log("SRS Server launch failed: " + ex.Message);
                MessageBox.Show(DialogOwner, ex.Message, "SRS Server", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            PublishShellState();
        }

        /// <summary>
        /// Self-test that settings survive a save and reload cycle. It first round-trips the
        /// multi-line unit list, then both airspace choices. For each choice it sets the opposite
        /// index before reloading, so a passing reload proves the value came from the file; it also
        /// checks the instance environment maps index 1 to CLASS_D and 0 to REALISTIC.
        /// </summary>
        internal void AirspaceModeTest()
        {
            // Existing SFO out-of-flight authorization input must survive both persistence and instance load.
            andersenSfoUnits.Text = "TSP-F16-1\r\nTSP-F16-2";
            SaveSettings();
            andersenSfoUnits.Text = "";
            LoadSettings();
            if (andersenSfoUnits.Text != "TSP-F16-1\r\nTSP-F16-2") throw new Exception("SFO host authorization did not persist");
            foreach (int choice in new[] { 0, 1 })
            {
                airspaceMode.SelectedIndex = choice;
                SaveSettings();
                airspaceMode.SelectedIndex = 1 - choice;
                LoadSettings();
                if (airspaceMode.SelectedIndex != choice) throw new Exception("Airspace choice did not persist");
                string expected = choice == 1 ? "CLASS_D" : "REALISTIC";
                if (Info("unused", "", root).EnvironmentVariables["ATLAS_AIRSPACE_MODE"] != expected) throw new Exception("Wrong instance airspace environment");
            }
        }

        /// <summary>
        /// Writes the window's current settings into desktop-settings.json, merging into the
        /// existing file so keys this method does not set are preserved.
        /// </summary>
        private void SaveSettings()
        {
            string path = System.IO.Path.Combine(dataRoot, "desktop-settings.json");
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            var settings = new System.Collections.Generic.Dictionary<string, object>();
            if (System.IO.File.Exists(path))
            {
                // If the existing file cannot be read, the method throws instead of starting from
                // an empty dictionary, so saved data is not replaced by partial settings.
                try { settings = serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(System.IO.File.ReadAllText(path)); if (settings == null) throw new System.IO.InvalidDataException(); }
                catch { throw new System.IO.InvalidDataException("Saved settings are unreadable and have not been overwritten. Preserve desktop-settings.json and use Repair installation."); }
            }
            settings["andersenSfoUnits"] = andersenSfoUnits.Text;
            settings["airportProcedureMode"] = airspaceMode.SelectedIndex == 1 ? "CLASS_D" : "REALISTIC";
            settings["voiceProvider"] = voiceProvider;
            settings["server"] = server.Text;
            settings["voice"] = voice.Checked;
            settings["videoPlayback"] = videoPlayback.Checked;
            settings["coalition"] = coalition.Text;
            settings["telemetryPort"] = (int)telemetryPort.Value;
            settings["radioPort"] = radioPort;
            settings["mapPort"] = mapPort;
            settings["dcsProfile"] = dcsProfile.Text;
            settings["boundProfile"] = boundProfile;
            settings["dcsInstallRoot"] = dcsInstallRoot;
            settings["sessionMode"] = SelectedSessionMode();
            settings["srsServerExecutable"] = srsServerExecutable;
            settings["autoSrs"] = autoSrs.Checked;
            // Remember-password is forced on for every save.
            rememberEam.Checked = true;
            // A non-empty password is re-encrypted with the current binding and version. The older
            // server and coalition fields are cleared because the current version does not use
            // them. An empty box keeps the previously protected value.
            if (password.Text.Length > 0)
            {
                protectedEam = WindowsSecret.Protect(password.Text, EamBinding());
                protectedEamVersion = CurrentEamCredentialVersion; protectedEamServer = ""; protectedEamCoalition = "";
            }
            settings["rememberEam"] = true;
            settings["protectedEam"] = protectedEam;
            settings["protectedEamVersion"] = protectedEamVersion;
            // The separate server and coalition keys are written only for credentials older than
            // the current version, and removed otherwise.
            if (protectedEamVersion >= CurrentEamCredentialVersion) { settings.Remove("protectedEamServer"); settings.Remove("protectedEamCoalition"); }
            else { settings["protectedEamServer"] = protectedEamServer; settings["protectedEamCoalition"] = protectedEamCoalition; }
            // Any plain-text password keys left in the file are removed so only the protected form
            // stays stored.
            settings.Remove("password");
            settings.Remove("eamPassword");
            // Migration runs on every save, so forced values such as RELIABLE radio mode,
            // AUTHORITATIVE CASE III and diagnostics on are rewritten each time; its notes are
            // collected in a list that is not read here.
            settings = MigrateDesktopSettings(settings, new System.Collections.Generic.List<string>());
            string tmpPath = path + ".tmp";
            System.IO.File.WriteAllText(tmpPath, serializer.Serialize(settings), new System.Text.UTF8Encoding(false));
            if (System.IO.File.Exists(path)) System.IO.File.Replace(tmpPath, path, null); else System.IO.File.Move(tmpPath, path);
        }
    }
}
