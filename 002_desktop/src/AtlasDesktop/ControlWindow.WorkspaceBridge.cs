/*
 * Exposes this control window to a hosting workspace and reads build metadata from the current
 * install root. The Workspace properties derive status from process fields, flags and on-screen
 * control texts. The Workspace methods forward to window routines such as StartServices,
 * StopServices, ShowSection and PublishShellState. The shared field root decides where every
 * build-file check looks, and WorkspaceReloadRuntime swaps it for the update's active root.
 * Auto-start polls the configured local voice-server endpoint and starts services once it reports
 * ready.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace AtlasDesktop
{
    public partial class ControlWindow : Form
    {
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll", CharSet = CharSet.Auto)] private static extern IntPtr SendMessage(IntPtr handle, uint message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int code);
    [DllImport("winmm.dll")] private static extern int joyGetPosEx(int id, [In, Out] uint[] info);
    /// <summary>
    /// SHGetKnownFolderPath hands back a native string that the caller owns and must release with
    /// CoTaskMemFree.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);
    const int CurrentEamCredentialVersion = 2;
    const string OldSoloCopy = "DCS.ATLAS-Solo";
    string root;
    readonly string baseDataRoot;
    readonly string dataRoot;
    readonly string instanceName;
    readonly InstanceWorkspace workspace;
    internal event Action WorkspaceChanged;
    bool workspaceCompanion;
    bool workspacePortAutoStart;
    bool dcsInstallNeedsAttention;
    int dcsInstallRevision;
    int protectedEamVersion;
    bool setupMessageError;
    IntegratedUpdate.Release updateRelease;
    System.Threading.CancellationTokenSource updateCancel;
    int updatePercent;
    long updateReceived;
    long updateTotal;
    bool updateChecking;
    bool updateApplying;
    bool videoInitializing;
    bool loadingSettings;
    bool videoConfigured;
    Process listener, atisListener, trainingListener, controller, helper;
    FileStream runLock;
    bool stopping;
    bool busy;
    int selectedSection;
    bool shellReady, shellLoading;
    string shellPageUrl;
    string shellVersion;
    IDisposable runtimeUpdateLease;
    bool findingDcsInstall, flySolo, soloStarting;

    internal bool WorkspaceUpdating { get { return updateApplying; } }
    /// <summary>
    /// Counts as active while preparing, while Stop is enabled, while a controller or listener
    /// process object exists, or while the helper has not exited. WorkspaceProfile and
    /// WorkspaceReloadRuntime use this as their guard.
    /// </summary>
    internal bool WorkspaceActive { get { return busy || stop.Enabled || controller != null || listener != null || (helper != null && !helper.HasExited); } }
    /// <summary>
    /// The controller must be alive. Outside solo mode the main and ATIS listeners must also be
    /// alive. The training listener is not checked.
    /// </summary>
    internal bool WorkspaceRunning { get { return LauncherRuntimeFeedback.Alive(controller) && (flySolo || (LauncherRuntimeFeedback.Alive(listener) && LauncherRuntimeFeedback.Alive(atisListener))); } }
    /// <summary>
    /// Compares against literal status texts, so any change to those strings where they are set
    /// must be mirrored here.
    /// </summary>
    internal bool WorkspaceFailed { get { return setupMessageError || service.Text=="Start failed" || service.Text.StartsWith("A component exited"); } }
    internal string WorkspaceTelemetry { get { return telemetry.Text + " · " + aircraft.Text; } }
    /// <summary>
    /// Precedence: busy wins, then a disabled Stop button, and only then the live service text.
    /// </summary>
    internal string WorkspaceStatus { get { return busy ? "Preparing…" : !stop.Enabled ? "Stopped" : service.Text; } }
    internal string WorkspaceProfilePath { get { return dcsProfile.Text; } }
    internal string WorkspaceInstallRoot { get { return root; } }
    internal void WorkspaceIntegrationInstalled() { ConfigureTelemetry(); SaveSettings(); RefreshDcsInstallStatus(); PublishShellState(); }
    internal Task WorkspaceCheckUpdates() { return CheckUpdates(false); }
    internal void WorkspaceStop() { StopServices("Stopped"); }
    internal async Task<bool> WorkspaceAutoStartWhenSrsReady()
    {
        // Up to ten attempts, each failed one followed by a one-second delay.
        for (int i=0;i<10;i++)
        {
            int port = 0;
            if (!((server.Text ?? "").Split(':')[0].Trim()=="127.0.0.1" && (server.Text ?? "").Split(':').Length>1 && int.TryParse((server.Text.Split(':')[1] ?? "").Trim(), out port) && port>0 && port<65535 && TcpAnswers(port)))
            {
                await Task.Delay(1000);
                continue;
            }
            try
            {
                // Anything other than "Ready", or an exception from the probe, costs one more
                // second and another attempt.
                if ((await BruteForceSrs.CheckAsync("127.0.0.1", port, 1200)).State!="Ready") await Task.Delay(1000);
                else
                {
                    // Without enhanced_tts.py, services start at once. Otherwise the port must
                    // answer a second check with the longer 2500 argument. True is returned in
                    // both cases, even when that check fails and nothing is started.
                    if (!File.Exists(Path.Combine(root,"enhanced_tts.py")) || TcpAnswers(port, 2500)) await StartServices();
                    return true;
                }
            }
            catch { await Task.Delay(1000); }
        }
        // Reached only after all ten attempts fail to see a ready server.
        return false;
    }
    internal void WorkspaceAction(string action) { ShellAction(action); }
    /// <summary>
    /// Maps setup→1, logs→2, updates→3, airports→4, and everything else, including "companion", to
    /// section 0. The companion flag reaches the page script only once the shell is ready.
    /// </summary>
    internal void WorkspaceNavigate(string page) { ShowSection(page=="setup" ? 1 : page=="logs" ? 2 : page=="updates" ? 3 : page=="airports" ? 4 : 0); workspaceCompanion = page=="companion"; if (shellReady) videoView.ExecuteScriptAsync("window.workspaceCompanion(" + (workspaceCompanion ? "true" : "false") + ")"); }
    /// <summary>
    /// Throws rather than changing the profile under running processes. On success it persists the
    /// setting and republishes state.
    /// </summary>
    internal void WorkspaceProfile(string path) { if (WorkspaceActive) throw new InvalidOperationException("Stop this instance before changing its DCS profile."); dcsProfile.Text=path; SaveSettings(); PublishShellState(); }
    /// <summary>
    /// Silently ignored while active. It rebuilds the updater from the original root under the base
    /// directory, points root at its active root and clears the cached shell version before
    /// publishing.
    /// </summary>
    internal void WorkspaceReloadRuntime() { if (WorkspaceActive) return; embeddedUpdate=new IntegratedUpdate("atlas", IntegratedUpdate.OriginalRoot(AppDomain.CurrentDomain.BaseDirectory,"atlas")); root=embeddedUpdate.ActiveRoot; shellVersion=null; PublishShellState(); }
    /// <summary>
    /// When hosted, dialogs are owned by the workspace window instead of this form.
    /// </summary>
    IWin32Window DialogOwner { get { return workspace!=null ? workspace : this; } }

    bool IsSpeechPreview() { return File.Exists(Path.Combine(root, "speech-preview.json")); }
    /// <summary>
    /// True when release_status is PRIVATE_EXPERIMENTAL or auto_update_enabled is the boolean
    /// false. A missing or malformed BUILD.json gives false.
    /// </summary>
    bool IsPrivateExperiment()
    {
        try
        {
            string build=File.ReadAllText(Path.Combine(root,"BUILD.json"));
            Dictionary<string, object> data=new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(build);
            return data.ContainsKey("release_status") && Convert.ToString(data["release_status"])=="PRIVATE_EXPERIMENTAL"
                || data.ContainsKey("auto_update_enabled") && data["auto_update_enabled"] is bool && !(bool)data["auto_update_enabled"];
        }
        catch { return false; }
    }
    /// <summary>
    /// Launch opt-in needs optIn "1", a non-blank catalog, and an existing live-catalog.json under
    /// the install whose full path equals the catalog's, ignoring case. When opted in,
    /// workflow_version 2 is checked before journey_enabled. A non-numeric workflow_version makes
    /// Convert throw, which yields the generic private message.
    /// </summary>
    internal static string PrivateUpdateDetail(string installation, string optIn, string catalog)
    {
        try
        {
            Dictionary<string, object> data=new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(installation,"BUILD.json")));
            object experimentalValue; Dictionary<string, object> experimental=data.TryGetValue("experimental_ifr", out experimentalValue) ? experimentalValue as Dictionary<string, object> : null;
            object enabled;
            if(experimental==null || !experimental.TryGetValue("enabled", out enabled) || !(enabled is bool) || !(bool)enabled)
                return "Private test build. Public updates are disabled.";
            string resolved=Path.GetFullPath(Path.Combine(installation,"experimental-ifr","live-catalog.json"));
            bool enabledForLaunch=optIn=="1" && !string.IsNullOrWhiteSpace(catalog) && File.Exists(resolved) && string.Equals(resolved, Path.GetFullPath(catalog), StringComparison.OrdinalIgnoreCase);
            object workflowValue;
            if(enabledForLaunch && experimental.TryGetValue("workflow_version", out workflowValue) && Convert.ToInt32(workflowValue)==2)
                return "Private IFR Test 7: test SID/STAR, radar approach, holding, amendments and diversion. Use the supplied daylight mission. Terrain and cockpit loading unverified. Public updates disabled.";
            object journey;
            if(enabledForLaunch && experimental.TryGetValue("journey_enabled", out journey) && journey is bool && (bool)journey)
                return "Experimental IFR journey enabled: Kutaisi to Batumi, radar routing with visual finish. Terrain clearance unverified. Public updates are disabled.";
            return enabledForLaunch ? "Experimental IFR launch opt-in enabled: ground clearance and readback testing only. Public updates are disabled." : "Experimental IFR is included but not enabled. Open Start-Experimental-IFR.cmd to test it. Public updates are disabled.";
        }
        catch { return "Private test build. Public updates are disabled."; }
    }
    /// <summary>
    /// Reads the opt-in flag and catalog path from the process environment for the current root.
    /// </summary>
    string PrivateUpdateDetail() { return PrivateUpdateDetail(root, Environment.GetEnvironmentVariable("ATLAS_ENABLE_EXPERIMENTAL_IFR"), Environment.GetEnvironmentVariable("ATLAS_EXPERIMENTAL_IFR_CATALOG")); }
    bool HasEnhancedSpeech() { return IsSpeechPreview() || File.Exists(Path.Combine(root, "speech-stack.json")); }

    /// <summary>
    /// For instance "Alpha" this gives "instance|Alpha", tying the binding to this instance's name.
    /// </summary>
    string EamBinding() { return "instance|" + instanceName; }
    bool HasSavedEamPassword
    {
        // True whenever the stored protected value holds at least one byte or character, whatever
        // its content.
        get { return protectedEam.Length>0; }
    }
    }
}
