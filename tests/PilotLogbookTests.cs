/*
 * Starts PilotLogbook.exe alongside a tray host and checks the URL it logs, the connection state
 * naming its backend, the served page, and that the tray's close entry ends both processes. A
 * second test gives it a backend script that exits at once and expects a message box and exit code
 * 1. The shared folder under common application data is deleted afterwards only if it did not
 * exist before, so a folder that was already there stays.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Xunit;

// Job 1: PilotLogbook.exe starts the pilot backend, opens the pilot page in the browser, keeps a tray icon and ends the backend when closed.
[Collection("Display")]
public class PilotLogbookTests : IDisposable
{
    static readonly string Share = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ATLAS-Fly-Solo");
    readonly bool shareExisted = Directory.Exists(Share);
    /// <summary>
    /// Each test gets its own temp folder, created at construction and removed in Dispose.
    /// </summary>
    readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "atlas-pilot-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose()
    {
        Directory.Delete(temp, true);
        if (!shareExisted && Directory.Exists(Share)) Directory.Delete(Share, true);
    }

    [Fact]
    public void OpensThePilotPageAndCloseLogbookEndsTheBackend()
    {
        // log is where the opened URL must appear; state holds the backend's pid and its parent
        // process.
        string log = Path.Combine(temp, "browser.log"), state = Path.Combine(Share, "runtime", "state", "companion-connection.json");
        using (var tray = Run.Tray())
        using (var logbook = Run.Program(Path.Combine(Run.Bin, "PilotLogbook.exe"), "", log))
        {
            // Declared outside the try so that the ended check after finally can use the pid read
            // from the state file; it stays 0 if the try fails early.
            int backend = 0;
            try
            {
                Assert.True(Run.Until(() => File.Exists(log), 20), "the browser was not opened");
                string url = File.ReadAllText(log).Trim();
                // The pilot URL must be loopback, with a key of at least 32 URL-safe characters
                // and view=pilot.
                Assert.Matches(@"^http://127\.0\.0\.1:\d+/\?key=[A-Za-z0-9_-]{32,}&view=pilot$", url);
                var connection = (System.Collections.Generic.Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(File.ReadAllText(state));
                // The state's parent must be the logbook process itself.
                Assert.Equal(logbook.Id, Convert.ToInt32(connection["parent"]));
                backend = Convert.ToInt32(connection["pid"]);
                using (var client = new WebClient()) Assert.Contains("Pilot Logbook", client.DownloadString(url));
                // Item 2 of the tray menu is expected to be Close logbook, which must exit the
                // program with code 0.
                Run.TrayMenu(2);
                Assert.True(logbook.WaitForExit(10000), "Close logbook did not close it");
                Assert.Equal(0, logbook.ExitCode);
            }
            finally { if (!logbook.HasExited) logbook.Kill(); tray.Kill(); }
            // This runs only when the try block completed, and then checks that the backend exits
            // within 10 seconds of the logbook.
            Assert.True(Run.Ended(backend, 10), "the backend outlived the logbook");
        }
    }

    [Fact]
    public void ABackendThatExitsEarlyGivesTheProgramsMessageAndExitCode1()
    {
        // Copies the program and its python runtime into the temp folder, next to an app folder
        // whose companion script exits with code 3, so the backend dies at once.
        foreach (var file in new[] { "PilotLogbook.exe", Path.Combine("python", "python.exe") })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(temp, file)));
            File.Copy(Path.Combine(Run.Bin, file), Path.Combine(temp, file));
        }
        Directory.CreateDirectory(Path.Combine(temp, "app"));
        File.WriteAllText(Path.Combine(temp, "app", "radio_premium_companion.py"), "raise SystemExit(3)\n");
        using (var logbook = Run.Program(Path.Combine(temp, "PilotLogbook.exe"), "", Path.Combine(temp, "browser.log")))
        {
            try
            {
                Assert.True(Run.Dismiss("ATLAS Pilot Logbook", 20), "no message from the logbook");
                Assert.True(logbook.WaitForExit(10000));
                Assert.Equal(1, logbook.ExitCode);
                // No browser log means the page was never opened.
                Assert.False(File.Exists(Path.Combine(temp, "browser.log")));
            }
            finally { if (!logbook.HasExited) logbook.Kill(); }
        }
    }
}
