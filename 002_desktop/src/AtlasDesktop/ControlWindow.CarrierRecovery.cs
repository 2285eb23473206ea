/*
 * Edits the carrier section of the station plan JSON, writes a per-profile carrier recovery
 * policy, and builds and starts the child processes that make up a running session.
 * ReadStationPlan validates the plan before any carrier setting is read or changed. The dialog
 * saves through SetCarrierPlan and SaveCarrierPlan while holding runtime.lock.
 * ConfigureCarrierRecovery stamps the policy with a 64-hex-digit key kept in
 * carrier-recovery-owner.json, and Info hands the same key to child processes through
 * ATLAS_CARRIER_RECOVERY_KEY. Launch starts a prepared process and copies its output to a per-name
 * log file and to Log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace AtlasDesktop
{
    public partial class ControlWindow : Form
    {
        /// <summary>
        /// Recovery is managed only when carrier operations are enabled and
        /// carrier_recovery_management is a JSON true, and managed recovery then requires
        /// carrier_control_mode to be "NATIVE". The policy counts as ours only when the stored key
        /// is exactly 64 hex digits and equals the policy's key. The policy is rewritten when we
        /// manage recovery or already own it, so an owned policy is set to enabled = false once
        /// management is turned off. A foreign enabled policy goes through a handoff, which is
        /// disposed in finally even if a write throws.
        /// </summary>
        private void ConfigureCarrierRecovery(string profile) {
            var js = new JavaScriptSerializer();
            var plan = ReadStationPlan();
            object mode;
            bool managed = CarrierEnabled(plan)
                && plan.TryGetValue("carrier_recovery_management", out mode) && mode is bool && (bool)mode;
            if (managed && (!plan.ContainsKey("carrier_control_mode") || Convert.ToString(plan["carrier_control_mode"]) != "NATIVE"))
                throw new Exception("Recovery windows require native carrier mode.");
            string ownerPath = Path.Combine(dataRoot, "carrier-recovery-owner.json");
            string target = Path.Combine(profile, "Scripts", "ATLAS", ScopedPolicy("carrier-recovery-policy"));
            var owner = File.Exists(ownerPath)
                ? js.Deserialize<Dictionary<string, object>>(File.ReadAllText(ownerPath))
                : new Dictionary<string, object>();
            string key = owner.ContainsKey("key") ? Convert.ToString(owner["key"]) : "";
            bool validKey = Regex.IsMatch(key, "^[a-fA-F0-9]{64}$");
            var currentData = File.Exists(target)
                ? js.Deserialize<Dictionary<string, object>>(File.ReadAllText(target))
                : new Dictionary<string, object>();
            bool current = currentData.ContainsKey("enabled") && currentData["enabled"] is bool && (bool)currentData["enabled"];
            bool ownsPolicy = currentData.ContainsKey("key") && validKey && Convert.ToString(currentData["key"]) == key;
            CarrierRecoveryHandoff handoff = null;
            try
            {
                // An enabled policy stamped with a different key belongs to another owner. Without
                // management it is left untouched and the method returns before any file is
                // written.
                if (current && !ownsPolicy)
                {
                    if (!managed) return;
                    // The handoff receives the foreign policy's contents and takes over the write:
                    // Commit is used below instead of WriteJsonAtomic.
                    handoff = CarrierRecoveryHandoff.Acquire(Path.GetDirectoryName(baseDataRoot), dataRoot, profile, target, currentData,
                        CarrierRecoveryHandoff.AnotherLauncher);
                }
                if (managed && !validKey) {
                    // Each "N"-format GUID is 32 hex digits, so the two together give 64 hex
                    // digits and pass the same regex used to check the stored key.
                    key = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
                    owner["key"] = key; WriteJsonAtomic(ownerPath, owner);
                }
                // After a profile switch, the previous profile's policy is disabled, but only if
                // it still carries our key. A policy already taken over by another owner keeps its
                // state.
                if (boundProfile.Length > 0 && !string.Equals(boundProfile, profile, StringComparison.OrdinalIgnoreCase)) {
                    string old = Path.Combine(boundProfile, "Scripts", "ATLAS", ScopedPolicy("carrier-recovery-policy"));
                    if (File.Exists(old)) {
                        var previous = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(old));
                        if (previous.ContainsKey("key") && Convert.ToString(previous["key"]) == key) { previous["enabled"] = false; WriteJsonAtomic(old, previous); }
                    }
                }
                if (managed || ownsPolicy)
                {
                    // Coalition index 0 is written as 2 and any other index as 1. The port comes
                    // from the telemetry port control, truncated to an int.
                    var data = new Dictionary<string, object> { { "schema", "atlas.carrier.recovery-policy.v1" },
                        { "enabled", managed }, { "key", key }, { "port", (int)telemetryPort.Value },
                        { "coalition_id", coalition.SelectedIndex == 0 ? 2 : 1 }, { "owner", instanceName } };
                    if (handoff == null) WriteJsonAtomic(target, data);
                    else {
                        handoff.Commit(data);
                        Log("Carrier recovery transferred from a verified inactive ATLAS session. Previous profile policy backed up.");
                    }
                }
            }
            finally { if (handoff != null) handoff.Dispose(); }
        }
        /// <summary>
        /// Every carrier read and edit starts here. The plan must deserialize to a non-null object
        /// with airports, modulation and band, modulation must be "AM", and band must be "UHF" or
        /// "MIXED". Any other case throws with a message that the dialog or caller shows to the
        /// user.
        /// </summary>
        private Dictionary<string, object> ReadStationPlan() {
            var plan = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(StationPlanPath()));
            if (plan == null || !plan.ContainsKey("airports") || !plan.ContainsKey("modulation") || !plan.ContainsKey("band"))
                throw new Exception("The station frequency plan is incomplete. Restore the plan before changing carrier settings.");
            if (Convert.ToString(plan["modulation"]) != "AM" || (Convert.ToString(plan["band"]) != "UHF" && Convert.ToString(plan["band"]) != "MIXED"))
                throw new Exception("The station plan must use AM with UHF or mixed VHF/UHF airport channels.");
            return plan;
        }
        /// <summary>
        /// A missing key yields an empty list. A string or an object is rejected explicitly because
        /// both are enumerable: "services": "abc" would otherwise be walked as characters. Every
        /// element must be a JSON object, or the whole read throws.
        /// </summary>
        private static List<Dictionary<string, object>> PlanRows(Dictionary<string, object> plan, string key) {
            var rows = new List<Dictionary<string, object>>();
            object raw;
            if (!plan.TryGetValue(key, out raw)) return rows;
            var values = raw as System.Collections.IEnumerable;
            if (values == null || raw is string || raw is Dictionary<string, object>)
                throw new Exception("Invalid " + key + " in the station frequency plan.");
            foreach (var item in values) {
                var row = item as Dictionary<string, object>;
                if (row == null) throw new Exception("Invalid entry in station " + key + ".");
                rows.Add(row);
            }
            return rows;
        }
        private static bool IsCarrier(Dictionary<string, object> service) {
            // Only a real JSON true marks a carrier row. The string "true" or the number 1 does
            // not.
            object value; return service.TryGetValue("carrier", out value) && value is bool && (bool)value;
        }
        /// <summary>
        /// An absent setting means enabled, so older plans without the key keep carrier operations
        /// on. A present non-boolean value throws instead of being guessed.
        /// </summary>
        private static bool CarrierEnabled(Dictionary<string, object> plan) {
            object value;
            if (!plan.TryGetValue("carrier_operations_enabled", out value)) return true;
            if (!(value is bool)) throw new Exception("Invalid carrier operations setting in the station plan.");
            return (bool)value;
        }
        /// <summary>
        /// The value is normalised leniently and falls back instead of throwing. " case3 " becomes
        /// "CASE3" and then "CASE_III", and "case i" becomes "CASE_I". "case 3" becomes "CASE_3",
        /// which is unrecognised and falls back to "CASE_I", as does a missing key.
        /// </summary>
        private static string CarrierRecoveryCase(Dictionary<string, object> plan) {
            object value;
            if (!plan.TryGetValue("carrier_recovery_case", out value)) return "CASE_I";
            var text = Convert.ToString(value).Trim().ToUpperInvariant().Replace(" ", "_");
            if (text == "CASE1") text = "CASE_I";
            if (text == "CASE3") text = "CASE_III";
            return text == "AUTO" || text == "CASE_I" || text == "CASE_III" ? text : "CASE_I";
        }
        /// <summary>
        /// Every row flagged carrier is dropped from services, and the other services are kept. A
        /// plan with no services key ends up with an empty list. The case check here is strict,
        /// with no aliases or space replacement. It throws only after the dictionary has changed,
        /// but the caller writes nothing in that case.
        /// </summary>
        private static Dictionary<string, object> SetCarrierPlan(Dictionary<string, object> plan, bool enabled, string recoveryCase) {
            var retained = new List<Dictionary<string, object>>();
            foreach (var service in PlanRows(plan, "services")) if (!IsCarrier(service)) retained.Add(service);
            plan["services"] = retained;
            plan["carrier_operations_enabled"] = enabled;
            var safeCase = (recoveryCase ?? "").Trim().ToUpperInvariant();
            if (safeCase != "AUTO" && safeCase != "CASE_I" && safeCase != "CASE_III")
                throw new Exception("Carrier recovery case must be Auto, CASE I or CASE III.");
            plan["carrier_recovery_case"] = safeCase;
            return plan;
        }
        /// <summary>
        /// Refuses while any runtime component exists or work is in progress. Opening runtime.lock
        /// with FileShare.None makes a second holder fail with IOException, which the dialog
        /// reports as another session using the data folder.
        /// </summary>
        private void SaveCarrierPlan(bool enabled, string recoveryCase, string controlMode = "NATIVE", bool recoveryManagement = false) {
            if (controller != null || listener != null || atisListener != null || busy)
                throw new Exception("Stop ATLAS before changing carrier operations.");
            using (File.Open(Path.Combine(dataRoot, "runtime.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                var plan = SetCarrierPlan(ReadStationPlan(), enabled, recoveryCase);
                // The control mode is checked after the recovery case but before anything is
                // written, so an invalid mode leaves the file on disk unchanged.
                if (controlMode != "NATIVE" && controlMode != "COORDINATED") throw new Exception("Invalid carrier control mode."); plan["carrier_control_mode"] = controlMode;
                // Recovery management is stored as true only for an enabled carrier in NATIVE
                // mode. The same condition gates the checkbox in the dialog.
                plan["carrier_recovery_management"] = enabled && controlMode == "NATIVE" && recoveryManagement;
                var target = Path.Combine(dataRoot, "station-frequencies.json");
                // The plan is written to a uniquely named temp file and then swapped in with
                // Replace, or Move when no plan exists yet, so the real file is never left
                // half-written. The finally removes the temp file if the swap did not consume it.
                var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try { File.WriteAllText(temp, new JavaScriptSerializer().Serialize(plan), new UTF8Encoding(false));
                    if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target); }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
        }
        /// <summary>
        /// Builds the carrier dialog from the current plan and saves only through SaveCarrierPlan.
        /// Recovery management is editable only when carriers are enabled and native control is on.
        /// The case selector is editable only when carriers are enabled and native control is off.
        /// Each of those two rules is wired to both checkboxes so either change re-evaluates it.
        /// </summary>
        private Form CarrierDialog() {
            var plan = ReadStationPlan();
            var dialog = new Form { Text = "ATLAS - Carrier operations", Size = new Size(740, 750), MinimumSize = new Size(720, 730), StartPosition = FormStartPosition.CenterParent, BackColor = BackColor, ForeColor = ForeColor, Font = Font, Icon = Icon, ShowInTaskbar = false, MinimizeBox = false, MaximizeBox = false };
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 1, RowCount = 4 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); foreach (var row in new[] { new RowStyle(SizeType.Absolute, 75), new RowStyle(SizeType.Percent, 100), new RowStyle(SizeType.Absolute, 58), new RowStyle(SizeType.Absolute, 50) }) layout.RowStyles.Add(row); dialog.Controls.Add(layout);
            var intro = Copy("Carrier radio frequencies are discovered automatically from the running DCS mission.", 12, ForeColor, 70); intro.Dock = DockStyle.Fill; layout.Controls.Add(intro, 0, 0);
            var content = Column(); content.AutoScroll = true; layout.Controls.Add(content, 0, 1);
            var enabled = new CheckBox { Name = "CarrierEnabled", Text = "Enable carrier operations", Checked = CarrierEnabled(plan), AutoSize = true, Margin = new Padding(0, 0, 0, 18) }; content.Controls.Add(enabled);
            // A plan without carrier_control_mode is shown as native, matching SaveCarrierPlan's
            // default of "NATIVE".
            object mode; bool native = !plan.TryGetValue("carrier_control_mode", out mode) || Convert.ToString(mode) == "NATIVE";
            var nativeControl = new CheckBox { Name = "CarrierNativeControl", Text = "Link voice reports to native DCS carrier control (requires Radio)", Checked = native, AutoSize = true, Margin = new Padding(0, 0, 0, 18) }; content.Controls.Add(nativeControl);
            object managedValue;
            var recoveryManagement = new CheckBox { Name = "CarrierRecoveryManagement", Text = "Host: inbound opens a 30-minute recovery window and turns into wind", Checked = plan.TryGetValue("carrier_recovery_management", out managedValue) && managedValue is bool && (bool)managedValue, AutoSize = true, Margin = new Padding(0, 0, 0, 18) };
            content.Controls.Add(recoveryManagement); recoveryManagement.Enabled = enabled.Checked && nativeControl.Checked;
            enabled.CheckedChanged += (s, a) => recoveryManagement.Enabled = enabled.Checked && nativeControl.Checked;
            nativeControl.CheckedChanged += (s, a) => recoveryManagement.Enabled = enabled.Checked && nativeControl.Checked;
            content.Controls.Add(Copy("Opt-in ship movement: one owner per DCS profile. Recovery opens after fifteen stable simulation seconds; there is no fixed five-minute minimum. Existing arrivals share the window. Automatic turns are refused near airborne recovery traffic, shallow water, or missions loading AIRBOSS/MOOSE. Native DCS still owns landing clearance. Live validation pending.", 10, Color.FromArgb(169, 180, 198), 100));
            content.Controls.Add(Copy("Recovery case", 10, Color.FromArgb(184, 195, 211), 24));
            var recoveryCase = new ComboBox { Name = "CarrierCaseMode", DropDownStyle = ComboBoxStyle.DropDownList, Height = 38, Margin = new Padding(0, 0, 0, 16) };
            recoveryCase.Items.AddRange(new object[] { "Auto (CASE I / CASE III)", "CASE I", "CASE III" });
            var savedCase = CarrierRecoveryCase(plan); recoveryCase.SelectedIndex = savedCase == "CASE_I" ? 1 : (savedCase == "CASE_III" ? 2 : 0);
            recoveryCase.Enabled = enabled.Checked && !nativeControl.Checked;
            enabled.CheckedChanged += (s, a) => recoveryCase.Enabled = enabled.Checked && !nativeControl.Checked;
            nativeControl.CheckedChanged += (s, a) => recoveryCase.Enabled = enabled.Checked && !nativeControl.Checked;
            content.Controls.Add(recoveryCase);
            content.Controls.Add(Copy("Marshal, Tower and Departure share the carrier's native mission radio frequency. ATLAS reads the ship and channel from DCS; no frequency or ship name needs to be entered here.", 11, ForeColor, 102));
            content.Controls.Add(Copy("Start a mission with the current ATLAS DCS integration installed. System logs report detected carriers, missing radio data and channel conflicts.", 10, Color.FromArgb(169, 180, 198), 74));
            content.Controls.Add(Copy("Test27 retains Test25.3 ATLAS conversations and overhead holding while Radio forwards native reports without opening menus. DCS chooses CASE I / II / III where the carrier supports it, and remains the landing, LSO and Supercarrier deck authority. ATLAS coordinates holding and relays verified native replies. ATLAS native airwing settings add shared admissions, sections, selected AI/support tasks and geometry advisory records. Stennis retains its native ATC capabilities. Uncheck to use the separate ATLAS CASE I / III coordinator; CASE II is not available in that mode. Live validation pending.", 10, Color.FromArgb(169, 180, 198), 112));
            var status = Copy("Stop ATLAS before changing this setting. Airfield and other service settings are preserved.", 10, Color.FromArgb(169, 180, 198), 54); status.Dock = DockStyle.Fill; layout.Controls.Add(status, 0, 2);
            // Right-to-left flow places the first-added Save button at the far right, with Cancel
            // and the airwing button to its left.
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false }; layout.Controls.Add(actions, 0, 3);
            var save = MakeButton("Save carrier settings"); save.Width = 215;
            var cancel = MakeButton("Cancel"); cancel.Width = 120; cancel.DialogResult = DialogResult.Cancel;
            actions.Controls.Add(save); actions.Controls.Add(cancel); dialog.CancelButton = cancel;
            var airwing = MakeButton("Native airwing settings..."); airwing.Width = 250;
            airwing.Click += (s, a) => NativeCarrierSettings.Show(dialog, dataRoot);
            actions.Controls.Add(airwing);
            save.Click += (s, a) => {
                // Inverse of the earlier mapping: index 1 gives "CASE_I", index 2 gives "CASE_III"
                // and anything else gives "AUTO". The dialog closes with OK only after the save
                // succeeds, so a failure keeps it open with the message in the status line.
                try { var selected = recoveryCase.SelectedIndex == 1 ? "CASE_I" : (recoveryCase.SelectedIndex == 2 ? "CASE_III" : "AUTO");
                    SaveCarrierPlan(enabled.Checked, selected, nativeControl.Checked ? "NATIVE" : "COORDINATED", recoveryManagement.Checked);
                    Log("Carrier operations " + (enabled.Checked ? (nativeControl.Checked ? "linked to native DCS control." : "enabled using " + selected + " recovery selection.") : "disabled.") + " Changes apply on the next start.");
                    dialog.DialogResult = DialogResult.OK; dialog.Close(); }
                catch (IOException) { status.Text = "Carrier settings could not be saved. Stop any other ATLAS session using this data folder, then try again."; status.ForeColor = Color.LightSalmon; }
                catch (Exception ex) { status.Text = ex.Message; status.ForeColor = Color.LightSalmon; }
            };
            return dialog;
        }
        private void OpenCarrierSetup() {
            // Repeats SaveCarrierPlan's running check up front so the user gets a message instead
            // of a dialog whose save would fail.
            if (controller != null || listener != null || atisListener != null || busy) {
                MessageBox.Show(DialogOwner, "Stop ATLAS before changing carrier operations.", "Carrier operations"); return;
            }
            // An invalid station plan makes CarrierDialog throw before anything is shown. The
            // message is logged and displayed.
            try { using (var dialog = CarrierDialog()) GoldDialogs.ShowDialog(dialog, DialogOwner); }
            catch (Exception ex) { Log(ex.Message); MessageBox.Show(DialogOwner, ex.Message, "Carrier operations"); }
        }
        /// <summary>
        /// Output is redirected because Launch reads both streams asynchronously. Inherited
        /// variables such as ATLAS_FLY_SOLO are removed before being set conditionally, so a value
        /// from the desktop's own environment never passes through.
        /// </summary>
        private ProcessStartInfo Info(string file, string arguments, string work) {
            var info=new ProcessStartInfo(file,arguments){WorkingDirectory=work,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
            info.EnvironmentVariables.Remove("ATLAS_FLY_SOLO");
            // Fly-solo applies only to launches carrying a " --capture-dir " argument, and the
            // trimmed profile text is passed as the value.
            if (flySolo && arguments.Contains(" --capture-dir "))
                info.EnvironmentVariables["ATLAS_FLY_SOLO"] = dcsProfile.Text.Trim();
            info.EnvironmentVariables["ATLAS_DATA_DIR"]=dataRoot;
            info.EnvironmentVariables["ATLAS_AIRSPACE_MODE"]=airspaceMode.SelectedIndex==1?"CLASS_D":"REALISTIC";
            info.EnvironmentVariables["ATLAS_RADIO_IDENTITY"]="TACTICAL";
            var identityPath=Path.Combine(dataRoot,"desktop-settings.json");
            if(File.Exists(identityPath)){
                var identity=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(identityPath));
                // The radio identity stays "TACTICAL" unless desktop-settings.json holds exactly
                // "USERNAME".
                object value; if(identity!=null && identity.TryGetValue("radioIdentity",out value) && Convert.ToString(value)=="USERNAME")
                    info.EnvironmentVariables["ATLAS_RADIO_IDENTITY"]="USERNAME";
            }
            // Every call to Info also syncs the radio advertisement with the current server text
            // and radio port, before the map port is set.
            RadioAdvertisement.Sync(dataRoot,server.Text.Trim(),radioPort);
            info.EnvironmentVariables["ATLAS_MAP_PORT"]=mapPort.ToString();
            string jtacPath = Path.Combine(dataRoot, "jtac-owner.json");
            if (File.Exists(jtacPath)) {
                var jtac=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(jtacPath));
                if(jtac.ContainsKey("key")) info.EnvironmentVariables["ATLAS_JTAC_KEY"]=Convert.ToString(jtac["key"]);
            }
            if(!string.IsNullOrWhiteSpace(dcsInstallRoot))info.EnvironmentVariables["DCS_INSTALL_ROOT"]=dcsInstallRoot;
            info.EnvironmentVariables["PYTHONDONTWRITEBYTECODE"]="1";
            // The bundled Python home, no user site-packages, UTF-8 mode and the offline model
            // cache flags keep the child on files under root. The listener folder is placed ahead
            // of the inherited PATH.
            info.EnvironmentVariables["PYTHONHOME"]=Path.Combine(root,"python");
            info.EnvironmentVariables["PYTHONNOUSERSITE"]="1";
            info.EnvironmentVariables["PYTHONUTF8"]="1";
            info.EnvironmentVariables["HF_HOME"]=Path.Combine(root,"models");
            info.EnvironmentVariables["HF_HUB_OFFLINE"]="1";
            info.EnvironmentVariables["TRANSFORMERS_OFFLINE"]="1";
            info.EnvironmentVariables["ATLAS_VOICE_CACHE"]=Path.Combine(dataRoot,"runtime","voice-cache");
            info.EnvironmentVariables["ATLAS_VOICE_PROVIDER"]="pocket";
            info.EnvironmentVariables["PATH"]=Path.Combine(root,"listener")+";"+Environment.GetEnvironmentVariable("PATH");
            info.EnvironmentVariables.Remove("ATLAS_SRS_EAM_PASSWORD");
            // The recovery key is cleared first, so a child only ever sees the key from
            // carrier-recovery-owner.json, the same one ConfigureCarrierRecovery writes into the
            // policy.
            info.EnvironmentVariables.Remove("ATLAS_CARRIER_RECOVERY_KEY");
            var recoveryOwner=Path.Combine(dataRoot,"carrier-recovery-owner.json");
            if(File.Exists(recoveryOwner)){
                var owner=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(recoveryOwner));
                if(owner.ContainsKey("key"))info.EnvironmentVariables["ATLAS_CARRIER_RECOVERY_KEY"]=Convert.ToString(owner["key"]);
            }
            info.EnvironmentVariables.Remove("ATLAS_GEMINI_API_KEY");
            info.EnvironmentVariables.Remove("ATLAS_GEMINI_CONSENT");
            info.EnvironmentVariables.Remove("ATLAS_CLOUD_BETA_AUTH");
            // Only the bundled interpreter started with a capture directory is passed to
            // CloudVoiceSettings.AttachController. Every other launch leaves the three cloud
            // variables removed just above.
            if (string.Equals(file, Path.Combine(root, "python", "python.exe"),
                    StringComparison.OrdinalIgnoreCase) &&
                    arguments.Contains(" --capture-dir ")) {
                WithVoice(() => { CloudVoiceSettings.AttachController(info); return true; });
            }
            info.EnvironmentVariables.Remove("ATLAS_TEST27_STREAM");
            return info;
        }
        /// <summary>
        /// One handler serves stdout and stderr. A null Data marks the end of a stream and is
        /// ignored. Appends are serialised on logLock because both streams raise events on
        /// background threads. A failed log write is reported, and the line still reaches Log.
        /// </summary>
        private Process Launch(ProcessStartInfo info, string name) {
            Directory.CreateDirectory(Path.Combine(dataRoot,"runtime","logs"));
            var process=new Process{StartInfo=info};
            DataReceivedEventHandler read=(sender,args)=>{
                if(args.Data==null)return; var line="["+name+"] "+args.Data;
                try { lock(logLock)File.AppendAllText(Path.Combine(dataRoot,"runtime","logs",name+".log"),line+Environment.NewLine); }
                catch(IOException ex) { Log("Log file write failed: "+ex.Message); }
                Log(line);
            };
            // Once Start has given the child its environment, the three cloud variables are
            // removed from the reusable start info. The process is registered with job before its
            // streams begin to be read.
            process.OutputDataReceived+=read; process.ErrorDataReceived+=read; process.Start(); info.EnvironmentVariables.Remove("ATLAS_GEMINI_API_KEY"); info.EnvironmentVariables.Remove("ATLAS_GEMINI_CONSENT"); info.EnvironmentVariables.Remove("ATLAS_CLOUD_BETA_AUTH"); job.Add(process); process.BeginOutputReadLine(); process.BeginErrorReadLine(); return process;
        }
        private void ControlsFor(bool running, bool working) {
            // Start is usable only when idle. Stop stays enabled whenever the session is running,
            // even while work is in progress.
            start.Enabled=!running && !working; stop.Enabled=running;
            start.Text=running?"ATLAS RUNNING":"START ATLAS";
            start.BackColor = running ? Color.FromArgb(25, 132, 76) : Color.FromArgb(20, 50, 106);
            start.FlatAppearance.BorderColor = running ? Color.FromArgb(105,217,154) : Color.FromArgb(65,101,162);
            setupStart.Running = running; setupStart.Enabled = !working;
            check.Enabled=!running && !working;
            server.Enabled=password.Enabled=voice.Enabled=!running && !working;
            coalition.Enabled=telemetryPort.Enabled=dcsProfile.Enabled=!running && !working;
            // Carrier setup is locked under the same condition that OpenCarrierSetup and
            // SaveCarrierPlan enforce.
            carrierSetup.Enabled=!running && !working;
        }
        private void OpenNevadaLicense() {
            // A static information dialog with a single close button. Nothing is read or saved.
            using (var dialog=new Form{Text="ATLAS - Free Nevada access",Width=650,Height=430,StartPosition=FormStartPosition.CenterParent,BackColor=BackColor,ForeColor=ForeColor}) {
                var layout=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(24),AutoScroll=true};
                dialog.Controls.Add(layout);
                layout.Controls.Add(Copy("Nevada host access is free for everyone. No Patreon membership, licence, activation code or licence-service connection is required. Donations are optional.",12,ForeColor,85));
                layout.Controls.Add(Copy("Experimental Nevada taxi routing and Tonopah Test Range to Nellis VMC test journey. No runway crossings/backtracks or published instrument approach are implied. This is NOT the DCS Nevada terrain; the host needs that terrain separately.",11,ForeColor,85));
                layout.Controls.Add(Copy("Free access does not remove terrain/routing checks or complete unfinished procedures. Local speech is included. Optional Gemini speech needs the host's own key, Internet and available Google quota.",11,ForeColor,75));
                var close = MakeButton("Close"); close.Width=310; close.Click += delegate { dialog.Close(); }; layout.Controls.Add(close);
                GoldDialogs.ShowDialog(dialog, DialogOwner);
            }
        }
    }
}
