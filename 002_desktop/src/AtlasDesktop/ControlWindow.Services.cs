/*
 * Starts and stops one instance's background session and installs a remote map connector.
 * StartServices checks the workspace, SRS address, licence and ports, then takes an exclusive
 * runtime lock and launches three SRS listener roles plus the Python ATC process. Any failure
 * after the checks goes to StopServices, which kills the launched processes and releases the lock
 * and the update lease. InstallRemoteMapHost runs a setup script elevated and reports its exit
 * code. Fields such as busy, controller and runtimeUpdateLease are shared by these methods.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace AtlasDesktop {
 public partial class ControlWindow : Form {
  /// <summary>
  /// Exits quietly if either file picker or the confirmation is declined. The script runs through
  /// the "runas" verb, which needs UseShellExecute and raises the elevation prompt. A declined
  /// prompt makes Process.Start throw, which ends in the catch message.
  /// </summary>
  async void InstallRemoteMapHost(object sender, EventArgs e) {
   string script = Path.Combine(root, "Setup-Remote-Map.ps1");
   if (!File.Exists(script)) { MessageBox.Show(DialogOwner, "This package does not contain Remote host setup. Install the updated ATLAS package first."); return; }
   using (OpenFileDialog package = new OpenFileDialog { Filter = "Approved host package (*.host.json)|*.host.json", Title = "Choose this PC's private tunnel package" }) {
    if (GoldDialogs.ShowDialog(package, DialogOwner) != DialogResult.OK) return;
    using (OpenFileDialog connector = new OpenFileDialog { Filter = "Official tunnel connector (cloudflared.exe)|cloudflared.exe", Title = "Choose the official Cloudflare connector (2025.4.0 or newer)" }) {
     if (GoldDialogs.ShowDialog(connector, DialogOwner) != DialogResult.OK) return;
     if (MessageBox.Show(DialogOwner, "Install an automatic read-only map connector for this PC? This imports Remote settings for the package's instances and starts its tunnel. Stop those ATLAS sessions first. DCS files and ATC ports are unchanged. Use only your administrator's approved package and the official Cloudflare executable. An administrator prompt will appear.", "Install Remote map connector", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
     try {
      // Builds PowerShell's full path from the system directory instead of relying on a PATH
      // search.
      string powershell = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
      ProcessStartInfo info = new ProcessStartInfo(powershell, "-NoProfile -ExecutionPolicy Bypass -File " + Quote(script) + " -PackageFile " + Quote(package.FileName) + " -CloudflaredExe " + Quote(connector.FileName) + " -DataRoot " + Quote(baseDataRoot) + " -InstallStartup -ReplaceMapSettings");
      info.UseShellExecute = true;
      info.Verb = "runas";
      info.WindowStyle = ProcessWindowStyle.Hidden;
      using (Process process = Process.Start(info)) {
       // Waits for exit on a pool thread so the window stays responsive. An exit code of 0 is the
       // only result reported as success.
       await Task.Run(() => process.WaitForExit());
       MessageBox.Show(DialogOwner, process.ExitCode == 0 ? "Remote host setup completed. Start each configured ATLAS instance, use Open Map, and verify its Remote link over mobile data before sharing it." : "Host setup did not complete. Check the approved package, official connector version, stopped ATLAS sessions and existing address/port settings. No credentials were logged.", "Remote map host setup");
      }
     } catch (Exception) {
      MessageBox.Show(DialogOwner, "Remote setup was cancelled or could not start. No credentials were logged.");
     }
    }
   }
  }

  async Task StartServices() {
   setupMessageError = false;
   // Refuses a second start while any process field is set, a start is busy, or an update is in
   // progress.
   if (controller != null || listener != null || atisListener != null || busy || updateApplying || (workspace != null && workspace.Updating)) return;
   if (workspace != null) {
    try {
     WorkspaceReloadRuntime();
     // Raises an error when the store reports this instance as active elsewhere. The catch below
     // turns that into the setup message and republishes shell state.
     if (new InstanceStore(baseDataRoot).ExternalActive(instanceName)) throw new IOException("This instance is already running in another ATLAS window. Stop it there first.");
     SaveSettings();
     new InstanceStore(baseDataRoot).Ensure(instanceName, true);
     LoadSettings();
    } catch (Exception exception) {
     setupMessageError = true; setupMessage = exception.Message; Log(exception.Message); PublishShellState(); return;
    }
   }
   // These early returns come before the try whose finally releases the update lease, and the
   // lease has not been taken yet.
   try { PrivateIfrBootstrap.Enable(root); } catch (Exception ex) { Log(ex.Message); return; }
   if (voice.Checked && !WithVoice<bool>(EnsureSpeechOutput)) return;
   try {
    try {
     if (runtimeUpdateLease == null) runtimeUpdateLease = embeddedUpdate.SessionLease();
     // Accepts host:port, where the host uses only letters, digits, dots and hyphens.
     // "localhost:5002" yields port 5002. "localhost:70000" matches the pattern but fails the
     // 65535 range check below. Solo mode skips this check.
     Match address = Regex.Match(server.Text.Trim(), "^[a-zA-Z0-9.\\-]+:([0-9]{1,5})$");
     int port;
     if (!flySolo) {
      if (!address.Success || !int.TryParse(address.Groups[1].Value, out port) || port < 1 || port > 65535) throw new Exception("Enter the SRS address as host:port, with a port between 1 and 65535.");
     }
     string eamPassword = flySolo ? "" : RequiredEamPassword();
     // A folder that differs only in letter case from the stored root is not saved again.
     if (!string.Equals(dcsInstallFolder.Text.Trim(), dcsInstallRoot, StringComparison.OrdinalIgnoreCase) && !SaveDcsInstallFolder(dcsInstallFolder.Text, false)) throw new InvalidOperationException(dcsInstallMessage);
     ConfigureTelemetry();
     // Binding and immediately releasing a loopback UDP socket on the telemetry port throws if the
     // port is already taken, which aborts the start through the outer catch.
     using (new UdpClient(new IPEndPoint(IPAddress.Loopback, (int)telemetryPort.Value))) { }
     busy = true;
     ControlsFor(false, true);
     service.Text = "Preparing ATLAS...";
     try {
      // A failed status check restores the controls and opens the licence view. The finally below
      // then releases the lease because the stop control is not enabled.
      await LicenseCommand(new LicenseArgument<string>("status"), false);
     } catch (Exception ex) {
      busy = false;
      ControlsFor(false, false);
      service.Text = "Activation required";
      Log(ex.Message);
      OpenLicense();
      return;
     }
     SaveSettings();
     if (!flySolo) { await EnsureLocalSrs(); await EnsureSrsIfNeeded(); }
     if (IsDisposed) return;
     busy = false;
     // FileShare.None keeps this handle exclusive, so a second open of the same lock file fails
     // until StopServices disposes it.
     runLock = File.Open(Path.Combine(dataRoot, "runtime.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
     string runtime = Path.Combine(dataRoot, "runtime");
     Directory.CreateDirectory(Path.Combine(runtime, "captures"));
     string carrierFrequencies = Path.Combine(runtime, "state", "carrier-frequencies.json");
     // Deletes the previous run's carrier frequency file before the new processes start.
     if (File.Exists(carrierFrequencies)) File.Delete(carrierFrequencies);
     string outbound = Path.Combine(runtime, "outbound");
     // Renames any earlier outbound folder to a unique name, using 32 hex digits from the Guid, so
     // the new session starts with no outbound folder.
     if (Directory.Exists(outbound)) Directory.Move(outbound, Path.Combine(runtime, "outbound-old-" + Guid.NewGuid().ToString("N")));
     string stationPlan = StationPlanPath();
     if (!flySolo) {
      string common = "--all-channels --coalition " + coalition.Text + " --server " + Quote(server.Text.Trim()) + " --frequency-plan " + Quote(stationPlan);
      ProcessStartInfo controllerInfo = Info(Path.Combine(root, "listener", "atlas-srs-listener.exe"), common + " --client-role controller", runtime);
      // The EAM password reaches each listener through an environment variable rather than the
      // command line. It is removed from the start info once Launch returns.
      controllerInfo.EnvironmentVariables["ATLAS_SRS_EAM_PASSWORD"] = eamPassword;
      listener = Launch(controllerInfo, "listener");
      controllerInfo.EnvironmentVariables.Remove("ATLAS_SRS_EAM_PASSWORD");
      ProcessStartInfo atisInfo = Info(Path.Combine(root, "listener", "atlas-srs-listener.exe"), common + " --client-role atis", runtime);
      atisInfo.EnvironmentVariables["ATLAS_SRS_EAM_PASSWORD"] = eamPassword;
      atisListener = Launch(atisInfo, "atis");
      atisInfo.EnvironmentVariables.Remove("ATLAS_SRS_EAM_PASSWORD");
      ProcessStartInfo trainingInfo = Info(Path.Combine(root, "listener", "atlas-srs-listener.exe"), common + " --client-role training", runtime);
      trainingInfo.EnvironmentVariables["ATLAS_SRS_EAM_PASSWORD"] = eamPassword;
      trainingListener = Launch(trainingInfo, "training");
      trainingInfo.EnvironmentVariables.Remove("ATLAS_SRS_EAM_PASSWORD");
     }
     // Clears the password box only after every listener role has received the password.
     password.Clear();
     string recoveryCase = CarrierRecoveryCase(ReadStationPlan());
     string caseIiiPlans = "";
     // CASE_III requires both plan files in the data root. If either is missing, the error stops
     // the whole start and the session is torn down.
     if (recoveryCase == "CASE_III") {
      string departurePlan = Path.Combine(dataRoot, "case-iii-departure-plan.json");
      string recoveryPlan = Path.Combine(dataRoot, "case-iii-recovery-plan.json");
      if (!File.Exists(departurePlan) || !File.Exists(recoveryPlan)) throw new Exception("CASE III plans are missing. Run Configure-CASE-III-RC.ps1 with the exact DCS carrier unit name, then start ATLAS again.");
      caseIiiPlans = " --case-iii-shadow-plan " + Quote(departurePlan) + " --case-iii-recovery-shadow-plan " + Quote(recoveryPlan);
     }
     // Python's -u flag makes its output unbuffered. Turning voice off only appends --no-voice.
     string arguments = "-u " + Quote(Path.Combine(root, "atlas-launch.py"))
      + " --port " + telemetryPort.Value
      + " --coalition " + coalition.Text
      + " --capture-dir " + Quote(Path.Combine(runtime, "captures"))
      + " --srs-state " + Quote(Path.Combine(runtime, "state", "srs_clients.json"))
      + " --station-config " + Quote(stationPlan)
      + " --carrier-recovery-case " + recoveryCase
      + caseIiiPlans
      + " --diagnostic-log " + Quote(Path.Combine(runtime, "logs", "procedure-diagnostics.jsonl"))
      + (voice.Checked ? "" : " --no-voice");
     // A radio key failure is logged, and ATC still starts without any radio arguments, including
     // the solo loopback host.
     try {
      EnsureRadioKey();
      if (flySolo) arguments += " --radio-host 127.0.0.1";
      arguments = arguments + " --radio-key-file " + Quote(Path.Combine(dataRoot, "radio-key.txt")) + " --radio-port " + radioPort;
     } catch (Exception ex) {
      Log("ATLAS Radio unavailable: " + ex.Message + ". Starting ATC.");
     }
     controller = Launch(Info(Path.Combine(root, "python", "python.exe"), arguments, Path.Combine(root, "app")), "atc");
     service.Text = "Running - preparing / listening";
     ControlsFor(true, false);
     setupMessage = "Settings saved. ATLAS is starting; live telemetry appears when the mission runs.";
     if (workspace != null) workspace.InstanceStarted(instanceName);
     else ShowSection(0);
     Log("ATLAS started. DCS telemetry and radio activity will appear here.");
    } catch (Exception ex) {
     if (IsDisposed) return;
     busy = false;
     StopServices("Start failed");
     setupMessageError = true;
     setupMessage = ex.Message;
     if (workspace != null) workspace.SelectInstancePage(instanceName, "setup");
     else ShowSection(1);
     Log(ex.Message);
     if (!shellReady) MessageBox.Show(DialogOwner, ex.Message, "ATLAS session", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
    }
   } finally {
    // Keeps the update lease only while the stop control is enabled, tying it to a running
    // session. Every other exit from the try releases it here.
    if (!stop.Enabled && runtimeUpdateLease != null) { runtimeUpdateLease.Dispose(); runtimeUpdateLease = null; }
   }
  }

  /// <summary>
  /// Clears the auto-start flag whether the start succeeds, returns early or throws.
  /// </summary>
  async Task StartWorkspacePort() {
   try { await StartServices(); }
   finally { workspacePortAutoStart = false; }
  }

  /// <summary>
  /// The stopping flag stays set only while processes are killed and fields reset. It is cleared in
  /// the finally, before shell state is published.
  /// </summary>
  void StopServices(string status) {
   stopping = true;
   try {
    foreach (Process process in new[] { controller, listener, atisListener, trainingListener, helper }) {
     // Kill errors for processes that already exited or cannot be accessed are ignored so that the
     // rest are still stopped.
     try { if (process != null && !process.HasExited) process.Kill(); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
    }
    controller = listener = atisListener = trainingListener = null;
    if (runLock != null) { runLock.Dispose(); runLock = null; }
    if (runtimeUpdateLease != null) { runtimeUpdateLease.Dispose(); runtimeUpdateLease = null; }
    // Resets solo mode, so the next start validates the SRS address again unless solo mode is set
    // once more.
    flySolo = false;
    service.Text = status;
    ControlsFor(false, false);
   } finally { stopping = false; }
   PublishShellState();
  }

  // Speech settings are one static choice; each instance applies its own before using them.
  T WithVoice<T>(Func<T> action) {
   // Copies back whatever provider the action left, even if it throws, so this instance keeps any
   // change made during the call.
   CloudVoiceSettings.Provider = voiceProvider;
   try { return action(); } finally { voiceProvider = CloudVoiceSettings.Provider; }
  }

  /// <summary>
  /// Reports whether a loopback TCP connection to the port completes within the timeout in
  /// milliseconds, 500 by default. A timeout returns false through Wait, and a refused connection
  /// surfaces as AggregateException, which also returns false.
  /// </summary>
  static bool TcpAnswers(int port, int timeout = 500) {
   using (TcpClient client = new TcpClient()) {
    try { return client.ConnectAsync(IPAddress.Loopback, port).Wait(timeout) && client.Connected; }
    catch (AggregateException) { return false; }
   }
  }
 }
}
