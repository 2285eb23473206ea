/*
 * Builds and runs the modal Fly Solo setup dialog for ControlWindow, plus the helpers it uses to
 * install DCS-side pieces and launch companion programs. OpenFlySolo loads saved settings from
 * fly-solo.json, fills the dialog's rows, and lets the user capture three push-to-talk bindings by
 * polling pressed buttons on a timer. Start Fly Solo validates the choices, then runs the cockpit
 * installer, the telemetry hook installer and the hook file copies in that order. Only after all
 * three succeed does it write the settings and set flySolo. While flySolo is set, the same timer
 * shows the teammate radio status from a runtime state file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using NAudio.Wave;

namespace AtlasDesktop {
    public partial class ControlWindow : Form {
        string assets { get { return Path.Combine(root, "assets"); } }
        string app { get { return Path.Combine(root, "app"); } }
        string JsonPath(string name) { return Path.Combine(dataRoot, name); }
        /// <summary>
        /// An empty or whitespace-only profile box falls back to the per-user Saved Games\DCS
        /// folder.
        /// </summary>
        string DcsProfilePath() {
            return dcsProfile.Text.Trim().Length > 0 ? dcsProfile.Text.Trim() : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Saved Games", "DCS");
        }
        Control Tile(string title, string detail, string image, EventHandler click) {
            var tile = new System.Windows.Forms.Button { Text = title + Environment.NewLine + detail, TextAlign = ContentAlignment.MiddleLeft, TextImageRelation = TextImageRelation.ImageBeforeText, ImageAlign = ContentAlignment.MiddleLeft, Height = 64, FlatStyle = FlatStyle.Flat };
            // Scaling into a new Bitmap inside the using block means the tile keeps only the 40x40
            // copy, and the handle on the image file is released when source is disposed.
            if (File.Exists(image)) using (var source = Image.FromFile(image)) tile.Image = new Bitmap(source, new Size(40, 40));
            tile.Click += click;
            return tile;
        }
        void Launch(string program, string arguments) {
            // Program paths are resolved against root, and root is also the working directory, so
            // launched tools see the same relative layout as this app.
            Process.Start(new ProcessStartInfo(Path.Combine(root, program), arguments) { UseShellExecute = true, WorkingDirectory = root });
        }
        async Task PrepareSoloTelemetry(string profile) {
            // Skips all work when the hook is already current, so the DCS-running check below only
            // blocks first installs or stale ones.
            if (SoloTelemetryCurrent(profile)) return;
            if (Process.GetProcessesByName("DCS").Length > 0) throw new Exception("Close DCS once and press Start Fly Solo to install the ATLAS telemetry hook.");
            using (Process setup = Process.Start(Info("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File " + Quote(Path.Combine(root, "Setup-DCS.ps1")) + " -Mode FullClient -Profile " + Quote(profile), root))) {
                // Both streams are drained concurrently before WaitForExit, so a child that fills
                // one pipe cannot stall while the other is read.
                Task<string> error = setup.StandardError.ReadToEndAsync(), output = setup.StandardOutput.ReadToEndAsync();
                await Task.WhenAll(error, output);
                setup.WaitForExit();
                // A zero exit code is not enough: the hook must also check as current afterwards,
                // otherwise stderr is reported.
                if (setup.ExitCode != 0 || !SoloTelemetryCurrent(profile)) throw new Exception("Telemetry setup failed. " + error.Result);
            }
        }
        /// <summary>
        /// Here the assets parameter shadows the assets property; the caller passes the fly-solo
        /// source folder, and the script is looked up and run there.
        /// </summary>
        async Task PrepareSoloCockpit(string assets, string installPath) {
            string arguments = "-NoProfile -ExecutionPolicy Bypass -File " + Quote(Path.Combine(assets, "Setup-SoloCockpit.ps1"));
            if (!string.IsNullOrWhiteSpace(installPath)) arguments += " -DCSPath " + Quote(installPath);
            using (Process check = Process.Start(Info("powershell.exe", arguments + " -CheckOnly", assets))) {
                Task<string> error = check.StandardError.ReadToEndAsync(), output = check.StandardOutput.ReadToEndAsync();
                await Task.WhenAll(error, output);
                check.WaitForExit();
                // Exit code 0 from the -CheckOnly run means nothing to install and 3 means an
                // install is needed; any other code fails with the script's stderr.
                if (check.ExitCode == 0) return;
                if (check.ExitCode != 3) throw new Exception(error.Result);
            }
            if (Process.GetProcessesByName("DCS").Length > 0) throw new Exception("Close DCS once so Fly Solo can install the cockpit controls.");
            ProcessStartInfo install = new ProcessStartInfo("powershell.exe", arguments);
            // The real install runs elevated through the shell's runas verb, so no streams are
            // redirected and only the exit code reports the outcome.
            install.UseShellExecute = true; install.Verb = "runas"; install.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process setup = Process.Start(install)) {
                // Waiting on a pool thread keeps the dialog responsive while the elevated
                // installer runs.
                await Task.Run(() => setup.WaitForExit());
                if (setup.ExitCode != 0) throw new IOException("DCS cockpit bridge installation failed.");
            }
        }
        async void OpenFlySolo() {
            // When Fly Solo is already active, this entry point acts as a stop toggle and no
            // dialog is shown.
            if (flySolo) {
                StopServices("Stopped"); return;
            }
            var cfg = JsonPath("fly-solo.json");
            var ser = new JavaScriptSerializer();
            var old = File.Exists(cfg) ? ser.Deserialize<Dictionary<string,object>>(File.ReadAllText(cfg)) : new Dictionary<string,object>();
            // mics lines up index for index with the mic combo items: -1 for the default entry,
            // then for each device i the value i and then i+1000 for its low-gain entry. For
            // example, device 1 low gain sits at index 4 with value 1001.
            var mics = new List<int>(); mics.Add(-1);
            for (int i=0;i<WaveIn.DeviceCount;i++) { mics.Add(i); mics.Add(i+1000);} 
            var outputs = new List<int>(); outputs.Add(-1);
            for (int i=0;i<WaveOut.DeviceCount;i++) outputs.Add(i);
            // A missing or null saved value maps to -1, which selects the default entry.
            int selectedMic = old.ContainsKey("mic") && old["mic"] != null ? Convert.ToInt32(old["mic"]) : -1;
            int selectedOutput = old.ContainsKey("output") && old["output"] != null ? Convert.ToInt32(old["output"]) : -1;
            var binds = new string[] {"F9","F10","F11"};
            // voiceKeys overwrites the three defaults. An older single voiceKey setting only
            // replaces the COMM 1 slot.
            if (old.ContainsKey("voiceKeys")) {
                Array.Copy((object[])old["voiceKeys"], binds, 3);
            } else if (old.ContainsKey("voiceKey")) {
                binds[0] = Convert.ToString(old["voiceKey"]);
            }
            var f = new Form { Text="Fly to ATLAS Tower", Size=new Size(760,720), MinimumSize=new Size(700,560), FormBorderStyle=FormBorderStyle.FixedDialog, MaximizeBox=false, StartPosition=FormStartPosition.CenterParent };
            var layout = new System.Windows.Forms.TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=2, Padding=new Padding(28,18,28,20), AutoScroll=true, BackColor=Color.White };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            f.Controls.Add(layout);
            Action<string, Control> addRow = (label, control) => {
                // Each row takes the next free TableLayoutPanel row, with the label in column 0
                // and the control stretched across column 1.
                layout.RowCount++; int row = layout.RowCount - 1;
                layout.Controls.Add(new System.Windows.Forms.Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
                control.Dock = DockStyle.Fill; control.Margin = new Padding(0, 6, 0, 12); control.MinimumSize = new Size(0, 34);
                layout.Controls.Add(control, 1, row);
            };
            // A header uses two rows, a heading and a description, each spanning both columns.
            Action<string, string> header = (title, description) => {
                layout.RowCount++; int row = layout.RowCount - 1;
                var heading = new System.Windows.Forms.Label { Text = title, Font = new Font("Segoe UI", 17, FontStyle.Bold), AutoSize = true, Margin = new Padding(0, 12, 0, 6) };
                layout.Controls.Add(heading, 0, row); layout.SetColumnSpan(heading, 2);
                layout.RowCount++; row = layout.RowCount - 1;
                var copy = new System.Windows.Forms.Label { Text = description, AutoSize = true, MaximumSize = new Size(650, 0), ForeColor = Color.FromArgb(100, 96, 84), Margin = new Padding(0, 0, 0, 16) };
                layout.Controls.Add(copy, 0, row); layout.SetColumnSpan(copy, 2);
            };
            header("DCS instance", "Use the DCS instance where it is 13:00 on a Blue trainer. ATLAS-1 can negotiate carrier handoff from the platform when its Blue radio presets are tuned.");
            var profile = new TextBox { Text=old.ContainsKey("profile") ? Convert.ToString(old["profile"]) : DcsProfilePath(), Dock=DockStyle.Fill, ReadOnly=true, BackColor=Color.White };
            var callsignBox = new TextBox { Text=old.ContainsKey("callsign") ? Convert.ToString(old["callsign"]) : "Darkstar1-1", Dock=DockStyle.Fill };
            var mic = new ComboBox { DropDownStyle=ComboBoxStyle.DropDownList };
            mic.Items.Add("Default Windows microphone");
            for (int i=0;i<WaveIn.DeviceCount;i++) { var c=WaveIn.GetCapabilities(i); mic.Items.Add(i + "000  " + c.ProductName); mic.Items.Add(i + "000  " + c.ProductName + " (low gain)"); }
            // Picks the combo index whose mics value equals the saved one. If nothing matches, the
            // index stays -1 and the next line falls back to the default entry.
            foreach(int value in mics) if(value==selectedMic) mic.SelectedIndex=mics.IndexOf(value);
            if(mic.SelectedIndex<0) mic.SelectedIndex=0;
            var output = new ComboBox { DropDownStyle=ComboBoxStyle.DropDownList }; output.Items.Add("Default Windows output");
            for(int i=0;i<WaveOut.DeviceCount;i++) { output.Items.Add(i + "  " + WaveOut.GetCapabilities(i).ProductName); }
            // Same matching as the mic list, except outputs has one entry per device, so index i+1
            // holds device i.
            foreach(int value in outputs) if(value==selectedOutput) output.SelectedIndex=outputs.IndexOf(value);
            if(output.SelectedIndex<0) output.SelectedIndex=0;
            // binding is the key slot being captured, or -1 when idle. previouslyDown is the
            // button set seen on the last poll.
            int binding = -1; HashSet<string> previouslyDown = null;
            var keys = new System.Windows.Forms.Button[3];
            for (int i=0;i<keys.Length;i++) {
                int index = i;
                keys[index] = new System.Windows.Forms.Button { Text=BindingLabel(binds[index]) };
                // Taking a snapshot of the buttons already down when capture starts gives the
                // timer a baseline to compare against, so buttons held at that moment are not
                // simply taken.
                keys[index].Click += delegate { binding=index; previouslyDown=SoloButtons(); keys[index].Text="Release, then press a key or HOTAS button"; };
            }
            header("ATLAS communication", "Press an active button to start recording and release it to send. ATLAS informs you verbally when a switch changes, its radio call pulses briefly and fades, and nothing is written to the DCS chat log.");
            addRow("COMM 1 button", keys[0]);
            addRow("COMM 2 button", keys[1]);
            addRow("Jester intercom", keys[2]);
            addRow("ATLAS voice", mic); addRow("ATLAS audio output", output);
            var cue = new CheckBox { Text="Show a brief radio call pulse in DCS", AutoSize=true, Checked=(old.ContainsKey("cue") ? Convert.ToBoolean(old["cue"]) : true), Margin=new Padding(0,10,0,12) };
            addRow("Cockpit radio call", cue);
            // These row indexes are filled in after the toggle handler is created. The handler
            // reads them only on click, by which time they hold the real rows.
            int profileRow = -1; int callsignRow = -1;
            var advanced = new System.Windows.Forms.Button { Text="▸ DCS setup", Width=170, Height=36 };
            // Shows or hides the profile and callsign controls together with their column-0
            // labels, and flips the arrow in the button text.
            advanced.Click += delegate { bool show=!profile.Visible; profile.Visible=callsignBox.Visible=show; layout.GetControlFromPosition(0,profileRow).Visible=show; layout.GetControlFromPosition(0,callsignRow).Visible=show; advanced.Text=show ? "▾ DCS setup" : "▸ DCS setup"; };
            addRow("", advanced);
            // The row index is read before addRow increments RowCount, so it equals the row that
            // addRow fills.
            profileRow = layout.RowCount; addRow("Selected profile", profile); profile.Visible=false; layout.GetControlFromPosition(0,profileRow).Visible=false;
            callsignRow = layout.RowCount; addRow("Player callsign", callsignBox); callsignBox.Visible=false; layout.GetControlFromPosition(0,callsignRow).Visible=false;
            header("Pilot-to-pilot check", "Use this when your callsign is in the Darkstar UFC list. Keep the same COMM channel set on both aircraft; joining your jet gives ATLAS the live tuned channels automatically.");
            var state = new TextBox { Text="Initializing…", Multiline=true, ReadOnly=true, Height=64, BackColor=Color.White };
            addRow("Teammate status", state);
            header("Supporting tools", "Simulator and Tower remain available for longer training sessions.");
            addRow("ATLAS Simulator", Tile("ATLAS Simulator", "Practice missions and readiness reports.", Path.Combine(assets,"atlas_logo_cockpit_transparent.png"), delegate {Launch("ATLAS-Simulator.exe","");}));
            addRow("ATLAS Tower", Tile("ATLAS Tower", "Live assistant behind the fullscreen overlay.", Path.Combine(app,"system","ATLAS.ico"), delegate {Launch("ATLAS.exe","");}));
            var startSolo = new System.Windows.Forms.Button { Text="Start Fly Solo", Width=130, Height=38, BackColor = Color.FromArgb(35, 86, 133), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            // The timer ticks every 100 ms. ticks starts at -1 so the first tick has ticks at 0
            // and reads status at once.
            var clock = new Timer(); clock.Interval=100; int ticks=-1;
            clock.Tick += delegate {
                // While a slot is capturing, each tick passes the current and previous button sets
                // to NewSoloBinding and then rolls the snapshot forward. The first non-null result
                // becomes that slot's binding and ends capture.
                if(binding>=0) { var down=SoloButtons(); string capture=NewSoloBinding(down, previouslyDown); previouslyDown=down; if(capture!=null){binds[binding]=capture; keys[binding].Text=BindingLabel(capture); binding=-1;} }
                // Status is read every tenth tick, about once a second, and only while Fly Solo
                // runs. IO and argument errors from a missing, locked or unparsable file leave the
                // previous text in place.
                ticks++; if(ticks%10==0 && flySolo) { try { var r = ser.Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(dataRoot,"runtime","state","fly-solo-radio.json"))); state.Text = Convert.ToString(r["status"])+"   "+r["callsign"]+Environment.NewLine+"Heard: "+r["heard"]+Environment.NewLine+"ATLAS: "+r["reply"]+Environment.NewLine+r["suggestion"]; } catch(IOException) {} catch(ArgumentException) {} }
            };
            // The timer is not a child control, so it is disposed explicitly when the dialog
            // closes to stop polling.
            f.FormClosed += delegate { clock.Dispose(); };
            clock.Start();
            startSolo.Click += async delegate {
            // While Fly Solo is running, the start button stops the services and closes the
            // dialog.
            if(flySolo) { StopServices("Stopped"); f.Close(); return;}
            try {
                // The three bindings go into a set, so any duplicate drops the count below 3. For
                // example, F9, F9, F11 gives 2.
                if(new HashSet<string>(binds).Count!=3) throw new Exception("Choose different push-to-talk buttons for COMM 1, COMM 2 and Jester intercom.");
                string user = Path.GetFullPath(profile.Text);
                // The presence of Config\options.lua is the test that the chosen folder is a DCS
                // Saved Games profile.
                if(!File.Exists(Path.Combine(user,"Config","options.lua"))) throw new Exception("Choose the Saved Games folder used by your DCS client.");
                if(coalition.Text!="BLUE") throw new Exception("Select a BLUE instance for Fly Solo.");
                string scripts = Path.Combine(user,"Scripts"); string src = Path.Combine(root,"app","dcs","fly-solo");
                // Maps each source file name in app\dcs\fly-solo to its destination: the Lua hooks
                // go under Scripts\Hooks, the cue dialog and backdrop under Scripts\ATLAS\FlySolo.
                var hooks = new Dictionary<string,string> { {"atlas_fly_solo.lua", Path.Combine(scripts,"Hooks","atlas_fly_solo.lua")}, {"atlas_solo_cue.lua", Path.Combine(scripts,"Hooks","atlas_solo_cue.lua")} };
                foreach (string cueFile in new[]{"ATLASReplyCue.dlg","ATLASReplyCue-Backdrop.png"}) hooks[cueFile]=Path.Combine(scripts,"ATLAS","FlySolo",cueFile);
                foreach(KeyValuePair<string,string> pair in hooks) {
                    // The first missing or byte-different destination is enough to need a copy. If
                    // DCS is running the start is refused, otherwise the loop stops early because
                    // one difference settles it.
                    if(!File.Exists(pair.Value) || !File.ReadAllBytes(pair.Value).SequenceEqual(File.ReadAllBytes(Path.Combine(src,pair.Key)))) {
                        if(Process.GetProcessesByName("DCS").Length>0) throw new Exception("Close DCS once so Fly Solo can install its cockpit hooks. Then click Start Fly Solo before reopening DCS.");
                        break;
                    }
                }
                // The button is disabled across the awaits so a second click cannot start
                // overlapping installs. The saved game value is passed as the DCS install path,
                // and empty means none.
                startSolo.Enabled=false; await PrepareSoloCockpit(src, old.ContainsKey("game") ? Convert.ToString(old["game"]) : ""); await PrepareSoloTelemetry(user);
                // Hooks are copied only after both installers succeed. The flag passed to SoloCopy
                // is true for the .lua files only.
                foreach(KeyValuePair<string,string> pair in hooks) SoloCopy(Path.Combine(src,pair.Key),pair.Value,pair.Key.EndsWith(".lua"));
                dcsProfile.Text=user; Directory.CreateDirectory(dataRoot);
                // Settings are written only after every install step succeeds. The default mic and
                // output are stored as null, and the other choices as the mics/outputs values at
                // the selected index, so the lookups at load time find them again.
                File.WriteAllText(cfg, ser.Serialize(new { callsign=callsignBox.Text.Trim(), voiceKeys=binds, mic=(mic.SelectedIndex==0?(int?)null:mics[mic.SelectedIndex]), output=(output.SelectedIndex==0?(int?)null:outputs[output.SelectedIndex]), cue=cue.Checked }));
                flySolo=true; f.Close();
            } catch(Exception ex) { startSolo.Enabled=true; MessageBox.Show(f, ex.Message, "Fly Solo"); }
            };
            var bottom = new System.Windows.Forms.Panel { Dock=DockStyle.Bottom, Height=76, BackColor = Color.FromArgb(241, 238, 229) };
            var cancel = new System.Windows.Forms.Button { Text="Cancel", Width=120, Height=38, Left=492, Top=18, BackColor = Color.White, ForeColor = Color.FromArgb(42, 44, 48), FlatStyle = FlatStyle.Flat }; cancel.Click += delegate { f.Close(); };
            // The bottom buttons use fixed pixel positions, with Start to the right of Cancel.
            startSolo.Left=628; startSolo.Top=18;
            bottom.Controls.Add(cancel); bottom.Controls.Add(startSolo);
            // Enter triggers Start Fly Solo and Escape triggers Cancel.
            f.Controls.Add(bottom); f.AcceptButton=startSolo; f.CancelButton=cancel;
            // ShowDialog blocks until the dialog closes, and the using block then disposes the
            // form and its controls.
            using (f) f.ShowDialog(this);
        }
    }
}
