/*
 * Runs the Fly Solo setup dialog and the desktop program's entry point. Solo builds a modal form
 * that probes audio devices through a bundled Python script and captures three push-to-talk
 * bindings with a polling timer. On start it saves the choices to fly-solo.json, installs cockpit
 * script files into the DCS Saved Games profile, fixes the session fields and ports, and calls
 * StartServices. SoloPrepare and LaunchSolo run the same preparation and start without the dialog,
 * reading the shared flySolo flag and WorkspaceActive. Main either runs one command-line self-test
 * or opens a single-instance Fly Solo shell or instance workspace.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Linq;

namespace AtlasDesktop {
 public partial class ControlWindow : Form {
  /// <summary>
  /// Opens the dialog and, after it closes, restarts services if Fly Solo is flagged on but the
  /// workspace is not running; soloStarting blocks a second entry while that restart is pending.
  /// </summary>
  async void Solo() {
   if(soloStarting) return;
   if(WorkspaceActive && !flySolo){MessageBox.Show(DialogOwner,"Stop this instance before using Fly Solo.");return;}
   string cfg=Path.Combine(dataRoot,"fly-solo.json");var ser=new JavaScriptSerializer();
   try {
    var config=File.Exists(cfg)?ser.Deserialize<Dictionary<string,object>>(File.ReadAllText(cfg)):new Dictionary<string,object>();
    // The loop below reads exactly three bindings, so a saved pair gets "Key 161" appended as the
    // third, intercom, binding.
    string[] binds=config.ContainsKey("bindings")?ser.ConvertToType<string[]>(config["bindings"]):new[]{"Key 163","Key 165"};if(binds.Length==2)binds=binds.Concat(new[]{"Key 161"}).ToArray();
    using(var dialog=new Form{Text="Fly Solo · ATLAS Radio",Size=new Size(780,760),MinimumSize=new Size(650,620),BackColor=Color.FromArgb(247,245,239),ForeColor=Color.FromArgb(38,38,34),StartPosition=FormStartPosition.CenterParent,Font=new Font("Segoe UI",10)}){
    var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,AutoScroll=true,Padding=new Padding(28)};
    layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,32));layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,68));dialog.Controls.Add(layout);
    Action<string,Control> add=(l,c)=>{var label=new Label{Text=l,ForeColor=Color.FromArgb(95,95,85),Font=new Font("Segoe UI",8.5f,FontStyle.Bold),Dock=DockStyle.Top,Height=24};layout.Controls.Add(label,0,layout.RowCount);layout.Controls.Add(c,1,layout.RowCount);layout.SetColumnSpan(c,layout.ColumnCount);layout.RowCount+=1;};
    Action<string,string> head=(t,s)=>{var l=new Label{Text=t,Font=new Font("Segoe UI Semibold",18),Dock=DockStyle.Top,Height=48};var sub=new Label{Text=s,ForeColor=Color.Gray,Dock=DockStyle.Top,Height=36};layout.Controls.Add(l,0,layout.RowCount);layout.SetColumnSpan(l,2);layout.RowCount+=1;layout.Controls.Add(sub,0,layout.RowCount);layout.SetColumnSpan(sub,2);layout.RowCount+=1;};
    head("Fly Solo","Your cockpit. Your radios. Ready when you are.");
    head("Listen & transmit","Choose your microphone and headset, then bind a keyboard key or HOTAS button to each radio.");
    var profile=new TextBox{Text=dcsProfile.Text};
    if(string.IsNullOrWhiteSpace(profile.Text))profile.Text=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Saved Games","DCS");
    var game=new TextBox{Text=config.ContainsKey("game")?Convert.ToString(config["game"]):""};
    var mic=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};var output=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};add("Microphone",mic);add("Headset",output);
    // Index 0 of each id list is the sentinel -1 matching the "Windows default" item, so list
    // positions stay aligned with combo box positions.
    var mics=new List<int>{-1};var outputs=new List<int>{-1};mic.Items.Add("Windows default");output.Items.Add("Windows default");mic.SelectedIndex=output.SelectedIndex=0;
    // The script is asked for a JSON device list on standard output; a nonzero exit aborts the
    // whole dialog through the outer catch.
    var probe=Info(Path.Combine(root,"python","python.exe"),"-I "+Quote(Path.Combine(root,"app","fly_solo.py"))+" --devices",root);
    using(var deviceProcess=Process.Start(probe)){
     string probed=await deviceProcess.StandardOutput.ReadToEndAsync();deviceProcess.WaitForExit();if(deviceProcess.ExitCode!=0)throw new IOException("Unable to enumerate Windows audio devices.");
     // A device with both inputs and outputs is added to both lists; devices with neither are
     // skipped.
     foreach(var d in ser.Deserialize<List<Dictionary<string,object>>>(probed)){int id=Convert.ToInt32(d["id"]);if(Convert.ToInt32(d["inputs"])>0){mics.Add(id);mic.Items.Add(d["name"]);}if(Convert.ToInt32(d["outputs"])>0){outputs.Add(id);output.Items.Add(d["name"]);}}}
    // A saved id no longer present gives IndexOf -1, clamped to 0 so "Windows default" is
    // selected; for example, saved mic 7 with mics {-1,3,7} selects index 2.
    if(config.ContainsKey("mic") && config["mic"]!=null)mic.SelectedIndex=Math.Max(0,mics.IndexOf(Convert.ToInt32(config["mic"])));
    if(config.ContainsKey("output") && config["output"]!=null)output.SelectedIndex=Math.Max(0,outputs.IndexOf(Convert.ToInt32(config["output"])));
    // binding holds the index of the button being captured, or -1 when none; previouslyDown is the
    // input snapshot taken when capture began.
    int binding=-1;var previouslyDown=new HashSet<string>();var keys=new Button[3];
    for(int i=0;i<3;i++){
     int n=i;
     keys[i]=new Button{Text=BindingLabel(binds[i]),FlatStyle=FlatStyle.Flat,BackColor=Color.White,Height=38};add(i==2?"Jester · intercom":"COMM "+(i+1)+" · push to talk",keys[i]);
     // Capture starts only when this button has focus inside the focused dialog and no other
     // capture is running; the snapshot of currently held inputs is passed to
     // HardwareCapture.NewAny on later ticks.
     keys[i].Click+=(s,e)=>{if(binding>=0){return;}if(!dialog.ContainsFocus||!keys[n].Focused){keys[n].Text="Click this box to capture";return;}binding=n;keys[n].Text="Hold key/HOTAS or mouse 4/5 for 2s";previouslyDown=HardwareCapture.Down();};
    }
    var cue=new CheckBox{Text="Visual readback hint in cockpit",Checked=!config.ContainsKey("cue")||Convert.ToBoolean(config["cue"])};add("Readbacks",cue);
    var advanced=new Button{Text="▸ DCS setup",FlatStyle=FlatStyle.Flat,BackColor=Color.White,TextAlign=ContentAlignment.MiddleLeft};add("",advanced);
    // Both DCS setup rows are added and then hidden together with their column 0 labels, whose row
    // numbers are recorded for the toggle below.
    int profileRow=layout.RowCount;add("Saved Games profile",profile);int gameRow=layout.RowCount;add("DCS folder · auto if blank",game);profile.Visible=game.Visible=false;layout.GetControlFromPosition(0,profileRow).Visible=false;layout.GetControlFromPosition(0,gameRow).Visible=false;
    // Toggles the two setup rows and resizes the dialog to 770 or 610 pixels of client height,
    // capped at the screen's working area minus 80.
    advanced.Click+=(_,__)=>{bool show=!profile.Visible;profile.Visible=game.Visible=show;layout.GetControlFromPosition(0,profileRow).Visible=layout.GetControlFromPosition(0,gameRow).Visible=show;advanced.Text=(show?"▾ ":"▸ ")+"DCS setup";dialog.ClientSize=new Size(dialog.ClientSize.Width,Math.Min(Screen.FromControl(dialog).WorkingArea.Height-80,show?770:610));};
    head("Radio activity","Your callsign, recognized transmission and ATLAS reply appear here during your flight.");
    var state=new TextBox{Multiline=true,ReadOnly=true,BackColor=Color.FromArgb(31,35,33),ForeColor=Color.FromArgb(246,240,221),BorderStyle=BorderStyle.None,Height=100,ScrollBars=ScrollBars.Vertical};add("Radio",state);
    var startSolo=new Button{Text=flySolo?"Stop Fly Solo":"Start Flying",Height=48,Font=new Font("Segoe UI",12,FontStyle.Bold),FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(211,173,82)};add("",startSolo);
    // At 50 ms per tick, 20 ticks make the one second radio refresh and 40 ticks the two second
    // capture timeout.
    var clock=new System.Windows.Forms.Timer{Interval=50};int ticks=0,radioTicks=0;
    // While flying, the radio state file is reread every second; read and parse exceptions are
    // ignored so the previous text stays. Any press while the dialog lacks focus cancels capture
    // and restores all labels. A press during capture maps code 2, 4 and 8 to fixed names and
    // anything else to the first held key code. With no press, capture ends after 40 idle ticks.
    clock.Tick+=(_,__)=>{if(flySolo&&++radioTicks%20==0){try{var r=ser.Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(dataRoot,"runtime","state","fly-solo-radio.json")));if(r!=null)state.Text=Convert.ToString(r["status"])+"   "+r["callsign"]+Environment.NewLine+"Heard: "+r["heard"]+Environment.NewLine+"ATLAS: "+r["reply"]+Environment.NewLine+r["suggestion"];}catch(IOException){}catch(ArgumentException){}}int pressedCode=binding>=0?HardwareCapture.NewAny(previouslyDown):HardwareCapture.Any();if(pressedCode!=0&&!dialog.ContainsFocus){binding=-1;keys[0].Text=BindingLabel(binds[0]);keys[1].Text=BindingLabel(binds[1]);keys[2].Text=BindingLabel(binds[2]);return;}if(pressedCode!=0&&binding>=0){binds[binding]=pressedCode==2?"Key 161":pressedCode==4?"Mouse 4":pressedCode==8?"Mouse 5":"Key "+HardwareCapture.Down().First();keys[binding].Text=BindingLabel(binds[binding]);binding=-1;return;}if(binding<0){ticks=0;return;}if(++ticks<40)return;binding=-1;keys[0].Text=BindingLabel(binds[0]);keys[1].Text=BindingLabel(binds[1]);keys[2].Text=BindingLabel(binds[2]);};
    // Stopping the timer on close ends polling of the hardware and the state file once the dialog
    // is gone.
    clock.Start();dialog.FormClosed+=(_,__)=>clock.Stop();
    startSolo.Click+=async(_,__)=>{
     // When already flying, the same button stops Fly Solo instead of starting it.
     if(flySolo){SoloStop();dialog.Close();return;}
     try {
      // A button still showing the capture prompt, or ending with an ellipsis, counts as an
      // unfinished binding.
      if(mic.SelectedIndex<0||output.SelectedIndex<0){state.AppendText("Choose a microphone and a headset/output first."+Environment.NewLine);return;}if(keys.Any(k=>k.Text.StartsWith("Click this")||k.Text.EndsWith("…"))){state.AppendText("Finish all three key/HOTAS or mouse 4/5 bindings first."+Environment.NewLine);return;}
      // Index 0 is stored as null so the default device is saved as no specific id; mode defaults
      // to CLASS_D only when absent.
      config["mic"]=mic.SelectedIndex>0?mics[mic.SelectedIndex]:null;config["output"]=output.SelectedIndex>0?outputs[output.SelectedIndex]:null;config["bindings"]=binds;config["cue"]=cue.Checked;config["game"]=game.Text.Trim();config["dcsProfile"]=profile.Text.Trim();if(!config.ContainsKey("mode"))config["mode"]="CLASS_D";
      // The button is disabled before any check that can throw; the catch at the end re-enables
      // it.
      startSolo.Enabled=false;ControlWindow.SelectSoloProfile(config);if(ControlWindow.WrongSoloProfile())throw new IOException(ControlWindow.MismatchMessage);if(!ControlWindow.SoloProfileFound)throw new IOException("Choose your DCS Saved Games profile under DCS setup first.");
      string sourceFolder=Path.Combine(root,"app","dcs","fly-solo");await PrepareSoloCockpit(sourceFolder,Convert.ToString(config["game"]));
      // The profile is selected again after each preparation step, and SoloProfile is read from
      // that latest selection.
      ControlWindow.SelectSoloProfile(config);
      await PrepareSoloTelemetry(ControlWindow.SoloProfile);
      ControlWindow.SelectSoloProfile(config);
      var copies=new Dictionary<string,string>{{"atlas_fly_solo.lua","Hooks/atlas_fly_solo.lua"},{"atlas_solo_cue.lua","Hooks/atlas_solo_cue.lua"},{"ATLASReplyCue.dlg","ATLAS/FlySolo/ATLASReplyCue.dlg"},{"ATLASReplyCue-Backdrop.png","ATLAS/FlySolo/ATLASReplyCue-Backdrop.png"}};
      // While a DCS process runs, a file may only be left as is when its installed copy is
      // byte-identical; otherwise the whole start aborts. The last argument is true only for .lua
      // files.
      foreach(var c in copies){string sourceFile=Path.Combine(sourceFolder,c.Key),installed=Path.Combine(ControlWindow.SoloProfile,"Scripts",c.Value);if(Process.GetProcessesByName("DCS").Length>0&&(!File.Exists(installed)||!File.ReadAllBytes(sourceFile).SequenceEqual(File.ReadAllBytes(installed))))throw new IOException("Close DCS to update the Solo cockpit integration.");SoloCopy(sourceFile,installed,c.Key.EndsWith(".lua"));}
      // Fly Solo always uses the BLUE coalition, SRS off, the first session mode and fixed ports;
      // CLASS_D picks airspace index 1, any other mode index 0.
      dcsProfile.Text=ControlWindow.SoloProfile;coalition.Text="BLUE";autoSrs.Checked=false;sessionMode.SelectedIndex=0;telemetryPort.Value=19087;radioPort=19098;mapPort=18765;airspaceMode.SelectedIndex=Convert.ToString(config["mode"])=="CLASS_D"?1:0;
      // Settings are written only after every file has been installed, so a failed install leaves
      // the saved configuration unchanged.
      Directory.CreateDirectory(dataRoot);IntegratedUpdate.Atomic(Path.Combine(dataRoot,"fly-solo.json"),new JavaScriptSerializer().Serialize(config));SaveSettings();
      // flySolo is set before StartServices and cleared again if start fails or the workspace is
      // not active afterwards.
      flySolo=true;
      try{
       await StartServices();
       if(!WorkspaceActive)throw new IOException(SoloStartupFailure ?? "Fly Solo did not start.");
       SoloStartupLog("Started.");
      }catch{flySolo=false;throw;}
      dialog.Close();
     } catch(Exception error) {startSolo.Enabled=true;MessageBox.Show(DialogOwner,error.Message,"Fly Solo");}
    };
    // During a running session only the start/stop button stays usable.
    if(flySolo)mic.Enabled=output.Enabled=game.Enabled=profile.Enabled=cue.Enabled=keys[0].Enabled=keys[1].Enabled=keys[2].Enabled=false;
    dialog.ShowDialog(DialogOwner);
    }
    if(flySolo&&!WorkspaceActive){
     soloStarting=true;
     try{await StartServices();}finally{soloStarting=false;if(!WorkspaceActive)flySolo=false;}
    }
   } catch(Exception error) {MessageBox.Show(DialogOwner,error.Message,"Fly Solo");}
  }
  /// <summary>
  /// Performs the dialog's preparation without UI, taking the profile once after selection; it
  /// checks that a profile was found but does not check for a mismatched profile.
  /// </summary>
  internal async Task SoloPrepare(Dictionary<string,object> config){
   ControlWindow.SelectSoloProfile(config);
   if(!ControlWindow.SoloProfileFound)throw new IOException("Choose your DCS Saved Games folder first: press Browse next to \"DCS Saved Games folder\".");
   string profile=ControlWindow.SoloProfile;
   string sourceFolder=Path.Combine(root,"app","dcs","fly-solo");
   await PrepareSoloCockpit(sourceFolder,Convert.ToString(config["game"]));
   await PrepareSoloTelemetry(profile);
   var copies=new Dictionary<string,string>{{"atlas_fly_solo.lua","Hooks/atlas_fly_solo.lua"},{"atlas_solo_cue.lua","Hooks/atlas_solo_cue.lua"},{"ATLASReplyCue.dlg","ATLAS/FlySolo/ATLASReplyCue.dlg"},{"ATLASReplyCue-Backdrop.png","ATLAS/FlySolo/ATLASReplyCue-Backdrop.png"}};
   foreach(var c in copies){string sourceFile=Path.Combine(sourceFolder,c.Key),installed=Path.Combine(profile,"Scripts",c.Value);if(Process.GetProcessesByName("DCS").Length>0&&(!File.Exists(installed)||!File.ReadAllBytes(sourceFile).SequenceEqual(File.ReadAllBytes(installed))))throw new IOException("Close DCS to update the Solo cockpit integration.");SoloCopy(sourceFile,installed,c.Key.EndsWith(".lua"));}
   dcsProfile.Text=profile;coalition.Text="BLUE";autoSrs.Checked=false;sessionMode.SelectedIndex=0;telemetryPort.Value=19087;radioPort=19098;mapPort=18765;airspaceMode.SelectedIndex=Convert.ToString(config["mode"])=="CLASS_D"?1:0;
   Directory.CreateDirectory(dataRoot);IntegratedUpdate.Atomic(Path.Combine(dataRoot,"fly-solo.json"),new JavaScriptSerializer().Serialize(config));SaveSettings();
  }
  /// <summary>
  /// Rejects a mismatched profile before preparing, then starts services and logs the failure text
  /// before rethrowing it.
  /// </summary>
  async Task LaunchSolo(Dictionary<string,object> config){
   ControlWindow.SelectSoloProfile(config);
   if(ControlWindow.WrongSoloProfile())throw new IOException(ControlWindow.MismatchMessage);
   await SoloPrepare(config);
   flySolo=true;
   try{
    await StartServices();
    if(!WorkspaceActive){string failure=SoloStartupFailure ?? "Fly Solo did not start.";SoloStartupLog("Start failed: "+failure);throw new IOException(failure);}
    SoloStartupLog("Started.");
   }catch{flySolo=false;throw;}
  }
 }
 static class Program {
  /// <summary>
  /// Each recognised flag runs one task and returns; no arguments opens the Fly Solo shell; any
  /// other first argument is treated as an instance id.
  /// </summary>
  [STAThread] static void Main(string[] args) {
  Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
  try {
   PrivateIfrBootstrap.Enable(AppDomain.CurrentDomain.BaseDirectory);
   // When the update helper reports it has opened a selected version, this process exits without
   // running anything else.
   if(new IntegratedUpdate("atlas",IntegratedUpdate.OriginalRoot(AppDomain.CurrentDomain.BaseDirectory,"atlas")).OpenSelected(args))return;
   if(args.Length==1&&args[0]=="--verify-private-ifr"){Console.WriteLine(PrivateIfrBootstrap.Proof());return;}
   if(args.Length==2&&args[0]=="--self-test-cloud-settings"){CloudVoiceSettings.SelfTest(args[1]);return;}
   if(args.Length==2&&args[0]=="--self-test-radio-advertisement"){RadioAdvertisement.SelfTest(args[1]);return;}
   if(args.Length==2&&args[0]=="--self-test-airports"){WorkspaceTests.Airports(args[1]);return;}
   if(args.Length==2&&args[0]=="--self-test-server-groups"){WorkspaceTests.ServerGroups(args[1]);return;}
   if(args.Length==2&&args[0]=="--self-test-launcher-polish"){WorkspaceTests.Polish(args[1]);return;}
   if(args.Length==2&&args[0]=="--self-test-workspace-web"){WorkspaceTests.Web(args[1]);return;}
   if(args.Length==2&&args[0]=="--self-test-workspace"){WorkspaceTests.Run(args[1]);return;}
   if(args.Length==0){
    using(var instance=new Mutex(false,"Local\\ATLAS-FlySolo-Desktop")){
     bool owned=false;
     // An abandoned mutex still transfers ownership, so a crashed earlier instance does not block
     // a new one.
     try{owned=instance.WaitOne(0);}catch(AbandonedMutexException){owned=true;}
     // A second Fly Solo launch fails here and the message is shown by the catch below.
     if(!owned)throw new IOException("Fly Solo is already open. Use its existing window.");
     try{Application.Run(new SoloShell(new ControlWindow("default",null)));}finally{instance.ReleaseMutex();}
    }
    return;
   }
   // A ControlWindow is built only for the two self-tests that need one.
   var control=args.Length==2&&(args[0]=="--self-test-jtac"||args[0]=="--self-test")?new ControlWindow("default",null):null;
   if(args.Length==2&&args[0]=="--self-test-jtac"){control.JtacSelfTest(args[1]);control.Dispose();return;}
   if(args.Length==2&&args[0]=="--self-test"){control.SelfTest(args[1]);control.Dispose();return;}
   // An invalid id falls back to "default".
   string id=InstanceStore.Valid(args[0])?args[0]:"default";
   using(var center=new Mutex(true,"Local\\ATLAS-ControlCenter-"+WorkspaceActivation.Identity,out bool first)){
    // A later process hands its id to the running control center and exits; if forwarding fails it
    // opens its own workspace.
    if(!first&&WorkspaceActivation.Forward(id))return;
    using(var workspace=new InstanceWorkspace(id)){WorkspaceActivation.Listen(workspace);Application.Run(workspace);}
   }} catch(Exception ex) {
   // Verification failures go to standard error with exit code 2 instead of a dialog.
   if(args.Length==1 && args[0]=="--verify-private-ifr"){Console.Error.WriteLine(ex.Message);Environment.ExitCode=2;return;}
   // Self-test failures are written to the output path plus ".error.txt"; the exit code is set to
   // 1 after this branch and after the message box branch.
   if(args.Length==2 && (args[0]=="--self-test" || args[0]=="--self-test-cloud-settings" || args[0]=="--self-test-jtac" || args[0]=="--self-test-workspace" || args[0]=="--self-test-workspace-web" || args[0]=="--self-test-airports" || args[0]=="--self-test-radio-advertisement" || args[0]=="--self-test-launcher-polish" || args[0]=="--self-test-server-groups"))File.WriteAllText(args[1]+".error.txt",ex.ToString());
   else MessageBox.Show(ex.Message,"ATLAS",MessageBoxButtons.OK,MessageBoxIcon.Error);Environment.ExitCode=1;
  }
  }
 }
}
