using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// The Companion created as SoloShell mounts it (new AtlasCompanion.Window(endpoint, assets, signIn, true, false) in a host
// form, shell navigation), against the pilot backend stand-in started as SoloShell starts it. Telemetry and the membership
// are fed through the stand-in's documented inputs.
sealed class Companion : IDisposable
{
    internal readonly string Temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "atlas-companion-" + Guid.NewGuid().ToString("N"))).FullName;
    internal readonly Process Backend;
    internal readonly string Url;
    internal Form Host;
    internal AtlasCompanion.Window Window;
    internal int SignIns;
    readonly int telemetry;
    // One UI thread with its message loop for every Companion of the run, as a program has one.
    static readonly Lazy<SynchronizationContext> Ui = new Lazy<SynchronizationContext>(() =>
    {
        SynchronizationContext context = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            // A failure on the UI thread is kept, and it is asserted when a Companion is disposed.
            // The field is static, so the next Companion to dispose reports it.
            Application.ThreadException += (sender, e) => uiFailure = e.Exception;
            // The context is assigned before ready is set, so the Lazy never hands out null.
            context = new WindowsFormsSynchronizationContext(); SynchronizationContext.SetSynchronizationContext(context); ready.Set(); Application.Run();
        }) { IsBackground = true };
        // Forms controls, the clipboard and the file dialogs need a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return context;
    });
    static Exception uiFailure;
    readonly UdpClient udp = new UdpClient();
    System.Threading.Timer feed;
    // Mono's file dialogs keep the recent file names of earlier runs here and offer them as a test types a path.
    static readonly string DialogConfig = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".mono", "mwf_config");

    internal Companion(bool member = true, string basemapMasks = null)
    {
        // This keeps paths typed in earlier runs from being offered while a test types a new one.
        File.Delete(DialogConfig);
        string state = Path.Combine(Temp, "state"), assets = Directory.CreateDirectory(Path.Combine(Temp, "pilot-web")).FullName;
        File.WriteAllText(Path.Combine(assets, "vr.html"), "");
        // The masks file is written only when a test asks for one.
        if (basemapMasks != null) File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(assets, "airport-layouts")).FullName, "basemap-masks.json"), basemapMasks);
        // -I runs Python isolated from user settings, and -B writes no bytecode files.
        Backend = Process.Start(new ProcessStartInfo(Path.Combine(Run.Repo, "stubs", "pilot", "python", "python.exe"), "-I -B \"" + Path.Combine(Run.Repo, "stubs", "pilot", "app", "radio_premium_companion.py") +
            "\" --mode solo --radio-root \"" + state + "\" --assets \"" + assets + "\" --parent " + Process.GetCurrentProcess().Id) { UseShellExecute = false });
        string file = Path.Combine(state, "companion-connection.json");
        Assert.True(Run.Until(() => File.Exists(file), 20), "the backend wrote no connection file");
        var connection = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(file));
        Url = (string)connection["url"];
        telemetry = Convert.ToInt32(connection["telemetry_port"]);
        // Only the test endpoint grants the membership. With member: false the window starts
        // without one.
        if (member) Call("/api/test/membership", "{}");
        var shown = new ManualResetEventSlim();
        // Send blocks until the host form is built and shown on the UI thread.
        Ui.Value.Send(delegate
        {
            Host = new Form { Text = "ATLAS Fly Solo", Size = new Size(1220, 820), StartPosition = FormStartPosition.Manual, Location = Point.Empty };
            Window = new AtlasCompanion.Window(Url, assets, delegate { SignIns++; }, true, false) { Dock = DockStyle.Fill };
            Window.UseShellNavigation();
            Host.Controls.Add(Window); Window.Show();
            Host.Shown += delegate { shown.Set(); };
            Host.Show();
        }, null);
        // A throwing constructor gets no Dispose from using, so it kills the backend and removes
        // Temp itself first.
        if (!shown.Wait(30000)) { Dispose(); Assert.True(false, "the Companion did not show"); }
    }

    // Sends this own-aircraft frame to the stand-in's telemetry port every half second, as the DCS export does.
    internal void Fly(object frame)
    {
        byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(frame));
        // Only the newest frame is sent, because an earlier feed is stopped first.
        if (feed != null) feed.Dispose();
        // A due time of 0 sends the first frame at once, then every 500 ms.
        feed = new System.Threading.Timer(delegate { udp.Send(data, data.Length, "127.0.0.1", telemetry); }, null, 0, 500);
    }

    // A call of the test's own to the stand-in, with the key.
    internal string Call(string path, string body = null)
    {
        using (var client = new WebClient())
        {
            client.Headers["X-ATLAS-Pilot"] = "1";
            client.Headers["Origin"] = Url.Substring(0, Url.IndexOf("/?"));
            // The Url is split at "/?": for base/?q and path /api/x, the address is base/api/x?q
            // and the Origin is base.
            string address = Url.Substring(0, Url.IndexOf("/?")) + path + Url.Substring(Url.IndexOf("?"));
            return body == null ? client.DownloadString(address) : client.UploadString(address, body);
        }
    }

    internal T On<T>(Func<T> read) { return (T)Host.Invoke(read); }
    internal void On(Action act) { Host.Invoke(act); }
    internal IEnumerable<Control> All { get { return Tree(Window); } }
    /// <summary>
    /// The walk is depth-first, each control before its children.
    /// </summary>
    static IEnumerable<Control> Tree(Control parent) { return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Tree(c))); }
    internal T Find<T>(Func<T, bool> match) where T : Control { return On(() => All.OfType<T>().First(match)); }
    internal bool Shows(string text, int seconds = 20) { return Run.Until(() => On(() => All.Any(c => c.Text.Contains(text))), seconds); }
    internal bool Until(Func<bool> done, int seconds = 20) { return Run.Until(() => On(done), seconds); }
    // Clicks a button as the user would; a click that opens a message box or dialog returns at once.
    // Answers the file dialog titled so (Mono's) with this path.
    internal bool FileDialog(string title, string path)
    {
        string window = "";
        // The anchored pattern matches the exact title. Only non-empty xdotool output ends the 10
        // s wait.
        if (!Run.Until(() => (window = Run.Tool("xdotool", "search --onlyvisible --name \"^" + title + "$\"").Trim()) != "", 10)) return false;
        // Only the first matching window is used. Ctrl+A replaces any prefilled name before
        // typing.
        Run.Tool("xdotool", "windowfocus --sync " + window.Split('\n')[0] + " key ctrl+a type \"" + path + "\"");
        Run.Tool("xdotool", "key Return");
        return true;
    }
    internal void Click(string text)
    {
        Button button = On(() => All.OfType<Button>().FirstOrDefault(b => b.Text == text && b.Visible));
        Assert.True(button != null, "no button " + text + " shown");
        // BeginInvoke leaves the test thread free while a modal box opened by the click waits.
        Host.BeginInvoke((Action)(() => button.PerformClick()));
    }

    public void Dispose()
    {
        if (feed != null) feed.Dispose();
        udp.Close();
        // Forms close newest first, each on the UI thread.
        if (Host != null) foreach (Form form in On(() => Application.OpenForms.Cast<Form>().Reverse().ToArray())) Ui.Value.Send(delegate { form.Close(); }, null);
        // The UI failure is cleared before cleanup, and it is asserted only after the backend and
        // folder are gone.
        Exception failure = uiFailure;
        uiFailure = null;
        // The backend-gone test has already killed it.
        if (!Backend.HasExited) Backend.Kill();
        Backend.WaitForExit(5000);
        Directory.Delete(Temp, true);
        Assert.Null(failure);
    }
}
