/*
 * Drives the Companion access dialog. It reads the runtime connection state file and decides
 * whether to show a same-Wi-Fi address or a remote invitation, then updates the status text,
 * buttons and shared link display. RefreshCompanion does the deciding. The load, save and click
 * handlers change the shared fields (useLocal, revision, choiceVersion, fingerprint, verified) and
 * then call the refresh delegate. The refreshing, saving and initializing flags stop overlapping
 * async work, and stop programmatic checkbox changes from being treated as user saves. A remote
 * link is shown only after Verify succeeds within eight seconds and the state file and viewer data
 * still match afterwards.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace AtlasDesktop
{
    public partial class ControlWindow : Form
    {
        // The Companion access dialog these handlers work on.
        Form dialog; CheckBox enable; Label status, instruction; PictureBox qr; TextBox invitationBox; ComboBox localAddress;
        Button copy, browserCopy, retry, sameWifi, repairLan;
        /// <summary>
        /// choiceVersion is bumped on every mode change so an awaiting verification can tell the
        /// user changed their choice meanwhile; verifiedAt feeds
        /// CompanionConnection.VerificationDue to force periodic re-checks.
        /// </summary>
        bool initializing, refreshing, saving, useLocal, verified; int choiceVersion; DateTime verifiedAt;
        /// <summary>
        /// fingerprint is "origin|token|serverId" of the last verified credentials, revision is
        /// what SetCompanionEnabled returned and must be echoed back as remote_retry_nonce, and a
        /// non-empty saveError overrides any status text refresh computes.
        /// </summary>
        string browserLink = "", fingerprint = "", revision = "", saveError = "";
        Func<string, Task> showLink; Func<Task> refresh;
        /// <summary>
        /// Reads the state, then picks one of three outcomes: the local link, a verified remote
        /// link, or an empty link with an explanatory status. Any exception lands in the catch,
        /// which blanks the link controls.
        /// </summary>
        async Task RefreshCompanion() {
            // Re-entrant calls return at once instead of queuing, so a refresh requested mid-run
            // is dropped.
            if (refreshing || dialog.IsDisposed) return;
            refreshing = true;
            try {
                Dictionary<string, object> d = null;
                string f = Path.Combine(dataRoot, "runtime", "state", "map-connection.json");
                // A missing file or one of 131072 bytes or more leaves d null, which later yields
                // the "Start ATLAS" status.
                if (File.Exists(f) && new FileInfo(f).Length < 131072) {
                    d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(f));
                    if (d == null || !d.ContainsKey("status") || Convert.ToString(d["status"]) != "ready") d = null;
                    if (d != null) {
                        // A state file left by an exited process is ignored; GetProcessById throws
                        // ArgumentException when no process has that id.
                        try { using (Process process = Process.GetProcessById(Convert.ToInt32(d["pid"]))) if (process.HasExited) d = null; }
                        catch (ArgumentException) { d = null; }
                    }
                }
                List<string> local = CompanionConnection.LocalLinks(d);
                string previousLocal = Convert.ToString(localAddress.SelectedItem);
                // The list is rebuilt only when its contents changed, so the user's selection
                // survives routine refreshes.
                if (!local.SequenceEqual(localAddress.Items.Cast<string>())) {
                    localAddress.Items.Clear();
                    foreach (string item in local) localAddress.Items.Add(item);
                    // If the previous address vanished, IndexOf gives -1 and Math.Max falls back
                    // to the first entry.
                    if (localAddress.Items.Count > 0) localAddress.SelectedIndex = Math.Max(0, local.IndexOf(previousLocal));
                }
                sameWifi.Enabled = useLocal || local.Count > 0;
                localAddress.Visible = useLocal && local.Count > 1;
                repairLan.Enabled = local.Count > 0 &&
                    File.Exists(Path.Combine(root, "Setup-CompanionLAN.ps1"));
                string remote = d != null && d.ContainsKey("remote_status") ? Convert.ToString(d["remote_status"]) : "waiting";
                // With no save this session revision is empty and any state counts as current;
                // after a save the state must carry the matching nonce.
                bool current = revision.Length == 0 || (d != null && d.ContainsKey("remote_retry_nonce") &&
                    Convert.ToString(d["remote_retry_nonce"]) == revision);
                string link = "";
                // d cannot be null here because remote only equals "gateway-ready" when d supplied
                // it.
                if (!useLocal && enable.Checked && current && remote == "gateway-ready" && d.ContainsKey("remote_origin")) {
                    string origin = Convert.ToString(d["remote_origin"]);
                    bool quick = d.ContainsKey("remote_provider") && Convert.ToString(d["remote_provider"]) == "quick";
                    Dictionary<string, object> viewer = ReadMapViewer(quick);
                    if (viewer != null && Convert.ToString(viewer["origin"]) == origin) {
                        string token = Convert.ToString(viewer["token"]), serverId = Convert.ToString(viewer["server_id"]);
                        string proof = origin + "|" + token + "|" + serverId;
                        // Verification reruns only when the credentials differ from the last
                        // proven set or VerificationDue says the earlier result is stale.
                        if (proof != fingerprint || CompanionConnection.VerificationDue(verified, verifiedAt, DateTime.UtcNow)) {
                            fingerprint = proof; verified = false;
                            await showLink("");
                            status.Text = "Checking that your Companion connection is reachable over the Internet…";
                            instruction.Text = "Your invitation will appear after this connection is verified.";
                            // Snapshots of revision and choiceVersion let the code detect, after
                            // the await, that a save or mode switch happened meanwhile.
                            string expectedRevision = revision, expectedChoice = choiceVersion.ToString();
                            Task<bool> verification = Task.Run(() => CompanionConnection.Verify(origin, token, serverId));
                            // Verify gets 8000 ms; on timeout it keeps running in the background
                            // but its result is ignored and verified becomes false.
                            Task completed = await Task.WhenAny(verification, Task.Delay(8000));
                            verified = completed == verification && verification.Result; verifiedAt = DateTime.UtcNow;
                            if (dialog.IsDisposed) return;
                            // Any change of checkbox, mode, revision or choice during the wait
                            // discards the result and clears fingerprint so the next refresh
                            // verifies again.
                            if (!enable.Checked || useLocal || revision != expectedRevision || choiceVersion.ToString() != expectedChoice) { fingerprint = ""; verified = false; return; }
                            if (new FileInfo(f).Length >= 131072) { fingerprint = ""; verified = false; return; }
                            // The state file and viewer are re-read so a link is shown only if
                            // what was verified is still what is published.
                            Dictionary<string, object> proven = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(f));
                            Dictionary<string, object> publishedViewer = ReadMapViewer(quick);
                            string requestedRetry = d.ContainsKey("remote_retry_nonce") ? Convert.ToString(d["remote_retry_nonce"]) : "";
                            string publishedRetry = proven != null && proven.ContainsKey("remote_retry_nonce") ?
                                Convert.ToString(proven["remote_retry_nonce"]) : "";
                            // Status, remote status, origin, pid, retry nonce and all viewer
                            // fields must equal the values read before verifying; one mismatch
                            // abandons this refresh.
                            if (proven == null || !proven.ContainsKey("status") || Convert.ToString(proven["status"]) != "ready" ||
                                !proven.ContainsKey("remote_status") || Convert.ToString(proven["remote_status"]) != "gateway-ready" ||
                                !proven.ContainsKey("remote_origin") || Convert.ToString(proven["remote_origin"]) != origin ||
                                !proven.ContainsKey("pid") || Convert.ToString(proven["pid"]) != Convert.ToString(d["pid"]) || publishedRetry != requestedRetry ||
                                publishedViewer == null || Convert.ToString(publishedViewer["origin"]) != origin ||
                                Convert.ToString(publishedViewer["token"]) != token || Convert.ToString(publishedViewer["server_id"]) != serverId) {
                                fingerprint = ""; verified = false; return;
                            }
                        }
                        // The token travels in the URL fragment after "#key=".
                        if (verified) link = origin + "#key=" + token;
                    }
                } else { fingerprint = ""; verified = false; }
                if (useLocal) {
                    status.Text = local.Count > 0 ? "Same Wi-Fi selected. This invitation works only on this PC's network." :
                        "Start ATLAS for a same-Wi-Fi connection. The map must be running before your phone can connect.";
                    // The selected same-Wi-Fi address is shown even when the remote side is
                    // unavailable.
                    await showLink(local.Count > 0 ? Convert.ToString(localAddress.SelectedItem) : "");
                } else if (link.Length > 0) {
                    // The "quick" provider gets the warning that its address changes when the
                    // tunnel restarts.
                    bool quickTunnel = d.ContainsKey("remote_provider") && Convert.ToString(d["remote_provider"]) == "quick";
                    status.Text = quickTunnel ?
                        "Companion is ready for remote use. This temporary address changes when the tunnel restarts; share a fresh invitation afterwards." :
                        "Companion is ready for remote use. Your saved server can reconnect while this PC and its secure connection are running.";
                    await showLink(link);
                } else {
                    await showLink("");
                    instruction.Text = "Scan or copy an invitation once the connection is ready. Same Wi-Fi is available as a local option.";
                    // Status checks run in priority order: no state, access disabled, still
                    // starting, verification failed, a recovery hint from the state, then a
                    // generic message.
                    if (d == null) status.Text = "Start ATLAS to connect Companion. Access settings are saved without stopping your current session.";
                    else if (!enable.Checked) status.Text = "Enable Companion access to connect from mobile data or other Wi-Fi.";
                    else if (!current || remote == "loading" || remote == "starting-free-tunnel")
                        status.Text = "Starting your Companion connection…";
                    else if (remote == "gateway-ready")
                        status.Text = "The remote connection could not be verified. Check this PC's Internet connection, then Retry connection. Same Wi-Fi may still work.";
                    else if (d.ContainsKey("remote_recovery") && !String.IsNullOrWhiteSpace(Convert.ToString(d["remote_recovery"])))
                        status.Text = Convert.ToString(d["remote_recovery"]);
                    else
                        status.Text = "The remote connection is unavailable. Check this PC's Internet connection and Retry connection, or use same Wi-Fi.";
                }
                // A pending save error stays visible until a later successful save clears it.
                if (saveError.Length > 0) status.Text = saveError;
            } catch {
                if (!dialog.IsDisposed) {
                    // The link controls are cleared directly here instead of through showLink, and
                    // the QR image is disposed before being dropped.
                    browserLink = ""; invitationBox.Clear(); copy.Enabled = browserCopy.Enabled = false;
                    if (qr.Image != null) { qr.Image.Dispose(); qr.Image = null; }
                    status.Text = "Companion connection is not ready. Start ATLAS or Retry connection. Advanced settings has more options.";
                }
            } finally { refreshing = false; }
        }
        /// <summary>
        /// initializing is set while the checkbox is filled in so EnableChanged's call to
        /// SaveAccess returns without saving; unreadable settings leave the box unchecked.
        /// </summary>
        async Task LoadAccessSettings() {
            initializing = true;
            try {
                Dictionary<string, object> settings = ReadCompanionSettings();
                enable.Checked = settings != null && settings.ContainsKey("enabled") && Convert.ToBoolean(settings["enabled"]);
            } catch { }
            finally { initializing = false; }
            await refresh();
        }
        async Task SaveAccess() {
            // Bumping choiceVersion invalidates any verification still awaiting; both buttons stay
            // disabled until the save finishes.
            if (saving || initializing) return; choiceVersion++; saving = true; retry.Enabled = enable.Enabled = false;
            // Turning remote access off switches the dialog to same-Wi-Fi mode.
            useLocal = !enable.Checked; sameWifi.Text = useLocal ? "Use remote access" : "Use same Wi-Fi instead";
            try {
                // The returned revision is later matched against remote_retry_nonce, so refreshes
                // ignore state written before this save.
                revision = SetCompanionEnabled(enable.Checked); saveError = ""; fingerprint = ""; verified = false;
                status.Text = enable.Checked ? "Starting your Companion connection…" : "Turning off remote Companion access…";
                await showLink("");
            } catch (Exception ex) {
                saveError = ex.Message; status.Text = saveError;
                // On failure the checkbox is restored from the saved settings, with initializing
                // set so restoring it does not start another save.
                initializing = true;
                try { Dictionary<string, object> settings = ReadCompanionSettings(); enable.Checked = settings != null && settings.ContainsKey("enabled") && Convert.ToBoolean(settings["enabled"]); } catch { }
                finally { initializing = false; }
            }
            finally { saving = false; retry.Enabled = enable.Enabled = true; }
            await refresh();
        }
        async void SaveClick(object sender, EventArgs e) { await SaveAccess(); }
        /// <summary>
        /// Only checking the box saves here; unchecking just hides remote links, since the remote
        /// branch requires enable.Checked, and persisting the off state goes through SaveClick.
        /// </summary>
        async void EnableChanged(object sender, EventArgs e) {
            if (enable.Checked) await SaveAccess(); else { fingerprint = ""; await refresh(); }
        }
        async void LocalClick(object sender, EventArgs e) {
            choiceVersion++;
            useLocal = !useLocal; sameWifi.Text = useLocal ? "Use remote access" : "Use same Wi-Fi instead";
            // Choosing remote while access is off checks the box, which raises EnableChanged and
            // saves, so this handler stops there.
            if (!useLocal && !enable.Checked) { enable.Checked = true; return; }
            await showLink(""); await refresh();
        }
        async void RepairLanClick(object sender, EventArgs e) {
            repairLan.Enabled = false;
            try {
                Dictionary<string, object> state = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                    File.ReadAllText(Path.Combine(dataRoot, "runtime", "state", "map-connection.json")));
                List<string> local = CompanionConnection.LocalLinks(state);
                string selected = Convert.ToString(localAddress.SelectedItem);
                // The selected address must still be among the links in the current state file, so
                // a stale selection is refused with a message.
                if (!local.Contains(selected)) throw new Exception("Start ATLAS and select its current same-Wi-Fi connection first.");
                // Only the port of the selected link is passed on; a link on port 8080 gives 8080.
                int port = new Uri(selected).Port;
                await RepairCompanionLan(port);
                MessageBox.Show(dialog, "Same-Wi-Fi permission is ready. Keep ATLAS running, allow Local Network access for Companion on your iPhone, and retry the current invitation. Guest Wi-Fi may block devices from talking to each other.",
                    "ATLAS Companion");
            } catch (Exception error) {
                // Errors, including the missing-selection case above, are shown as information and
                // the dialog is refreshed anyway.
                MessageBox.Show(dialog, error.Message, "ATLAS Companion", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            await refresh();
        }
    }
}
