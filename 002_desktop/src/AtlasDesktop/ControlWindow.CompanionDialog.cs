/*
 * Runs the Companion sharing dialog for the control window. Every query or change starts the
 * bundled Python launcher script as a child process, which prints one JSON object that is parsed
 * into a dictionary. Remote sharing and same-Wi-Fi sharing are set up by calling the script with
 * different arguments. Refresh reads the LAN state, verifies the remote relay, stores a SHA-256
 * fingerprint and shows the link and QR code. Save and the Wi-Fi-only button change the settings
 * and then call refresh again. All dialog state lives in local variables shared by the lambdas,
 * and a shared version counter makes stale asynchronous results drop out instead of overwriting
 * newer choices.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;

namespace AtlasDesktop {
    public partial class ControlWindow : Form {
        /// <summary>
        /// Runs the launcher with the QR subcommand on a thread-pool thread and writes the link to
        /// its stdin as a JSON object. Stdin is closed right after the write so the script reaches
        /// end of input. The parsed reply is returned. Every failure surfaces as the same
        /// user-facing message.
        /// </summary>
        async Task<Dictionary<string, object>> CompanionQr(string link) {
            return await Task.Run(() => {
                var psi = Info(Path.Combine(root, "python", "python.exe"), "-u " + Quote(Path.Combine(root, "atlas-launch.py")) + " --companion qr", root);
                psi.RedirectStandardInput = true;
                using (var process = new Process { StartInfo = psi }) {
                    process.Start();
                    job.Add(process);
                    process.StandardInput.WriteLine(new JavaScriptSerializer().Serialize(new { link = link }));
                    process.StandardInput.Close();
                    var output = process.StandardOutput.ReadToEndAsync();
                    // Stderr is drained even though its text is discarded, so a helper that writes
                    // many warnings cannot block on a full pipe while stdout is being read.
                    var ignoredWarnings = process.StandardError.ReadToEndAsync();
                    // Waits at most 10 seconds. On timeout the helper is killed and the dialog
                    // falls back to the copyable invitation.
                    if (!process.WaitForExit(10000)) { process.Kill(); throw new Exception("Copy the invitation while the QR code is unavailable."); }
                    var text = output.Result.Trim();
                    // Empty output, a non-zero exit code or more than 1,500,000 characters is
                    // rejected. The serializer's length limit is raised to the same bound so
                    // anything that passes the check can be parsed.
                    if (process.ExitCode != 0 || text.Length == 0 || text.Length > 1500000) throw new Exception("Copy the invitation while the QR code is unavailable.");
                    return new JavaScriptSerializer { MaxJsonLength = 1500000 }.Deserialize<Dictionary<string, object>>(text);
                }
            });
        }

        // atlas-launch.py --<command> [arguments] prints one JSON object.
        Dictionary<string, object> Json(string command, params string[] arguments) {
            // The command goes after "--" unquoted, and each extra argument is quoted on its own.
            // For example, Json("companion-lan", "offer", "8765") passes --companion-lan followed
            // by the quoted offer and the quoted port.
            var psi = Info(Path.Combine(root, "python", "python.exe"), "-u " + Quote(Path.Combine(root, "atlas-launch.py")) + " --" + command + (arguments.Length > 0 ? " " + string.Join(" ", Array.ConvertAll(arguments, Quote)) : ""), root);
            using (var process = Process.Start(psi)) {
                // Stderr is read asynchronously while stdout is read to its end on this thread.
                // Reading both pipes at once keeps the helper from stalling on either pipe.
                var error = process.StandardError.ReadToEndAsync();
                var text = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                // A non-zero exit code or empty stdout throws. The message is the helper's trimmed
                // stderr when there is any, otherwise a generic message.
                if (process.ExitCode != 0 || text.Length == 0) throw new Exception(error.Result.Trim().Length > 0 ? error.Result.Trim() : "Companion settings could not be read.");
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
            }
        }
        // The same-Wi-Fi state, or null when it cannot be read (strict: the error instead).
        Dictionary<string, object> Json(bool strict) {
            // The non-strict form swallows every exception and returns null. Error paths use it to
            // fetch the secrets that MaskSecrets should hide.
            try { return Json("companion-lan"); } catch { if (strict) throw; return null; }
        }
        // Text safe to show: the state's session secrets are masked.
        static string MaskSecrets(Dictionary<string, object> state, string text) {
            // Each non-empty token or server_id value is replaced by four asterisks wherever it
            // appears in the text. Empty values are skipped because string.Replace throws on an
            // empty search string. A null state returns the text unchanged.
            if (state != null) foreach (var key in new[] { "token", "server_id" }) if (state.ContainsKey(key) && Convert.ToString(state[key]).Length > 0) text = text.Replace(Convert.ToString(state[key]), "****");
            return text;
        }
        /// <summary>
        /// Removes the two secret entries from the dictionary in place. A missing key is simply
        /// ignored by Dictionary.Remove.
        /// </summary>
        static void Conceal(Dictionary<string, object> state) { state.Remove("token"); state.Remove("server_id"); }
        /// <summary>
        /// Runs a helper for its side effect only. Stdout is read and discarded, and a non-zero
        /// exit becomes an exception carrying stderr. The working directory defaults to root.
        /// </summary>
        void ProcessRunOrThrow(string file, string arguments, string work = null) {
            using (var process = Process.Start(Info(file, arguments, work ?? root))) {
                var error = process.StandardError.ReadToEndAsync();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new Exception(error.Result.Trim().Length > 0 ? error.Result.Trim() : "The Companion helper did not finish.");
            }
        }

        /// <summary>
        /// Runs the setup script through PowerShell with the runas verb, which needs
        /// UseShellExecute and shows the Windows elevation prompt. The wait runs on the thread pool
        /// so the dialog keeps painting.
        /// </summary>
        async Task RepairLan(int port) {
            var script = Path.Combine(root, "Setup-CompanionLAN.ps1");
            // A missing script fails before any elevation prompt appears.
            if (!File.Exists(script)) throw new Exception("This installation needs the Companion connection update before same-Wi-Fi repair is available.");
            // PowerShell is located under the System folder, not looked up through PATH.
            var powerShell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
            var psi = new ProcessStartInfo(powerShell, "-NoProfile -ExecutionPolicy Bypass -File " + Quote(script) + " -InstallRoot " + Quote(root) + " -Port " + port.ToString(CultureInfo.InvariantCulture)) {
                UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = root
            };
            // Waits up to 30 seconds. When the wait times out, the || short-circuits, so ExitCode
            // is never read on a process that is still running (reading it would throw).
            using (var p = Process.Start(psi)) if (!await Task.Run(() => p.WaitForExit(30000)) || p.ExitCode != 0) throw new Exception("Same-Wi-Fi repair did not finish. Use a trusted Private Windows network, approve the Windows prompt, and try again. The firewall was not disabled.");
        }

        /// <summary>
        /// Builds the modal dialog in code. Every flag and string below is captured by the event
        /// lambdas, so each opening of the dialog has its own state.
        /// </summary>
        void ShowCompanionDialog() {
            var dialog = new Form { StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, Font = Font, AutoScaleDimensions = new SizeF(96F, 96F), AutoScaleMode = AutoScaleMode.Dpi, ClientSize = new Size(570, 648) };
            // initializing blocks save while the code itself sets the checkbox. refreshing and
            // saving are re-entry guards. useLocal marks the Wi-Fi-only mode. verified controls
            // when the timer stops polling.
            bool initializing = true, refreshing = false, saving = false, useLocal = false, verified = false;
            // Incremented for every user choice. Asynchronous work records it at the start and
            // abandons its UI updates if it has changed. Example: a refresh starts at 3, the user
            // toggles sharing (now 4), and the refresh returns without touching anything.
            int choiceVersion = 0;
            // fingerprint is set only after a verified remote refresh. revision holds the policy's
            // updated_at, and save compares it to detect a concurrent change.
            string browserLink = "", fingerprint = "", revision = "", saveError = "";
            // verifiedAt is DateTime.MinValue whenever refresh finished unverified. qrAttemptAt
            // throttles QR regeneration.
            DateTime verifiedAt = DateTime.MinValue, qrAttemptAt = DateTime.MinValue;

            var enable = new CheckBox { Text = "Share my apps on your phone and tablet", Location = new Point(18, 18), Size = new Size(510, 24) };
            // The dialog's own changes to the box; only the user's toggle saves.
            var showEnabled = new Action<bool>(delegate (bool value) { initializing = true; enable.Checked = value; initializing = false; });
            var status = new Label { Location = new Point(18, 50), Size = new Size(510, 52) };
            var qr = new PictureBox { Location = new Point(176, 100), Size = new Size(218, 218), SizeMode = PictureBoxSizeMode.Zoom };
            // Draws placeholder text in gray inside the picture box while it has no image.
            qr.Paint += delegate (object sender, PaintEventArgs args) { if (qr.Image == null) TextRenderer.DrawText(args.Graphics, "Your QR code appears when\nCompanion is ready.", Font, qr.ClientRectangle, Color.Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak); };
            var instruction = new Label { Location = new Point(18, 332), Size = new Size(510, 72) };
            var invitationBox = new TextBox { Location = new Point(18, 408), Size = new Size(420, 24), ReadOnly = true, BorderStyle = BorderStyle.FixedSingle };
            var copy = new Button { Text = "Copy invitation", Location = new Point(450, 407), Size = new Size(80, 26), Enabled = false };
            // Copying is skipped while the invitation is empty, so the clipboard keeps its
            // previous contents.
            copy.Click += delegate { if (invitationBox.Text.Length > 0) Clipboard.SetText(invitationBox.Text); };
            var browserCopy = new Button { Text = "Copy browser link", Location = new Point(18, 440), Size = new Size(140, 26), Enabled = false };
            browserCopy.Click += delegate { if (browserLink.Length > 0) Clipboard.SetText(browserLink); };
            var retry = new Button { Text = "Check again", Location = new Point(164, 440), Size = new Size(100, 26), Enabled = false };
            var sameWifi = new Button { Text = "Use Wi-Fi only", Location = new Point(274, 440), Size = new Size(116, 26), Enabled = false };
            var repairLan = new Button { Text = "Repair Wi-Fi firewall...", Location = new Point(18, 474), Size = new Size(148, 26), Visible = false };
            var localAddress = new ComboBox { Location = new Point(18, 510), Size = new Size(330, 24), DropDownStyle = ComboBoxStyle.DropDownList, Visible = false };
            // Shows a link: it sets the invitation text, enables the copy buttons, replaces the QR
            // image and sets the instruction for local or remote mode. An empty link clears
            // everything.
            var showLink = new Func<string, Task>(async delegate (string link) {
                // The same link is skipped when it is empty, when a QR image already exists, or
                // when the last attempt was under 10 seconds ago. Example: same link, no image,
                // attempted 4 seconds ago, so the call returns. At 11 seconds it retries.
                if (browserLink == link && (link.Length == 0 || qr.Image != null || (DateTime.UtcNow - qrAttemptAt).TotalSeconds < 10)) return;
                qrAttemptAt = DateTime.UtcNow;
                browserLink = link;
                invitationBox.Text = link.Length == 0 ? "" : CompanionConnection.Invitation(link);
                copy.Enabled = browserCopy.Enabled = link.Length > 0;
                // The old bitmap is disposed before it is dropped, so GDI handles do not pile up
                // across refreshes.
                if (qr.Image != null) { qr.Image.Dispose(); qr.Image = null; }
                if (link.Length == 0) return;
                instruction.Text = useLocal ? "Same Wi-Fi only: connect your iPhone or iPad to this PC's network, then scan in Companion or paste this invitation." : "Remote access verified. Scan in ATLAS Companion or paste this invitation. Browser link also works in Safari and older Companion versions.";
                try {
                    var result = await CompanionQr(link);
                    // The dialog may have closed, or another link may have been shown, during the
                    // await. In either case the result is discarded.
                    if (dialog.IsDisposed || browserLink != link) return;
                    // The helper's reply must echo exactly the invitation computed here. Otherwise
                    // the QR code could encode different text from what the box shows.
                    if (result == null || !result.ContainsKey("invitation") || Convert.ToString(result["invitation"]) != CompanionConnection.Invitation(link) || !result.ContainsKey("png_base64")) throw new Exception();
                    var bytes = Convert.FromBase64String(Convert.ToString(result["png_base64"]));
                    // Decoded images are limited to 1,000,000 bytes and 1024 pixels per side. Any
                    // violation lands in the catch, which only appends a fallback hint.
                    if (bytes.Length > 1000000) throw new Exception();
                    // new Bitmap copies the pixels, so the stream and the decoded image can be
                    // disposed. GDI+ needs the source stream to stay open for an image loaded from
                    // it.
                    using (var stream = new MemoryStream(bytes)) using (var image = Image.FromStream(stream)) { if (image.Width > 1024 || image.Height > 1024) throw new Exception(); qr.Image = new Bitmap(image); }
                } catch { if (!dialog.IsDisposed) instruction.Text += " QR unavailable; use Copy invitation."; }
            });
            // Reads the current state and rebuilds the dialog from it. The refreshing guard lets
            // only one refresh run at a time, and extra calls return at once.
            var refresh = new Func<Task>(async delegate {
                if (refreshing || dialog.IsDisposed) return;
                refreshing = true;
                int startedVersion = choiceVersion;
                bool wasVerified = verified;
                // The start time feeds the verified rule further down.
                DateTime startedAt = DateTime.UtcNow;
                try {
                    Dictionary<string, object> state = await Task.Run(() => Json("companion-lan"));
                    if (dialog.IsDisposed || startedVersion != choiceVersion) return;
                    // The link is cleared first, so each refresh regenerates the QR code when it
                    // shows the link again.
                    await showLink("");
                    verified = false;
                    // A missing "remote" field is treated as "unsafe".
                    string remote = state.ContainsKey("remote") ? Convert.ToString(state["remote"]) : "unsafe";
                    // While no fingerprint exists yet, a first "safe" reading waits 1.8 seconds. A
                    // user choice made during the wait abandons this refresh.
                    if (string.IsNullOrEmpty(fingerprint) && String.Equals(remote, "safe", StringComparison.Ordinal)) {
                        await Task.Delay(1800);
                        if (dialog.IsDisposed || startedVersion != choiceVersion) return;
                    }
                    // Any value other than "safe" unchecks the box without saving, clears the
                    // fingerprint and revision, and offers Wi-Fi only. Unrecognized values get the
                    // last, generic status message.
                    if (!String.Equals(remote, "safe", StringComparison.Ordinal)) {
                        fingerprint = ""; revision = ""; showEnabled(false); enable.Enabled = true;
                        sameWifi.Enabled = true; sameWifi.Text = "Use Wi-Fi only"; sameWifi.Visible = true;
                        // For firewall values and "unverified", the secret entries are removed
                        // from the state before the text is built.
                        if (remote.StartsWith("firewall", StringComparison.Ordinal) || remote == "unverified") Conceal(state);
                        status.Text = MaskSecrets(state, remote == "unverified" ? "Companion is not open yet. Use Wi-Fi only combines firewall repair and a verified Wi-Fi invitation."
                            : remote == "port" ? "This PC's selected Companion port changed. Use Wi-Fi only repairs firewall access and creates a fresh invitation."
                            : remote == "process" ? "Companion stopped. Use Wi-Fi only repairs access, starts it, and creates a fresh invitation."
                            : remote == "lan" ? "Companion is available on the same Wi-Fi. Remote access is sharing verified; use the repair button to create a fresh invitation."
                            : "Companion is present but unverified on this PC. Use Wi-Fi only repairs it and creates a fresh invitation.");
                        // The instruction depends only on "process" and "lan". Every other value
                        // gets the final sentence.
                        instruction.Text = remote == "process" ? "Restart Companion now, on the same Wi-Fi, or enable verified Remote Companion so rebooting does not require a computer."
                            : remote == "lan" ? "Same-Wi-Fi access can work, but Remote Companion is still being verified. Copy the invitation only for this local network."
                            : "The secure invitation disappears while Companion cannot accept this PC. It reappears only after the exact invitation is revealed and verified again.";
                        await showLink("");
                        return;
                    }
                    string token = state.ContainsKey("token") ? Convert.ToString(state["token"]) : "";
                    string serverId = state.ContainsKey("server_id") ? Convert.ToString(state["server_id"]) : "";
                    // When the first read lacks either credential, the state is read once more.
                    // Credentials still empty make secure false.
                    if (token.Length == 0 || serverId.Length == 0) {
                        Dictionary<string, object> revealed = await Task.Run(() => Json("companion-lan"));
                        token = revealed.ContainsKey("token") ? Convert.ToString(revealed["token"]) : "";
                        serverId = revealed.ContainsKey("server_id") ? Convert.ToString(revealed["server_id"]) : "";
                    }
                    // A Transport of "api" picks the API relay origin, and every other value picks
                    // the other relay origin. The remote policy is read synchronously here.
                    var remoteOrigin = new CompanionConnection.RelayTarget(Json("companion-remote")).Transport == "api" ?
                        "https://api.companion-relay.example" : "https://companion-relay.example";
                    // secure requires both values to be 64 characters, created_at to parse as an
                    // invariant date, and remote verification to pass. Failed checks short-circuit
                    // the network call. A missing created_at key throws into the catch.
                    bool secure = token.Length == 64 && serverId.Length == 64 && DateTime.TryParse(Convert.ToString(state["created_at"]), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out _)
                        && await Task.Run(() => CompanionConnection.VerifyRemote(remoteOrigin, token, serverId));
                    // Checked again because verification ran off the UI thread and the user may
                    // have made a choice meanwhile.
                    if (dialog.IsDisposed || startedVersion != choiceVersion) return;
                    var remoteState = await Task.Run(() => Json("companion-remote"));
                    if (dialog.IsDisposed || startedVersion != choiceVersion) return;
                    var target = new CompanionConnection.RelayTarget(remoteState);
                    // When verification fails or AllowByLocalAllowlist is false, sharing is shown
                    // as off. The target's Error text is shown when verification itself passed.
                    if (!secure || !target.AllowByLocalAllowlist) {
                        fingerprint = ""; revision = ""; showEnabled(false); enable.Enabled = true;
                        status.Text = !secure ? "Remote access is off. Share my apps creates and verifies a Companion connection and QR code on this PC. This Wi-Fi-only invitation cannot be saved as Remote Companion and will stop with ATLAS." : target.Error;
                        instruction.Text = "The QR code never carries the managing credential and loses access when ATLAS stops. Use the invitation only on devices you trust."; await showLink(""); return;
                    }
#pragma warning disable SYSLIB0045
                    using (var hash = new SHA256Managed())
#pragma warning restore SYSLIB0045
                        fingerprint = BitConverter.ToString(hash.ComputeHash(Encoding.ASCII.GetBytes(token + "|" + target.Fingerprint + "|" + target.Host + "|" + target.Port + "|" + target.Path + "|" + target.Transport))).Replace("-", "").ToLowerInvariant();
                    // A missing updated_at key throws into the catch, leaving verified false.
                    revision = Convert.ToString(remoteState["updated_at"]);
                    // showEnabled checks the box without triggering save, because the state
                    // already reflects enabled sharing.
                    showEnabled(true); enable.Enabled = true;
                    sameWifi.Enabled = true; sameWifi.Text = "Use Wi-Fi only instead"; sameWifi.Visible = true;
                    // The result counts as verified when it already was, or when this refresh took
                    // at least a second. Example: previously unverified, finished in 0.4 seconds,
                    // so it stays false and the timer keeps polling.
                    verified = wasVerified || (DateTime.UtcNow - startedAt).TotalSeconds >= 1;
                    verifiedAt = verified ? DateTime.UtcNow : DateTime.MinValue;
                    status.Text = "Remote access is sharing your apps. Everything runs on this PC; the browser link must not be shared.";
                    // The token and server id travel after the '#' of the relay origin as t and s
                    // parameters.
                    await showLink(target.Origin + "/#t=" + token + "&s=" + serverId);
                } catch {
                    // Any failure clears verified. The status message changes only when no
                    // fingerprint exists, so an earlier verified status stays visible.
                    if (!dialog.IsDisposed) { verified = false; if (string.IsNullOrEmpty(fingerprint)) status.Text = "Unable to check iPhone access. Installed apps still work on this PC; try again after compatibility and sign-in finish."; }
                }
                finally { if (!dialog.IsDisposed) refreshing = false; }
            });
            // Persists the checkbox choice. Enabling probes the relay, checks the probe against
            // the last refresh's fingerprint, records the target and enables sharing. Disabling
            // calls disable directly.
            var save = new Func<Task>(async delegate {
                if (saving || dialog.IsDisposed) return;
                saving = true;
                bool persisted = false;
                saveError = "";
                try {
                    var policy = await Task.Run(() => Json("companion-remote"));
                    // When a revision is known and the stored updated_at differs or is missing,
                    // the save stops rather than overwrite another change.
                    if (revision.Length > 0 && (policy == null || !policy.ContainsKey("updated_at") || Convert.ToString(policy["updated_at"]) != revision))
                        throw new Exception("Refresh Remote Access so you do not overwrite another change.");
                    Dictionary<string, object> result;
                    if (enable.Checked) {
                        // A fresh version belongs to this save. Any later toggle,
                        // refresh-triggering choice or Wi-Fi-only click invalidates it.
                        int version = ++choiceVersion;
                        await showLink("");
                        string requested = "companion-relay.example";
                        Dictionary<string, object> probe;
                        // Probes the primary relay host first. If that helper call throws, the API
                        // host is probed, and a second failure propagates to the outer catch.
                        try {
                            probe = await Task.Run(() => Json("companion-lan", "--probe-remote", requested));
                        } catch {
                            requested = "api.companion-relay.example";
                            probe = await Task.Run(() => Json("companion-lan", "--probe-remote", requested));
                        }
                        // Returns quietly when the dialog closed, a newer choice exists or the box
                        // was unchecked meanwhile. The finally block still runs.
                        if (dialog.IsDisposed || version != choiceVersion || !enable.Checked) return;
                        if (probe == null || !probe.ContainsKey("status"))
                            throw new Exception("Could not confirm Remote Companion. Remote access was not turned on.");
                        string probeState = Convert.ToString(probe["status"]);
                        if (probeState == "unsafe") throw new Exception("Remote Companion could not be confirmed. Remote access has not changed.");
#pragma warning disable SYSLIB0045
                        using (var hash = new SHA256Managed())
#pragma warning restore SYSLIB0045
                        {
                            // Missing probe fields contribute empty strings, so any absent or
                            // changed field produces a different hash.
                            var expected = BitConverter.ToString(hash.ComputeHash(Encoding.ASCII.GetBytes((probe.ContainsKey("token") ? Convert.ToString(probe["token"]) : "") + "|" + (probe.ContainsKey("fingerprint") ? Convert.ToString(probe["fingerprint"]) : "") + "|" + (probe.ContainsKey("host") ? Convert.ToString(probe["host"]) : "") + "|" + (probe.ContainsKey("port") ? Convert.ToString(probe["port"]) : "") + "|" + (probe.ContainsKey("path") ? Convert.ToString(probe["path"]) : "") + "|" + (probe.ContainsKey("transport") ? Convert.ToString(probe["transport"]) : "")))).Replace("-", "").ToLowerInvariant();
                            // A fingerprint that is not 64 characters means no verified refresh
                            // happened, so enabling is refused.
                            if (fingerprint.Length != 64 || fingerprint != expected) throw new Exception("Remote Companion changed while it was being verified. Remote access has not changed.");
                        }
                        // Records the probed server and target fields through the launcher before
                        // the enable command. A non-zero exit aborts the save.
                        await Task.Run(() => ProcessRunOrThrow(
                            Path.Combine(root, "python", "python.exe"), "-u " + Quote(Path.Combine(root, "atlas-launch.py")) +
                            " --companion set remote --server " + Quote(probe.ContainsKey("actual") ? Convert.ToString(probe["actual"]) : "") +
                            " --target " + Quote(probe.ContainsKey("host") ? Convert.ToString(probe["host"]) : "") +
                            " --target-port " + Quote(probe.ContainsKey("port") ? Convert.ToString(probe["port"]) : "") +
                            " --target-path " + Quote(probe.ContainsKey("path") ? Convert.ToString(probe["path"]) : "") +
                            " --target-transport " + Quote(probe.ContainsKey("transport") ? Convert.ToString(probe["transport"]) : ""), root));
                        result = await Task.Run(() => Json("companion-remote", "enable"));
                    } else
                        result = await Task.Run(() => Json("companion-remote", "disable"));
                    // Enable or disable must return updated_at, which becomes the new revision for
                    // the next concurrency check.
                    if (result == null || !result.ContainsKey("updated_at")) throw new Exception("Refresh Remote Access before changing it again.");
                    revision = Convert.ToString(result["updated_at"]);
                    // Only a successful enable counts as persisted. A successful disable takes the
                    // resync path below.
                    persisted = enable.Checked;
                } catch (Exception exception) { saveError = MaskSecrets(Json(false), exception.Message); }
                finally {
                    // Everything here is skipped once the dialog is disposed.
                    if (!dialog.IsDisposed) {
                        int version = choiceVersion;
                        saving = false;
                        // After a persisted enable, a refresh rebuilds the display from the new
                        // state.
                        if (persisted) await refresh();
                        else if (version == choiceVersion) {
                            try {
                                // Resyncs from the stored policy: revision, checkbox and possibly
                                // fingerprint. Then it refreshes. Errors in the resync are
                                // ignored.
                                var current = await Task.Run(() => Json("companion-remote"));
                                revision = current == null || !current.ContainsKey("updated_at") ? revision : Convert.ToString(current["updated_at"]);
                                // showEnabled keeps this correction from firing another save.
                                showEnabled(current != null && current.ContainsKey("enabled") && Convert.ToBoolean(current["enabled"]));
                                // The stored fingerprint is adopted only when last_url matches one
                                // of the two relay origins used above.
                                if (current != null && current.ContainsKey("last_url") && (Convert.ToString(current["last_url"]) == "https://api.companion-relay.example" || Convert.ToString(current["last_url"]) == "https://companion-relay.example"))
                                    fingerprint = current.ContainsKey("fingerprint") ? Convert.ToString(current["fingerprint"]) : fingerprint;
                            } catch { }
                            await refresh();
                        }
                        // The warning appears after the refresh has finished, so it describes the
                        // settled state.
                        if (saveError.Length > 0) MessageBox.Show(dialog, saveError, "Companion", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            });
            // Only user toggles reach save. Each toggle also bumps the version so pending
            // refreshes drop their results.
            enable.CheckedChanged += async delegate { if (dialog.IsDisposed || initializing) return; choiceVersion++; verified = false; await save(); };
            retry.Click += async delegate { await refresh(); };
            // Repairs the firewall for the selected local candidate's port in Wi-Fi-only mode, and
            // otherwise for the fixed default port. Buttons are disabled during the repair, and a
            // refresh always follows.
            repairLan.Click += async delegate { if (saving) return; repairLan.Enabled = retry.Enabled = false; try { await RepairLan(useLocal && localAddress.SelectedItem is CompanionConnection.LocalCandidate ? ((CompanionConnection.LocalCandidate)localAddress.SelectedItem).Port : 8765); } catch (Exception exception) { if (!dialog.IsDisposed) MessageBox.Show(dialog, MaskSecrets(Json(false), exception.Message), "Companion", MessageBoxButtons.OK, MessageBoxIcon.Warning); } finally { if (!dialog.IsDisposed) repairLan.Enabled = retry.Enabled = true; await refresh(); } };
            // Switches to same-Wi-Fi sharing. It disables the controls, repairs the firewall or
            // restarts the session as the state requires, and then refreshes in local mode.
            sameWifi.Click += async delegate {
                if (saving || dialog.IsDisposed) return;
                sameWifi.Enabled = repairLan.Enabled = retry.Enabled = localAddress.Enabled = enable.Enabled = false;
                int version = ++choiceVersion;
                bool local = false;
                try {
                    var state = await Task.Run(() => Json("companion-lan"));
                    if (dialog.IsDisposed || version != choiceVersion) return;
                    string remote = state != null && state.ContainsKey("remote") ? Convert.ToString(state["remote"]) : "unsafe";
                    // A missing port is treated as 0.
                    int port = state != null && state.ContainsKey("port") ? Convert.ToInt32(state["port"], CultureInfo.InvariantCulture) : 0;
                    // resetAllowed defaults to true when the state or its key is missing, so no
                    // regenerate prompt appears.
                    bool running = state != null && state.ContainsKey("running") && Convert.ToBoolean(state["running"]), resetAllowed = state == null || !state.ContainsKey("reset_allowed") || Convert.ToBoolean(state["reset_allowed"]);
                    // A running session with a missing or mismatched firewall rule gets an
                    // elevated repair for its port, and then the state is read again.
                    if (running && (remote == "firewall-missing" || remote == "firewall-mismatch")) {
                        await RepairLan(port); if (dialog.IsDisposed || version != choiceVersion) return;
                        state = await Task.Run(() => Json("companion-lan"));
                        if (dialog.IsDisposed || version != choiceVersion) return;
                        remote = state != null && state.ContainsKey("remote") ? Convert.ToString(state["remote"]) : remote; running = state != null && state.ContainsKey("running") && Convert.ToBoolean(state["running"]);
                    }
                    // A session that is not running needs user confirmation. Cancelling returns,
                    // and the finally block re-enables the controls.
                    if (!running) {
                        if (MessageBox.Show(dialog, "This restarts only the selected Companion session and, when approved, repairs a private-network firewall rule. A fresh same-Wi-Fi invitation appears after verification.", "Use Wi-Fi only", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
                        // The launcher's repair step is skipped only when the state already
                        // reports the port result together with a firewall problem.
                        if (state == null || !state.ContainsKey("remote_result") || Convert.ToString(state["remote_result"]) != "port" || (remote != "firewall-missing" && remote != "firewall-mismatch")) {
                            await Task.Run(() => ProcessRunOrThrow(Path.Combine(root, "python", "python.exe"), "-u " + Quote(Path.Combine(root, "atlas-launch.py")) + " --companion repair"));
                            if (dialog.IsDisposed || version != choiceVersion) return;
                        }
                        var selected = localAddress.SelectedItem as CompanionConnection.LocalCandidate;
                        // A local address must be selected before the session can be offered on
                        // it.
                        if (selected == null) throw new Exception("No usable Wi-Fi or Ethernet address is available.");
                        // Passes "allow" when a firewall problem was seen or reveal_allowed is
                        // true, and "deny" otherwise, followed by the candidate's hostname and
                        // port.
                        state = await Task.Run(() => Json("companion-lan", remote == "firewall-missing" || remote == "firewall-mismatch" || (state != null && state.ContainsKey("reveal_allowed") && Convert.ToBoolean(state["reveal_allowed"])) ? "allow" : "deny", selected.Hostname, Convert.ToString(selected.Port)));
                        if (dialog.IsDisposed || version != choiceVersion || state == null || !state.ContainsKey("remote_result") || Convert.ToString(state["remote_result"]) != "port") throw new Exception("Same-Wi-Fi repair did not complete.");
                    } else if (!resetAllowed) {
                        if (MessageBox.Show(dialog, "This port is already serving the local token. Regenerate it for same-Wi-Fi use and invalidate existing LAN links on this port?", "Use Wi-Fi only", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
                        state = await Task.Run(() => Json("companion-lan", "offer", port.ToString(CultureInfo.InvariantCulture)));
                        if (dialog.IsDisposed || version != choiceVersion || state == null || !state.ContainsKey("remote_result") || Convert.ToString(state["remote_result"]) != "port") throw new Exception("Same-Wi-Fi refresh did not complete.");
                    }
                    // The revision is cleared before unchecking. Unchecking a checked box here
                    // fires CheckedChanged and runs save, which then skips its revision check and
                    // sends disable.
                    local = true; useLocal = true; fingerprint = revision = ""; enable.Checked = false; enable.Enabled = false;
                    // local stays true, so the finally block leaves the controls disabled in
                    // Wi-Fi-only mode.
                    status.Text = "Same Wi-Fi only. Use the browser link on an iPhone or iPad connected to this PC's Wi-Fi network or subnet."; sameWifi.Enabled = false;
                    await refresh();
                } catch (Exception exception) { if (!dialog.IsDisposed && version == choiceVersion) MessageBox.Show(dialog, MaskSecrets(Json(false), exception.Message), "Use Wi-Fi only", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                finally { if (!dialog.IsDisposed && version == choiceVersion && !local) { sameWifi.Enabled = repairLan.Enabled = retry.Enabled = localAddress.Enabled = true; enable.Enabled = true; try { await refresh(); } catch { } } }
            };
            // The Close button's DialogResult ends ShowDialog, and AcceptButton maps Enter to it.
            var close = new Button { Text = "Close", DialogResult = DialogResult.OK, Location = new Point(468, 606), Size = new Size(80, 26) };
            dialog.AcceptButton = close; dialog.Controls.AddRange(new Control[] { enable, status, qr, instruction, invitationBox, copy, browserCopy, retry, sameWifi, repairLan, localAddress, close });
            // A Windows Forms timer, so ticks run on the UI thread every 2 seconds.
            var timer = new Timer { Interval = 2000 };
            // Stops and disposes the timer and frees the QR bitmap when the dialog closes.
            dialog.FormClosed += delegate { timer.Stop(); timer.Dispose(); if (qr.Image != null) { qr.Image.Dispose(); qr.Image = null; } };
            timer.Tick += async delegate {
                if (refreshing || saving) return;
                // Once verified for at least a second, the timer stops, but this tick still
                // continues.
                if (verified && (DateTime.UtcNow - verifiedAt).TotalMilliseconds >= 1000) timer.Stop();
                // The focus test checks the dialog's own focus or whether it is the active form.
                bool focused = dialog.ContainsFocus || (ActiveForm != null && ActiveForm.Handle == dialog.Handle);
                // A focused dialog polls only while unverified and less than 30 seconds after
                // verifiedAt was last set. An unfocused dialog polls on every tick.
                if (focused && (verified || !(verifiedAt > DateTime.MinValue && (DateTime.UtcNow - verifiedAt).TotalSeconds < 30))) return;
                try { await refresh(); } catch { }
            };
            timer.Start();
            // The flag is cleared only after setup, so building the controls never triggers save.
            initializing = false;
            // The first refresh starts unawaited. Its continuations run on the dialog's modal
            // message loop.
            refresh();
            // Disposing the dialog after it closes makes the IsDisposed checks end any pending
            // work.
            using (dialog) dialog.ShowDialog(this);
        }
    }
}
