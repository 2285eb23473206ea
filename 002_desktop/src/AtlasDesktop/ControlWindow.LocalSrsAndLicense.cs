/*
 * Starts a local SRS server when needed, runs the installation check, and drives license commands
 * for the control window. EnsureSrsIfNeeded launches the server only when auto-start applies and
 * no SRS process is running, then polls its TCP port until it answers. CheckInstallation runs a
 * PowerShell script through the shared helper field, guarded by the busy flag. LicenseCommand
 * sends one JSON command to a Python launcher on standard input and parses its JSON reply.
 * LicenseDialog's handlers each send a different command through it and show the outcome in a
 * status label, disabling the buttons while a call is running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AtlasDesktop
{
    public partial class ControlWindow : Form
    {
        async Task EnsureSrsIfNeeded()
        {
            // Nothing happens when the workspace port auto-start flag is set, the auto SRS box is
            // unchecked, or LocalSrsEndpoint rejects the address.
            if (workspacePortAutoStart || !autoSrs.Checked || !LocalSrsEndpoint(server.Text)) return;
            // Either process name counts as a running server, so a second one is not launched.
            if (Process.GetProcessesByName("SRS-Server").Length > 0 || Process.GetProcessesByName("SRS-Server-Commandline").Length > 0) return;
            string executable = SrsServerSetup.FindExecutable(srsServerExecutable);
            // An empty path from FindExecutable means no server executable was located.
            if (executable.Length == 0) throw new InvalidOperationException("Local SRS Server was not found. Select Launch SRS Server once, or enter your community's SRS address.");
            string config = Path.Combine(Path.GetDirectoryName(executable), "server.cfg");
            int port = SrsServerSetup.ServerPort(config);
            int requested = int.Parse(server.Text.Substring(server.Text.LastIndexOf(':') + 1));
            if (port != requested) throw new InvalidOperationException("Local SRS is configured on port " + port + ". Use that port in the SRS address, or launch SRS yourself. Your settings were kept.");
            // The session mode is written to server.cfg only after the port check passes, so a
            // mismatch leaves the config as it was.
            SrsServerSetup.ApplyMode(config, SelectedSessionMode());
            // The found path is stored so later calls pass it back to FindExecutable.
            srsServerExecutable = executable;
            ProcessStartInfo info = new ProcessStartInfo(executable);
            info.UseShellExecute = true;
            info.WorkingDirectory = Path.GetDirectoryName(executable);
            Process.Start(info);
            srsServerState = "Starting local SRS...";
            PublishShellState();
            // Polling runs on a pool thread so the UI stays responsive. Each attempt waits up to
            // 500 ms for a connect and then sleeps 200 ms, within a 10 s budget. If every connect
            // times out, that allows attempts starting at 0, 700 … 9800 ms, which is 15 tries.
            bool ready = await Task.Run(() =>
            {
                Stopwatch watch = Stopwatch.StartNew();
                while (watch.ElapsedMilliseconds < 10000L)
                {
                    // A refused connection throws, and the empty catch swallows it so the loop
                    // keeps retrying until the deadline.
                    try
                    {
                        using (TcpClient client = new TcpClient())
                        {
                            if (client.ConnectAsync("127.0.0.1", port).Wait(500) && client.Connected) return true;
                        }
                    }
                    catch { }
                    Thread.Sleep(200);
                }
                return false;
            });
            if (!ready) throw new InvalidOperationException("Local SRS has not started listening yet. Check its window and click Start ATLAS again.");
            srsServerState = "Local SRS ready";
        }

        async Task CheckInstallation()
        {
            // The busy flag stops a second check from starting while one is running. The finally
            // block clears it, clears helper and re-enables the controls whether the check passed
            // or failed.
            if (busy) return;
            busy = true; ControlsFor(false, true); service.Text = "Checking installation...";
            try
            {
                // Settings are saved before the script runs.
                SaveSettings();
                // Bypass lets the script run whatever the machine's execution policy is.
                string arguments = "-NoProfile -ExecutionPolicy Bypass -File " + Quote(Path.Combine(root, "Test-ATLAS.ps1"));
                // The helper is kept in a field so WaitForHelperExit can wait on it from a pool
                // thread.
                helper = Launch(Info(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"), arguments, root), "setup");
                await Task.Run(new Action(WaitForHelperExit));
                // A non-zero exit code is the only failure signal; the script's details go to the
                // log.
                if (helper.ExitCode != 0) throw new Exception("Installation check failed. Details are in the log.");
                service.Text = "Installation checks passed";
                Log("Offline runtime and listener checks passed. To change or repair DCS integration, rerun the ATLAS installer.");
            }
            catch (Exception error) { service.Text = "Setup needs attention"; Log(error.Message); }
            finally { helper = null; busy = false; ControlsFor(false, false); }
        }

        /// <summary>
        /// The nevada flag chooses --nevada-license instead of --license. Every handler in the
        /// dialog passes false.
        /// </summary>
        async Task<Dictionary<string, object>> LicenseCommand(object values, bool nevada)
        {
            return await Task.Run(() =>
            {
                // The -u flag makes Python's output unbuffered.
                ProcessStartInfo info = Info(Path.Combine(root, "python", "python.exe"), "-u " + Quote(Path.Combine(root, "atlas-launch.py")) + (nevada ? " --nevada-license" : " --license"), root);
                info.RedirectStandardInput = true;
                using (Process process = new Process { StartInfo = info })
                {
                    process.Start();
                    job.Add(process);
                    // The values are serialized as one JSON line. Closing standard input then
                    // tells the script the request is complete.
                    process.StandardInput.WriteLine(new JavaScriptSerializer().Serialize(values));
                    process.StandardInput.Close();
                    // Both streams are read concurrently so the child cannot stall on a full pipe.
                    // Standard error's content is discarded.
                    Task<string> output = process.StandardOutput.ReadToEndAsync();
                    process.StandardError.ReadToEndAsync();
                    // After 30 s the process is killed and the call fails.
                    if (!process.WaitForExit(30000)) { process.Kill(); throw new Exception("Activation service did not respond. Try again."); }
                    string text = output.Result.Trim();
                    // A non-zero exit code or empty output fails the call, even when the output
                    // might still parse.
                    if (process.ExitCode != 0 || text.Length == 0) throw new Exception("License check failed. Check the installation.");
                    Dictionary<string, object> result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
                    // A reply carrying an "error" key becomes an exception whose message is that
                    // value, and the handlers show it in the status label.
                    if (result.ContainsKey("error")) throw new Exception(Convert.ToString(result["error"]));
                    return result;
                }
            });
        }

        /// <summary>
        /// Holds the license dialog's controls, a link to the owning window, and the device code
        /// shared between starting and finishing browser activation.
        /// </summary>
        sealed class LicenseDialog
        {
            public ControlWindow owner;
            public Form dialog;
            public Label status;
            public Button activate;
            public TextBox activationCode;
            public Button complete;
            public TextBox tester;
            public Button redeem;
            public Button verify;
            public Button release;
            public string deviceCode;
            /// <summary>
            /// Handlers disable and re-enable the controls through this delegate instead of calling
            /// SetButtons directly.
            /// </summary>
            public Action<bool> buttons;

            public void SetButtons(bool enabled)
            {
                activate.Enabled = redeem.Enabled = verify.Enabled = release.Enabled = enabled;
                // Finish stays disabled until StartActivation has stored a device code.
                complete.Enabled = enabled && deviceCode != null;
            }

            /// <summary>
            /// As async void event handlers, these catch every exception themselves and show it in
            /// status. A throw would otherwise escape to the UI thread.
            /// </summary>
            public async void StartActivation(object sender, EventArgs e)
            {
                buttons(false);
                try
                {
                    Dictionary<string, object> result = await owner.LicenseCommand(new { command = "start" }, false);
                    // device_code is kept for the poll command. user_code is shown so the user can
                    // paste it at the opened verification page.
                    deviceCode = Convert.ToString(result["device_code"]);
                    activationCode.Text = Convert.ToString(result["user_code"]);
                    status.Text = "Sign in, paste the code in the browser, then click Finish browser activation.";
                    ProcessStartInfo info = new ProcessStartInfo(Convert.ToString(result["verification_uri"]));
                    info.UseShellExecute = true;
                    Process.Start(info);
                }
                catch (Exception error) { status.Text = error.Message; }
                finally { buttons(true); }
            }

            public async void FinishActivation(object sender, EventArgs e)
            {
                buttons(false);
                try
                {
                    Dictionary<string, object> result = await owner.LicenseCommand(new { command = "poll", device_code = deviceCode }, false);
                    // A "pending" key means the browser approval has not finished. Any other
                    // successful reply counts as activated.
                    status.Text = result.ContainsKey("pending") ? "Not approved yet. Complete activation in the browser first." : "Activated. You can start ATLAS.";
                }
                catch (Exception error) { status.Text = error.Message; }
                finally { buttons(true); }
            }

            public async void RedeemTester(object sender, EventArgs e)
            {
                buttons(false);
                try
                {
                    // The reply is ignored; success just means LicenseCommand did not throw.
                    await owner.LicenseCommand(new { command = "redeem", code = tester.Text.Trim() }, false);
                    tester.Clear();
                    status.Text = "Tester license activated. You can start ATLAS.";
                }
                catch (Exception error) { status.Text = error.Message; }
                finally { buttons(true); }
            }

            public async void CheckStatus(object sender, EventArgs e)
            {
                buttons(false);
                try
                {
                    Dictionary<string, object> result = await owner.LicenseCommand(new { command = "status" }, false);
                    // "expires" holds Unix seconds. For example, 86400 becomes 2 Jan 1970 00:00
                    // UTC, then it is converted to local time.
                    status.Text = "License active. Offline access until " + new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(Convert.ToDouble(result["expires"])).ToLocalTime().ToString();
                }
                catch (Exception error) { status.Text = error.Message; }
                finally { buttons(true); }
            }

            public async void Deactivate(object sender, EventArgs e)
            {
                // Deactivation is refused while any controller or listener object exists.
                if (owner.controller != null || owner.listener != null || owner.atisListener != null)
                {
                    status.Text = "Stop all ATLAS sessions on this PC before deactivating.";
                    return;
                }
                if (MessageBox.Show(dialog, "Release this machine? Transfer may wait up to 24 hours for the offline license to expire.", "Deactivate ATLAS", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                buttons(false);
                try
                {
                    Dictionary<string, object> result = await owner.LicenseCommand(new { command = "deactivate" }, false);
                    // "available_after" is also Unix seconds, converted the same way.
                    status.Text = "Released. Transfer available " + new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(Convert.ToDouble(result["available_after"])).ToLocalTime().ToString();
                }
                catch (Exception error) { status.Text = error.Message; }
                finally { buttons(true); }
            }
        }
    }
}
