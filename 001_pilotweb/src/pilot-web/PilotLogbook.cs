/*
 * Launches a bundled Python backend as a hidden child process, waits for it to announce a loopback
 * HTTP address, then opens that address in the default browser and stays in the system tray. The
 * backend receives the shared state folder and this process's id, and readiness is detected by
 * polling a connection file in that folder. The tray menu reopens the page or ends the message
 * loop, after which the backend is killed; a startup error appears in a message box and returns
 * exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class PilotLogbook {
    [STAThread]
    private static int Main(string[] args) {
        var root = AppDomain.CurrentDomain.BaseDirectory;
        var state = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ATLAS-Fly-Solo", "runtime", "state");
        Process backend = null;
        try {
            var info = new ProcessStartInfo(Path.Combine(root, "python", "python.exe"),
                "-I -B \"" + Path.Combine(root, "app", "radio_premium_companion.py") + "\" --mode solo " +
                "--radio-root \"" + state + "\" --assets \"" + Path.Combine(root, "app", "pilot-web") +
                "\" --parent " + Process.GetCurrentProcess().Id);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WorkingDirectory = root;
            backend = Process.Start(info);
            string url = null;
            // Polls up to 100 times at 100 ms intervals, so startup gets roughly ten seconds.
            for (int attempt = 0; attempt < 100; attempt++) {
                Thread.Sleep(100);
                // If the backend has already died, there is no point waiting out the remaining
                // attempts.
                if (backend.HasExited) throw new Exception("Pilot logbook could not start. Repair this private installation.");
                try {
                    var raw = File.ReadAllText(Path.Combine(state, "companion-connection.json"));
                    var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(raw);
                    Uri uri;
                    if (Convert.ToInt32(data["pid"]) == backend.Id && Uri.TryCreate(Convert.ToString(data["url"]), UriKind.Absolute, out uri) &&
                        uri.Scheme == "http" && uri.Host == "127.0.0.1" && uri.AbsolutePath == "/") {
                        url = uri.AbsoluteUri + "&view=pilot";
                        break;
                    }
                } catch (IOException) { }
            }
            if (url == null) throw new Exception("Pilot logbook did not become ready.");
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            using (var icon = new NotifyIcon()) {
                icon.Icon = System.Drawing.SystemIcons.Information;
                icon.Text = "ATLAS Pilot Logbook";
                icon.Visible = true;
                var menu = new ContextMenuStrip();
                menu.Items.Add("Open pilot logbook", null, (s, a) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }));
                menu.Items.Add("Close logbook", null, (s, a) => Application.ExitThread());
                icon.ContextMenuStrip = menu;
                icon.DoubleClick += (s, a) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                // Blocks here until the menu's close item calls ExitThread.
                Application.Run();
                icon.Visible = false;
            }
            return 0;
        } catch (Exception ex) {
            MessageBox.Show(ex.Message, "ATLAS Pilot Logbook");
            return 1;
        } finally {
            // The backend is stopped on every exit path, with a bounded three-second wait.
            if (backend != null && !backend.HasExited) {
                backend.Kill();
                backend.WaitForExit(3000);
            }
        }
    }
}
