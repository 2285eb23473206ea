/*
 * Runs the Fly Solo side of the control window and routes the form's shell, window and session
 * events. A DCS Saved Games profile is chosen either from a configured path through ResolveProfile
 * or by scanning Saved Games folders for the most recently played profile. The result is stored in
 * the static SoloOwnProfile, which SoloProfile, SoloProfileFound, MismatchMessage and
 * WrongSoloProfile read, so SelectSoloProfile must run before they mean anything. WrongSoloProfile
 * checks whether the dcs.log in that profile was written since a running DCS process started. The
 * remaining members forward Solo calls into the form's session, voice, update and WebView2 shell
 * logic, and they stop services when a component exits or the window closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Web;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace AtlasDesktop
{
public partial class ControlWindow : Form
{
    /// <summary>
    /// Stays empty until SelectSoloProfile sets it. Empty means no profile was found, and
    /// SoloProfileFound tests for exactly that.
    /// </summary>
    internal static string SoloOwnProfile = "";
    internal string SoloRoot { get { return dataRoot; } }
    internal string SoloInstall { get { return root; } }
    internal void SoloStop() { StopServices("Fly Solo stopped"); }
    // The profile Solo writes into: the player's own, never the old Solo copy.
    internal static string SoloProfile { get { return SoloOwnProfile; } }
    internal static bool SoloProfileFound { get { return SoloOwnProfile.Length > 0; } }

    // Saved Games folder(s) to consider: the redirected known folder plus
    // %UserProfile%\Saved Games, deduplicated case-insensitively.
    internal static IEnumerable<string> SavedGamesFolders() {
        var candidates = new List<string>();
        try {
            IntPtr raw;
            // A zero result means raw holds a shell-allocated string, which the finally frees with
            // FreeCoTaskMem. Any exception is swallowed so the fallback below is still added.
            if (SHGetKnownFolderPath(new Guid("4C5C32FF-BB9D-43b0-B5B4-2D72E54EAAA4"), 0, IntPtr.Zero, out raw) == 0) {
                try { candidates.Add(Marshal.PtrToStringUni(raw)); } finally { Marshal.FreeCoTaskMem(raw); }
            }
        } catch (Exception) { }
        // Always added; the Directory.Exists filter below drops it if it is missing.
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Saved Games"));
        // Paths are normalised and trailing separators stripped before Distinct, so the same
        // folder written with and without a trailing backslash counts once.
        return candidates.Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f))
            .Select(f => Path.GetFullPath(f).TrimEnd('\\', '/')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// A folder counts as a DCS profile only when Config\options.lua exists in it.
    /// </summary>
    static bool IsProfile(string folder) { return File.Exists(Path.Combine(folder, "Config", "options.lua")); }
    /// <summary>
    /// A profile with no dcs.log gets DateTime.MinValue, so descending order puts it after every
    /// profile that has a log.
    /// </summary>
    static DateTime LastUsed(string folder) {
        string log = Path.Combine(folder, "Logs", "dcs.log");
        return File.Exists(log) ? File.GetLastWriteTimeUtc(log) : DateTime.MinValue;
    }
    // The profiles actually in use under one Saved Games folder, most recently
    // played first, with the stock DCS folder preferred over OpenBeta. Folders
    // that were never run must not win just because their options.lua is newest.
    // Best-effort: a sandboxed or blocked folder lists nothing.
    internal static List<string> ProfilesIn(string savedGames) {
        // Keeps DCS* folders that are profiles, are not OldSoloCopy and are not reparse points.
        // For example, two never-run folders both sort on MinValue, so the tie-break puts DCS (0)
        // ahead of DCS.openbeta (1) and anything else (2).
        try { return Directory.GetDirectories(savedGames, "DCS*")
            .Where(d => IsProfile(d) && !StringComparer.OrdinalIgnoreCase.Equals(Path.GetFileName(d), OldSoloCopy)
                && (File.GetAttributes(d) & FileAttributes.ReparsePoint) == 0)
            .OrderByDescending(LastUsed)
            .ThenBy(d => Path.GetFileName(d) == "DCS" ? 0 : Path.GetFileName(d) == "DCS.openbeta" ? 1 : 2)
            .ToList(); }
        catch (Exception exception) {
            // Only I/O and access failures become an empty list; every other exception is
            // rethrown.
            if (exception is IOException || exception is UnauthorizedAccessException) return new List<string>();
            throw;
        }
    }
    /// <summary>
    /// LINQ ordering is stable, so profiles with equal log times keep their per-folder order. When
    /// nothing is found, null becomes "", which leaves SoloProfileFound false.
    /// </summary>
    internal static string DefaultOwnProfile() {
        // Most recently used profile across all discovered Saved Games folders.
        return SavedGamesFolders().SelectMany(ProfilesIn).OrderByDescending(LastUsed).FirstOrDefault() ?? "";
    }
    // A configured path maps to the profile DCS really runs under: a profile
    // folder itself, else the most recently played one beneath a Saved Games
    // folder. The profile must be a real DCS profile and not a link or
    // junction.
    internal static string ResolveProfile(string value) {
        // The value is trimmed, made absolute and stripped of trailing separators. Every failure
        // is an IOException whose message is meant for the user.
        string full = Path.GetFullPath(value.Trim()).TrimEnd('\\', '/');
        if (!Directory.Exists(full)) throw new IOException("That folder does not exist: " + full);
        if (!IsProfile(full)) {
            // A Saved Games folder resolves to the first entry of ProfilesIn, which is the most
            // recently played non-junction profile.
            string nested = ProfilesIn(full).FirstOrDefault();
            if (nested == null) throw new IOException("That is not a DCS Saved Games folder. Choose the folder DCS uses, for example Saved Games\\DCS (it contains Config\\options.lua).");
            full = nested;
        }
        // ProfilesIn already skips junctions, so this check matters when the configured path is
        // itself a profile folder.
        if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The DCS profile folder cannot be a link or junction.");
        return full;
    }
    internal static void SelectSoloProfile(Dictionary<string, object> config) {
        // A null config, a missing key or a blank value falls back to DefaultOwnProfile. A
        // non-blank value that cannot be resolved throws here, and SoloOwnProfile keeps its
        // previous value.
        string configured = config != null && config.ContainsKey("dcsProfile") ? Convert.ToString(config["dcsProfile"] ?? "").Trim() : "";
        SoloOwnProfile = configured.Length == 0 ? DefaultOwnProfile() : ResolveProfile(configured);
    }
    internal static string MismatchMessage { get {
        return "DCS is running with a different Saved Games folder than " + Path.GetFileName(SoloProfile) + ". Press Browse to choose the folder this DCS uses, or restart DCS.";
    } }
    internal static bool SoloProfileMatches(DateTime started, DateTime? logTime) {
        // Example: DCS starts at 12:00:00 UTC. A log written at 11:59:59 matches, one written at
        // 11:59:57 does not, and a missing log (null) never matches.
        return logTime != null && logTime.Value >= started.AddSeconds(-2);
    }
    // A running DCS writes dcs.log in its own profile, so a log written no
    // earlier than 2s before the process started pins it to this process.
    internal static bool WrongSoloProfile() {
        // With no profile selected, a mismatch is never reported.
        if (!SoloProfileFound) return false;
        foreach (Process process in Process.GetProcessesByName("DCS")) {
            using (process) {
                // Reading StartTime can throw Win32Exception or InvalidOperationException, for
                // example for a process that has exited. That process is skipped rather than
                // counted as a mismatch.
                try {
                    // Only an established process.
                    if (DateTime.UtcNow - process.StartTime.ToUniversalTime() < TimeSpan.FromSeconds(30)) continue;
                    string log = Path.Combine(SoloProfile, "Logs", "dcs.log");
                    var written = File.Exists(log) ? File.GetLastWriteTimeUtc(log) : (DateTime?)null;
                    // A single established DCS process that has not written this profile's log is
                    // enough to report true.
                    if (!SoloProfileMatches(process.StartTime.ToUniversalTime(), written)) return true;
                } catch (Win32Exception) { } catch (InvalidOperationException) { }
            }
        }
        return false;
    }
    internal void SoloPreferences() { ConfigureSpeechOutput(); }
    void ConfigureSpeechOutput() {
        // Settings are saved and the shell state is republished only when the wrapped dialog call
        // returns true.
        if (!WithVoice(() => CloudVoiceSettings.Show(DialogOwner))) return;
        SaveSettings();
        PublishShellState();
    }
    /// <summary>
    /// The premium provider shows local or premium voices according to ATLAS_PREMIUM_VOICE.
    /// Otherwise the label depends on voiceProvider.
    /// </summary>
    internal string SoloVoiceLabel { get { return CloudVoiceSettings.Provider == "ATLAS_PREMIUM"
        ? "Premium recognition · " + (Environment.GetEnvironmentVariable("ATLAS_PREMIUM_VOICE") == "local" ? "Local voices" : "Premium voices")
        : voiceProvider == "GEMINI_LIVE_GUARDED" ? "Local recognition · Gemini voice"
        : "Local recognition · Local voices"; } }
    /// <summary>
    /// Returns null unless an error flag is set together with a non-blank message.
    /// </summary>
    internal string SoloStartupFailure { get { return setupMessageError && !string.IsNullOrWhiteSpace(setupMessage) ? setupMessage : null; } }
    internal void SoloStartupLog(string text) {
        try {
            string folder = Path.Combine(dataRoot, "runtime", "logs");
            Directory.CreateDirectory(folder);
            // Each line starts with a round-trip ("o") UTC timestamp. I/O and access errors are
            // ignored, so logging can never interrupt startup.
            File.AppendAllText(Path.Combine(folder, "solo-startup.log"), DateTime.UtcNow.ToString("o") + " " + text + Environment.NewLine);
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Polls every 100 ms until carrierSetup exists and sits on a form, and only then runs Solo.
    /// </summary>
    internal async void FlySoloPanel() {
        while (carrierSetup == null || carrierSetup.FindForm() == null) await Task.Delay(100);
        Solo();
    }
    internal void SoloCarrier() { OpenCarrierSetup(); }
    internal void SoloJtac() { OpenJtac(); }
    internal static HashSet<string> ReadSoloButtons() { return SoloButtons(); }
    internal static string SoloBindingLabel(string value) { return BindingLabel(value); }
    /// <summary>
    /// Recursively copies input files without overwriting anything already at the destination.
    /// Reparse-point files are skipped, and each subdirectory is checked for being a reparse point
    /// when the recursion enters it.
    /// </summary>
    internal static void CopySoloInputs(string from, string to) {
        if (!Directory.Exists(from) || (File.GetAttributes(from) & FileAttributes.ReparsePoint) != 0) return;
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from)) {
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) continue;
            string destination = Path.Combine(to, Path.GetFileName(file));
            if (!File.Exists(destination)) File.Copy(file, destination);
        }
        foreach (string directory in Directory.GetDirectories(from))
            CopySoloInputs(directory, Path.Combine(to, Path.GetFileName(directory)));
    }
    internal Task SoloPrepareControl(Dictionary<string, object> config) { return SoloPrepare(config); }
    internal async Task SoloStart(Dictionary<string, object> config) {
        await LaunchSolo(config);
    }
    void WaitForHelperExit() {
        helper.WaitForExit();
    }
    bool EnsureSpeechOutput() {
        return CloudVoiceSettings.Ensure(DialogOwner);
    }
    /// <summary>
    /// WorkspaceActive is checked again after the wait of up to 20000 ms for the SRS port, because
    /// it may have become true meanwhile. Startup is refused while the workspace is updating.
    /// </summary>
    async Task<bool> EnsureWorkspaceRunning() {
        if (WorkspaceActive) return true;
        if (!await InstanceStore.WaitForSrsPort(server.Text.Trim(), 20000)) return false;
        if (WorkspaceActive) return true;
        if (workspace.Updating) return false;
        workspacePortAutoStart = true;
        // The auto-start flag is set only for this StartServices call, and the finally clears it
        // even if the call throws.
        try { await StartServices(); } finally { workspacePortAutoStart = false; }
        return WorkspaceActive;
    }
    static List<string> DiscoverDcsInstallFolders() { return DcsInstallFolders.Discover(); }

    void ShellResized(object sender, EventArgs e) { LayoutShell(); }
    /// <summary>
    /// Rail index 6 closes the window. Indexes 2 and 3 open section 1 and focus the carrier setup
    /// or the server field. Index 4 maps to section 2, index 5 to section 3, and any other index to
    /// the section with the same number.
    /// </summary>
    void NavigateRail(int index) {
        if (index == 6) { Close(); return; }
        if (index == 2) { ShowSection(1); carrierSetup.Focus(); return; }
        if (index == 3) { ShowSection(1); server.Focus(); return; }
        ShowSection(index == 5 ? 3 : index == 4 ? 2 : index);
    }
    void DragWindow(object sender, MouseEventArgs e) {
        if (e.Button != MouseButtons.Left) return;
        // Capture is released first so that Windows can take over the drag started by the
        // synthetic caption press.
        ReleaseCapture();
        // WM_NCLBUTTONDOWN on the caption.
        SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
    }
    void ShowSetupSection(object sender, EventArgs e) { ShowSection(1); }
    void OpenMapClicked(object sender, EventArgs e) { OpenMap(); }
    void RemoteMapClicked(object sender, EventArgs e) { ConfigureRemoteMap(); }
    static void OpenMembershipPage(object sender, EventArgs e) {
        Process.Start(new ProcessStartInfo("https://supporters.example/membership") { UseShellExecute = true });
    }
    static void PaintMembershipIcon(object sender, PaintEventArgs e) { AtlasIcons.Draw(e.Graphics, 4, 1, new Rectangle(5, 7, 24, 24)); }
    void BrowseDcsProfile(object sender, EventArgs e) {
        using (var dialog = new FolderBrowserDialog()) {
            dialog.Description = "Select this DCS server's Saved Games profile";
            // The profile field changes only when the dialog returns OK.
            if (GoldDialogs.ShowDialog(dialog, DialogOwner) == DialogResult.OK) dcsProfile.Text = dialog.SelectedPath;
        }
    }
    /// <summary>
    /// Any text change bumps the revision counter.
    /// </summary>
    void DcsInstallFolderChanged(object sender, EventArgs e) { dcsInstallRevision++; }
    void BrowseDcsInstallClicked(object sender, EventArgs e) { BrowseDcsInstallFolder(); }
    void FindDcsInstallClicked(object sender, EventArgs e) { FindDcsInstallFolder(); }
    void SaveDcsInstallClicked(object sender, EventArgs e) { SaveDcsInstallFolder(dcsInstallFolder.Text, true); }
    static void PaintCoalitionIcon(object sender, PaintEventArgs e) { AtlasIcons.Draw(e.Graphics, 5, 2, new Rectangle(0, 5, 22, 22)); }
    void CoalitionChanged(object sender, EventArgs e) {
        // Changes made while settings are loading are not republished.
        if (!loadingSettings) PublishShellState();
    }
    void LaunchSrsClicked(object sender, EventArgs e) { LaunchSrsServer(); }
    void SpeechOutputClicked(object sender, EventArgs e) { ConfigureSpeechOutput(); }
    static void PaintVoiceIcon(object sender, PaintEventArgs e) { AtlasIcons.Draw(e.Graphics, 5, 1, new Rectangle(12, 8, 30, 30)); }
    void SaveSessionClicked(object sender, EventArgs e) { SaveSessionSettings(); }
    void OpenReadme(object sender, EventArgs e) {
        Process.Start("notepad.exe", Quote(Path.Combine(root, "README.txt")));
    }
    void RadioOnboardingClicked(object sender, EventArgs e) { ShowRadioOnboarding(); }
    void RepairClicked(object sender, EventArgs e) { RepairInstallation(); }
    void OpenLogsFolder(object sender, EventArgs e) {
        string folder = Path.Combine(dataRoot, "runtime", "logs");
        Directory.CreateDirectory(folder);
        Process.Start("explorer.exe", Quote(folder));
    }
    void WatchComponents(object sender, EventArgs e) {
        // In Fly Solo, the controller exiting on its own ends the session.
        if (flySolo && controller != null && controller.HasExited) {
            StopServices("Fly Solo stopped — see System logs");
            return;
        }
        // Otherwise, and only when not already stopping with all three core processes present, any
        // core exit stops everything. The training listener counts only when its exit code is
        // nonzero.
        if (!stopping && controller != null && listener != null && atisListener != null
            && (controller.HasExited || listener.HasExited || atisListener.HasExited
                || trainingListener != null && trainingListener.HasExited && trainingListener.ExitCode != 0))
            StopServices("A component exited — see System logs");
    }
    void ShellStateChanged(object sender, EventArgs e) { PublishShellState(); }
    void UpdateStatusBar(object sender, EventArgs e) {
        statusBar.Text = "●  ATLAS " + (stop.Enabled ? "Running" : "Ready") + "      │      Profile: " + instanceName
            + "      │      Coalition: " + coalition.Text + "      │      SRS: " + server.Text;
    }
    void VideoPlaybackChanged(object sender, EventArgs e) {
        if (loadingSettings) return;
        // A save failure is logged, and the playback setting is still applied.
        try { SaveSettings(); } catch (Exception error) { Log(error.Message); }
        SetVideoPlayback(videoPlayback.Checked);
    }
    void WindowLoaded(object sender, EventArgs e) {
        // Video is initialised unless the UI self-test is on without the workspace preview.
        if (Environment.GetEnvironmentVariable("ATLAS_UI_SELF_TEST") != "1" || Environment.GetEnvironmentVariable("ATLAS_WORKSPACE_UI_PREVIEW") == "1")
            InitializeVideo();
    }
    void WindowClosing(object sender, FormClosingEventArgs closing) {
        // While an update is being applied, closing is refused and cancellation is only requested,
        // so the user has to close again later.
        if (updateApplying) {
            if (updateCancel != null) updateCancel.Cancel();
            closing.Cancel = true;
            return;
        }
        // Shutdown order is: cancel any update, kill the helper, stop services, then dispose the
        // job.
        if (updateCancel != null) updateCancel.Cancel();
        if (helper != null && !helper.HasExited) helper.Kill();
        StopServices("Stopped");
        job.Dispose();
    }
    void WindowClosed(object sender, FormClosedEventArgs e) { timer.Dispose(); }
    void WindowDisposed(object sender, EventArgs e) {
        timer.Dispose();
        job.Dispose();
    }
    void ReportUpdateProgress(IntegratedUpdate.Progress p) {
        // Progress reports that arrive after the form is disposed are dropped.
        if (IsDisposed) return;
        updatePercent = p.percent;
        updateReceived = p.received;
        updateTotal = p.total;
        SetUpdateState(p.stage, p.detail);
    }
    /// <summary>
    /// Throws to defer the update if the workspace is not idle, if any session process object
    /// exists, or if DCS is running.
    /// </summary>
    void RequireUpdateIdleOffThread() {
        if (workspace != null) workspace.RequireIdle();
        if (controller != null || listener != null || atisListener != null)
            throw new InvalidOperationException("An ATLAS session started. Update deferred.");
        IntegratedUpdate.RequireDcsStopped();
    }
    /// <summary>
    /// The shell stays on one page: new windows are suppressed, every permission is denied, and
    /// navigation to any URI except shellPageUrl is cancelled.
    /// </summary>
    static void BlockNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; }
    static void DenyPermission(object sender, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; }
    void RestrictNavigation(object sender, CoreWebView2NavigationStartingEventArgs e) {
        if (e.Uri != shellPageUrl) e.Cancel = true;
    }
    void ShellMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
        // Messages from any other source are ignored. Action errors are logged instead of
        // propagating into the WebView2 callback.
        if (e.Source != shellPageUrl) return;
        try { ShellAction(e.TryGetWebMessageAsString()); }
        catch (Exception error) { Log("UI action: " + error.Message); }
    }
    void ShellNavigated(object sender, CoreWebView2NavigationCompletedEventArgs e) {
        shellLoading = false;
        // A successful load shows the web shell, and a failed one shows the fallback home page and
        // rail instead.
        shellReady = e.IsSuccess;
        loadingCover.Visible = false;
        videoView.Visible = shellReady;
        fallbackHome.Visible = !shellReady;
        if (shellReady && workspace != null)
            videoView.ExecuteScriptAsync("window.workspaceCompanion(" + (workspaceCompanion ? "true" : "false") + ")");
        rail.Visible = !shellReady;
        ShowSection(selectedSection);
        PublishShellState();
    }
    void ActivateOtherInstance(object sender, EventArgs e) {
        try {
            string name = otherInstance.Text.Trim().ToLowerInvariant();
            // The lower-cased name must be 1 to 40 characters and begin with a letter or digit.
            // For example, "Alpha-2" becomes "alpha-2" and passes, while "-x" fails.
            if (!Regex.IsMatch(name, "^[a-z0-9][a-z0-9_-]{0,39}$"))
                throw new Exception("Enter a session name using letters, numbers, hyphens or underscores.");
            if (workspace != null) workspace.ActivateInstance(name);
        } catch (Exception error) {
            MessageBox.Show(DialogOwner, error.Message, "Session");
        }
    }
    void ToggleSession(object sender, EventArgs e) {
        // With a workspace, the group command carries setupStart.Running, so a running session
        // receives true, the same value StopSessionClicked sends.
        if (workspace != null) { workspace.GroupCommand(instanceName, setupStart.Running); return; }
        if (setupStart.Running) { StopServices("Stopped"); return; }
        StartServices();
    }
    void StartSessionClicked(object sender, EventArgs e) {
        if (workspace != null) { workspace.GroupCommand(instanceName, false); return; }
        StartServices();
    }
    void StopSessionClicked(object sender, EventArgs e) {
        if (workspace != null) { workspace.GroupCommand(instanceName, true); return; }
        StopServices("Stopped");
    }
}
}
