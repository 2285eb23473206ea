/*
 * Self-test routines that drive real settings, station-plan, carrier-policy and SRS files under
 * the instance data folder. On the first mismatch they throw an Exception carrying a message, and
 * they save screenshots beside the given image path. SelfTest is the entry point: it runs
 * SessionSelfTest with two throwaway windows, then settings and SRS round trips, then
 * CarrierSelfTest, then the rail animation, navigation, status and background-job checks. Order
 * matters because later steps read back files that earlier steps wrote. The rest of the partial
 * class holds small internal accessors used by other windows, plus helpers for solo input-binding
 * capture and for copying DCS scripts into a profile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace AtlasDesktop
{
    public partial class ControlWindow : Form
    {
        /// <summary>
        /// Exercises station-plan migration, carrier saving, busy and lock guards, the carrier
        /// dialog and recovery-policy ownership against the live plan file. The file's prior text
        /// is captured first so the finally block can put it back, or delete the file if there was
        /// none.
        /// </summary>
        private void CarrierSelfTest(string image)
        {
            string planPath = Path.Combine(dataRoot, "station-frequencies.json");
            string backup = File.Exists(planPath) ? File.ReadAllText(planPath) : null;
            try
            {
                Dictionary<string, object> plan = ReadStationPlan();
                string manual = new JavaScriptSerializer().Serialize(plan["airports"]);
                List<Dictionary<string, object>> manualRows = PlanRows(plan, "airports");
                // Drops four theaters' rows so the saved plan has fewer airports than the bundled
                // data, which lets the check below see whether ReadStationPlan restores them.
                manualRows.RemoveAll(row => Convert.ToString(row["theater"]) == "MarianaIslands" || Convert.ToString(row["theater"]) == "Kola" || Convert.ToString(row["theater"]) == "Nevada" || Convert.ToString(row["theater"]) == "Syria");
                plan["airports"] = manualRows;
                plan["carrier_operations_enabled"] = false;
                plan["carrier_recovery_case"] = "CASE_I";
                File.WriteAllText(planPath, new JavaScriptSerializer().Serialize(plan));
                string saved = File.ReadAllText(planPath);
                Dictionary<string, object> upgraded = ReadStationPlan();
                Dictionary<string, object> bundled = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(root, "app", "data", "atlas_frequencies.json")));
                // The upgraded read must match the bundled airport count while keeping the
                // disabled carrier and CASE_I preference, and it must not rewrite the file on
                // disk: its text must still equal what was just saved.
                if (PlanRows(upgraded, "airports").Count != PlanRows(bundled, "airports").Count || CarrierEnabled(upgraded) || CarrierRecoveryCase(upgraded) != "CASE_I" || File.ReadAllText(planPath) != saved)
                    throw new Exception("Terrain upgrade did not preserve the custom plan and carrier preference");
                plan = upgraded;
                // Re-baselines the airport snapshot on the upgraded rows; the carrier save further
                // down must leave this serialization byte-for-byte unchanged.
                manual = new JavaScriptSerializer().Serialize(plan["airports"]);
                // With both carrier keys removed, the defaults must be carrier enabled and CASE_I.
                plan.Remove("carrier_operations_enabled");
                plan.Remove("carrier_recovery_case");
                if (!CarrierEnabled(plan)) throw new Exception("Automatic carrier discovery should be enabled by default");
                if (CarrierRecoveryCase(plan) != "CASE_I") throw new Exception("CASE I should be the compatibility default when no carrier recovery preference exists");
                List<Dictionary<string, object>> services = PlanRows(plan, "services");
                // One non-carrier service and one legacy carrier row are added; after the carrier
                // save, the first must survive and every row IsCarrier accepts must be gone.
                services.Add(new Dictionary<string, object> { { "airport", "Custom service" }, { "airport_icao", "CUSTOM" }, { "callsigns", new[] { "Custom" } }, { "facilities_hz", new Dictionary<string, object> { { "CUSTOM", 390000000 } } } });
                services.Add(new Dictionary<string, object> { { "airport", "Old carrier" }, { "airport_icao", "OLD_CARRIER" }, { "carrier", true }, { "carrier_unit", "AUTO" }, { "facilities_hz", new Dictionary<string, object> { { "MARSHAL", 305000000 } } } });
                plan["services"] = services;
                File.WriteAllText(planPath, new JavaScriptSerializer().Serialize(plan));
                // The desktop settings text is captured so the check below can prove a carrier
                // save never touches that file.
                string desktopBackup = File.ReadAllText(Path.Combine(dataRoot, "desktop-settings.json"));
                SaveCarrierPlan(true, "CASE_III", "NATIVE", false);
                Dictionary<string, object> caseThreePlan = ReadStationPlan();
                if (!CarrierEnabled(caseThreePlan) || CarrierRecoveryCase(caseThreePlan) != "CASE_III" || StationPlanPath() != planPath || new JavaScriptSerializer().Serialize(caseThreePlan["airports"]) != manual || File.ReadAllText(Path.Combine(dataRoot, "desktop-settings.json")) != desktopBackup)
                    throw new Exception("Carrier save changed unrelated settings");
                bool customRetained = false;
                foreach (Dictionary<string, object> row in PlanRows(caseThreePlan, "services"))
                {
                    if (Convert.ToString(row["airport_icao"]) == "CUSTOM") customRetained = true;
                    if (IsCarrier(row)) throw new Exception("Carrier settings retained manually configured channels");
                }
                if (!customRetained) throw new Exception("Carrier save removed another service");
                string currentPlan = File.ReadAllText(planPath);
                // With busy set, SaveCarrierPlan is expected to throw and leave the plan
                // unchanged; finally clears busy even if the call returns normally.
                busy = true;
                bool blocked = false;
                try { SaveCarrierPlan(false, "AUTO", "NATIVE", false); } catch { blocked = true; } finally { busy = false; }
                if (!blocked || File.ReadAllText(planPath) != currentPlan) throw new Exception("Running carrier settings were overwritten");
                blocked = false;
                // Holding runtime.lock with FileShare.None stands in for another running session,
                // so SaveCarrierPlan must fail with an IOException before it writes. The lock is
                // released when the using block ends.
                using (FileStream lockStream = File.Open(Path.Combine(dataRoot, "runtime.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    try { SaveCarrierPlan(false, "AUTO", "NATIVE", false); }
                    catch (IOException) { blocked = true; }
                }
                if (!blocked || File.ReadAllText(planPath) != currentPlan) throw new Exception("Other-session carrier settings were overwritten");
                using (Form dialog = CarrierDialog())
                {
                    if (HasManualCarrierField(dialog)) throw new Exception("Carrier dialog must not ask for manual radio or ship fields");
                    // Find returns an array; indexing [0] throws if no control has that name,
                    // while the as-cast yields null for a control of the wrong type, which the
                    // check two lines down reports.
                    ComboBox selector = dialog.Controls.Find("CarrierCaseMode", true)[0] as ComboBox;
                    bool caseTwoAppears = false;
                    if (selector != null) foreach (object item in selector.Items) if (Convert.ToString(item) == "CASE II") caseTwoAppears = true;
                    // The selector must offer exactly three entries and none may be CASE II.
                    if (selector == null || selector.Items.Count != 3 || caseTwoAppears) throw new Exception("Carrier CASE selector exposed an unsupported recovery case");
                    dialog.Show(this);
                    Application.DoEvents();
                    // DrawToBitmap renders the dialog off-screen at its current size; the second
                    // capture after shrinking to MinimumSize shows the cramped layout.
                    using (Bitmap before = new Bitmap(dialog.Width, dialog.Height)) { dialog.DrawToBitmap(before, new Rectangle(0, 0, dialog.Width, dialog.Height)); before.Save(image + ".carrier.png"); }
                    dialog.Size = dialog.MinimumSize;
                    Application.DoEvents();
                    using (Bitmap after = new Bitmap(dialog.Width, dialog.Height)) { dialog.DrawToBitmap(after, new Rectangle(0, 0, dialog.Width, dialog.Height)); after.Save(image + ".carrier-minimum.png"); }
                    CheckBox enabled = dialog.Controls.Find("CarrierEnabled", true)[0] as CheckBox;
                    // Unchecking and then cancelling must not persist; the plan text check after
                    // the dialog closes confirms nothing was written.
                    enabled.Checked = false;
                    dialog.DialogResult = DialogResult.Cancel;
                    dialog.Close();
                }
                // Section 1 is shown only to capture the carrier page screenshot, then navigation
                // returns to section 0.
                ShowSection(1);
                Application.DoEvents();
                SavePreview(image + ".carrier-page.png");
                ShowSection(0);
                if (File.ReadAllText(planPath) != currentPlan) throw new Exception("Cancel changed carrier settings");
                SaveCarrierPlan(false, "CASE_I", "NATIVE", false);
                if (CarrierEnabled(ReadStationPlan())) throw new Exception("Saved carrier disable failed");
                if (CarrierRecoveryCase(ReadStationPlan()) != "CASE_I") throw new Exception("Saved carrier recovery selection failed");
                foreach (Dictionary<string, object> row in PlanRows(ReadStationPlan(), "services")) if (IsCarrier(row)) throw new Exception("Saved carrier disable retained manual stations");
                // A fresh dialog must load the saved disabled state, so its checkbox must start
                // unchecked.
                using (Form form = CarrierDialog())
                {
                    CheckBox enabled = form.Controls.Find("CarrierEnabled", true)[0] as CheckBox;
                    if (enabled.Checked) throw new Exception("Disabled carrier preference was not loaded");
                }
                // A fake DCS profile under the data folder receives the recovery policy file, so
                // the test needs no real game install.
                string policyProfile = Path.Combine(dataRoot, "carrier-policy-fixture");
                Directory.CreateDirectory(Path.Combine(policyProfile, "Scripts", "ATLAS"));
                string policyPath = Path.Combine(policyProfile, "Scripts", "ATLAS", "carrier-recovery-policy.json");
                // The last argument turns on recovery management. Configuring must then write a
                // policy with enabled true, a 64-character key and the current telemetry port.
                SaveCarrierPlan(true, "AUTO", "NATIVE", true);
                ConfigureCarrierRecovery(policyProfile);
                string enabledPolicy = File.ReadAllText(policyPath);
                Dictionary<string, object> enabledPolicyState = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(enabledPolicy);
                if (!(bool)enabledPolicyState["enabled"] || Convert.ToString(enabledPolicyState["key"]).Length != 64 || Convert.ToInt32(enabledPolicyState["port"]) != (int)telemetryPort.Value)
                    throw new Exception("Carrier recovery ownership was not configured");
                // Replacing the key with a different 64-character value makes the file look owned
                // by another host. ConfigureCarrierRecovery must then throw and leave that key in
                // place.
                enabledPolicyState["key"] = new string('b', 64);
                WriteJsonAtomic(policyPath, enabledPolicyState);
                blocked = false;
                try { ConfigureCarrierRecovery(policyProfile); } catch { blocked = true; }
                Dictionary<string, object> preservedPolicy = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(policyPath));
                if (!blocked || Convert.ToString(preservedPolicy["key"]) != new string('b', 64)) throw new Exception("Another host's recovery policy was overwritten");
                // The original policy is restored so that the disable step below is accepted as
                // coming from the owner and sets enabled to false.
                File.WriteAllText(policyPath, enabledPolicy);
                SaveCarrierPlan(false, "CASE_I", "NATIVE", false);
                ConfigureCarrierRecovery(policyProfile);
                if ((bool)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(policyPath))["enabled"]) throw new Exception("Carrier recovery disable did not release ownership");
            }
            finally
            {
                // Runs on success or failure, so a failed test does not leave the modified plan
                // behind.
                if (backup != null) File.WriteAllText(planPath, backup);
                else if (File.Exists(planPath)) File.Delete(planPath);
            }
        }

        /// <summary>
        /// Every check throws on failure, so a normal return means all passed. image is both the
        /// main screenshot path and the prefix for the extra screenshot and layout files.
        /// </summary>
        public void SelfTest(string image)
        {
            if (!password.UseSystemPasswordChar || stop.Enabled || !start.Enabled) throw new Exception("Initial UI state failed");
            if (FormBorderStyle != FormBorderStyle.None) throw new Exception("Window chrome returned");
            SessionSelfTest();
            // Save false, load after setting true, then save false and load again: the final state
            // must come from disk, so a checked box means the preference was not restored.
            videoPlayback.Checked = false;
            SaveSettings();
            videoPlayback.Checked = true;
            LoadSettings();
            videoPlayback.Checked = false;
            SaveSettings();
            LoadSettings();
            if (videoPlayback.Checked) throw new Exception("Video preference not restored");
            // A marker password is saved, and the settings file is then searched for its literal
            // text.
            password.Text = "TEST-SECRET-NOT-SAVED";
            SaveSettings();
            if (File.ReadAllText(Path.Combine(dataRoot, "desktop-settings.json")).Contains(password.Text)) throw new Exception("Password persisted");
            password.Clear();
            string configPath = Path.Combine(dataRoot, "srs-self-test.cfg");
            // A minimal SRS config with coalition security on. SINGLE_PLAYER must turn it off, add
            // the spectator and external AWACS keys, keep encryption off and keep port 5002.
            // MULTIPLAYER must turn security back on.
            File.WriteAllText(configPath, "[General Settings]\r\nCOALITION_AUDIO_SECURITY=True\r\nALLOW_RADIO_ENCRYPTION=False\r\n[Server Settings]\r\nSERVER_PORT=5002\r\n");
            SrsServerSetup.ApplyMode(configPath, "SINGLE_PLAYER");
            string srsConfig = File.ReadAllText(configPath);
            if (!srsConfig.Contains("COALITION_AUDIO_SECURITY=False") || !srsConfig.Contains("SPECTATORS_AUDIO_DISABLED=False") || !srsConfig.Contains("EXTERNAL_AWACS_MODE=True") || !srsConfig.Contains("ALLOW_RADIO_ENCRYPTION=False") || SrsServerSetup.ServerPort(configPath) != 5002) throw new Exception("Single-player SRS settings failed");
            SrsServerSetup.ApplyMode(configPath, "MULTIPLAYER");
            if (!File.ReadAllText(configPath).Contains("COALITION_AUDIO_SECURITY=True")) throw new Exception("Multiplayer SRS settings failed");
            string settingsPath = Path.Combine(dataRoot, "desktop-settings.json");
            Dictionary<string, object> saved = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(settingsPath));
            // Outdated or unknown values are planted alongside an unrelated key. After a load and
            // save, each must be migrated to its current value, for example FULL_SIMULATION to
            // REALISTIC and UNKNOWN voice to POCKET_TTS, while the unrelated key survives
            // untouched.
            saved["airportProcedureMode"] = "FULL_SIMULATION";
            saved["caseIIIAuthority"] = "SHADOW";
            Dictionary<string, object> voiceSettings = new Dictionary<string, object>();
            // MigrateDesktopSettings must pass each supported voice provider through unchanged.
            foreach (string knownVoice in new[] { "POCKET_TTS", "GEMINI_LIVE_GUARDED" })
            {
                voiceSettings["voiceProvider"] = knownVoice;
                if (Convert.ToString(MigrateDesktopSettings(voiceSettings, new List<string>())["voiceProvider"]) != knownVoice) throw new Exception("Speech choice was overwritten.");
            }
            saved["radioRealismMode"] = "UNPROVEN_LOS";
            saved["voiceProvider"] = "UNKNOWN";
            saved["unrelatedValidSetting"] = "preserve-me";
            File.WriteAllText(settingsPath, new JavaScriptSerializer().Serialize(saved));
            LoadSettings();
            SaveSettings();
            saved = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(settingsPath));
            if (Convert.ToString(saved["airportProcedureMode"]) != "REALISTIC" || Convert.ToString(saved["caseIIIAuthority"]) != "AUTHORITATIVE" || Convert.ToString(saved["radioRealismMode"]) != "RELIABLE" || Convert.ToString(saved["voiceProvider"]) != "POCKET_TTS" || !(bool)saved["diagnosticsEnabled"] || Convert.ToString(saved["unrelatedValidSetting"]) != "preserve-me") throw new Exception("Configuration migration or unrelated-setting preservation failed");
            // For each supported provider, save it, overwrite the field in memory, reload, and
            // check that the disk value wins and the unrelated key is still present.
            foreach (string knownVoice in new[] { "POCKET_TTS", "GEMINI_LIVE_GUARDED" })
            {
                voiceProvider = knownVoice;
                SaveSettings();
                voiceProvider = "UNKNOWN";
                LoadSettings();
                if (voiceProvider != knownVoice) throw new Exception("Speech selection did not survive restart.");
                saved = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(settingsPath));
                if (Convert.ToString(saved["unrelatedValidSetting"]) != "preserve-me") throw new Exception("Speech selection overwrote unrelated settings.");
            }
            voiceProvider = "POCKET_TTS";
            SaveSettings();
            // Child processes must start without the shell, without a window, and without the EAM
            // password variable in their environment.
            ProcessStartInfo startInfo = Info("unused.exe", "", ".");
            if (startInfo.UseShellExecute || !startInfo.CreateNoWindow || startInfo.EnvironmentVariables.ContainsKey("ATLAS_SRS_EAM_PASSWORD")) throw new Exception("Process isolation failed");
            Show();
            Application.DoEvents();
            CarrierSelfTest(image);
            File.WriteAllText(image + ".layout.txt", "Rail: " + rail.Bounds + " visible=" + rail.Visible + " z=" + Controls.GetChildIndex(rail) + "\nPages: " + pages.Bounds + "\nStart: " + start.Bounds);
            Rectangle before = pages.RectangleToScreen(pages.ClientRectangle);
            // Collapse fully, then reverse halfway: when menu animation is on, the width must sit
            // strictly between the collapsed 72 and expanded 260. With animation off, the slide
            // may jump straight to its end.
            rail.Expand(false); rail.Advance(240); rail.Expand(true); rail.Advance(120);
            if (SystemInformation.IsMenuAnimationEnabled && (rail.Width <= 72 || rail.Width >= 260)) throw new Exception("Slide midpoint failed");
            rail.Expand(false); rail.Advance(240);
            if (rail.Width != 72) throw new Exception("Slide reversal failed");
            rail.Expand(true); rail.Advance(240);
            // The rail must overlay the pages, so the workspace's screen rectangle stays exactly
            // where it was before the slides.
            if (rail.Width != 260 || pages.RectangleToScreen(pages.ClientRectangle) != before) throw new Exception("Navigation moved workspace");
            using (Bitmap collapsed = new Bitmap(rail.Width, rail.Height)) { rail.DrawToBitmap(collapsed, rail.ClientRectangle); collapsed.Save(image + ".rail.png"); }
            for (int i = 0; i < sections.Length; i++)
            {
                ShowSection(i);
                Application.DoEvents();
                // && binds tighter than ||, so only sections after the first must be visible. The
                // rail's selected item for section i is looked up from the table, for example
                // section 2 must select item 4.
                if (i != 0 && !sections[i].Visible || rail.Selected != new[] { 0, 1, 4, 5 }[i]) throw new Exception("Navigation page failed");
                SavePreview(image + ".page" + i + ".png");
            }
            ShowSection(0); rail.Expand(false); rail.Advance(240); Application.DoEvents();
            // Status lines are parsed from the log: two active aircraft with 0.1 s telemetry age
            // reads as receiving, and a null age reads as waiting / stale.
            Log("[ATLAS STATUS] {\"aircraft_active\": 2, \"last_telemetry_seconds_ago\": 0.1}");
            if (aircraft.Text != "Aircraft active: 2" || telemetry.Text != "Telemetry: receiving") throw new Exception("Live status binding failed");
            Log("[ATLAS STATUS] {\"aircraft_active\": 0, \"last_telemetry_seconds_ago\": null}");
            if (telemetry.Text != "Telemetry: waiting / stale") throw new Exception("Stale status failed");
            // Running state must disable the carrier setup and start buttons, enable stop, and
            // relabel and recolour start; stopped state must undo this.
            ControlsFor(true, false);
            if (carrierSetup.Enabled || start.Enabled || !stop.Enabled || !setupStart.Running || start.Text != "ATLAS RUNNING" || start.BackColor != Color.FromArgb(25, 132, 76)) throw new Exception("Running controls failed");
            ControlsFor(false, false);
            if (setupStart.Running || start.Text != "START ATLAS" || start.BackColor != Color.FromArgb(20, 50, 106)) throw new Exception("Stopped controls failed");
            SavePreview(image);
            // This time the timer drives the slide: messages are pumped for 350 ms, the rail must
            // reach 260, and the frame count delta is logged. With menu animation on, at least two
            // frames must have run.
            int frames = rail.Frames; rail.Expand(true);
            Stopwatch timed = Stopwatch.StartNew(); while (timed.ElapsedMilliseconds < 350) { Application.DoEvents(); System.Threading.Thread.Sleep(1); }
            if (rail.Width != 260) throw new Exception("Timed slide did not complete");
            File.AppendAllText(image + ".layout.txt", "\nSlide timer frames: " + (rail.Frames - frames));
            if (SystemInformation.IsMenuAnimationEnabled && rail.Frames - frames < 2) throw new Exception("Slide timer did not animate");
            SavePreview(image + ".expanded.png");
            // Shrinks to MinimumSize only for the screenshot, then restores the earlier size.
            Size minimum = Size;
            Size = MinimumSize;
            Application.DoEvents();
            SavePreview(image + ".minimum.png");
            Size = minimum;
            Hide();
            // The child would otherwise run for about half a minute. Disposing the job must end
            // it, so WaitForExit must succeed within 5 seconds.
            Process child = Launch(Info(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/c ping -n 30 127.0.0.1 >nul", root), "self-test");
            job.Dispose();
            if (!child.WaitForExit(5000)) throw new Exception("Background job cleanup failed");
        }

        private void SessionSelfTest()
        {
            // The two extra windows write real profile and route files, so the test refuses to run
            // unless the isolated test-mode variable is set.
            if (Environment.GetEnvironmentVariable("ATLAS_UI_SELF_TEST") != "1") throw new Exception("Session tests require isolated test mode.");
            string dcsA = Path.Combine(dataRoot, "test-dcs-a");
            string dcsB = Path.Combine(dataRoot, "test-dcs-b");
            foreach (string profile in new[] { dcsA, dcsB })
            {
                Directory.CreateDirectory(Path.Combine(profile, "Scripts", "ATLAS"));
                // Each fake profile gets a marker telemetry_targets.lua before telemetry is
                // configured.
                File.WriteAllText(Path.Combine(profile, "Scripts", "ATLAS", "telemetry_targets.lua"), "-- test marker");
            }
            using (ControlWindow red = new ControlWindow("selftest-red", null))
            using (ControlWindow blue = new ControlWindow("selftest-blue", null))
            {
                // Two instances use distinct ports and profiles; only red sets a coalition, so the
                // reload below can check that RED was persisted.
                red.dcsProfile.Text = dcsA; red.telemetryPort.Value = 19081; red.coalition.SelectedItem = "RED";
                blue.dcsProfile.Text = dcsB; blue.telemetryPort.Value = 19082;
                red.ConfigureTelemetry(); red.SaveSettings();
                blue.ConfigureTelemetry(); blue.SaveSettings();
                red.AirspaceModeTest(); blue.AirspaceModeTest();
                red.airspaceMode.SelectedIndex = 0; blue.airspaceMode.SelectedIndex = 1;
                // Each instance must export its own airspace mode and its own data directory to
                // child processes.
                if (red.Info("unused", "", root).EnvironmentVariables["ATLAS_AIRSPACE_MODE"] == blue.Info("unused", "", root).EnvironmentVariables["ATLAS_AIRSPACE_MODE"]) throw new Exception("Airspace mode leaked across instances");
                if (red.dataRoot == blue.dataRoot || red.Info("unused", "", root).EnvironmentVariables["ATLAS_DATA_DIR"] == blue.Info("unused", "", root).EnvironmentVariables["ATLAS_DATA_DIR"]) throw new Exception("Session storage is shared");
                // The in-memory coalition is changed to BLUE, then reloaded: it must return to
                // RED, and the password must stay empty.
                red.coalition.SelectedItem = "BLUE";
                red.LoadSettings();
                if (red.coalition.Text != "RED" || red.password.Text.Length != 0) throw new Exception("Coalition/password persistence failed");
                // Blue reusing red's port 19081 must make ConfigureTelemetry throw; the original
                // port is then restored.
                blue.telemetryPort.Value = 19081;
                bool duplicate = false;
                try { blue.ConfigureTelemetry(); } catch { duplicate = true; }
                if (!duplicate) throw new Exception("Duplicate telemetry port accepted");
                blue.telemetryPort.Value = 19082;
                // Moving red to profile B must remove red from A's route file and leave both
                // sessions in B's.
                red.dcsProfile.Text = dcsB;
                red.ConfigureTelemetry(); red.SaveSettings();
                string oldRoutes = File.ReadAllText(Path.Combine(dcsA, "Scripts", "ATLAS", "telemetry-targets.json"));
                if (oldRoutes.Contains("selftest-red")) throw new Exception("Old server still routes to moved session");
                string newRoutes = File.ReadAllText(Path.Combine(dcsB, "Scripts", "ATLAS", "telemetry-targets.json"));
                if (!newRoutes.Contains("selftest-red") || !newRoutes.Contains("selftest-blue")) throw new Exception("Coalition fanout lost a session");
            }
        }
        private void SavePreview(string path)
        {
            // Renders the whole form, not just its client area, into a PNG at the form's current
            // size.
            using (Bitmap bitmap = new Bitmap(Width, Height)) { DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height)); bitmap.Save(path, ImageFormat.Png); }
        }
        // Carrier radio channels and ships come from the mission: the dialog must not offer text or number fields for them.
        private static bool HasManualCarrierField(Control parent)
        {
            // Searches depth-first through all nested containers and returns at the first TextBox
            // or NumericUpDown.
            foreach (Control child in parent.Controls) if (child is TextBox || child is NumericUpDown || HasManualCarrierField(child)) return true;
            return false;
        }
        internal void RefreshSavedSettings() { LoadSettings(); }
        internal Task StartSide(bool auto)
        {
            // The auto flag is stored before StartWorkspacePort runs, so that call sees the chosen
            // mode.
            workspacePortAutoStart = auto;
            return StartWorkspacePort();
        }
        internal void CheckSidePassword() { RequiredEamPassword(); }
        internal bool SameEamPassword(ControlWindow other)
        {
            // An empty password never counts as a match, even if both sides are empty.
            string mine = RequiredEamPassword();
            return mine.Length > 0 && mine == other.RequiredEamPassword();
        }
        internal bool CardCarrier { get { return CarrierEnabled(ReadStationPlan()); } }
        internal bool CardJtac { get { return InstanceStore.Text(ReadStationPlan(), "jtac_enabled", "") == "True"; } }
        internal void ApplyFeatures(bool carrier, bool jtac)
        {
            Dictionary<string, object> plan = ReadStationPlan();
            // Writes only when the requested state differs, and keeps the current recovery case,
            // control mode (default NATIVE) and management flag, so toggling the card changes
            // nothing else.
            if (carrier != CarrierEnabled(plan)) SaveCarrierPlan(carrier, CarrierRecoveryCase(plan), InstanceStore.Text(plan, "carrier_control_mode", "NATIVE"), InstanceStore.Text(plan, "carrier_recovery_management", "") == "True");
            // The JTAC frequency is kept as stored, falling back to the literal default when the
            // key is missing.
            if (jtac != CardJtac) SaveJtacPlan(jtac, Convert.ToInt64(InstanceStore.Text(plan, "jtac_frequency_hz", "249500000")));
        }
        /// <summary>
        /// When the setup message is flagged as an error it replaces the service text.
        /// </summary>
        internal string CardStatusDetail { get { return setupMessageError ? setupMessage : service.Text; } }
        internal string CardOutput { get { return output.Text; } }
        /// <summary>
        /// Example: stem "carrier-recovery-policy" gives "carrier-recovery-policy-red.json" when
        /// IsPeer is true for an instance named red, and "carrier-recovery-policy.json" otherwise.
        /// </summary>
        internal string ScopedPolicy(string stem) { return stem + (new InstanceStore(baseDataRoot).IsPeer(instanceName) ? "-" + instanceName : "") + ".json"; }
        /// <summary>
        /// Takes a snapshot of every keyboard key, joystick button and POV position held at this
        /// moment, as strings that NewSoloBinding compares between polls.
        /// </summary>
        private static HashSet<string> SoloButtons()
        {
            HashSet<string> keys = new HashSet<string>();
            // The high bit of GetAsyncKeyState means the key is down now. Codes 16 to 18 are the
            // side-neutral Shift, Ctrl and Alt, skipped so that only the left or right codes are
            // recorded.
            for (int key = 8; key <= 254; key++) if ((key < 16 || key > 18) && (GetAsyncKeyState(key) & 0x8000) != 0) keys.Add("Key " + key);
            for (int joystick = 0; joystick < 16; joystick++)
            {
                // The buffer is 13 uints, which is 52 bytes, and that size goes in its first word.
                // A nonzero return means the joystick is absent or unreadable, and it is skipped.
                uint[] info = new uint[13]; info[0] = 52; info[1] = 0xc0;
                if (joyGetPosEx(joystick, info) != 0) continue;
                // Word 8 is read as a 32-bit button mask, and buttons are numbered from 1; for
                // example bit 0 on joystick 2 becomes "HOTAS 2 1". Word 10 is recorded as a POV
                // entry only when it is at most 35999.
                for (int button = 0; button < 32; button++) if (((int)info[8] & (1 << button)) != 0) keys.Add("HOTAS " + joystick + " " + (button + 1));
                if (info[10] <= 35999) keys.Add("POV " + joystick + " " + info[10]);
            }
            return keys;
        }
        /// <summary>
        /// Returns a key held now that was not held at the previous poll, or null if none is.
        /// HashSet order is unspecified, so with several new keys any one of them may be returned.
        /// </summary>
        internal static string NewSoloBinding(HashSet<string> down, HashSet<string> previous) { return down.FirstOrDefault(key => !previous.Contains(key)); }
        private static string BindingLabel(string value)
        {
            // These three codes get fixed labels. Other "Key n" values go through the Keys enum
            // name, for example Key 65 becomes A, and non-key bindings are shown as stored.
            if (value == "Key 163") return "Right Ctrl"; if (value == "Key 165") return "Right Alt"; if (value == "Key 161") return "Right Shift";
            return value.StartsWith("Key ") ? ((Keys)int.Parse(value.Substring(4))).ToString() : value;
        }
        private static void SoloCopy(string from, string to, bool ownedHook)
        {
            if (File.Exists(to))
            {
                // An identical target is left alone, which also avoids a needless replace of a
                // file in use.
                if (File.ReadAllBytes(from).SequenceEqual(File.ReadAllBytes(to))) return;
                // For hook files, a target whose text does not begin with the ATLAS header is
                // treated as another tool's file and is never replaced.
                if (ownedHook && !File.ReadAllText(to).StartsWith("-- ATLAS")) throw new IOException("Another tool owns " + to);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            // Same-directory replacement prevents a truncated DCS script if the UI closes mid-copy.
            string temp = to + "." + Guid.NewGuid() + ".tmp";
            File.Copy(from, temp);
            // File.Replace needs an existing destination, so a first install moves the temp file
            // into place instead.
            if (File.Exists(to)) File.Replace(temp, to, null); else File.Move(temp, to);
        }
        private bool SoloTelemetryCurrent(string profile)
        {
            string scripts = Path.Combine(profile, "Scripts");
            string sourceFolder = Path.Combine(root, "app", "dcs");
            foreach (string[] pair in new[] { new[] { "dedicated/atlas_server_hook.lua", "Hooks/atlas_server_hook.lua" }, new[] { "dedicated/mission_snapshot.lua", "ATLAS/mission_snapshot.lua" }, new[] { "telemetry_targets.lua", "ATLAS/telemetry_targets.lua" } })
            {
                string installed = Path.Combine(scripts, pair[1]);
                if (!File.Exists(installed) || !File.ReadAllBytes(installed).SequenceEqual(File.ReadAllBytes(Path.Combine(sourceFolder, pair[0])))) return false;
            }
            return true;
        }
    }
}
