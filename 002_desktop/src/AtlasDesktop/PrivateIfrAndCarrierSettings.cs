/*
 * Three independent pieces share this file. PrivateIfrBootstrap checks a sealed install against
 * its certified inventory, its build metadata and on-disk SHA-256 hashes before it sets the
 * process-level environment flags for the private IFR mode. NativeCarrierSettings shows a WinForms
 * dialog that edits native-carrier-settings.json and saves it by writing a temp file and then
 * replacing the old one. CarrierRecoveryHandoff finds exactly one older installation that owns a
 * carrier recovery policy, then holds that installation's runtime lock and telemetry port. Commit
 * must come after a successful Acquire, and Dispose releases both locks.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Linq;
using System.Media;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

static class PrivateIfrBootstrap
{
    /// <summary>
    /// Cleared at the start of Enable and set only on its last line, after every check has passed,
    /// so a failed Enable leaves Proof reporting the journey as withheld.
    /// </summary>
    static bool journeyEnabled;
    static JavaScriptSerializer Serializer()
    {
        // The 16 MiB limit equals the largest size Json is asked to accept (16L << 20 for
        // SHA256SUMS.json), so a manifest that passes the size check can also be deserialized.
        return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
    }
    /// <summary>
    /// Turns a forward-slash relative name into a full path under root. The file must already
    /// exist, and neither it nor any folder between it and root may be a reparse point.
    /// </summary>
    static string Safe(string root, string name)
    {
        // Refuses backslashes, drive colons, a leading slash, any "." or ".." segment and control
        // characters. For example, "app/../BUILD.json" fails the segment pattern before any path
        // is resolved.
        if (string.IsNullOrEmpty(name) || name.Contains("\\") || name.Contains(":") ||
            name.StartsWith("/") || Regex.IsMatch(name, @"(^|/)\.{1,2}(/|$)|[\x00-\x1f]"))
            throw new InvalidDataException("Unsafe private IFR file path.");
        // The trailing backslash is trimmed so that the root + "\\" prefix test below works:
        // "C:\\app\\" becomes "C:\\app".
        root = Path.GetFullPath(root).TrimEnd('\\');
        var result = Path.GetFullPath(Path.Combine(root, name.Replace('/', '\\')));
        // The separator in the prefix test keeps a sibling such as "C:\\app2\\x" from passing when
        // root is "C:\\app".
        if (!result.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase) || !File.Exists(result))
            throw new InvalidDataException("A required private IFR file is missing: " + name);
        // A sealed private package must not contain filesystem redirection.
        // Reject reparse/symlink ancestors such as runtime -> /tmp/other before
        // trusting the child's relative path after its target changes.
        var checkedPath = result;
        // Walks up from the file itself. Because the attribute test comes before the equality
        // test, root is also checked for a reparse point before the method returns.
        do
        {
            if ((File.GetAttributes(checkedPath) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Private IFR cannot load redirected files.");
            if (string.Equals(checkedPath, root, StringComparison.OrdinalIgnoreCase)) return result;
            checkedPath = Path.GetDirectoryName(checkedPath);
        } while (!string.IsNullOrEmpty(checkedPath));
        // Reached only when the walk runs out of parents without ever matching root.
        throw new InvalidDataException("Private IFR file escaped its application folder.");
    }
    /// <summary>
    /// Lowercase hex with no dashes, 64 characters, which is the form the ^[0-9a-f]{64}$ checks in
    /// Enable expect.
    /// </summary>
    static string Hash(string file)
    {
        using (var input = File.OpenRead(file))
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// The length is checked before the text is read, so an oversized file is refused without being
    /// parsed. JSON that is the literal null deserializes to null and is refused here too.
    /// </summary>
    static Dictionary<string, object> Json(string root, string name, long limit)
    {
        var file = Safe(root, name);
        if (new FileInfo(file).Length > limit) throw new InvalidDataException("Private IFR metadata is too large.");
        var value = Serializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
        if (value == null) throw new InvalidDataException("Private IFR metadata is missing.");
        return value;
    }
    /// <summary>
    /// Strict match: a missing or non-boolean value counts as a mismatch. A key that must be false
    /// therefore has to be present as an explicit false.
    /// </summary>
    static bool Flag(Dictionary<string, object> record, string key, bool expected)
    {
        object value; return record.TryGetValue(key, out value) && value is bool && (bool)value == expected;
    }
    /// <summary>
    /// Missing or non-string values become "", so comparisons against the required literals fail.
    /// </summary>
    static string Text(Dictionary<string, object> record, string key)
    {
        object value;
        return record.TryGetValue(key, out value) && value is string ? (string)value : "";
    }
    static Dictionary<string, object> Object(Dictionary<string, object> record, string key)
    {
        object value;
        var result = record.TryGetValue(key, out value) ? value as Dictionary<string, object> : null;
        if (result == null) throw new InvalidDataException("Private IFR metadata is incomplete: " + key);
        return result;
    }
    /// <summary>
    /// Order matters. The flags are cleared first, then the certified inventory, BUILD.json, the
    /// ready marker, the manifest seal, the critical file hashes and the binary provenance are
    /// checked. Only then are the flags set. Any exception leaves every flag cleared.
    /// </summary>
    internal static void Enable(string root)
    {
        // The private IFR flag belongs to this sealed runtime image. A separate
        // launcher must never be able to enable or retarget it through an
        // inherited environment variable.
        Environment.SetEnvironmentVariable("ATLAS_ENABLE_EXPERIMENTAL_IFR", null, EnvironmentVariableTarget.Process);
        Environment.SetEnvironmentVariable("ATLAS_EXPERIMENTAL_IFR_CATALOG", null, EnvironmentVariableTarget.Process);
        Environment.SetEnvironmentVariable("ATLAS_EXPERIMENTAL_IFR_DYNAMIC", null, EnvironmentVariableTarget.Process);
        journeyEnabled = false;
        // The certified result supplies the version and a per-file SHA-256 pin table, and every
        // later comparison is made against these.
        var certified = IntegratedUpdate.Certified("atlas", root);
        var build = Json(root, "BUILD.json", 1L << 20);
        var privateIfr = Object(build, "experimental_ifr");
        // Every listed field must equal its literal exactly, including the three
        // catalog/entrypoint strings.
        if (Text(build, "version") != certified.version ||
            Text(build, "release_status") != "PRIVATE_EXPERIMENTAL" ||
            !Flag(build, "auto_update_enabled", true) || !Flag(build, "full_installer", true) ||
            !Flag(privateIfr, "enabled", true) || !Flag(privateIfr, "ready", true) ||
            !Flag(privateIfr, "default_runtime_enabled", true) ||
            !Flag(privateIfr, "launcher_opt_in_required", false) ||
            !Flag(privateIfr, "native_launcher_required", true) ||
            !Flag(privateIfr, "public_distribution", false) || !Flag(privateIfr, "taxi_authority", false) ||
            !Flag(privateIfr, "takeoff_authority", false) || Text(privateIfr, "terrain_clearance") != "UNVERIFIED" ||
            Text(privateIfr, "entrypoint") != "ATLAS.exe" ||
            Text(privateIfr, "catalog") != "experimental-ifr/live-catalog.json")
            throw new InvalidDataException("This is not the approved private native IFR server setup.");
        // The marker file may be at most 128 KiB (1L << 17 bytes).
        var marker = Json(root, "EXPERIMENTAL-IFR-READY.json", 1L << 17);
        if (Text(marker, "version") != certified.version || Text(marker, "release_status") != "PRIVATE_EXPERIMENTAL" ||
            !Flag(marker, "ready", true) || !Flag(marker, "auto_update_enabled", true))
            throw new InvalidDataException("Private IFR setup is incomplete.");
        var manifestHash = Text(marker, "manifest_sha256");
        // The manifest's own hash is checked against the marker before the manifest is parsed or
        // used.
        if (!Regex.IsMatch(manifestHash, "^[0-9a-f]{64}$") || Hash(Safe(root, "SHA256SUMS.json")) != manifestHash)
            throw new InvalidDataException("Private IFR manifest seal changed.");
        var manifest = Json(root, "SHA256SUMS.json", 16L << 20);
        var critical = Object(marker, "critical_files_sha256");
        var normal = new Dictionary<string, string>();
        // The three launcher files are handled separately below. Every other critical entry must
        // have a certified pin with the same hash.
        foreach (var item in critical)
            if (item.Key != "BUILD.json" && item.Key != "ATLAS.exe" && item.Key != ".experimental-ifr-owner.json")
            {
                IntegratedUpdate.Pin pin;
                if (!certified.files.TryGetValue(item.Key, out pin) || pin.sha256 != Convert.ToString(item.Value))
                    throw new InvalidDataException("Certified inventory differs.");
                normal[item.Key] = pin.sha256;
            }
        // Dictionary keys are unique, so the count matches only when all three launcher names are
        // present. For example, 10 critical entries with 7 normal ones passes, but if the owner
        // file is missing, 9 ≠ 7 + 3 and the check fails.
        if (critical.Count != normal.Count + 3)
            throw new InvalidDataException("Private IFR critical inventory is incomplete.");
        // Each file must agree in the manifest, in the marker and in its freshly computed hash.
        foreach (var item in normal)
            if (Text(manifest, item.Key) != item.Value || Text(critical, item.Key) != item.Value ||
                Hash(Safe(root, item.Key)) != item.Value)
                throw new InvalidDataException("Private IFR file changed: " + item.Key + ". Reinstall this private setup.");
        foreach (var name in new[] { "BUILD.json", "ATLAS.exe", ".experimental-ifr-owner.json" })
        {
            var expected = Text(critical, name);
            if (!certified.files.ContainsKey(name) || certified.files[name].sha256 != expected)
                throw new InvalidDataException("Certified launcher metadata differs.");
            // The hex pattern also rejects an empty expected value before any comparison with the
            // manifest or the disk.
            if (!Regex.IsMatch(expected, "^[0-9a-f]{64}$") || Text(manifest, name) != expected ||
                Hash(Safe(root, name)) != expected)
                throw new InvalidDataException("Private IFR launcher metadata changed: " + name);
        }
        // The build's own claims about the core module and the desktop UI must match the pinned
        // hashes.
        if (Text(build, "protected_core_sha256") != normal["app/atlas_core.cp312-win_amd64.pyd"] ||
            Text(build, "desktop_ui_sha256") != Text(critical, "ATLAS.exe"))
            throw new InvalidDataException("Private IFR binary provenance disagrees.");
        // The catalog path goes through Safe, so it is exported only if the file exists inside
        // root and has no redirection.
        Environment.SetEnvironmentVariable("ATLAS_EXPERIMENTAL_IFR_CATALOG",
            Safe(root, "experimental-ifr/live-catalog.json"), EnvironmentVariableTarget.Process);
        Environment.SetEnvironmentVariable("ATLAS_ENABLE_EXPERIMENTAL_IFR", "1",
            EnvironmentVariableTarget.Process);
        if (Flag(privateIfr, "dynamic_routing_enabled", true))
            Environment.SetEnvironmentVariable("ATLAS_EXPERIMENTAL_IFR_DYNAMIC",
                "1", EnvironmentVariableTarget.Process);
        journeyEnabled = Flag(privateIfr, "journey_enabled", true);
    }
    /// <summary>
    /// Reads the environment at call time, so before Enable, or after a failed Enable, it reports
    /// flag false and catalog null.
    /// </summary>
    internal static string Proof()
    {
        return Serializer().Serialize(new
        {
            mode = "Test27.21 integrated updater", entry = "ATLAS.exe",
            flag = Environment.GetEnvironmentVariable("ATLAS_ENABLE_EXPERIMENTAL_IFR") == "1",
            catalog = Environment.GetEnvironmentVariable("ATLAS_EXPERIMENTAL_IFR_CATALOG"),
            dynamic = Environment.GetEnvironmentVariable("ATLAS_EXPERIMENTAL_IFR_DYNAMIC") == "1",
            journey_withheld = !journeyEnabled, journey_enabled = journeyEnabled,
            guided_selection = true, movement = false
        });
    }
}

namespace AtlasDesktop
{
    internal static class NativeCarrierSettings
    {
        /// <summary>
        /// Unlike the bootstrap's strict Flag, a missing or non-boolean value falls back to the
        /// default given.
        /// </summary>
        static bool Flag(Dictionary<string, object> d, string k, bool fallback)
        {
            object v;
            if (!d.TryGetValue(k, out v) || !(v is bool)) return fallback;
            return (bool)v;
        }
        static string Text(Dictionary<string, object> d, string k)
        {
            object v;
            if (!d.TryGetValue(k, out v)) return "";
            // Convert.ToString lets a stored number such as 42 come back as "42" for Number to
            // parse.
            return Convert.ToString(v);
        }
        static int Number(Dictionary<string, object> d, string k, int max)
        {
            int n;
            // Unparseable or out-of-range values become 0, which the dialog shows as "unchanged".
            // A stored tacan of 200 with max 126 gives 0. Capping at the control's Maximum keeps
            // the Value assignments below from throwing.
            return int.TryParse(Text(d, k), out n) && n >= 0 && n <= max ? n : 0;
        }
        /// <summary>
        /// Trims the text and allows blanks. A name over 128 characters or with control characters
        /// throws, and the save handler shows that message in the status line.
        /// </summary>
        static string Name(string value)
        {
            value = value.Trim();
            if (value.Length > 128 || value.Any(c => char.IsControl(c)))
                throw new Exception("Use DCS group/unit names of at most 128 characters, without control characters.");
            return value;
        }
        public static void Show(IWin32Window parent, string dataRoot)
        {
            var path = Path.Combine(dataRoot, "native-carrier-settings.json");
            var json = new JavaScriptSerializer();
            // With no file, every flag falls back to its default of true and every text field
            // starts empty.
            var current = File.Exists(path)
                ? json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path))
                : new Dictionary<string, object>();
            using (var form = new Form { Text = "ATLAS - Native airwing settings", Width = 790, Height = 790,
                StartPosition = FormStartPosition.CenterParent, BackColor = Color.FromArgb(17, 35, 50), ForeColor = Color.White, AutoScroll = true,
                MinimizeBox = false, MaximizeBox = false })
            {
                var fields = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
                form.Controls.Add(fields);
                Action<string> label = s => fields.Controls.Add(new Label { Text = s, Width = 700, AutoSize = false, Height = 44, ForeColor = Color.LightSteelBlue });
                // Adds the caption label and then the text box, so each field appears below its
                // caption in the top-down flow.
                Func<string, string, TextBox> input = (title, value) => { label(title); var box = new TextBox { Text = value, Width = 680 }; fields.Controls.Add(box); return box; };
                var enabled = new CheckBox { Text = "Enable ATLAS native airwing admission and observations", Checked = Flag(current, "enabled", true), Width = 700, Height = 30 };
                fields.Controls.Add(enabled);
                label("Requires Carrier operations, native DCS reports and Host recovery-window management in the previous dialog. No MOOSE dependency.");
                var carrier = input("Carrier UNIT name. Blank is allowed only when exactly one friendly carrier is detected.", Text(current, "carrier_name"));
                string aiText = "";
                object groups;
                // Strings are excluded because a string is itself an IEnumerable of characters. A
                // JSON array is joined into one name per line.
                if (current.TryGetValue("ai_groups", out groups) && groups is System.Collections.IEnumerable && !(groups is string))
                    aiText = string.Join(Environment.NewLine, ((System.Collections.IEnumerable)groups).Cast<object>().Select(Convert.ToString));
                var ai = input("Approved recovery AI GROUP names, one per line. Empty means ATLAS will not retask any recovery AI.", aiText);
                ai.Multiline = true; ai.Height = 90; ai.ScrollBars = ScrollBars.Vertical;
                var tanker = input("Recovery tanker GROUP name (optional, existing airborne tanker, sole ATLAS controller)", Text(current, "tanker_group"));
                var rescue = input("Plane-guard helicopter GROUP name (optional, existing airborne helicopter)", Text(current, "rescue_group"));
                label("Only explicitly assigned friendly AI groups are tasked. Player/mixed groups are refused at execution. Plane guard is follow/standby support, not simulated passenger pickup.");
                var row = new FlowLayoutPanel { Width = 700, Height = 48 }; fields.Controls.Add(row);
                row.Controls.Add(new Label { Text = "TACAN (0=unchanged)", Width = 165, Height = 30 });
                var tacan = new NumericUpDown { Minimum = 0, Maximum = 126, Value = Number(current, "tacan", 126), Width = 70 }; row.Controls.Add(tacan);
                var band = new ComboBox { Width = 60, DropDownStyle = ComboBoxStyle.DropDownList }; band.Items.AddRange(new object[] { "X", "Y" });
                // Any stored band other than "Y" shows as X.
                band.SelectedItem = Text(current, "band") == "Y" ? "Y" : "X"; row.Controls.Add(band);
                row.Controls.Add(new Label { Text = "ICLS (0=unchanged)", Width = 160, Height = 30 });
                var icls = new NumericUpDown { Minimum = 0, Maximum = 20, Value = Number(current, "icls", 20), Width = 70 }; row.Controls.Add(icls);
                var grading = new CheckBox { Text = "Save geometry advisory approach records locally (not Navy LSO grades)", Checked = Flag(current, "grading", true), Width = 700, Height = 30 };
                fields.Controls.Add(grading);
                label("ATLAS provides Marshal/Tower conversations and holding; native DCS remains the landing/deck/LSO authority. AoA and wire number are not guessed. Support and beacon commands are reported pending until the native host acknowledges them.");
                var status = new Label { Width = 700, Height = 44, ForeColor = Color.LightSalmon };
                fields.Controls.Add(status);
                var buttons = new FlowLayoutPanel { Width = 700, Height = 42 };
                fields.Controls.Add(buttons);
                var save = new Button { Text = "Save native settings", Width = 210, Height = 34 }; buttons.Controls.Add(save);
                var folder = new Button { Text = "Open records folder", Width = 190, Height = 34 }; buttons.Controls.Add(folder);
                var cancel = new Button { Text = "Cancel", Width = 120, Height = 34, DialogResult = DialogResult.Cancel }; buttons.Controls.Add(cancel);
                form.CancelButton = cancel;
                // The folder is created first so the file browser always opens a folder that
                // exists.
                folder.Click += delegate {
                    string runtime = Path.Combine(dataRoot, "runtime");
                    Directory.CreateDirectory(runtime);
                    Process.Start("explorer.exe", runtime);
                };
                save.Click += delegate {
                    try
                    {
                        // Name runs before the filter, so whitespace-only lines are dropped after
                        // trimming, while one bad line rejects the whole save.
                        string[] airwing = ai.Lines.Select(Name).Where(v => v.Length > 0).ToArray();
                        string recoveryTanker = Name(tanker.Text), rescueHelicopter = Name(rescue.Text);
                        // Duplicates are compared case-sensitively, so "CVN" and "cvn" count as
                        // distinct.
                        if (airwing.Length > 32 || airwing.Distinct(StringComparer.Ordinal).Count() != airwing.Length)
                            throw new Exception("Use no more than 32 distinct recovery AI group names.");
                        // Blank lines were filtered out of airwing, so a blank tanker or
                        // helicopter never matches it. The length guard lets both be blank at
                        // once.
                        if (airwing.Contains(recoveryTanker) || airwing.Contains(rescueHelicopter) ||
                            (recoveryTanker.Length > 0 && recoveryTanker == rescueHelicopter))
                            throw new Exception("Recovery AI, tanker and helicopter groups must have separate roles.");
                        var d = new Dictionary<string, object> {
                            { "enabled", enabled.Checked }, { "carrier_name", Name(carrier.Text) }, { "ai_groups", airwing },
                            { "tanker_group", recoveryTanker }, { "rescue_group", rescueHelicopter }, { "tacan", (int)tacan.Value },
                            { "band", Convert.ToString(band.SelectedItem) }, { "icls", (int)icls.Value }, { "grading", grading.Checked } };
                        Directory.CreateDirectory(dataRoot);
                        // The temp file sits beside the target with a unique name, which keeps the
                        // replacement on the same volume.
                        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        try
                        {
                            File.WriteAllText(temp, json.Serialize(d), new UTF8Encoding(false));
                            // Replace is used when a settings file exists and Move when it is new.
                            // Once either succeeds the temp file is gone, so the finally only
                            // removes leftovers after a failure.
                            if (File.Exists(path)) File.Replace(temp, path, null);
                            else File.Move(temp, path);
                        }
                        finally { if (File.Exists(temp)) File.Delete(temp); }
                        // The dialog closes only after a successful write. Any error shows its
                        // message in the status label and leaves the dialog open for correction.
                        form.DialogResult = DialogResult.OK; form.Close();
                    }
                    catch (Exception e) { status.Text = e.Message; }
                };
                GoldDialogs.ShowDialog(form, parent);
            }
        }
    }

    internal sealed class CarrierRecoveryHandoff : IDisposable
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// sourceLock holds the old installation's runtime.lock with no sharing, portLock occupies
        /// its telemetry port, and original is the policy text Commit must still find on disk.
        /// </summary>
        FileStream sourceLock; UdpClient portLock; string policyPath, original;
        internal string SourceRoot { get; private set; }
        static string Text(Dictionary<string, object> d, string k)
        { object v; return d.TryGetValue(k, out v) ? Convert.ToString(v) : ""; }
        /// <summary>
        /// Blank paths never match. Otherwise both paths are made full, stripped of trailing
        /// separators and compared case-insensitively.
        /// </summary>
        static bool SamePath(string a, string b)
        { return !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b) &&
              string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'),
              StringComparison.OrdinalIgnoreCase); }
        static bool Plain(string p) { return (File.GetAttributes(p) & FileAttributes.ReparsePoint) == 0; }
        static Dictionary<string, object> Read(string p)
        { return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(p)); }
        static Exception Block(string detail)
        { return new InvalidOperationException("Carrier recovery is owned by another ATLAS session. " + detail + " No ownership was changed."); }
        /// <summary>
        /// True when any process named ATLAS other than the current one is running.
        /// </summary>
        internal static bool AnotherLauncher()
        {
            int current = Process.GetCurrentProcess().Id;
            foreach (var p in Process.GetProcessesByName("ATLAS")) using (p)
                    if (p.Id != current) return true;
            return false;
        }
        /// <summary>
        /// Validates the previous owner record, finds exactly one matching older installation,
        /// takes its lock file and port, then re-reads the policy to make sure it has not changed.
        /// On any failure the partly built object is disposed.
        /// </summary>
        internal static CarrierRecoveryHandoff Acquire(string commonRoot, string currentRoot, string profile,
            string policyPath, Dictionary<string, object> previous, Func<bool> launcherActive)
        {
            var result = new CarrierRecoveryHandoff();
            try
            {
                string key = Text(previous, "key"), owner = Text(previous, "owner");
                int port;
                // The key must be 64 hex characters, the owner a lowercase name of 1 to 40
                // characters, and the port between 1 and 65535.
                if (Text(previous, "schema") != "atlas.carrier.recovery-policy.v1" ||
                    !Regex.IsMatch(key, "^[a-fA-F0-9]{64}$") ||
                    !Regex.IsMatch(owner, "^[a-z0-9][a-z0-9_-]{0,39}$") ||
                    !int.TryParse(Text(previous, "port"), out port) || port < 1 || port > 65535)
                    throw Block("The previous owner record cannot be verified.");
                var matches = new List<string>();
                // With owner "default" the candidate is the ATLAS* folder itself. Otherwise it is
                // that folder's instances/owner subfolder, and both the folder and instances must
                // not be reparse points.
                foreach (var child in Directory.GetDirectories(commonRoot, "ATLAS*", SearchOption.TopDirectoryOnly))
                {
                    if (!Plain(child)) continue;
                    string candidate = owner == "default" ? child : Path.Combine(child, "instances", owner);
                    // The current installation is skipped so it cannot match itself.
                    if (!Directory.Exists(candidate) || !Plain(candidate) || SamePath(candidate, currentRoot)) continue;
                    if (owner != "default" && !Plain(Path.Combine(child, "instances"))) continue;
                    string marker = Path.Combine(candidate, "carrier-recovery-owner.json"),
                           settings = Path.Combine(candidate, "desktop-settings.json");
                    if (!File.Exists(marker) || !File.Exists(settings) || !Plain(marker) || !Plain(settings)) continue;
                    var old = Read(marker);
                    // A marker with a different key is skipped quietly. A matching key whose
                    // profile or port disagrees throws instead, because that installation claims
                    // the same ownership with different settings.
                    if (Text(old, "key") != key) continue;
                    var desktopSettings = Read(settings);
                    if (!SamePath(Text(desktopSettings, "dcsProfile"), profile) || !SamePath(Text(desktopSettings, "boundProfile"), profile) ||
                        !int.TryParse(Text(desktopSettings, "telemetryPort"), out var oldPort) || oldPort != port)
                        throw Block("The old session's profile or telemetry port does not match.");
                    matches.Add(candidate);
                }
                // Zero matches and more than one match are both refused.
                if (matches.Count != 1) throw Block("A single verified older installation could not be found.");
                result.SourceRoot = matches[0];
                if (launcherActive()) throw Block("Close the other ATLAS window before transferring recovery.");
                string sourceLockPath = Path.Combine(result.SourceRoot, "runtime.lock");
                if (!File.Exists(sourceLockPath) || !Plain(sourceLockPath)) throw Block("The old runtime lock cannot be verified.");
                // FileShare.None fails with an IOException while the old runtime still holds the
                // lock. The catch below turns that into the "stop that session" message.
                result.sourceLock = File.Open(sourceLockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                result.portLock = new UdpClient();
                // An exclusive loopback bind throws a SocketException if anything already uses the
                // old telemetry port.
                result.portLock.Client.ExclusiveAddressUse = true;
                result.portLock.Client.Bind(new IPEndPoint(IPAddress.Loopback, port));
                result.policyPath = policyPath;
                // The text is captured only after both locks are held, so Commit can detect any
                // later edit.
                result.original = File.ReadAllText(policyPath);
                var current = Read(policyPath);
                // The live policy must still name the same key, owner and port, and must be
                // explicitly enabled.
                if (Text(current, "key") != key || Text(current, "owner") != owner || Text(current, "port") != Text(previous, "port") ||
                    !current.ContainsKey("enabled") || !(current["enabled"] is bool) || !(bool)current["enabled"])
                    throw Block("The profile owner changed while it was being checked.");
                return result;
            }
            catch (Exception ex)
            {
                // Releases whatever locks were taken before the failure. I/O, socket and access
                // errors become one Block message, and any other exception is rethrown unchanged.
                result.Dispose();
                if (ex is IOException || ex is SocketException || ex is UnauthorizedAccessException)
                    throw Block("The old runtime is active, its port is in use, or its files are unavailable. Stop that session first.");
                throw;
            }
        }
        /// <summary>
        /// Requires a successful Acquire. The current policy text must equal the captured original
        /// exactly. File.Replace then swaps in the replacement and keeps the old file as the
        /// timestamped, GUID-suffixed backup whose path is returned.
        /// </summary>
        internal string Commit(Dictionary<string, object> replacement)
        {
            if (File.ReadAllText(policyPath) != original) throw Block("The recovery policy changed during handoff.");
            string backup = policyPath + ".before-handoff-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ") + "-" +
                Guid.NewGuid().ToString("N") + ".bak";
            string temp = policyPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllText(temp, Json.Serialize(replacement), new UTF8Encoding(false));
                File.Replace(temp, policyPath, backup);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
            return backup;
        }
        /// <summary>
        /// Each lock is nulled after release, so calling Dispose again does nothing.
        /// </summary>
        public void Dispose()
        {
            if (portLock != null) { portLock.Close(); portLock = null; }
            if (sourceLock != null) { sourceLock.Dispose(); sourceLock = null; }
        }
    }
}
