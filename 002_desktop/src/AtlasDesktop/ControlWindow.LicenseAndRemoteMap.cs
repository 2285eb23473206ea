using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace AtlasDesktop;

public partial class ControlWindow : Form
{
    /// <summary>
    /// Does nothing while busy is set. Every action handler writes its progress and outcome into
    /// the one status label, and turns the action buttons off for the duration of its awaited call.
    /// </summary>
    private void OpenLicense()
    {
        if (busy) return;
        using var dialog = new Form
        {
            Text = "ATLAS - Patreon login or license key",
            Width = 640,
            Height = 620,
            StartPosition = FormStartPosition.CenterParent,
            BackColor = BackColor,
            ForeColor = ForeColor
        };
        var stack = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(24),
            AutoScroll = true
        };
        dialog.Controls.Add(stack);
        var status = Copy("One activated PC per license. Multiple instances on that PC are allowed.", 11f, ForeColor, 60);
        status.Width = 560;
        stack.Controls.Add(status);
        var activate = MakeButton("Sign in with Patreon");
        activate.Width = 270;
        stack.Controls.Add(activate);
        // Read-only box that shows the user code returned by the sign-in start, so it can be
        // compared with the code shown in the browser.
        var activationCode = new TextBox { ReadOnly = true, Width = 550 };
        stack.Controls.Add(activationCode);
        var complete = MakeButton("Finish browser activation");
        // Finish starts disabled because there is no device code to poll until a sign-in start has
        // succeeded.
        complete.Width = 270; complete.Enabled = false;
        stack.Controls.Add(complete);
        stack.Controls.Add(Copy("Or enter your tester license key:", 11f, ForeColor, 35));
        var tester = new TextBox { Width = 550, UseSystemPasswordChar = true };
        stack.Controls.Add(tester);
        var redeem = MakeButton("Activate tester license");
        redeem.Width = 270;
        stack.Controls.Add(redeem);
        var verify = MakeButton("Check license status");
        verify.Width = 270; stack.Controls.Add(verify);
        var release = MakeButton("Deactivate this PC");
        release.Width = 270; stack.Controls.Add(release);
        var portal = MakeButton("Open license management portal");
        portal.Width = 320;
        stack.Controls.Add(portal);
        // The portal button is not included in the buttons toggle below, so it stays clickable
        // while other requests are running.
        portal.Click += (_, _) => Process.Start(new ProcessStartInfo("https://license-portal.example") { UseShellExecute = true });
        stack.Controls.Add(Copy("IP changes need no reactivation. Changing PC or reinstalling Windows may require a transfer; the previous offline lease can delay transfer up to 24 hours.", 10f, ForeColor, 80));

        // Shared by the Sign in and Finish handlers. It stays null until a start succeeds, and
        // each later successful start overwrites it with the newer code.
        string? deviceCode = null;
        // Sets the five action buttons to the same state. Every handler calls it with false before
        // awaiting and with true afterwards.
        Action<bool> buttons = enabled => { activate.Enabled = complete.Enabled = redeem.Enabled = verify.Enabled = release.Enabled = enabled; };
        activate.Click += async (_, _) =>
        {
            buttons(false); status.Text = "Preparing secure browser verification..."; activationCode.Text = "";
            (var ok, var result) = await ActivatePatreonAsync(false);
            if (ok)
            {
                deviceCode = Data(result, "device_code");
                activationCode.Text = Data(result, "user_code");
                string verify = Data(result, "verification_uri");
                // The browser is launched only when the start result carries a non-blank
                // verification address.
                if (!string.IsNullOrWhiteSpace(verify)) Process.Start(new ProcessStartInfo(verify) { UseShellExecute = true });
                status.Text = "Sign in as the Patreon owner in the browser, then click Finish.";
                complete.Enabled = deviceCode.Length > 0;
            }
            else status.Text = result;
            buttons(true);
        };
        complete.Click += async (_, _) =>
        {
            if (deviceCode == null) return;
            buttons(false); status.Text = "Finishing browser activation...";
            (var ok, var result) = await CompletePatreonAsync(deviceCode);
            // CompletePatreonAsync gives three outcomes: (true, "") while sign-in is still
            // pending, (true, "activated") when it is done, and (false, message) on error. Each
            // maps to its own status text.
            status.Text = ok ? (result == "" ? "Not connected yet. Complete the browser sign-in, then try again." : "License activated for this PC.") : result;
            if (ok && result != "") complete.Enabled = false;
            buttons(true);
        };
        redeem.Click += async (_, _) =>
        {
            buttons(false); status.Text = "Checking license key...";
            (var ok, var result) = await PostAsync("/api/v1/activations/activate", new { user_id = "tester", instance_id = instanceName, code = tester.Text.Trim() });
            status.Text = ok ? "License activated for this PC." : result;
            buttons(true);
        };
        verify.Click += async (_, _) =>
        {
            buttons(false); status.Text = "Checking license...";
            (var ok, var result) = await VerifyLicenseAsync();
            status.Text = ok ? result : result;
            buttons(true);
        };
        release.Click += async (_, _) =>
        {
            buttons(false); status.Text = "Deactivating this PC...";
            (var ok, _) = await PostAsync("/api/v1/activations/release", new { user_id = "tester", instance_id = instanceName });
            status.Text = ok ? "Activation removed. You may activate another PC." : "A previously activated PC is offline. The activation will transfer in up to 24 hours.";
            buttons(true);
        };
        GoldDialogs.ShowDialog(dialog, DialogOwner);
    }

    /// <summary>
    /// Each precondition failure is thrown as an Exception whose message is meant for the user. The
    /// catch at the end shows it in an information box, so nothing here propagates to the caller.
    /// </summary>
    private void OpenMap()
    {
        try
        {
            // A controller process must be running, because the map is started with that session.
            if (controller == null || controller.HasExited)
                throw new Exception("Start ATLAS first. The map starts automatically with this session.");
            string connection = Path.Combine(dataRoot, "runtime", "state", "map-connection.json");
            if (!File.Exists(connection))
                throw new Exception("The map is still starting. Try again shortly, or check map.log in System logs.");
            var meta = new System.Web.Script.Serialization.JavaScriptSerializer()
                .Deserialize<Dictionary<string, object>>(File.ReadAllText(connection));
            // A missing status key becomes "unknown", which falls into the not-ready branch below.
            string status = meta.ContainsKey("status") ? Convert.ToString(meta["status"]) : "unknown";
            if (status == "failed" || status == "stopped")
                throw new Exception("The map stopped or failed to start. ATC is unaffected. Open System logs and check map.log.");
            if (status != "ready")
            {
                // The file's last write time is used as a progress marker. For example, a
                // "starting" status written 45 seconds ago is reported as a stalled start, while
                // the same status written 10 seconds ago is reported as still starting.
                if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(connection)).TotalSeconds > 30)
                    throw new Exception("The map did not finish starting. ATC is unaffected. Open System logs and check map.log.");
                throw new Exception("The map is starting. Try again shortly. ATC is unaffected.");
            }
            // Process.GetProcessById throws when no process has that id, and the catch shows that
            // message. A missing pid key throws KeyNotFoundException, which is handled the same
            // way. The Process handle is disposed after the exit check.
            using (var process = Process.GetProcessById(Convert.ToInt32(meta["pid"])))
            {
                if (process.HasExited)
                    throw new Exception("The map stopped. ATC is unaffected. See map.log.");
            }
            if (!Uri.TryCreate(Convert.ToString(meta["local_url"]), UriKind.Absolute, out var uri) ||
                uri.Scheme != Uri.UriSchemeHttp || uri.Host != "127.0.0.1")
                throw new Exception("Invalid map connection link.");
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            // The companion dialog opens only after the map address has been passed to the
            // browser. It shows modally, so OpenMap returns only when that dialog closes.
            ConfigureRemoteMap();
        }
        catch (Exception ex)
        {
            MessageBox.Show(DialogOwner, ex.Message, "ATLAS Map", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Returns null when the file does not exist. A file larger than 16 KiB is rejected before it
    /// is read. Parse errors from the serializer propagate to the caller.
    /// </summary>
    private Dictionary<string, object>? ReadCompanionSettings()
    {
        string path = Path.Combine(dataRoot, "runtime", "state", "map-remote-settings.json");
        if (!File.Exists(path)) return null;
        if (new FileInfo(path).Length > 16 * 1024)
            throw new Exception("Companion settings could not be read. Check Advanced settings.");
        return new System.Web.Script.Serialization.JavaScriptSerializer()
            .Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
    }

    /// <summary>
    /// Performs a read-modify-write of the companion settings while holding map-settings.lock open
    /// with FileShare.None. A second writer that tries to open the lock at the same time gets an
    /// IOException instead of interleaving. Returns a fresh nonce, which the dialog keeps as its
    /// revision.
    /// </summary>
    private string SetCompanionEnabled(bool enabled)
    {
        string path = Path.Combine(dataRoot, "runtime", "state", "map-remote-settings.json");
        Directory.CreateDirectory(baseDataRoot);
        using var settingsLock = new FileStream(Path.Combine(baseDataRoot, "map-settings.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Defaults are used when no settings file exists yet: the quick provider, an empty public
        // origin, a freshly chosen port, a server name built from the instance name, and the
        // bundled connector path.
        var settings = ReadCompanionSettings() ?? new Dictionary<string, object>
        {
            ["provider"] = "quick",
            ["public_origin"] = "",
            ["gateway_port"] = SuggestedMapPort(),
            ["server_name"] = "ATLAS " + instanceName,
            ["connector_path"] = Path.Combine(root, "bin", "cloudflared.exe")
        };
        // Records the previous enabled state so that a new port is picked only when access turns
        // on from off.
        bool wasEnabled = settings.ContainsKey("enabled") && Convert.ToBoolean(settings["enabled"]);
        if (enabled)
        {
            // A missing provider is treated as quick. The connector path must be rooted, must
            // exist and must have the expected executable file name (compared case-insensitively).
            // A blank configured path falls back to the bundled one.
            if (!settings.ContainsKey("provider") || Convert.ToString(settings["provider"]) == "quick")
            {
                string configured = settings.ContainsKey("connector_path") ? Convert.ToString(settings["connector_path"]) : "";
                if (string.IsNullOrWhiteSpace(configured)) configured = Path.Combine(root, "bin", "cloudflared.exe");
                if (!Path.IsPathRooted(configured) || !File.Exists(configured) ||
                    !string.Equals(Path.GetFileName(configured), "cloudflared.exe", StringComparison.OrdinalIgnoreCase))
                    throw new Exception("The remote connection component is missing. Install the updated ATLAS package, or choose the official connector in Advanced settings.");
                settings["provider"] = "quick";
                settings["connector_path"] = configured;
                // While access stays on, the existing gateway_port is kept; a new port is chosen
                // only on an off-to-on change.
                if (!wasEnabled) settings["gateway_port"] = SuggestedMapPort();
            }
            else
            {
                string configured = settings.ContainsKey("public_origin") ? Convert.ToString(settings["public_origin"]) : "";
                // Any other provider needs a public_origin that is an https address on a public
                // DNS host, with no user info, no query, no fragment and a path of exactly "/". An
                // IP literal fails, because CheckHostName does not report it as Dns.
                if (!Uri.TryCreate(configured, UriKind.Absolute, out var uri) ||
                    uri.Scheme != Uri.UriSchemeHttps ||
                    !PublicMapHost(uri.DnsSafeHost) || uri.UserInfo.Length != 0 ||
                    uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.AbsolutePath != "/")
                    throw new Exception("Check the public address in Advanced settings.");
                // The origin is normalized to scheme, authority and a trailing slash, and viewer
                // credentials are ensured for it without forcing a renewal.
                EnsureMapViewer(uri.GetLeftPart(UriPartial.Authority) + "/", false, false);
            }
        }
        // A new nonce is written on every call, including calls that disable access. This gives
        // each save a distinct retry_nonce.
        string nonce = Guid.NewGuid().ToString("N");
        settings["enabled"] = enabled;
        settings["retry_nonce"] = nonce;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The content is written to a uniquely named temporary file next to the target first. It
        // then replaces the existing file, or is moved into place when there is none. The finally
        // block deletes any temporary file left behind by a failure.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // new UTF8Encoding(false) writes the JSON without a byte-order mark.
            File.WriteAllText(temporary, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(settings),
                new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return nonce;
    }

    /// <summary>
    /// Posts the link to the local companion service and returns the whole parsed reply. It throws
    /// when the reply is not a JSON object or has no qr_svg key.
    /// </summary>
    private async System.Threading.Tasks.Task<Dictionary<string, object>> CompanionQrSvg(string link)
    {
        var response = await HttpPostAsync(new Uri("http://127.0.0.1:51820/qr-svg"), "{\"link\":\"" + JsonEscape(link) + "\"}");
        var parsed = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(response) as Dictionary<string, object>;
        if (parsed == null || !parsed.ContainsKey("qr_svg")) throw new Exception("QR code invalid.");
        return parsed;
    }

    private System.Threading.Tasks.Task RepairCompanionLan(int port) =>
        RepairLan(port);

    private const string PublicMapOrigin = "https://maps.example";

    /// <summary>
    /// Creates a new HttpClient for each call, with a 10-second timeout. A non-success status
    /// throws with the numeric code and the response body, so callers' catch blocks show the
    /// server's text. A timeout surfaces as a cancellation exception.
    /// </summary>
    private static async System.Threading.Tasks.Task<string> HttpPostAsync(Uri address, string json)
    {
        using var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        using var response = await client.PostAsync(address, new System.Net.Http.StringContent(json, Encoding.UTF8, "application/json"));
        string text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode) throw new Exception("The request was refused (" + (int)response.StatusCode + "). " + text);
        return text;
    }

    /// <summary>
    /// Serializes the value as a JSON string literal and strips the surrounding quotes, so the
    /// result can be placed inside hand-built JSON. For example, a"b becomes a\"b. Null is treated
    /// as an empty string.
    /// </summary>
    private static string JsonEscape(string value)
    {
        string quoted = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(value ?? "");
        return quoted.Substring(1, quoted.Length - 2);
    }

    /// <summary>
    /// The path is appended to the fixed local companion address, and the body is serialized to
    /// JSON.
    /// </summary>
    private System.Threading.Tasks.Task<string> PostCompanionJsonAsync(string path, object body) =>
        HttpPostAsync(new Uri("http://127.0.0.1:51820" + path), new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(body));

    // The remote map host setup (Setup-Remote-Map.ps1) with its own settings window.
    private async System.Threading.Tasks.Task RunRemoteMapSetupAsync(string[] arguments)
    {
        // Runs Windows PowerShell from the system directory, with the script path and data root
        // passed through Quote. The extra arguments are joined with spaces as they are given, so
        // any argument containing spaces must already be quoted by the caller.
        string powershell = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
        using var process = Process.Start(new ProcessStartInfo(powershell, "-NoProfile -ExecutionPolicy Bypass -File " + Quote(Path.Combine(root, "Setup-Remote-Map.ps1")) + " -DataRoot " + Quote(baseDataRoot) + " " + string.Join(" ", arguments)) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = root });
        // WaitForExit runs on a thread-pool thread so the UI thread stays responsive while the
        // script runs. The exit code is not inspected.
        await System.Threading.Tasks.Task.Run(() => process.WaitForExit());
    }

    /// <summary>
    /// Binds to loopback port 0 so the operating system picks a free port, reads that port and
    /// releases it. Something else can take the port before it is used.
    /// </summary>
    private static int SuggestedMapPort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        try { return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// Accepts a DNS host name that contains at least one dot and is neither localhost nor a .local
    /// name. For example, "atlas" and "pc.local" both fail.
    /// </summary>
    private static bool PublicMapHost(string host) =>
        Uri.CheckHostName(host) == UriHostNameType.Dns && host.Contains(".") && !host.Equals("localhost", StringComparison.OrdinalIgnoreCase) && !host.EndsWith(".local", StringComparison.OrdinalIgnoreCase);

    // The credentials the map viewer at a public origin accepts: origin, token and server id.
    private Dictionary<string, object>? ReadMapViewer(bool quick)
    {
        // Quick and non-quick viewers are stored in separate files.
        string path = Path.Combine(dataRoot, "runtime", "state", quick ? "map-viewer-quick.json" : "map-viewer.json");
        if (!File.Exists(path)) return null;
        var viewer = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
        // If the stored file lacks any of the three keys, null is returned, and EnsureMapViewer
        // then generates new credentials.
        return viewer != null && viewer.ContainsKey("origin") && viewer.ContainsKey("token") && viewer.ContainsKey("server_id") ? viewer : null;
    }

    /// <summary>
    /// Reuses the stored viewer unless renew is set or the stored origin differs. Otherwise it
    /// draws 48 random bytes, which make 96 lowercase hex characters: the first 64 become the token
    /// and the remaining 32 become the server id.
    /// </summary>
    private Dictionary<string, object> EnsureMapViewer(string origin, bool quick, bool renew)
    {
        var viewer = ReadMapViewer(quick);
        if (viewer != null && !renew && Convert.ToString(viewer["origin"]) == origin) return viewer;
        var secret = new byte[48];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(secret);
        string hex = BitConverter.ToString(secret).Replace("-", "").ToLowerInvariant();
        viewer = new Dictionary<string, object> { ["origin"] = origin, ["token"] = hex.Substring(0, 64), ["server_id"] = hex.Substring(64) };
        IntegratedUpdate.Atomic(Path.Combine(dataRoot, "runtime", "state", quick ? "map-viewer-quick.json" : "map-viewer.json"), new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(viewer));
        return viewer;
    }

    // Licence steps go through atlas-launch.py --license (LicenseCommand); the tester key calls go to the licence service.
    private async System.Threading.Tasks.Task<(bool, string)> ActivatePatreonAsync(bool nevada)
    {
        // The LicenseCommand result dictionary is serialized back to JSON so the dialog can read
        // single fields with Data. Any exception becomes (false, message).
        try { return (true, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(await LicenseCommand(new LicenseArgument<string>("start"), nevada))); }
        catch (Exception error) { return (false, error.Message); }
    }

    private async System.Threading.Tasks.Task<(bool, string)> CompletePatreonAsync(string deviceCode)
    {
        // Whether the poll is still pending is decided only by whether the result has a pending
        // key.
        try { var result = await LicenseCommand(new { command = "poll", device_code = deviceCode }, false); return (true, result.ContainsKey("pending") ? "" : "activated"); }
        catch (Exception error) { return (false, error.Message); }
    }

    private async System.Threading.Tasks.Task<(bool, string)> VerifyLicenseAsync()
    {
        try
        {
            var result = await LicenseCommand(new LicenseArgument<string>("status"), false);
            // expires is read as Unix seconds and shown in local time. For example, 86400 is
            // midnight UTC on 2 January 1970. A missing expires key throws, and the catch returns
            // that message.
            return (true, "License active. Offline access until " + new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(Convert.ToDouble(result["expires"])).ToLocalTime());
        }
        catch (Exception error) { return (false, error.Message); }
    }

    private static async System.Threading.Tasks.Task<(bool, string)> PostAsync(string path, object body)
    {
        // The relative path is resolved against the license service base address. Network errors,
        // timeouts and refused requests all become (false, message).
        try { return (true, await HttpPostAsync(new Uri(new Uri("https://license-portal.example"), path), new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(body))); }
        catch (Exception error) { return (false, error.Message); }
    }

    /// <summary>
    /// Returns an empty string when the key is missing, when its value is null or when the JSON
    /// parses to null. Malformed JSON throws.
    /// </summary>
    private static string Data(string json, string key)
    {
        var values = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
        return values != null && values.TryGetValue(key, out var value) ? Convert.ToString(value) ?? "" : "";
    }

    /// <summary>
    /// The dialog height is the smaller of 820 and the primary screen's working height minus 40.
    /// All of the dialog's state lives in the local variables below, which are captured and shared
    /// by every handler, by the timer and by the refresh and save delegates.
    /// </summary>
    private void ConfigureRemoteMap()
    {
        using var dialog = new Form
        {
            Text = "ATLAS Companion",
            Font = Font,
            Size = new Size(650, Math.Min(820, Screen.PrimaryScreen!.WorkingArea.Height - 40)),
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false
        };
        var layout = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(20),
            AutoScroll = true
        };
        dialog.Controls.Add(layout);
        layout.Controls.Add(new Label { Text = "Connect your iPhone or iPad", Width = 580, Height = 34, Font = new Font(Font.FontFamily, 15, FontStyle.Bold) });
        var enable = new CheckBox { Text = "Enable outside-network access", Width = 580, Height = 34 };
        layout.Controls.Add(enable);
        layout.Controls.Add(new Label
        {
            Width = 580,
            Height = 55,
            Text = "Remote access works on mobile data or other Wi-Fi while this PC and ATLAS are running. Cloudflare processes remote map traffic. Keep your private invitation to yourself."
        });
        var status = new Label { Width = 580, Height = 64, Text = "Checking Companion connection…" };
        layout.Controls.Add(status);
        var qr = new PictureBox { Width = 260, Height = 260, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
        layout.Controls.Add(qr);
        // When no QR image is set, placeholder text is painted centered in the box instead.
        qr.Paint += (_, e) =>
        {
            if (qr.Image != null) return;
            using var brush = new SolidBrush(Color.FromArgb(107, 114, 128));
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            e.Graphics.DrawString("QR code\nappears after the\nremote address is\nready.", Font, brush, qr.ClientRectangle, format);
        };
        var instruction = new Label
        {
            Width = 580,
            Height = 50,
            Text = "After the connection is verified, scan its QR code in ATLAS Companion or paste its invitation."
        };
        layout.Controls.Add(instruction);
        var invitationBox = new TextBox { Width = 580, ReadOnly = true };
        layout.Controls.Add(invitationBox);
        var invitationButtons = new FlowLayoutPanel { Width = 580, Height = 42, WrapContents = false };
        layout.Controls.Add(invitationButtons);
        var copy = new Button { Text = "Copy invitation", Width = 180, Height = 36, Enabled = false };
        invitationButtons.Controls.Add(copy);
        var browserCopy = new Button { Text = "Copy browser link", Width = 180, Height = 36, Enabled = false };
        invitationButtons.Controls.Add(browserCopy);
        var connectionButtons = new FlowLayoutPanel { Width = 580, Height = 42, WrapContents = false };
        layout.Controls.Add(connectionButtons);
        var retry = new Button { Text = "Retry connection", Width = 180, Height = 36 };
        connectionButtons.Controls.Add(retry);
        var sameWifi = new Button { Text = "Use same Wi-Fi instead", Width = 210, Height = 36, Enabled = false };
        connectionButtons.Controls.Add(sameWifi);
        var repairLan = new Button { Text = "Repair same-Wi-Fi access", Width = 240, Height = 36, Enabled = false };
        layout.Controls.Add(repairLan);
        layout.Controls.Add(new Label
        {
            Width = 580,
            Height = 48,
            Text = "Same Wi-Fi does not need remote access. If your phone cannot reach this PC, repair its local firewall permission. This only permits ATLAS on your trusted Private network."
        });
        var localAddress = new ComboBox
        {
            Width = 580,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Visible = false
        };
        layout.Controls.Add(localAddress);
        var advanced = new Button { Text = "Advanced settings", Width = 180, Height = 36 };
        layout.Controls.Add(advanced);
        var installConnector = new Button { Text = "Install Remote map connector", Width = 240, Height = 36 };
        installConnector.Click += InstallRemoteMapHost;
        layout.Controls.Add(installConnector);
        // initializing suppresses the CheckedChanged and SelectedIndexChanged handlers during
        // setup. refreshing and saving stop overlapping runs of their delegates. useLocal makes
        // refresh return at once. verified controls the copy buttons.
        bool initializing = true, refreshing = false, saving = false, useLocal = false, verified = false;
        int choiceVersion = 0;
        // fingerprint holds the fingerprint from the previous poll. revision holds the nonce from
        // the last successful SetCompanionEnabled. saveError, when not empty, replaces the status
        // text.
        string browserLink = "", fingerprint = "", revision = "", saveError = "";
        // verifiedAt is when lan_verified was first seen true in an unbroken run of polls.
        // qrAttemptAt is when the last QR request was made.
        DateTime verifiedAt = DateTime.MinValue, qrAttemptAt = DateTime.MinValue;

        // Stores and shows the link, enables the related buttons, and requests a PNG QR code from
        // the local service. If any step fails, the image stays null, the placeholder is repainted
        // and a later refresh can retry.
        Func<string, System.Threading.Tasks.Task> showLink = async link =>
        {
            browserLink = link; invitationBox.Text = link; copy.Enabled = true;
            browserCopy.Enabled = true; sameWifi.Enabled = true; repairLan.Enabled = true;
            instruction.Text = "On your iPhone or iPad, open ATLAS Companion and choose Scan pairing code or Paste pairing link.";
            qr.Image?.Dispose(); qr.Image = null;
            qrAttemptAt = DateTime.UtcNow;
            try
            {
                var qrResponse = await HttpPostAsync(new Uri("http://127.0.0.1:51820/qr-png"), "{\"link\":\"" + JsonEscape(link) + "\"}");
                var parsed = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(qrResponse) as Dictionary<string, object>;
                if (parsed == null || !parsed.ContainsKey("qr_png")) throw new Exception("QR code invalid.");
                // Invalid base64 or unreadable image data throws into the catch below, which
                // leaves the placeholder showing.
                byte[] png = Convert.FromBase64String(Convert.ToString(parsed["qr_png"]));
                using var stream = new MemoryStream(png);
                qr.Image = Image.FromStream(stream);
            }
            catch
            {
                qr.BackgroundImage = null; qr.Invalidate();
            }
        };
        Func<System.Threading.Tasks.Task> refresh = async () =>
        {
            // Skips the poll when local mode is on or a refresh is already running, because the
            // one-second timer can fire while a previous poll is still awaiting.
            if (useLocal || refreshing) return;
            refreshing = true;
            try
            {
                var settings = ReadCompanionSettings();
                bool desired = settings != null && settings.ContainsKey("enabled") && Convert.ToBoolean(settings["enabled"]);
                string selectedFamily = localAddress.SelectedItem as string ?? "";
                // When access is not desired, a new empty reference file with a unique name is
                // created under logs and its path is sent. When access is desired, the path is
                // sent as an empty string.
                string reference = desired ? "" : Path.Combine(dataRoot, "logs", "map-interface." +
                    Guid.NewGuid().ToString("N") + ".ref");
                if (!desired)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(reference)!);
                    File.WriteAllText(reference, "");
                }
                // The service is asked to finish within 6.5 seconds, which is inside the client's
                // 10-second timeout.
                var response = await HttpPostAsync(new Uri("http://127.0.0.1:51820/status"),
                    "{\"desired_enabled\":" + (desired ? "true" : "false") +
                    ",\"local_family\":\"" + JsonEscape(selectedFamily) +
                    "\",\"reference_path\":\"" + JsonEscape(reference) + "\",\"timeout_milliseconds\":6500}");
                var state = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(response) as Dictionary<string, object>;
                var choices = state != null && state.ContainsKey("local_network_choices") && state["local_network_choices"] is System.Collections.IList rawChoices
                    ? rawChoices : null;
                int choiceCount = choices == null ? 0 : choices.Count;
                // The offered families are joined with commas and compared with the combo box
                // items, so the list is rebuilt only when it actually changes. For example, a
                // reply offering a and b while the box already holds a and b leaves the box and
                // its selection untouched.
                string choiceText = choices == null ? "" : string.Join(",", System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Cast<object>(choices),
                    item => Convert.ToString(((Dictionary<string, object>)item)["family"])));
                if (choiceText != string.Join(",", System.Linq.Enumerable.Cast<object>(localAddress.Items)))
                {
                    localAddress.Items.Clear();
                    if (choices != null)
                    {
                        foreach (var raw in choices) localAddress.Items.Add(((Dictionary<string, object>)raw)["family"]);
                        // After a rebuild, the previous selection is restored if it is still
                        // offered; otherwise the only choice is selected when there is exactly
                        // one.
                        if (selectedFamily != "" && localAddress.Items.Contains(selectedFamily)) localAddress.SelectedItem = selectedFamily;
                        else if (choiceCount == 1) localAddress.SelectedIndex = 0;
                    }
                }
                // The user is asked to choose an address only when the service requires a choice,
                // offers more than one and none is selected.
                bool chooseSpecific = desired && state!.ContainsKey("local_network_choice_required") &&
                    Convert.ToBoolean(state["local_network_choice_required"]) && choiceCount > 1 &&
                    localAddress.SelectedItem == null;
                // When access is desired, the service's lan_revision is compared later with the
                // revision this dialog wrote. When access is not desired, the fixed value "active"
                // is used.
                string nextRevision = desired && state!.ContainsKey("lan_revision") ?
                    Convert.ToString(state["lan_revision"]) : "active";
                bool lanVerified = state!.ContainsKey("lan_verified") && Convert.ToBoolean(state["lan_verified"]);
                // Together with the check at the verificationIncomplete line, this requires 1.5
                // seconds of continuous verification. For example, the first verified poll at 0 s
                // is still incomplete; a poll about 2 s later can count as verified if the
                // revision also matches.
                if (lanVerified && verifiedAt == DateTime.MinValue) verifiedAt = DateTime.UtcNow;
                if (!lanVerified) verifiedAt = DateTime.MinValue;
                // The QR request is retried once the link is known, the image is still missing and
                // at least 5 seconds have passed since the last attempt.
                bool qrNeedsRetry = desired && lanVerified && browserLink.Length > 0 && qr.Image == null &&
                    DateTime.UtcNow - qrAttemptAt >= TimeSpan.FromSeconds(5);
                // A new link is shown when the remote fingerprint differs from the previous poll's
                // fingerprint or a QR retry is due. The stored fingerprint is updated only after
                // this comparison.
                if (state.ContainsKey("remote") && state["remote"] is Dictionary<string, object> remote &&
                    remote.ContainsKey("link") && (fingerprint != Convert.ToString(remote["fingerprint"]) || qrNeedsRetry))
                    await showLink(Convert.ToString(remote["link"]));
                else if (!state.ContainsKey("remote"))
                {
                    browserLink = ""; invitationBox.Text = ""; qr.Image?.Dispose(); qr.Image = null;
                    copy.Enabled = browserCopy.Enabled = false; qrAttemptAt = DateTime.MinValue;
                }
                state.TryGetValue("fingerprint", out object? rawFingerprint);
                fingerprint = Convert.ToString(rawFingerprint);
                bool verificationIncomplete = DateTime.UtcNow - verifiedAt < TimeSpan.FromSeconds(1.5);
                // Access counts as verified only when it is desired, the service reports
                // lan_verified, the 1.5-second window has passed and the service's lan_revision
                // equals the nonce from this dialog's last save.
                verified = desired && lanVerified && !verificationIncomplete && nextRevision == revision;
                copy.Enabled = sameWifi.Enabled = repairLan.Enabled = verified;
                string hint = state.ContainsKey("hint") ? Convert.ToString(state["hint"]) : "";
                string firewallHelp = "Same-Wi-Fi devices are currently blocked by Windows Firewall. ATLAS does not need remote access or a public IP address. " +
                                      "Use the repair button below, approve Windows' administrator prompt, then press Retry.";
                // A pending save error takes priority over every state message.
                if (saveError.Length > 0) status.Text = saveError;
                else if (verified)
                {
                    status.Text = "✓ Same-network access is enabled and verified. Internet access is OFF.\nScan again or paste this invitation within 3 minutes.";
                    instruction.Text = "On your iPhone or iPad, open ATLAS Companion and choose Scan pairing code or Paste pairing link. Codes expire in 3 minutes.";
                    retry.Enabled = true;
                }
                else if (desired)
                {
                    // Only the non-firewall text contains the %HINT% token. With hint "x", that
                    // text ends with "OFF." followed by a new line and x. The firewall text has no
                    // token, so Replace leaves it unchanged.
                    status.Text = (hint == "private_lan_firewall_blocked" ? firewallHelp + "\n\n" : "Same Wi-Fi\nChecking ATLAS Companion connection…\nRemote Internet access is OFF.%HINT%").Replace("%HINT%", "\n" + hint);
                    instruction.Text = "Preparing fresh invitation. Previous devices must scan the newest code.";
                    retry.Enabled = true;
                    invitationBox.Text = ""; qr.Image?.Dispose(); qr.Image = null;
                    copy.Enabled = browserCopy.Enabled = false;
                }
                else
                {
                    status.Text = (hint == "private_lan_firewall_blocked" ? firewallHelp + "\n\n" : "Outside-network access is OFF.\n" + hint);
                    instruction.Text = "Turn on outside-network access to show the newest QR code. Same Wi-Fi needs no QR code.";
                    retry.Enabled = true;
                    invitationBox.Text = ""; qr.Image?.Dispose(); qr.Image = null;
                    copy.Enabled = browserCopy.Enabled = false;
                }
                // The address choice is shown only when access is desired and the service offers
                // more than one family.
                localAddress.Visible = desired && choiceCount > 1;
                if (chooseSpecific) status.Text += "\nChoose this PC's Private Wi-Fi or Ethernet address in This PC's Wi-Fi address.";
                sameWifi.Text = useLocal ? "Use remote access" : "Use same Wi-Fi instead";
            }
            catch (Exception problem)
            {
                // Any failure, including a timeout, a refused request or an unexpected reply
                // shape, is shown here and disables the actions that depend on verification.
                status.Text = "Couldn't check ATLAS Companion.\n" + problem.Message + "\nUse Advanced settings to repair or inspect it.";
                copy.Enabled = sameWifi.Enabled = repairLan.Enabled = false;
            }
            finally
            {
                // Clears the guard so the next timer tick can poll again, and re-enables retry and
                // advanced whatever the outcome.
                refreshing = false;
                retry.Enabled = true;
                advanced.Enabled = true;
            }
        };
        // Called from Retry when access is off. If the selected family differs from the stored
        // local_network_family, it posts the new selection to the service before writing the
        // settings. Errors are stored in saveError, which the next refresh displays.
        Func<System.Threading.Tasks.Task> save = async () =>
        {
            if (saving) return;
            saving = true;
            try
            {
                string requestedFamily = localAddress.SelectedItem as string ?? "";
                var stored = ReadCompanionSettings();
                bool lanChanged = requestedFamily != "" && (stored == null ||
                    !stored.TryGetValue("local_network_family", out var storedFamily) ||
                    requestedFamily != Convert.ToString(storedFamily));
                if (lanChanged) await PostCompanionJsonAsync("/api/v1/surface/lan-network/select", new { family = requestedFamily });
                revision = SetCompanionEnabled(enable.Checked);
                saveError = "";
                retry.Enabled = false;
                if (enable.Checked || lanChanged) await refresh();
                else status.Text = "Same-network access is ON.\nInternet access is OFF.\nThis phone should trust " + string.Join(", ", System.Linq.Enumerable.Where(System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()), a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(a)));
            }
            catch (Exception problem) { saveError = problem.Message; await refresh(); }
            finally { saving = false; retry.Enabled = true; }
        };
        try
        {
            // The initial checkbox state comes from the stored settings. A read failure leaves the
            // box unchecked and shows a hint instead.
            var current = ReadCompanionSettings();
            enable.Checked = current != null && current.ContainsKey("enabled") && Convert.ToBoolean(current["enabled"]);
        }
        catch
        {
            status.Text = "Check Companion settings under Advanced.";
        }
        // Local mode starts on when access is off, so refresh returns without polling until access
        // is turned on.
        useLocal = !enable.Checked;
        sameWifi.Text = useLocal ? "Use remote access" : "Use same Wi-Fi instead";
        initializing = false;
        // Saves the new state and resets verification so the next refresh must re-verify against
        // the new revision. Turning access on also clears the service's LAN choice and refreshes;
        // turning it off closes the dialog.
        enable.CheckedChanged += async (_, _) =>
        {
            if (initializing) return;
            try { revision = SetCompanionEnabled(enable.Checked); saveError = ""; }
            catch (Exception problem) { saveError = problem.Message; }
            useLocal = !enable.Checked; verified = false; verifiedAt = DateTime.MinValue;
            choiceVersion++;
            localAddress.Items.Clear(); localAddress.Visible = false;
            if (enable.Checked) try { await PostCompanionJsonAsync("/api/v1/surface/lan-network/clear", new { }); } catch (Exception problem) { saveError = problem.Message; }
            if (enable.Checked) await refresh();
            else dialog.Close();
        };
        // When access is on, the settings are rewritten to get a fresh nonce, so verified stays
        // false until the service reports that new revision.
        retry.Click += async (_, _) =>
        {
            retry.Enabled = false;
            if (enable.Checked)
            {
                try { revision = SetCompanionEnabled(true); }
                catch (Exception problem) { status.Text = "Could not refresh this invitation.\n" + problem.Message; retry.Enabled = true; return; }
                verified = false; verifiedAt = DateTime.MinValue; useLocal = false;
                await refresh();
            }
            else await save();
        };
        // Flipping the checkbox raises CheckedChanged, which saves the settings and sets useLocal
        // again from the new checkbox state.
        sameWifi.Click += (_, _) =>
        {
            useLocal = !useLocal;
            if (useLocal) enable.Checked = false; else enable.Checked = true;
        };
        // First asks the service for its port, falling back to 51820 when the reply has none, and
        // runs the firewall repair for that port. It then asks again: only an explicit
        // repair_retest_succeeded of false is reported as still blocked.
        repairLan.Click += async (_, _) =>
        {
            retry.Enabled = false; repairLan.Enabled = false;
            string selectedFamily = localAddress.SelectedItem as string ?? "";
            string reference = Path.Combine(dataRoot, "logs", "map-interface." +
                Guid.NewGuid().ToString("N") + ".ref");
            ++choiceVersion;
            status.Text = "Preparing ATLAS Companion…";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(reference)!);
                File.WriteAllText(reference, "");
                var prepared = await HttpPostAsync(new Uri("http://127.0.0.1:51820/status"),
                    "{\"desired_enabled\":true,\"local_family\":\"" + JsonEscape(selectedFamily) +
                    "\",\"reference_path\":\"" + JsonEscape(reference) + "\",\"timeout_milliseconds\":6500}");
                var preparedStatus = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(prepared) as Dictionary<string, object>;
                int port = preparedStatus != null && preparedStatus.ContainsKey("port") ? Convert.ToInt32(preparedStatus["port"]) : 51820;
                status.Text = "Waiting for Windows permission…\nApprove the Windows administrator prompt.";
                await RepairCompanionLan(port);
                try
                {
                    var repaired = await HttpPostAsync(new Uri("http://127.0.0.1:51820/status"),
                        "{\"desired_enabled\":true,\"local_family\":\"" + JsonEscape(selectedFamily) +
                        "\",\"reference_path\":\"" + JsonEscape(reference) + "\",\"timeout_milliseconds\":6500}");
                    var repairedStatus = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(repaired) as Dictionary<string, object>;
                    status.Text = repairedStatus != null && repairedStatus.ContainsKey("repair_retest_succeeded") && Convert.ToBoolean(repairedStatus["repair_retest_succeeded"]) == false
                        ? "Windows Firewall is still blocking ATLAS.\nConfirm the prompt was approved and that this network is Private, then retry."
                        : "Same-Wi-Fi firewall rule repaired.\nThe Companion connection is being checked again…";
                }
                catch { status.Text = "Same-Wi-Fi firewall rule repaired.\nPress Retry connection to test it again."; }
            }
            catch (Exception problem)
            {
                // The error text is matched by substring to choose one of three messages.
                status.Text = problem.Message.Contains("1223") ? "Windows permission was declined. Same-Wi-Fi access was not changed." :
                    problem.Message.Contains("2147942405") ? "Windows was fully prepared before this action and did not become verified." :
                    "Same-Wi-Fi firewall repair failed.\n" + problem.Message;
            }
            finally { repairLan.Enabled = true; retry.Enabled = true; }
        };
        // Skipped while refresh is running, because refresh itself changes the selection when it
        // rebuilds the list.
        localAddress.SelectedIndexChanged += async (_, _) => { if (!initializing && !refreshing) await refresh(); };
        copy.Click += (_, _) => { if (verified && browserLink.Length > 0) Clipboard.SetText(browserLink); };
        browserCopy.Click += (_, _) => { if (verified && browserLink.Length > 0) Clipboard.SetText(browserLink.Replace("atlas://connect?", PublicMapOrigin + "/companion#")); };
        advanced.Click += async (_, _) =>
        {
            await RunRemoteMapSetupAsync(new[] { "-ShowAdvanced", "-Wait" });
        };
        // Each one-second tick calls refresh; the refreshing guard stops polls from stacking up.
        var timer = new System.Windows.Forms.Timer { Interval = 1000 };
        timer.Tick += async (_, _) => await refresh();
        // Polling starts only once the dialog is visible, with one immediate refresh so the first
        // state appears without waiting for a tick.
        dialog.Shown += async (_, _) => { initializing = false; timer.Start(); await refresh(); };
        dialog.FormClosed += (_, _) =>
        {
            timer.Stop();
            timer.Dispose();
        };
        GoldDialogs.ShowDialog(dialog, DialogOwner);
    }
}
