using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

// Starts the built programs as a user would, under Mono, with the stand-ins from stubs/.
// Tests that use the display (windows, focus, the tray) share the collection "Display", so they run one at a time.
static class Run
{
    internal static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// This is the nearest folder above the binaries that contains stubs/.
    /// </summary>
    internal static string Repo { get { var dir = new DirectoryInfo(Bin); while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent; return dir.FullName; } }

    internal static Process Program(string exe, string arguments, string browserLog)
    {
        // The exe path is quoted so a path with spaces stays one argument.
        var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardError = true };
        // The preloaded browser.so writes what the program opens to ATLAS_BROWSER_LOG, where tests
        // read the URL.
        info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Repo, "stubs", "browser", "browser.so");
        info.EnvironmentVariables["ATLAS_BROWSER_LOG"] = browserLog;
        return Process.Start(info);
    }

    internal static bool Until(Func<bool> done, int seconds)
    {
        // Polls every 100 ms. The final check after the deadline counts a condition met during the
        // last sleep.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(100)) if (done()) return true;
        return done();
    }

    // Waits for a window titled so (a program's message box) and presses its button; false when none shows.
    internal static bool Dismiss(string title, int seconds)
    {
        string window = "";
        // The name is anchored at both ends, so only an exact title matches.
        if (!Until(() => (window = Tool("xdotool", "search --onlyvisible --name \"^" + title + "$\"").Trim()) != "", seconds)) return false;
        // Search may list several windows; only the first is answered.
        Tool("xdotool", "windowfocus --sync " + window.Split('\n')[0] + " key Return");
        return true;
    }

    // A system tray along the top left of the display, where tray icons show (Xvfb has none of its own).
    internal static Process Tray()
    {
        var tray = Process.Start(new ProcessStartInfo("trayer", "--edge top --align left --widthtype pixel --width 200 --height 32") { UseShellExecute = false, RedirectStandardError = true });
        // Gives trayer a second to appear before icons are expected in it.
        Thread.Sleep(1000);
        return tray;
    }

    // Right-clicks the first tray icon and clicks the item of its menu at that row.
    internal static void TrayMenu(int row)
    {
        // Moving away first and pausing lets the icon register the move to 13,13 before the
        // right-click.
        Tool("xdotool", "mousemove 300 300 sleep 0.5 mousemove 13 13 sleep 0.5 click 3");
        Thread.Sleep(1000);
        // Items are 22 pixels apart from y 13, so row 2 is clicked at y 57.
        Tool("xdotool", "mousemove 100 " + (13 + 22 * row) + " click 1");
    }

    internal static bool Ended(int pid, int seconds)
    {
        // GetProcessById throws ArgumentException when no such process exists, which counts as
        // ended.
        return Until(() => { try { return Process.GetProcessById(pid).HasExited; } catch (ArgumentException) { return true; } }, seconds);
    }

    internal static string Tool(string name, string arguments)
    {
        using (var tool = Process.Start(new ProcessStartInfo(name, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
        {
            // Output is read to the end before WaitForExit, so a full pipe cannot stall the tool.
            string output = tool.StandardOutput.ReadToEnd();
            tool.WaitForExit();
            return output;
        }
    }
}
