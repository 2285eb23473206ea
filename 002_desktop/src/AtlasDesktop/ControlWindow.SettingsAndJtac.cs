/*
 * Loads and migrates a session's saved settings, and writes each session's telemetry targets and
 * JTAC policy into the selected Saved Games profile. LoadSettings fills the form from
 * desktop-settings.json, and EamPassword and RequiredEamPassword read the stored credential back.
 * EnsureLocalSrs makes sure a local radio server executable exists before a local session starts.
 * SaveJtacPlan edits station-frequencies.json, which ConfigureJtac later reads when
 * ConfigureTelemetry runs under a file lock and a named mutex. Every JSON write goes through a
 * temp file that is then moved or replaced over the target, so a half-written file never takes the
 * target's place.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Web;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace AtlasDesktop {
    public partial class ControlWindow : Form {
        void LoadSettings() {
            // The flag stays true for the whole load, including the early return and any
            // exception, because finally clears it.
            loadingSettings=true;
            try {
                var file=Path.Combine(dataRoot,"desktop-settings.json");
                if(!File.Exists(file))return;
                var serializer=new JavaScriptSerializer();
                var saved=serializer.Deserialize<Dictionary<string,object>>(File.ReadAllText(file));
                var migrationMessages=new List<string>();
                // When migration reports any change, the migrated dictionary is written back
                // through a temp file and File.Replace before any value is read, so the next start
                // sees the migrated form.
                saved=MigrateDesktopSettings(saved,migrationMessages);
                if(migrationMessages.Count>0){
                    var tempSettings=file+".tmp";
                    File.WriteAllText(tempSettings,serializer.Serialize(saved),new UTF8Encoding(false));
                    File.Replace(tempSettings,file,null);
                    foreach(var message in migrationMessages)Log("Settings migration: "+message);
                }
                // Any exception from here on is caught and logged below, so the fields assigned
                // before a failing key keep their new values and the rest keep their old ones.
                voiceProvider=Convert.ToString(saved["voiceProvider"]);
                // The value CLASS_D selects index 1, and any other value, including an empty one,
                // selects index 0.
                airspaceMode.SelectedIndex=Convert.ToString(saved["airportProcedureMode"])=="CLASS_D"?1:0;
                andersenSfoUnits.Text=saved.ContainsKey("andersenSfoUnits")?Convert.ToString(saved["andersenSfoUnits"]):"";
                if(saved.ContainsKey("server"))server.Text=(string)saved["server"];
                if(saved.ContainsKey("voice"))voice.Checked=(bool)saved["voice"];
                if(saved.ContainsKey("videoPlayback"))videoPlayback.Checked=(bool)saved["videoPlayback"];
                // Only the exact text RED selects RED, and every other stored value falls back to
                // BLUE.
                if(saved.ContainsKey("coalition"))coalition.SelectedItem=Convert.ToString(saved["coalition"])=="RED"?"RED":"BLUE";
                if(saved.ContainsKey("telemetryPort"))telemetryPort.Value=Convert.ToInt32(saved["telemetryPort"]);
                // The defaults 9098 and 8765 are what the two ports receive from
                // InstanceStore.Port when it does not take them from the saved map.
                radioPort=InstanceStore.Port(saved,"radioPort",9098);mapPort=InstanceStore.Port(saved,"mapPort",8765);
                if(saved.ContainsKey("dcsProfile"))dcsProfile.Text=Convert.ToString(saved["dcsProfile"]);
                if(saved.ContainsKey("dcsInstallRoot")){dcsInstallRoot=Convert.ToString(saved["dcsInstallRoot"]);dcsInstallFolder.Text=dcsInstallRoot;}
                if(saved.ContainsKey("boundProfile"))boundProfile=Convert.ToString(saved["boundProfile"]);
                // If NormalizeMode returns SINGLE_PLAYER, index 0 is chosen, and any other result
                // chooses index 1, the multiplayer entry.
                if(saved.ContainsKey("sessionMode"))sessionMode.SelectedIndex=SrsServerSetup.NormalizeMode(saved["sessionMode"])=="SINGLE_PLAYER"?0:1;
                if(saved.ContainsKey("srsServerExecutable"))srsServerExecutable=Convert.ToString(saved["srsServerExecutable"]);
                if(saved.ContainsKey("autoSrs"))autoSrs.Checked=Convert.ToBoolean(saved["autoSrs"]);
                // The checkbox is forced on whatever was saved.
                rememberEam.Checked=true;
                // A missing stored credential becomes an empty string with version 0, which
                // EamPassword treats as having no saved password.
                protectedEam=saved.ContainsKey("protectedEam")?Convert.ToString(saved["protectedEam"]):"";
                protectedEamVersion=saved.ContainsKey("protectedEamVersion")?Convert.ToInt32(saved["protectedEamVersion"]):0;
                protectedEamServer=saved.ContainsKey("protectedEamServer")?Convert.ToString(saved["protectedEamServer"]):"";
                protectedEamCoalition=saved.ContainsKey("protectedEamCoalition")?Convert.ToString(saved["protectedEamCoalition"]):"";
            }catch(Exception ex){Log("Settings could not be loaded: "+ex.Message);}
            finally{loadingSettings=false;}
        }
        /// <summary>
        /// A password typed into the form always wins over the stored one, and an empty result
        /// means no password is available.
        /// </summary>
        string EamPassword(){
            if(password.Text.Length>0)return password.Text;
            if(protectedEam.Length==0)return "";
            // Credentials at or above CurrentEamCredentialVersion are unprotected with
            // EamBinding() as the second argument. Older ones are unlocked only when the saved
            // server and coalition match the current form, using "server|coalition" instead.
            if(protectedEamVersion>=CurrentEamCredentialVersion)return WindowsSecret.Unprotect(protectedEam,EamBinding());
            if(protectedEamServer==server.Text.Trim().ToLowerInvariant() && protectedEamCoalition==coalition.Text)
                return WindowsSecret.Unprotect(protectedEam,protectedEamServer+"|"+protectedEamCoalition);
            return "";
        }
        /// <summary>
        /// Only MULTIPLAYER mode rejects a blank or whitespace password. Single-player mode passes
        /// an empty string through.
        /// </summary>
        string RequiredEamPassword(){
            var enteredPassword=EamPassword();
            if(SelectedSessionMode()=="MULTIPLAYER" && string.IsNullOrWhiteSpace(enteredPassword))
                throw new InvalidOperationException("Enter an EAM password for this Multiplayer instance. ATLAS saves it encrypted for this Windows account and does not share it with other instances.");
            return enteredPassword;
        }
        /// <summary>
        /// Collects the top-level dcs_saved_games path and the one from each installations row,
        /// removing duplicates without regard to case. It keeps only the paths where
        /// Scripts\ATLAS\telemetry_targets.lua exists, so profiles without the integration
        /// installed are dropped.
        /// </summary>
        internal static List<string> IntegratedSetupProfiles(string json){
            var serializer=new JavaScriptSerializer();
            var installation=serializer.Deserialize<Dictionary<string,object>>(json);
            var candidates=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            object value;
            if(installation.TryGetValue("dcs_saved_games",out value))candidates.Add(Convert.ToString(value));
            var installations=installation.TryGetValue("installations",out value)?value as IEnumerable:null;
            // The string check is needed because a string is itself IEnumerable and would
            // otherwise be walked one character at a time.
            if(installations!=null && !(installations is string))
                foreach(var item in installations){
                    var row=item as Dictionary<string,object>;
                    if(row!=null && row.ContainsKey("dcs_saved_games"))candidates.Add(Convert.ToString(row["dcs_saved_games"]));
                }
            return candidates.Where(p=>!String.IsNullOrWhiteSpace(p) && File.Exists(Path.Combine(p,"Scripts","ATLAS","telemetry_targets.lua"))).ToList();
        }
        void DiscoverSetupDefaults(){
            // Runs only when no workspace is open and no profile has been chosen, so it never
            // overwrites a user's choice.
            if(workspace==null && string.IsNullOrWhiteSpace(dcsProfile.Text)){
                try{
                    var installationFile=Path.Combine(baseDataRoot,"installation.json");
                    var profiles=IntegratedSetupProfiles(File.ReadAllText(installationFile));
                    // Exactly one match fills the profile field. Several matches only set a
                    // message asking the user to pick. Zero matches change nothing.
                    if(profiles.Count==1){dcsProfile.Text=profiles[0];setupMessage="DCS profile found. Check the SRS address, then Start ATLAS.";}
                    else if(profiles.Count>1)setupMessage="Choose which installed DCS profile this session will use under Advanced options.";
                }catch{}
            }
        }
        // The local SRS server needs its files: the managed copy shipped in srs\ or an installed SRS server.
        Dictionary<string,object> DependencySnapshot(){
            // The dependency counts as ready if either source exists: the srs\SRS-Server.exe file
            // under root, or a non-empty path from FindExecutable.
            bool ready=File.Exists(Path.Combine(root,"srs","SRS-Server.exe")) || SrsServerSetup.FindExecutable(srsServerExecutable).Length>0;
            return new Dictionary<string,object>{{"state",ready?"ready":"missing"},{"message",ready?"":"The local SRS server files are missing. Repair ATLAS, or enter your community's SRS address."}};
        }
        /// <summary>
        /// Windows 11 starts at OS build 22000, so this is true only for ARM64 machines on that
        /// build or later.
        /// </summary>
        static bool IsWindows11ARM(){ return RuntimeInformation.OSArchitecture==Architecture.Arm64 && Environment.OSVersion.Version.Build>=22000; }
        static bool LocalSrsEndpoint(string endpoint){ return System.Text.RegularExpressions.Regex.IsMatch(endpoint.Trim(),@"^(?:127\.0\.0\.1|localhost):\d{1,5}$",System.Text.RegularExpressions.RegexOptions.IgnoreCase); }
        async Task EnsureLocalSrs(){
            // Nothing is checked for remote endpoints or when automatic local start is off.
            if(!autoSrs.Checked || !LocalSrsEndpoint(server.Text))return;
            var ftDependency=DependencySnapshot();
            var win11ARM=IsWindows11ARM();
            // On Windows 11 ARM, missing server files do not stop the start; the method continues
            // to the optional checks below.
            if(Convert.ToString(ftDependency["state"])!="ready" && !win11ARM) throw new Exception(Convert.ToString(ftDependency["message"]));
            Log(win11ARM?"Checking the optional local SRS sidecar (Windows 11 ARM: local ATC remains available without native Fortitude).":"Checking local SRS...");
            var srsInstaller=new SrsInstaller(root,dataRoot);
            // The legacy runtime is migrated only when the installer has no state file yet.
            if(!File.Exists(srsInstaller.stateFile))srsInstaller.MigrateLegacyRuntime();
            var state=SrsServerSetup.ResolveLocal(Environment.SystemDirectory,server.Text,srsServerExecutable);
            // An already resolvable server ends the method early without any prompt.
            if(Convert.ToString(state["state"])=="ready"){
                Log("SRS server: "+state["path"]);
                return;
            }
            bool installed=false;
            // A pending update takes priority over a first install. Declining either prompt throws
            // OperationCanceledException, so the caller can tell a cancel from a failure.
            if(srsInstaller.UpdateNeeded()){
                if(MessageBox.Show(DialogOwner,"Update the bundled managed SRS server?","ATLAS",MessageBoxButtons.OKCancel,MessageBoxIcon.Information)!=DialogResult.OK)
                    throw new OperationCanceledException();
                installed=true;
            }
            else if((bool)state["canInstall"]){
                if(MessageBox.Show(DialogOwner,"Install the bundled managed SRS server for local ATLAS testing?","ATLAS",MessageBoxButtons.OKCancel,MessageBoxIcon.Information)!=DialogResult.OK)
                    throw new OperationCanceledException();
                installed=true;
            }
            if(installed){
                // Install and Locate run on a worker thread so the form stays responsive, and the
                // resulting path is kept in srsServerExecutable.
                var result=await Task.Run(()=>srsInstaller.Install(Environment.SystemDirectory));
                srsServerExecutable=Convert.ToString(result["path"]);
                Log("Installed "+result["path"]);
            }
            else{
                var result=await Task.Run(()=>srsInstaller.Locate(Environment.SystemDirectory,state));
                if(Convert.ToString(result["state"])!="ready")throw new Exception(Convert.ToString(result["message"]));
                srsServerExecutable=Convert.ToString(result["path"]);
                Log("SRS server: "+result["path"]);
            }
            // Resolving again after installing or locating confirms that the new path actually
            // works, and throws with the resolver's message if it does not.
            state=SrsServerSetup.ResolveLocal(Environment.SystemDirectory,server.Text,srsServerExecutable);
            if(Convert.ToString(state["state"])!="ready")
                throw new Exception(Convert.ToString(state["message"]));
        }
        /// <summary>
        /// Refuses to run while any controller or listener is alive or a start is in progress, so
        /// plan changes take effect only on the next start.
        /// </summary>
        void SaveJtacPlan(bool enabled,long frequency){
            if(controller!=null || listener!=null || atisListener!=null || busy)throw new Exception("Stop ATLAS before changing JTAC settings.");
            // The frequency is in hertz and must lie in 225.000 to 399.975 MHz on a 25 kHz grid.
            // For example, 249500000 % 25000 = 0 passes, while 249510000 leaves 10000 and is
            // rejected.
            if(frequency<225000000L || frequency>399975000L || frequency%25000L!=0L)throw new Exception("Choose a UHF AM frequency in 25 kHz steps.");
            var file=Path.Combine(dataRoot,"station-frequencies.json");var plan=ReadStationPlan();
            // Earlier JTAC and intercept rows are removed first, so the plan never holds more than
            // one JTAC row. Disabling JTAC also removes the intercept row.
            var services=PlanRows(plan,"services");services.RemoveAll(row=>Convert.ToString(row["airport_icao"])=="ATLAS_JTAC" || Convert.ToString(row["airport_icao"])=="ATLAS_INTERCEPT");
            if(enabled){
                // The requested frequency is compared with every facility frequency of the
                // airports and the remaining service rows, so a duplicate channel is refused.
                var rows=PlanRows(plan,"airports");rows.AddRange(services);foreach(var airport in rows)foreach(var value in ((Dictionary<string,object>)airport["facilities_hz"]).Values)if(Convert.ToInt64(value)==frequency)throw new Exception("That frequency is already assigned. Choose another JTAC channel.");
                if(frequency==248000000L)throw new Exception("248.000 AM belongs to Instructor.");
                services.Add(new Dictionary<string,object>{{"airport","Axeman"},{"airport_icao","ATLAS_JTAC"},{"callsigns",new[]{"Axeman","ATLAS JTAC","JTAC"}},{"facilities_hz",new Dictionary<string,object>{{"JTAC",frequency}}}});
            }
            // The frequency is stored even when JTAC is disabled, so the dialog shows it again,
            // and the intercept flag is always reset to false.
            plan["services"]=services;plan["jtac_enabled"]=enabled;plan["jtac_frequency_hz"]=frequency;plan["ai_intercept_enabled"]=false;
            WriteJsonAtomic(file,plan);
        }
        /// <summary>
        /// Claims JTAC in a profile with a 64-character lowercase hex key kept in jtac-owner.json.
        /// A policy in the profile that carries a different key counts as another session's. If
        /// JTAC is enabled this throws; if disabled it returns without touching that policy.
        /// </summary>
        void ConfigureJtac(string profile){
            // Only a stored boolean true enables JTAC; a missing key or a value of another type
            // counts as disabled.
            var plan=ReadStationPlan();bool enabled=plan.ContainsKey("jtac_enabled") && plan["jtac_enabled"] is bool && (bool)plan["jtac_enabled"];
            string owner=Path.Combine(dataRoot,"jtac-owner.json"), key="";
            var serializer=new JavaScriptSerializer();
            var ownership=File.Exists(owner)?serializer.Deserialize<Dictionary<string,object>>(File.ReadAllText(owner)):new Dictionary<string,object>();
            if(ownership.ContainsKey("key"))key=Convert.ToString(ownership["key"]);
            // A missing or malformed key is replaced with 32 random bytes. BitConverter gives
            // "AB-CD-..." form, so removing the dashes and lowercasing yields 64 hex characters
            // that pass the pattern next time.
            if(!Regex.IsMatch(key,"^[a-f0-9]{64}$")){var bytes=new byte[32];using(var random=RandomNumberGenerator.Create())random.GetBytes(bytes);key=BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant();}
            var policy=Path.Combine(profile,"Scripts","ATLAS",ScopedPolicy("jtac-policy"));
            if(File.Exists(policy)){
                var existing=serializer.Deserialize<Dictionary<string,object>>(File.ReadAllText(policy));
                if(existing.ContainsKey("key") && Convert.ToString(existing["key"])!=key){
                    if(enabled)throw new Exception("Another ATLAS session owns JTAC in this DCS profile. Disable it there first.");
                    return;
                }
            }
            // When this session was last bound to another profile, its policy there is switched
            // off, but only if it still carries this session's key.
            if(ownership.ContainsKey("profile") && !String.Equals(Convert.ToString(ownership["profile"]),profile,StringComparison.OrdinalIgnoreCase)){
                string other=Path.Combine(Convert.ToString(ownership["profile"]),"Scripts","ATLAS",ScopedPolicy("jtac-policy"));
                if(File.Exists(other)){var previous=serializer.Deserialize<Dictionary<string,object>>(File.ReadAllText(other));if(Convert.ToString(previous["key"])==key){previous["enabled"]=false;WriteJsonAtomic(other,previous);}}
            }
            // Ownership is saved before the policy is written, so the key stays fixed for later
            // runs.
            ownership["key"]=key;ownership["profile"]=profile;ownership["enabled"]=enabled;WriteJsonAtomic(owner,ownership);
            // Without a stored frequency, the policy gets 249500000 Hz, the same default the
            // dialog shows as 249.5. The coalition is written as 1 for RED and 2 otherwise.
            long frequency=plan.ContainsKey("jtac_frequency_hz")?Convert.ToInt64(plan["jtac_frequency_hz"]):249500000L;
            WriteJsonAtomic(policy,new Dictionary<string,object>{{"schema","atlas.jtac-policy.v1"},{"enabled",enabled},{"key",key},{"port",(int)telemetryPort.Value},{"coalition_id",coalition.Text=="RED"?1:2},{"frequency_hz",frequency}});
        }
        /// <summary>
        /// Builds the JTAC settings dialog from the current plan. The checkbox and frequency
        /// control are named so JtacSelfTest can find them with Controls.Find.
        /// </summary>
        Form JtacDialog(){
            var plan=ReadStationPlan();object o;
            var f=new Form{Text="ATLAS - JTAC air support",Size=new Size(740,560),MinimumSize=new Size(720,540),StartPosition=FormStartPosition.CenterParent,BackColor=BackColor,ForeColor=ForeColor};
            var p=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(24),AutoScroll=true};f.Controls.Add(p);
            p.Controls.Add(Copy("Axeman - JTAC air support",18,ForeColor,42));
            var enabled=new CheckBox{Name="JtacEnabled",Text="Enable ATLAS JTAC for this server session",AutoSize=true,Checked=plan.TryGetValue("jtac_enabled",out o)&&o is bool&&(bool)o};
            p.Controls.Add(enabled);
            p.Controls.Add(Copy("ATLAS uses live friendly ground units as observers, including helo-deployed teams. No mission edits, MOOSE or CTLD setup is required. The team must currently detect and see an enemy ground target.",11,ForeColor,85));
            p.Controls.Add(Copy("JTAC radio channel (UHF AM)",11,ForeColor,30));
            // The control works in MHz: a stored 249500000 Hz is shown as 249.5, and the 0.025
            // increment matches the 25 kHz grid enforced by SaveJtacPlan.
            var freq=new NumericUpDown{Name="JtacFrequency",Minimum=225,Maximum=399.975M,DecimalPlaces=3,Increment=25/1000M,Width=190,Value=plan.ContainsKey("jtac_frequency_hz")?Convert.ToDecimal(plan["jtac_frequency_hz"])/1000000M:249.5M};
            p.Controls.Add(freq);
            p.Controls.Add(Copy("On 249.000, tell Kristine 'available for CAS'. Weapons and minutes available are optional. Kristine vectors the closest available aircraft with confirmed CAS stores. Then contact Axeman here for tasking. Say 'unable CAS' to withdraw.",11,ForeColor,100));
            var save=MakeButton("Save JTAC settings");save.Width=250;save.BackColor=Color.FromArgb(54,116,232);p.Controls.Add(save);
            // The value is converted back to hertz (249.5 × 1000000 = 249500000). If validation
            // fails, the message is shown and the dialog stays open.
            save.Click+=delegate{try{SaveJtacPlan(enabled.Checked,(long)(freq.Value*1000000));Log("JTAC settings saved. Apply on next ATLAS start.");f.DialogResult=DialogResult.OK;f.Close();}catch(Exception ex){MessageBox.Show(f,ex.Message,"JTAC settings");}};
            var guide=MakeButton("Open JTAC radio guide");guide.Width=250;guide.Click+=delegate{Process.Start("notepad.exe",Quote(Path.Combine(root,"JTAC-GUIDE.txt")));};p.Controls.Add(guide);
            // The briefs file exists only after a session has run, so without it the user is told
            // to start a session and check in first.
            var briefs=MakeButton("Open current JTAC briefs");briefs.Width=250;briefs.Click+=delegate{string brief=Path.Combine(dataRoot,"runtime","JTAC-BRIEFS.txt");if(File.Exists(brief))Process.Start("notepad.exe",Quote(brief));else MessageBox.Show(f,"Start ATLAS and check in over the JTAC radio channel first.","JTAC briefs");};p.Controls.Add(briefs);
            return f;}
        /// <summary>
        /// Uses the same running-session check as SaveJtacPlan, but shows a message instead of
        /// throwing.
        /// </summary>
        void OpenJtac(){if(controller!=null || listener!=null || atisListener!=null || busy){MessageBox.Show(DialogOwner,"Stop ATLAS before changing JTAC settings.","JTAC");return;}using(var f=JtacDialog())GoldDialogs.ShowDialog(f,DialogOwner);}
        /// <summary>
        /// Exercises the JTAC flow end to end: it checks the default-off state, renders the dialog
        /// to the image path, enables JTAC, and tests the reserved-frequency block, the
        /// foreign-owner block and ownership release. It writes a PASS summary to image + ".json".
        /// Any failing check throws instead.
        /// </summary>
        public void JtacSelfTest(string image){
            var planFile=Path.Combine(dataRoot,"station-frequencies.json");
            // A null snapshot means the plan did not exist, and the finally block then deletes any
            // plan the test created.
            string before=File.Exists(planFile)?File.ReadAllText(planFile):null;
            try{
                SaveJtacPlan(false,249500000L);
                using(var form=JtacDialog()){
                    if(((CheckBox)form.Controls.Find("JtacEnabled",true)[0]).Checked)throw new Exception("JTAC must default off.");
                    // Showing the form and pumping messages lays out its controls before
                    // DrawToBitmap captures them.
                    form.Show();Application.DoEvents();
                    using(var bitmap=new Bitmap(form.Width,form.Height))
                    {form.DrawToBitmap(bitmap,new Rectangle(0,0,form.Width,form.Height));bitmap.Save(image);}
                    form.Hide();
                }
                SaveJtacPlan(true,249500000L);
                var jtac=ReadStationPlan();
                if(!(bool)jtac["jtac_enabled"] || (bool)jtac["ai_intercept_enabled"])throw new Exception("JTAC replacement failed.");
                int jtacServiceCount=0;foreach(var row in PlanRows(jtac,"services"))if(Convert.ToString(row["airport_icao"])=="ATLAS_JTAC")jtacServiceCount++;
                if(jtacServiceCount!=1)throw new Exception("JTAC service missing or duplicated.");
                bool blocked=false;
                // Any exception counts as blocked, because the 248 MHz channel must be refused.
                try{SaveJtacPlan(true,248000000L);}catch{blocked=true;}
                if(!blocked)throw new Exception("JTAC took Instructor frequency.");
                string profile=Path.Combine(dataRoot,"jtac-profile-fixture");
                Directory.CreateDirectory(Path.Combine(profile,"Scripts","ATLAS"));
                ConfigureJtac(profile);
                string ownedPolicy=Path.Combine(profile,"Scripts","ATLAS","jtac-policy.json");
                string original=File.ReadAllText(ownedPolicy);
                var ownedValue=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(original);
                // Writing a different valid-looking key into the policy makes it belong to someone
                // else, while the plan is still enabled, so ConfigureJtac must throw.
                ownedValue["key"]=new string('c',64);
                WriteJsonAtomic(ownedPolicy,ownedValue);
                blocked=false;try{ConfigureJtac(profile);}catch{blocked=true;}
                if(!blocked)throw new Exception("JTAC foreign owner overwritten.");
                File.WriteAllText(ownedPolicy,original);
                // With the original key back and the plan disabled, reconfiguring must leave the
                // policy with enabled set to false.
                SaveJtacPlan(false,249500000L);ConfigureJtac(profile);
                if((bool)new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(ownedPolicy))["enabled"])throw new Exception("JTAC ownership not released.");
                File.WriteAllText(image+".json","{\"status\":\"PASS\",\"settings_persisted\":true,\"intercept_disabled\":true,\"frequency_conflicts_blocked\":true,\"foreign_owner_blocked\":true}");
            }finally{
                if(before==null){if(File.Exists(planFile))File.Delete(planFile);}else File.WriteAllText(planFile,before);
            }
        }
        /// <summary>
        /// Returns the bundled plan when the session has none. Otherwise it copies the plan's
        /// top-level theater into airport rows that lack one, then adds bundled airports from four
        /// listed theaters whose ICAO is not already present, compared without case.
        /// </summary>
        string StationPlanPath(){
            var path=Path.Combine(dataRoot,"station-frequencies.json");
            var bundledPlanPath=Path.Combine(root,"app","data","atlas_frequencies.json");
            if(!File.Exists(path))return bundledPlanPath;
            var serializer=new JavaScriptSerializer();
            var plan=serializer.Deserialize<Dictionary<string,object>>(File.ReadAllText(path));
            var bundledPlan=serializer.Deserialize<Dictionary<string,object>>(File.ReadAllText(bundledPlanPath));
            var planRows=PlanRows(plan,"airports");
            var planIcaos=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(var row in planRows){planIcaos.Add(Convert.ToString(row["airport_icao"]));if(!row.ContainsKey("theater"))row["theater"]=plan["theater"];}
            bool added=false;
            foreach(var row in PlanRows(bundledPlan,"airports"))
                if((Convert.ToString(row["theater"])=="MarianaIslands" || Convert.ToString(row["theater"])=="Kola" || Convert.ToString(row["theater"])=="Nevada" || Convert.ToString(row["theater"])=="Syria") && !planIcaos.Contains(Convert.ToString(row["airport_icao"]))) {planRows.Add(row);added=true;}
            // With nothing to add, the session's own file is returned unchanged; otherwise the
            // merged plan goes to a separate effective file and the session's file is left alone.
            if(!added)return path;
            plan["airports"]=planRows;
            var effectivePath=Path.Combine(dataRoot,"station-frequencies-effective.json");
            File.WriteAllText(effectivePath,serializer.Serialize(plan));
            return effectivePath;
        }
        void ConfigureTelemetry(){
            // Telemetry bindings cannot change while this session's controller or listeners are
            // running.
            if(controller!=null || listener!=null || atisListener!=null)throw new Exception("Stop this session before changing its telemetry settings.");
            if(String.IsNullOrWhiteSpace(dcsProfile.Text)){
                // An empty profile is accepted only for the default instance on port 9087 that was
                // never bound to a profile; any other session must pick one.
                if(boundProfile.Length>0 || instanceName!="default" || telemetryPort.Value!=9087)throw new Exception("Select this server's DCS Saved Games profile first.");
                return;
            }
            string profile=Path.GetFullPath(dcsProfile.Text.Trim());
            string scripts=Path.Combine(profile,"Scripts","ATLAS");
            if(!File.Exists(Path.Combine(scripts,"telemetry_targets.lua")))
                throw new Exception("Install the current DCS integration into this profile using Setup first.");
            // The runtime.lock file is opened with FileShare.None, so the open fails while another
            // process holds it. The session-local mutex also serializes settings saves between
            // sessions.
            using(var globalLock=File.Open(Path.Combine(dataRoot,"runtime.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))using(var changeLock=new Mutex(false,@"Local\ATLAS-Telemetry-Settings")){bool locked=false;try{
                // An abandoned mutex is still acquired by this thread, so it counts as locked. A
                // 5-second timeout gives up with a retry message.
                try{locked=changeLock.WaitOne(5000);}catch(AbandonedMutexException){locked=true;}
                if(!locked)throw new Exception("Another session is saving settings; retry.");
                var others=new List<string>();var legacy=Path.Combine(baseDataRoot,"desktop-settings.json");if(File.Exists(legacy))others.Add(legacy);
                string instanceRoot=Path.Combine(baseDataRoot,"instances");if(Directory.Exists(instanceRoot))others.AddRange(Directory.GetFiles(instanceRoot,"desktop-settings.json",SearchOption.AllDirectories));
                // Every other session's settings file, including the legacy top-level one, is
                // checked for the same telemetry port. A file without telemetryPort counts as
                // 9087, and this session's own directory is skipped.
                foreach(var file in others)if(!String.Equals(Path.GetDirectoryName(file),dataRoot,StringComparison.OrdinalIgnoreCase)){var other=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(file));int port=other.ContainsKey("telemetryPort")?Convert.ToInt32(other["telemetryPort"]):9087;if(port==(int)telemetryPort.Value)throw new Exception("That telemetry port belongs to another session. Choose a different port (for example 9088 or 9089).");}
                string targetFile=Path.Combine(scripts,"telemetry-targets.json");
                // On a profile change, this instance's entry is removed from the old profile's
                // targets so that profile stops sending to it.
                if(boundProfile.Length>0 && !String.Equals(boundProfile,profile,StringComparison.OrdinalIgnoreCase)){
                    string oldTargets=Path.Combine(boundProfile,"Scripts","ATLAS","telemetry-targets.json");
                    if(File.Exists(oldTargets)){var oldValue=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(oldTargets));((Dictionary<string,object>)oldValue["instances"]).Remove(instanceName);string tmp=oldTargets+".tmp";File.WriteAllText(tmp,new JavaScriptSerializer().Serialize(oldValue));File.Replace(tmp,oldTargets,null);}
                }
                var targets=File.Exists(targetFile)?new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(targetFile)):new Dictionary<string,object>();
                var instances=targets.ContainsKey("instances")?(Dictionary<string,object>)targets["instances"]:new Dictionary<string,object>();
                instances[instanceName]=(int)telemetryPort.Value; targets["instances"]=instances;
                // Distinct ports are counted after this instance is added, so 32 destinations are
                // allowed and a 33rd is refused before anything is written.
                if(instances.Values.Select(Convert.ToInt32).Distinct().Count()>32)throw new System.IO.IOException("This DCS profile already has 32 telemetry destinations.");
                object oldWorkers;var workers=targets.TryGetValue("coalition_workers",out oldWorkers)?oldWorkers as Dictionary<string,object>:null;if(workers==null)workers=new Dictionary<string,object>();
                // Only peer instances get a coalition worker entry, 1 for RED and 2 otherwise; for
                // other instances any earlier entry is removed.
                if(new InstanceStore(baseDataRoot).IsPeer(instanceName))workers[instanceName]=coalition.Text=="RED"?1:2;else workers.Remove(instanceName);
                targets["coalition_workers"]=workers;string temp=targetFile+".tmp";
                File.WriteAllText(temp,new JavaScriptSerializer().Serialize(targets));
                if(File.Exists(targetFile))File.Replace(temp,targetFile,null);else File.Move(temp,targetFile);
                ConfigureCarrierRecovery(profile);
                // boundProfile is updated only after the targets, carrier recovery and JTAC steps
                // all succeed, so a failure leaves the old binding recorded.
                ConfigureJtac(profile); boundProfile=profile;
            }finally{if(locked)changeLock.ReleaseMutex();}}
        }
        /// <summary>
        /// A GUID in the temp name keeps concurrent writers of the same path from sharing a temp
        /// file. The finally block deletes the temp only when Replace or Move failed, since a
        /// successful move consumes it.
        /// </summary>
        static void WriteJsonAtomic(string path,Dictionary<string,object> value){
            string tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
            try{File.WriteAllText(tmp,new JavaScriptSerializer().Serialize(value),new UTF8Encoding(false));if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path);}
            finally{if(File.Exists(tmp))File.Delete(tmp);}
        }
    }
}
