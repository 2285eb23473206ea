/*
 * Handles the window's browser-hosted shell and its update and support tasks: building the pairing
 * code that Radio pastes, checking for and applying updates, exporting support bundles and
 * starting a repair installer. The embedded page sends actions to ShellAction, which either
 * changes form controls or runs a task, then calls PublishShellState to post the new state back as
 * JSON. Update methods share updateStage, updatePercent, updateRelease and the IsWorking flag, and
 * SetUpdateState is the single place that turns a stage into button text and progress visibility.
 * UpdateDcsIntegration runs as a callback inside embeddedUpdate.Apply and returns the action that
 * installs changed profile scripts.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AtlasDesktop {
public partial class ControlWindow : Form {
 /// <summary>
 /// Returns the shared Radio key, creating it on first use. A new key is 32 random bytes written as
 /// 64 lowercase hex characters without a byte-order mark. A stored key is trimmed and must be 32
 /// to 128 hex characters, or this throws.
 /// </summary>
 string EnsureRadioKey() {
  var path=Path.Combine(dataRoot,"radio-key.txt");string k;
  if(!File.Exists(path)){Directory.CreateDirectory(dataRoot);var b=new byte[32];using(var r=RandomNumberGenerator.Create())r.GetBytes(b);k=BitConverter.ToString(b).Replace("-","").ToLowerInvariant();File.WriteAllText(path,k,new UTF8Encoding(false));}
  else k=File.ReadAllText(path).Trim();
  var ok=Regex.IsMatch(k,"^[0-9a-fA-F]{32,128}$");
  if(!ok)throw new InvalidDataException("The ATLAS Radio authorization key is invalid.");return k;
 }
 Dictionary<string,object>WebsiteCompanionCode(bool enable){
  // Runs the bundled Python helper in isolated mode (-I) without writing bytecode (-B), passing
  // either --pairing or --disable and the runtime state folder as arguments.
  var start=Info(Path.Combine(root,"python","python.exe"),"-I -B "+Quote(Path.Combine(root,"app","website_companion.py"))+" "+(enable?"--pairing":"--disable")+" "+Quote(Path.Combine(dataRoot,"runtime","state")),root);
  using(var process=Process.Start(start)){
   // Standard output is read to the end before waiting, so a helper that fills the pipe cannot
   // stall. The result must be exit code 0 within 8 seconds.
   string text=process.StandardOutput.ReadToEnd();
   if(!process.WaitForExit(8000)||process.ExitCode!=0)throw new Exception("Website Companion could not be configured.");
   var value=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(text);
   // The parsed JSON must carry both "c" and "v" keys, or it is treated as a failure like a bad
   // exit code.
   if(!value.ContainsKey("c")||!value.ContainsKey("v"))throw new Exception("Website Companion could not be configured.");
   return value;
  }
 }
 /// <summary>
 /// Shows the pairing dialog. Any exception, including an invalid key from EnsureRadioKey, ends in
 /// an information message box instead of the dialog.
 /// </summary>
 void ShowRadioOnboarding(){
  try{
   var key=EnsureRadioKey();
   var addressPath=Path.Combine(dataRoot,"radio-public-address.txt");
   // A remembered public endpoint is used first. Only when it is absent or blank is one derived
   // from the server field.
   string endpoint="";if(File.Exists(addressPath))endpoint=File.ReadAllText(addressPath).Trim();
   if(endpoint.Length==0){
    var match=Regex.Match(server.Text.Trim(),"^([^:]+):\\d{1,5}$");
    if(match.Success&&!Regex.IsMatch(match.Groups[1].Value,"^(?:127\\.0\\.0\\.1|localhost|0\\.0\\.0\\.0)$",RegexOptions.IgnoreCase))
     endpoint=match.Groups[1].Value+":"+radioPort;
   }
   using(var dialog=new Form{Text="Connect ATLAS Radio and Companion",ClientSize=new Size(590,510),StartPosition=FormStartPosition.CenterParent,BackColor=Color.FromArgb(22,39,57),ForeColor=Color.White,Font=Font,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false}){
    var panel=Column();panel.Padding=new Padding(22);panel.AutoScroll=true;dialog.Controls.Add(panel);
    panel.Controls.Add(Copy("Copy one code. Paste it into Radio and connect.",13,Color.White,38));
    var audience=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=530};audience.Items.AddRange(new object[]{"Radio on this PC","Radio on the same network","Remote / community pilots"});panel.Controls.Add(audience);
    var address=new TextBox{Width=530};panel.Controls.Add(address);
    var help=Copy("",10,Color.FromArgb(169,180,198),85);panel.Controls.Add(help);
    var status=Copy(stop.Enabled?"ATLAS is running. Share the code only with trusted pilots.":"Start ATLAS before pilots connect. Their code will be remembered.",10,Color.LightSalmon,48);panel.Controls.Add(status);
    var websiteMap=new CheckBox{Text="Include read-only live map on maps.example",Width=530,Height=42,ForeColor=Color.White};
    // Reads the saved map-website setting. A missing or unreadable settings file leaves the box
    // unchecked.
    try{var settings=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(dataRoot,"runtime","state","map-website-settings.json")));websiteMap.Checked=settings.ContainsKey("enabled")&&Convert.ToBoolean(settings["enabled"]);}catch(Exception ignored){}
    panel.Controls.Add(websiteMap);
    var openMap=MakeButton("Open website Companion maps");openMap.Width=300;openMap.Click+=delegate{Process.Start(new ProcessStartInfo("https://maps.example/companion/"){UseShellExecute=true});};panel.Controls.Add(openMap);
    var copyButton=MakeButton("Copy connection code");copyButton.Width=270;panel.Controls.Add(copyButton);
    // Fills the address and help text for the chosen audience. "This PC" locks the address to
    // loopback, while the other two choices let the user edit it.
    audience.SelectedIndexChanged+=delegate{
     address.ReadOnly=audience.SelectedIndex==0;
     if(audience.SelectedIndex==0){address.Text="127.0.0.1:"+radioPort;help.Text="For Radio installed on this computer. No IP address, firewall or router setup is needed.";}
     else if(audience.SelectedIndex==1){var ip=NetworkInterface.GetAllNetworkInterfaces().Where(n=>n.OperationalStatus==OperationalStatus.Up&&n.NetworkInterfaceType!=NetworkInterfaceType.Loopback).SelectMany(n=>n.GetIPProperties().UnicastAddresses).Select(a=>a.Address).FirstOrDefault(a=>a.AddressFamily==AddressFamily.InterNetwork&&!IPAddress.IsLoopback(a)&&!a.ToString().StartsWith("169.254."));address.Text=ip==null?"":ip+":"+radioPort;help.Text="The local network address is filled in. Windows must allow ATLAS Radio TCP port "+radioPort+" on your private network. Remote Internet pilots need the option below.";}
     else{address.Text=endpoint;help.Text="Use this server's reachable hostname or public IP, or its private VPN address. The host must make TCP "+radioPort+" reachable. The Companion map tunnel does not carry Radio audio or commands.";}
     status.Text=stop.Enabled?"ATLAS is running. Share the code only with trusted pilots.":"Start ATLAS before pilots connect. Their code will be remembered.";
    };
    // Assigning the index fires the handler above, so it must come after the handler is attached.
    // A remembered endpoint starts the dialog on the remote option.
    audience.SelectedIndex=endpoint.Length>0?2:0;
    copyButton.Click+=delegate{
     // Appends the Radio port when the text has no trailing ":digits", so "example-host" becomes
     // "example-host:" plus radioPort.
     var endpointText=address.Text.Trim();if(!Regex.IsMatch(endpointText,":\\d{1,5}$"))endpointText+=":"+radioPort;
     // The host must start with a letter or digit and may then contain only letters, digits, dots
     // and hyphens, so IPv6 literals and spaces are rejected.
     var match=Regex.Match(endpointText,"^[A-Za-z0-9][A-Za-z0-9.\\-]*:(\\d{1,5})$");int port;
     var localhost=Regex.IsMatch(endpointText,"^(?:127\\.0\\.0\\.1|localhost|0\\.0\\.0\\.0):",RegexOptions.IgnoreCase);
     // Rejects ports outside 1–65535, and rejects a loopback host unless the "this PC" option is
     // selected.
     if(!match.Success||!int.TryParse(match.Groups[1].Value,out port)||port<1||port>65535||(audience.SelectedIndex!=0&&localhost!=false)){status.Text="Enter the reachable server hostname or IP, optionally followed by :"+radioPort+".";return;}
     if(audience.SelectedIndex==2)File.WriteAllText(addressPath,endpointText,new UTF8Encoding(false));
     var profile=new Dictionary<string,object>{{"v",1},{"s",endpointText},{"k",key}};
     Dictionary<string,object>companion;
     // The helper runs even when the map box is unchecked, in which case it disables the
     // companion. A failure stops the copy and nothing is placed on the clipboard.
     try{companion=WebsiteCompanionCode(websiteMap.Checked);}catch(Exception ignored){status.Text="Website Companion could not be configured. Check the host settings and try again.";return;}
     if(websiteMap.Checked)profile["m"]=companion;
     var json=new JavaScriptSerializer().Serialize(profile);
     // Encodes the JSON as URL-safe base64 without padding. For example, 10 bytes of JSON give
     // "…==" in 16 characters, which become 14 characters after trimming, with '+' and '/'
     // replaced by '-' and '_'.
     var code="ATLAS1-"+Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+','-').Replace('/','_');
     Clipboard.SetText(code);status.ForeColor=Color.LightGreen;status.Text="Copied. Paste in Radio and click Connect. No separate address or key.";
    };
    GoldDialogs.ShowDialog(dialog,DialogOwner);
   }
  }catch(Exception e){
   MessageBox.Show(DialogOwner,e.Message,"Player radio onboarding",MessageBoxButtons.OK,MessageBoxIcon.Information);
  }
 }
 /// <summary>
 /// The manual flag is not read. Automatic and manual checks follow the same path.
 /// </summary>
 async Task CheckUpdates(bool manual){
  IsWorking=true;LockUpdateControls(true);
  // Moves to "checking" only from a resting stage, so a check started while an update is
  // "available" keeps that stage and its button text.
  if(string.IsNullOrEmpty(updateStage)||updateStage=="idle"||updateStage=="current"||updateStage=="failed"){SetUpdateState("checking","Checking for updates.");}
  // A null result means no newer release. When IntegratedUpdate.Compare of the found version
  // against shellVersion is negative, the window also switches to section 3.
  try{var found=await embeddedUpdate.Check(CancellationToken.None);if(found==null){SetUpdateState("current","ATLAS is current.");}else{updateRelease=found;SetUpdateState("available",found.version+" is available.");if(IntegratedUpdate.Compare(found.version,shellVersion)<0)ShowSection(3);}}
  catch(Exception e){SetUpdateState("failed","Update check failed. ATLAS is unchanged.");}
  finally{IsWorking=false;LockUpdateControls(false);}
 }
 bool IsWorking;string checkResult="",streamMemory="",shellHost,uiFolder;bool streamMonitorActive;
 /// <summary>
 /// Uses the same rule as SetUpdateState, so the button stays disabled during checking, applying
 /// and verifying even after the lock is released.
 /// </summary>
 void LockUpdateControls(bool locked){updateButton.Enabled=!locked&&updateStage!="checking"&&updateStage!="applying"&&updateStage!="verifying";}
 /// <summary>
 /// Runs the installation test script with the user's data folder passed through ATLAS_DATA_DIR. It
 /// returns the combined output and the exit code.
 /// </summary>
 static Tuple<string,int> RunInstallationCheck(string root,string dataRoot){
  var info=new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"WindowsPowerShell","v1.0","powershell.exe"),"-NoProfile -ExecutionPolicy Bypass -File "+Quote(Path.Combine(root,"Test-ATLAS.ps1"))){WorkingDirectory=root,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
  info.EnvironmentVariables["ATLAS_DATA_DIR"]=dataRoot;
  // Standard error is read asynchronously while standard output is read synchronously, so neither
  // pipe can fill up and block the script. Errors are added after all normal output.
  using(var process=Process.Start(info)){var error=process.StandardError.ReadToEndAsync();var text=process.StandardOutput.ReadToEnd()+error.Result;process.WaitForExit();return Tuple.Create(text,process.ExitCode);}
 }
 /// <summary>
 /// Maps a stage to the UI. "available" shows "Update ATLAS" and "downloading" shows "Cancel
 /// download". The progress bar shows for downloading, applying and verifying, and its value is
 /// clamped to 0–100 so a percent of 130 shows as 100.
 /// </summary>
 void SetUpdateState(string stage,string detail){updateStage=stage;updateDetail=detail;updateFallback.Text=detail;updateButton.Text=stage=="available"?"Update ATLAS":stage=="downloading"?"Cancel download":"Check for updates";updateButton.Enabled=stage!="checking"&&stage!="applying"&&stage!="verifying";embeddedProgress.Visible=stage=="downloading"||stage=="applying"||stage=="verifying";embeddedProgress.Value=Math.Max(0,Math.Min(100,updatePercent));PublishShellState();}
 /// <summary>
 /// The workspace check runs first. After it, any running session, busy flag or live controller or
 /// listener throws before the game-process check is reached.
 /// </summary>
 void RequireUpdateIdle(){if(workspace!=null)workspace.RequireIdle();
  if(stop.Enabled||busy||controller!=null||listener!=null||atisListener!=null)throw new InvalidOperationException("Stop the ATLAS session before updating. The window will stay open.");
  IntegratedUpdate.RequireDcsStopped();}
 /// <summary>
 /// Collects the profile scripts that must change for the staged release and returns the action
 /// from embeddedUpdate.Integrate that writes them. The installation registry may be a single
 /// record or hold an "installations" list, and both are handled.
 /// </summary>
 Action UpdateDcsIntegration(string staged){
  var updates=new Dictionary<string,string>();
  var registry=Path.Combine(baseDataRoot,"installation.json");
  if(File.Exists(registry)){
   var installation=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(registry));
   var installations=new List<Dictionary<string,object>>();
   object value; if(installation.TryGetValue("installations",out value))foreach(object item in (IEnumerable)value){var i=item as Dictionary<string,object>;if(i!=null)installations.Add(i);} else installations.Add(installation);
   object raw;foreach(var item in installations)if(item.TryGetValue("dcs_saved_games",out raw)){
    var profile=Path.GetFullPath(Convert.ToString(raw));
    var savedGames=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Saved Games").TrimEnd('\\')+"\\";
    // Maps each file shipped in the package to its location inside a game profile.
    foreach(var pair in new Dictionary<string,string>{{"app/dcs/dedicated/mission_snapshot.lua","Scripts/ATLAS/mission_snapshot.lua"},{"app/dcs/dedicated/atlas_server_hook.lua","Scripts/Hooks/atlas_server_hook.lua"},{"app/dcs/telemetry_targets.lua","Scripts/ATLAS/telemetry_targets.lua"},{"app/dcs/atlas_export.lua","Scripts/ATLAS/atlas_export.lua"}}){
     var installed=IntegratedUpdate.Safe(root,pair.Key,true);var wanted=IntegratedUpdate.Safe(staged,pair.Key,true);
     // A script whose shipped copy is identical in the installed and staged trees needs no change
     // in any profile.
     if(IntegratedUpdate.Hash(installed)==IntegratedUpdate.Hash(wanted))continue;
     // Only profiles under the current user's Saved Games folder are updated. Any other changed
     // profile stops the whole update.
     if(!profile.StartsWith(savedGames,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("This DCS profile requires an administrator to update its integration. The installed version is unchanged.");
     // A profile that never received this script is skipped instead of being given a new one.
     var target=IntegratedUpdate.Safe(profile,pair.Value,true);if(!File.Exists(target))continue;
     // A profile copy that matches neither the old nor the new shipped file has been edited by
     // hand, and this aborts the update so the edit is not overwritten.
     var currentHash=IntegratedUpdate.Hash(target);if(currentHash!=IntegratedUpdate.Hash(installed)&&currentHash!=IntegratedUpdate.Hash(wanted))throw new InvalidDataException("DCS integration was edited. Repair it before updating.");
     updates[target]=wanted;
    }}
  }
  // File contents are read here, before Integrate, so the returned action gets text and not paths
  // into the staged tree.
  return embeddedUpdate.Integrate(updates.ToDictionary(p=>p.Key,p=>File.ReadAllText(p.Value)),staged);
 }
 async Task UpdateAction(){
  // Uses the same version comparison as CheckUpdates: when the stored release compares below
  // shellVersion, this only shows section 3 and applies nothing.
  if(updateRelease!=null&&IntegratedUpdate.Compare(updateRelease.version,shellVersion)<0){ShowSection(3);return;}
  IsWorking=true;LockUpdateControls(true);var release=updateRelease;
  try{RequireUpdateIdle();if(release==null)throw new InvalidOperationException("Select Check for updates first.");if(IntegratedUpdate.Compare(release.version,shellVersion)<=0)throw new InvalidOperationException("ATLAS is already current.");
   updateApplying=true;updatePercent=2;SetUpdateState("downloading","Downloading the verified package.");
   // Progress is reported from a worker and marshalled back to the UI thread with BeginInvoke.
   // Idle checks and the integration callback are passed in so Apply can run them at its own
   // stage.
   updateCancel=new CancellationTokenSource();await embeddedUpdate.Apply(release,delegate(IntegratedUpdate.Progress p){BeginInvoke(new Action(delegate{ReportUpdateProgress(p);}));},RequireUpdateIdleOffThread,UpdateDcsIntegration,updateCancel.Token);
   // Resetting shellVersion to null makes PublishShellState reread BUILD.json from the new root.
   root=embeddedUpdate.ActiveRoot;shellVersion=null;updateRelease=null;if(workspace!=null)workspace.UpdateFinished();
  }catch(OperationCanceledException){SetUpdateState("failed","The update was cancelled. ATLAS is unchanged.");}catch(Exception e){SetUpdateState("failed","The update did not finish and was rolled back. "+e.Message);}
  // Runs after success, cancellation or failure. The lock is skipped once the form is disposed,
  // for example when the workspace was closed during the update.
  updateApplying=false;updateCancel=null;IsWorking=false;if(!IsDisposed)LockUpdateControls(false);
 }
 /// <summary>
 /// The content area starts 270 pixels from the left, beside the rail, and never shrinks below 400
 /// by 300.
 /// </summary>
 void LayoutShell(){content.Bounds=new Rectangle(270,24,Math.Max(400,ClientSize.Width-292),Math.Max(300,ClientSize.Height-64));rail.Height=ClientSize.Height;}
 void PublishShellState(){
  var running=WorkspaceRunning;
  // Failure is true for a setup error, a failed start or a component exit, and also when the stop
  // button is live while nothing is busy or running.
  var failed=setupMessageError||service.Text=="Start failed"||service.Text.StartsWith("A component exited");
  if(stop.Enabled&&!busy&&!running)failed=true;
  // Busy is not reported while an update is applying, so the update does not show as a session
  // start. The failure text is the service text unless there is a setup error.
  var feedback=LauncherRuntimeFeedback.Evaluate(running,busy&&!updateApplying,failed,service.Text=="Stopped",telemetry.Text=="Telemetry: receiving",failed&&!setupMessageError?service.Text:setupMessage);
  airspaceMode.Enabled=!WorkspaceActive&&!busy;andersenSfoUnits.Enabled=!WorkspaceActive&&!busy;if(WorkspaceChanged!=null)WorkspaceChanged();
  // State is only pushed once the shell page is ready and WebView2 is initialized.
  if(!shellReady||videoView.CoreWebView2==null||IsDisposed)return;
  // The version is read once. It is set to "" first, so a missing BUILD.json is not retried on
  // every publish.
  if(shellVersion==null){shellVersion="";try{var b=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(root,"BUILD.json")));shellVersion=Convert.ToString(b["version"]);}catch{}}
  videoView.CoreWebView2.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(new{section=selectedSection,workspace=workspace!=null,video=workspace==null&&videoPlayback.Checked,serverOnline=stop.Enabled,busy=(busy||updateApplying||(workspace!=null&&workspace.Updating)),session=instanceName+" / "+coalition.Text+" · "+service.Text,telemetry=telemetry.Text,aircraft=aircraft.Text,version=shellVersion,
    update=new{stage=updateStage,detail=updateDetail,percent=updatePercent,received=updateReceived,total=updateTotal,version=(updateRelease==null?"":updateRelease.version)},speechPreview=IsSpeechPreview(),enhancedSpeech=HasEnhancedSpeech(),
    settings=new{instance=instanceName,coalition=coalition.Text,profile=dcsProfile.Text,server=server.Text,voice=voice.Checked,voiceProvider=voiceProvider,andersenSfoUnits=andersenSfoUnits.Text,airportProcedureMode=airspaceMode.SelectedIndex==1?"CLASS_D":"REALISTIC",dcsInstallRoot=dcsInstallFolder.Text,dcsInstallMessage=dcsInstallMessage,dcsInstallNeedsAttention=dcsInstallNeedsAttention,sessionMode=SelectedSessionMode(),srsState=srsServerState,autoSrs=autoSrs.Checked,rememberPassword=true,password=HasSavedEamPassword,result=feedback.text,state=feedback.state},
    log=selectedSection==2?(output.Text.Length>18000?output.Text.Substring(output.Text.Length-18000):output.Text):""}));
 }
 /// <summary>
 /// Handles one message from the shell page. Workspace routing runs first, a JSON settings message
 /// is handled next, and the plain command names follow. State is published after every plain
 /// command.
 /// </summary>
 void ShellAction(string action){
  if(workspace!=null&&action=="workspace-update"){workspace.OpenUpdates();return;}
  // With a workspace, navigation actions open the matching instance page instead of switching
  // local sections.
  if(workspace!=null){string page=action=="home"?"session":(action=="settings"||action=="audio")?"setup":action=="help"?"updates":action=="logs"?"logs":action=="airports"?"airports":null;if(page!=null){workspace.SelectInstancePage(instanceName,page);return;}}
  if(action=="workspace-open-companion"){ConfigureRemoteMap();return;}
  if(action=="workspace-website-map"){Process.Start(new ProcessStartInfo("https://maps.example/companion/"){UseShellExecute=true});return;}
  if(action.StartsWith("{",StringComparison.Ordinal)){
   // Settings changes are ignored while a workspace is active or updating.
   if(workspace!=null&&(WorkspaceActive||workspace.Updating))return;
   var value=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(action);
   if(!value.ContainsKey("type")||Convert.ToString(value["type"])!="settings")return;
   var requestedCoalition=Convert.ToString(value["coalition"]);if(requestedCoalition!="BLUE"&&requestedCoalition!="RED")return;
   var profile=Convert.ToString(value["profile"]);var server=Convert.ToString(value["server"]);var password=Convert.ToString(value["password"]);
   string requestedInstallation=value.ContainsKey("dcsInstallRoot")?Convert.ToString(value["dcsInstallRoot"]):dcsInstallFolder.Text;
   // Oversized values drop the whole message without changing any field.
   if(profile.Length>1024||server.Length>255||password.Length>128||requestedInstallation.Length>1024)return;
   coalition.SelectedItem=requestedCoalition;dcsProfile.Text=profile;this.server.Text=server;this.password.Text=password;dcsInstallFolder.Text=requestedInstallation;
   if(value.ContainsKey("andersenSfoUnits")&&!WorkspaceActive)andersenSfoUnits.Text=Convert.ToString(value["andersenSfoUnits"]);
   if(value.ContainsKey("airportProcedureMode")&&!WorkspaceActive)airspaceMode.SelectedIndex=Convert.ToString(value["airportProcedureMode"])=="CLASS_D"?1:0;
   string mode=SrsServerSetup.NormalizeMode(value.ContainsKey("sessionMode")?value["sessionMode"]:null);
   // Changing the session mode clears the cached SRS server state.
   if(mode!=SelectedSessionMode())srsServerState="";
   sessionMode.SelectedIndex=mode=="SINGLE_PLAYER"?0:1;
   if(value.ContainsKey("autoSrs"))autoSrs.Checked=Convert.ToBoolean(value["autoSrs"]);
   rememberEam.Checked=true;
   voice.Checked=Convert.ToBoolean(value["voice"]);
   PublishShellState();return;
  }
  // Section numbers: 0 home, 1 settings, 2 logs, 3 help and updates, 4 airports. "audio" opens
  // settings and focuses the server box.
  if(action=="home")ShowSection(0);else if(action=="settings")ShowSection(1);else if(action=="airports")ShowSection(4);else if(action=="audio"){ShowSection(1);server.Focus();}else if(action=="logs")ShowSection(2);else if(action=="help")ShowSection(3);
  else if(workspace!=null&&(action=="start"||action=="stop"))workspace.GroupCommand(instanceName,action=="stop");
  else if(action=="start"&&start.Enabled)StartServices();
  else if(action=="stop"&&stop.Enabled)StopServices("Stopped");
  else if(action=="video")videoPlayback.Checked=!videoPlayback.Checked;
  else if(action=="browse-profile"){using(var folder=new FolderBrowserDialog()){folder.Description="Select this DCS server's Saved Games profile";if(GoldDialogs.ShowDialog(folder,DialogOwner)==DialogResult.OK)dcsProfile.Text=folder.SelectedPath;}}
  else if(action=="advanced")OpenAdvancedSettings(openSessionButton);
  else if(action=="browse-dcs-install")BrowseDcsInstallFolder();
  else if(action=="find-dcs-install")FindDcsInstallFolder();
  else if(action=="save-dcs-install")SaveDcsInstallFolder(dcsInstallFolder.Text,true);
  else if(action=="save-settings")SaveSessionSettings();
  else if(action=="launch-srs-server")LaunchSrsServer();
  else if(action=="check-install"&&check.Enabled){ShowSection(2);CheckInstallation();}
  else if(action=="open-logs"){var path=Path.Combine(dataRoot,"runtime","logs");Directory.CreateDirectory(path);Process.Start("explorer.exe",Quote(path));}
  else if(action=="open-guide")Process.Start("notepad.exe",Quote(Path.Combine(root,"README.txt")));
  else if(action=="open-map")OpenMap();
  else if(action=="remote-map-settings")ConfigureRemoteMap();
  else if(action=="export-support")ExportSupport();
  else if(action=="radio-onboarding")ShowRadioOnboarding();
  else if(action=="repair")RepairInstallation();
  else if(action=="check-updates")CheckUpdates(true);
  else if(action=="update")UpdateAction();
  else if(action=="cancel-update"){if(updateCancel!=null)updateCancel.Cancel();}
  else if(action=="carrier-settings")OpenCarrierSetup();
  else if(action=="jtac-settings")OpenJtac();
  else if(action=="exit"){if(workspace!=null)workspace.Close();else Close();}
  else if(action=="drag"&&workspace==null){ReleaseCapture();SendMessage(Handle,0x00A1,new IntPtr(2),IntPtr.Zero);}
  else if(action=="cloud-voice")ConfigureSpeechOutput();
  else if(action=="donate")Process.Start(new ProcessStartInfo("https://donate.example/membership"){UseShellExecute=true});
  else if(action=="nevada-license")OpenNevadaLicense();
  else if(action=="releases")Process.Start(new ProcessStartInfo("https://releases.example/ATLAS-Releases/releases"){UseShellExecute=true});
  // Runs after every plain command so the page reflects the new state.
  PublishShellState();
 }
 /// <summary>
 /// Builds a per-install virtual host name from the upper-cased full path and the contents of two
 /// UI files. The first 16 hex characters of the SHA-256 hash give 64 bits, so a different path or
 /// changed page gives a different host.
 /// </summary>
 internal static string UiHost(string installation){
  var value=Path.GetFullPath(installation).TrimEnd('\\').ToUpperInvariant()+"|"+File.ReadAllText(Path.Combine(installation,"ui","video.html"))+"|"+File.ReadAllText(Path.Combine(installation,"ui","server-setup.css"));
  using(var hash=SHA256.Create())return "atlas-ui-"+BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-","").ToLowerInvariant().Substring(0,16)+".local";
 }
 async void InitializeVideo(){
  uiFolder=Path.Combine(root,"ui");
  // Every listed interface file must exist before WebView2 is created. Otherwise the catch below
  // shows the native fallback home.
  try{if(new[]{"video.html","video.css","video.js","server-setup.css","server-setup.js","companion-maps.js","brand-icons/icons.css"}.Any(name=>!File.Exists(Path.Combine(uiFolder,name)))){throw new FileNotFoundException("ATLAS Player interface files are missing.",Path.Combine(uiFolder,"video.html"));}
   shellHost=UiHost(root);shellPageUrl="https://"+shellHost+"/video.html";
   // The browser profile is kept under the user's data folder.
   var environment=await CoreWebView2Environment.CreateAsync(null,Path.Combine(dataRoot,"webview2"));
   await videoView.EnsureCoreWebView2Async(environment);
   videoView.DefaultBackgroundColor=Color.FromArgb(7,13,21);
   // Context menus, accelerator keys, the status bar, zoom and developer tools are turned off for
   // the embedded page.
   var settings=videoView.CoreWebView2.Settings;settings.AreDefaultContextMenusEnabled=false;settings.AreBrowserAcceleratorKeysEnabled=false;settings.IsStatusBarEnabled=false;settings.IsZoomControlEnabled=false;settings.AreDevToolsEnabled=false;
   // Maps the derived host to the local ui folder, so the page loads over https from disk.
   videoView.CoreWebView2.SetVirtualHostNameToFolderMapping(shellHost,uiFolder,CoreWebView2HostResourceAccessKind.Allow);
   videoView.CoreWebView2.WebMessageReceived+=ShellMessageReceived;videoView.CoreWebView2.NavigationCompleted+=ShellNavigated;videoView.CoreWebView2.NavigationStarting+=RestrictNavigation;videoView.CoreWebView2.NewWindowRequested+=BlockNewWindow;videoView.CoreWebView2.PermissionRequested+=DenyPermission;
   // shellReady is set before navigation so that PublishShellState can post once the page has
   // loaded.
   shellReady=true;videoView.Source=new Uri(shellPageUrl);
  }catch(Exception error){Log("Shell interface failed to load: "+error.Message);shellLoading=false;loadingCover.Visible=false;fallbackHome.Visible=true;ShowSection(selectedSection);}
 }
 /// <summary>
 /// The enabled value is not used, and only the shell state is republished.
 /// </summary>
 void SetVideoPlayback(bool enabled){
  PublishShellState();
 }
 /// <summary>
 /// Builds a zip of the installation report and logs on a worker thread while the window is
 /// disabled.
 /// </summary>
 async Task ExportSupport(){
  if(busy){return;}
  using(var dialog=new SaveFileDialog{Title="Export ATLAS player support bundle",Filter="ATLAS support bundle (*.zip)|*.zip",FileName="ATLAS-support-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".zip",AddExtension=true,OverwritePrompt=true})
  {
   if(GoldDialogs.ShowDialog(dialog,DialogOwner)!=DialogResult.OK){return;}
   busy=true;start.Enabled=false;Enabled=false;
   var logs=Path.Combine(dataRoot,"runtime","logs");
   try{await Task.Run(delegate(){
    // A unique temporary folder, deleted in the finally block, keeps parallel or crashed exports
    // apart.
    var work=Path.Combine(Path.GetTempPath(),"ATLAS-Support-"+Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(work);
    try{
     // Reuses the last check result. If there is none, the installation script is run here, which
     // can take a while.
     var report=checkResult;if(String.IsNullOrWhiteSpace(report)){report=RunInstallationCheck(root,dataRoot).Item1;}
     File.WriteAllText(Path.Combine(work,"INSTALLATION_CHECK.txt"),report,new UTF8Encoding(false));
     if(streamMonitorActive)
      File.WriteAllText(Path.Combine(work,"LAST_MEMORY.txt"),streamMemory,new UTF8Encoding(false));
     foreach(var name in new[]{"AtlasController.log","AtlasListener.log","AtlasAtisListener.log","AtlasLlmWorker.log","AtlasSttWorker.log","AtlasStreamMonitor.log"}){
      var file=Path.Combine(logs,name);
      if(File.Exists(file)){File.Copy(file,Path.Combine(work,name),true);}
     }
     // ZipFile.CreateFromDirectory throws when the target exists, so a file the user agreed to
     // overwrite is deleted first.
     if(File.Exists(dialog.FileName))
      File.Delete(dialog.FileName);
     ZipFile.CreateFromDirectory(work,dialog.FileName);
    }finally{
     if(Directory.Exists(work)){Directory.Delete(work,true);}
    }
   });Log("Exported support bundle: "+dialog.FileName);}
   catch(Exception e){Log("Support export failed: "+e.Message);}
   finally{busy=false;start.Enabled=true;Enabled=true;}
  }
 }
 /// <summary>
 /// Starts a user-chosen installer with elevation and closes the window, only while no session
 /// parts are running.
 /// </summary>
 void RepairInstallation(){
  if(busy||controller!=null||listener!=null||atisListener!=null){Log("Stop ATLAS before repairing or upgrading.");return;}
  using(var dialog=new OpenFileDialog{Filter="ATLAS installer (ATLAS-Setup.exe)|ATLAS-Setup.exe",Title="Select your downloaded ATLAS installer"})
  {
   if(GoldDialogs.ShowDialog(dialog,DialogOwner)!=DialogResult.OK){return;}
   FileVersionInfo version=FileVersionInfo.GetVersionInfo(dialog.FileName);
   // The only check on the file is that its version resource's ProductName starts with "ATLAS".
   if(String.IsNullOrEmpty(version.ProductName)||!version.ProductName.StartsWith("ATLAS",StringComparison.OrdinalIgnoreCase)){MessageBox.Show(DialogOwner,"Select an ATLAS installer.");return;}
   // The window closes only after the installer process starts. A declined elevation prompt raises
   // Win32Exception, which is logged, and the window stays open.
   try{Process.Start(new ProcessStartInfo(dialog.FileName){UseShellExecute=true,Verb="runas"});if(workspace!=null)workspace.Close();else Close();}
   catch(Win32Exception e){Log("Installer did not start: "+e.Message);}
  }
 }
}
}
