/*
 * Holds helper types for the desktop window. One type ends the processes a window started. Others
 * read and rewrite the SRS server's server.cfg and copy the bundled server into a data folder,
 * recording the hash of its executable. The rest check a program folder's layout, keep per-user
 * secrets, poll held keys, probe a TCP port, and build and check Companion links. SrsServerSetup
 * and SrsInstaller both go through IntegratedUpdate.Hash and IntegratedUpdate.Atomic, and
 * SrsInstaller compares the recorded hash with the bundled one to decide when an update is due.
 * The SRS resolve, install and locate methods answer with string-keyed dictionaries carrying a
 * "state" value and a path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AtlasDesktop
{
    // Every process a window starts; disposing the job ends the ones still running.
    internal sealed class ChildJob : IDisposable
    {
        /// <summary>
        /// The list is guarded by its own lock so Add and Dispose can run on different threads;
        /// Dispose copies it and clears it, so a later Dispose finds nothing left to kill.
        /// </summary>
        readonly List<Process> children = new List<Process>();
        internal void Add(Process process) { lock (children) children.Add(process); }
        public void Dispose()
        {
            Process[] running;
            lock (children) { running = children.ToArray(); children.Clear(); }
            foreach (Process process in running)
            {
                // HasExited and Kill throw InvalidOperationException when there is no process or
                // it has already ended, and Win32Exception when it cannot be ended; both are
                // swallowed so one failure does not stop the remaining kills.
                try { if (!process.HasExited) process.Kill(); }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
            }
        }
    }

    // The request written to atlas-launch.py --license: {"command": ...}.
    internal sealed class LicenseArgument<T>
    {
        /// <summary>
        /// A public field, so when serialized it appears under the key "command".
        /// </summary>
        public T command;
        internal LicenseArgument(T command) { this.command = command; }
    }

    // The SRS server's server.cfg: session type, port and where the server is installed.
    internal static class SrsServerSetup
    {
        /// <summary>
        /// Anything that is not exactly "SINGLE_PLAYER", including other casing and null, becomes
        /// "MULTIPLAYER"; Convert.ToString of null gives an empty string.
        /// </summary>
        internal static string NormalizeMode(object value) { return Convert.ToString(value) == "SINGLE_PLAYER" ? "SINGLE_PLAYER" : "MULTIPLAYER"; }

        internal static string FindExecutable(string preferred)
        {
            // The preferred path is tried first; a null one becomes "", which the Length test
            // below skips.
            var candidates = new List<string> { preferred ?? "" };
            foreach (var folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
                candidates.Add(Path.Combine(Environment.GetFolderPath(folder), "DCS-SimpleRadio-Standalone", "SRS-Server.exe"));
            // Returns "" rather than null when no candidate exists, so callers test Length.
            return candidates.FirstOrDefault(path => path.Length > 0 && File.Exists(path)) ?? "";
        }

        internal static int ServerPort(string config)
        {
            // The setting must stand alone on its line: optional spaces, SERVER_PORT, "=", one to
            // five digits and nothing after; the first such line wins.
            Match match = File.Exists(config) ? Regex.Match(File.ReadAllText(config), @"(?m)^\s*SERVER_PORT\s*=\s*(\d{1,5})\s*$") : Match.Empty;
            int port;
            // Falls back to 5002 when the file or line is missing or the number is 0 or above
            // 65535; for example, SERVER_PORT=70000 matches the pattern but fails the range and
            // gives 5002.
            return match.Success && int.TryParse(match.Groups[1].Value, out port) && port > 0 && port < 65536 ? port : 5002;
        }

        // Single Player: coalition audio security off; both modes: spectators audible and external AWACS (EAM) on.
        internal static void ApplyMode(string config, string mode)
        {
            // A missing file starts from empty text, so every key ends up under a newly written
            // [General Settings] header.
            string text = File.Exists(config) ? File.ReadAllText(config) : "";
            var values = new Dictionary<string, string> { { "COALITION_AUDIO_SECURITY", NormalizeMode(mode) == "SINGLE_PLAYER" ? "False" : "True" }, { "SPECTATORS_AUDIO_DISABLED", "False" }, { "EXTERNAL_AWACS_MODE", "True" } };
            foreach (var pair in values)
            {
                // Every matching key line is rewritten, with a trailing \r captured in group 1 and
                // put back so CRLF files keep their endings; the key is inserted into the pattern
                // unescaped.
                var line = new Regex(@"(?m)^[ \t]*" + pair.Key + @"[ \t]*=.*?(\r?)$");
                var section = new Regex(@"(?m)^\[General Settings\][ \t]*\r?\n");
                // An existing line is replaced; otherwise the key goes right after the first
                // header only (count 1); otherwise a header with the key is put in front of the
                // text.
                if (line.IsMatch(text)) text = line.Replace(text, pair.Key + "=" + pair.Value + "$1");
                else if (section.IsMatch(text)) text = section.Replace(text, match => match.Value + pair.Key + "=" + pair.Value + "\r\n", 1);
                else text = "[General Settings]\r\n" + pair.Key + "=" + pair.Value + "\r\n" + text;
            }
            // The whole rewritten text is handed to IntegratedUpdate.Atomic under the config's
            // full path.
            IntegratedUpdate.Atomic(Path.GetFullPath(config), text);
        }

        // The local SRS server for a 127.0.0.1 address: "ready" when its server.cfg uses that port.
        internal static Dictionary<string, object> ResolveLocal(string systemDirectory, string server, string preferred)
        {
            string executable = FindExecutable(preferred);
            int requested;
            // The port is whatever follows the last colon; a missing or non-numeric port leaves
            // requested at 0, which ServerPort never returns, so the answer is then "port".
            int.TryParse(server.Substring(server.LastIndexOf(':') + 1), out requested);
            // canInstall is true only in this branch, where no server executable was found at all.
            if (executable.Length == 0)
                return new Dictionary<string, object> { { "state", "missing" }, { "canInstall", true }, { "path", "" }, { "message", "Local SRS Server was not found. Install it or enter your community's SRS address." } };
            // server.cfg is read from the executable's own folder; without it, ServerPort's
            // default of 5002 is what gets compared.
            int port = ServerPort(Path.Combine(Path.GetDirectoryName(executable), "server.cfg"));
            // For example, an address ending in :5002 with SERVER_PORT=5003 in the file gives
            // state "port" and a message naming 5003.
            return new Dictionary<string, object> { { "state", port == requested ? "ready" : "port" }, { "canInstall", false }, { "path", executable },
                { "message", port == requested ? "" : "Local SRS is configured on port " + port + ". Use that port in the SRS address." } };
        }
    }

    // The managed SRS server shipped in the installation's srs folder, copied per data folder.
    internal sealed class SrsInstaller
    {
        /// <summary>
        /// bundled is the srs folder under the installation root, the copy source; managed is the
        /// srs-server folder under the data root that Install fills and Locate reports.
        /// </summary>
        readonly string bundled, managed;
        /// <summary>
        /// The state file holds the managed path and, under "sha256", the IntegratedUpdate.Hash of
        /// its SRS-Server.exe, as written by Record.
        /// </summary>
        internal readonly string stateFile;
        internal SrsInstaller(string root, string dataRoot)
        {
            bundled = Path.Combine(root, "srs");
            managed = Path.Combine(dataRoot, "srs-server");
            stateFile = Path.Combine(dataRoot, "srs-server.json");
        }
        /// <summary>
        /// A version here is the executable's hash, not a number; it is "" when the bundle has no
        /// SRS-Server.exe.
        /// </summary>
        string BundledVersion { get { string exe = Path.Combine(bundled, "SRS-Server.exe"); return File.Exists(exe) ? IntegratedUpdate.Hash(exe) : ""; } }
        string InstalledVersion
        {
            get
            {
                if (!File.Exists(stateFile)) return "";
                // A null document or a missing sha256 key gives "", which differs from any
                // non-empty bundled hash.
                var state = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(stateFile));
                return state != null && state.ContainsKey("sha256") ? Convert.ToString(state["sha256"]) : "";
            }
        }
        internal void MigrateLegacyRuntime()
        {
            string legacy = Path.Combine(Path.GetDirectoryName(stateFile), "runtime", "srs-server");
            string exe = Path.Combine(legacy, "SRS-Server.exe");
            // The move happens only when the legacy folder holds the executable and no managed
            // copy exists yet, so an existing managed install is never overwritten; Record then
            // hashes the moved executable.
            if (!File.Exists(exe) || Directory.Exists(managed)) return;
            Directory.Move(legacy, managed);
            Record();
        }
        /// <summary>
        /// Without the state file this is always false, so a server never recorded here never
        /// counts as outdated; with it, any hash difference counts, including an empty recorded
        /// hash.
        /// </summary>
        internal bool UpdateNeeded() { return File.Exists(stateFile) && BundledVersion.Length > 0 && InstalledVersion != BundledVersion; }
        internal Dictionary<string, object> Install(string systemDirectory)
        {
            // Throws before anything is copied when the bundle lacks its executable.
            if (BundledVersion.Length == 0) throw new FileNotFoundException("This installation does not include the managed SRS server. Repair ATLAS or install SRS yourself.");
            foreach (string file in Directory.GetFiles(bundled, "*", SearchOption.AllDirectories))
            {
                // The target keeps the path relative to bundled: the prefix is cut off and leading
                // separators trimmed, so bundled\Sounds\a.wav becomes managed\Sounds\a.wav.
                string target = Path.Combine(managed, file.Substring(bundled.Length).TrimStart('\\', '/'));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Files of the same name are overwritten; files in managed that the bundle does
                // not have are left in place.
                File.Copy(file, target, true);
            }
            // Record hashes the freshly copied executable, so the next UpdateNeeded finds it equal
            // to the bundle.
            Record();
            return new Dictionary<string, object> { { "state", "ready" }, { "path", Path.Combine(managed, "SRS-Server.exe") } };
        }
        internal Dictionary<string, object> Locate(string systemDirectory, Dictionary<string, object> state)
        {
            string exe = Path.Combine(managed, "SRS-Server.exe");
            if (File.Exists(exe)) return new Dictionary<string, object> { { "state", "ready" }, { "path", exe } };
            // The message comes from the caller's state dictionary, which must carry a "message"
            // key.
            return new Dictionary<string, object> { { "state", "missing" }, { "path", "" }, { "message", Convert.ToString(state["message"]) } };
        }
        void Record() { IntegratedUpdate.Atomic(stateFile, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new { path = managed, sha256 = IntegratedUpdate.Hash(Path.Combine(managed, "SRS-Server.exe")) })); }
    }

    // The DCS program folder (bin or bin-mt, and Mods\terrains), not Saved Games.
    internal static class DcsInstallFolders
    {
        /// <summary>
        /// Checks run in order: blank, unparsable path, missing folder, no bin or bin-mt, no
        /// Mods\terrains; the first failure sets issue and returns false with normalized left "".
        /// </summary>
        internal static bool Validate(string candidate, out string normalized, out string issue)
        {
            normalized = ""; issue = "";
            if (string.IsNullOrWhiteSpace(candidate)) { issue = "Choose the DCS program folder."; return false; }
            string full;
            // Trailing separators are trimmed so the same folder typed with or without a final
            // slash normalizes the same way.
            try { full = Path.GetFullPath(candidate.Trim()).TrimEnd('\\', '/'); }
            catch (Exception error) { issue = "That folder path is not valid. " + error.Message; return false; }
            if (!Directory.Exists(full)) { issue = "That folder does not exist."; return false; }
            if (!Directory.Exists(Path.Combine(full, "bin")) && !Directory.Exists(Path.Combine(full, "bin-mt"))) { issue = "That folder has no DCS bin folder; choose the DCS program installation, not Saved Games."; return false; }
            if (!Directory.Exists(Path.Combine(full, "Mods", "terrains"))) { issue = "That folder has no Mods\\terrains folder."; return false; }
            normalized = full;
            return true;
        }

        internal static List<string> Discover()
        {
            var found = new List<string>();
            foreach (var folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                string programs = Environment.GetFolderPath(folder);
                // GetFolderPath returns "" for a special folder that this system does not have, so
                // that folder is skipped.
                if (programs.Length == 0) continue;
                foreach (string name in new[] { "DCS World", "DCS World OpenBeta", "DCS World Server", "DCS World OpenBeta Server" })
                    found.Add(Path.Combine(programs, "Eagle Dynamics", name));
                found.Add(Path.Combine(programs, "Steam", "steamapps", "common", "DCSWorld"));
            }
            var valid = new List<string>();
            foreach (string candidate in found)
            {
                string normalized, issue;
                // Only candidates passing Validate are kept, and a case-insensitive check drops
                // duplicates, as when both program-files folders resolve to the same path.
                if (DcsInstallFolders.Validate(candidate, out normalized, out issue) && !valid.Contains(normalized, StringComparer.OrdinalIgnoreCase)) valid.Add(normalized);
            }
            return valid;
        }
    }

    // Secrets kept for the current Windows user, bound to what they belong to.
    internal static class WindowsSecret
    {
        internal static string Protect(string value, string binding)
        {
            // binding is DPAPI's optional entropy: only the same Windows user passing the same
            // binding string can unprotect the value.
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Encoding.UTF8.GetBytes(binding), DataProtectionScope.CurrentUser));
        }
        internal static string Unprotect(string value, string binding)
        {
            // value must be Base64 text from Protect; a different binding or user makes
            // ProtectedData.Unprotect throw CryptographicException.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), Encoding.UTF8.GetBytes(binding), DataProtectionScope.CurrentUser));
        }
    }

    // Keys, HOTAS-mapped keys and mouse buttons 4/5 held now, by virtual-key code.
    internal static class HardwareCapture
    {
        /// <summary>
        /// The high bit (0x8000) of the result means the key is down at the moment of the call.
        /// </summary>
        [DllImport("user32.dll")] static extern short GetAsyncKeyState(int code);
        internal static HashSet<string> Down()
        {
            var keys = new HashSet<string>();
            // Codes 1-4 are skipped, and so are 16-18, the generic Shift, Ctrl and Alt codes, so
            // only side-specific codes such as 160 and 161 appear; 5 and 6 are the extra mouse
            // buttons.
            for (int key = 5; key <= 254; key++) if ((key < 16 || key > 18) && (GetAsyncKeyState(key) & 0x8000) != 0) keys.Add(key.ToString());
            return keys;
        }
        // 0 nothing, 2 right Shift, 4 mouse 4, 8 mouse 5, 1 any other key.
        internal static int Any() { return NewAny(new HashSet<string>()); }
        internal static int NewAny(HashSet<string> previous)
        {
            var fresh = Down();
            fresh.ExceptWith(previous);
            if (fresh.Count == 0) return 0;
            // Only keys absent from previous count, so a key held since the last poll is ignored;
            // right Shift (161) wins over mouse 4 (5), which wins over mouse 5 (6); for example,
            // fresh {65, 161} gives 2.
            return fresh.Contains("161") ? 2 : fresh.Contains("5") ? 4 : fresh.Contains("6") ? 8 : 1;
        }
    }

    // Whether an SRS server answers on host:port.
    internal static class BruteForceSrs
    {
        internal sealed class Result { public string State; }
        internal static async Task<Result> CheckAsync(string host, int port, int timeout)
        {
            using (var client = new TcpClient())
            {
                Task connect = client.ConnectAsync(host, port);
                // Ready only when the connect finishes within timeout milliseconds without a
                // fault; otherwise the client is disposed with the connect still pending. Ready
                // means some listener accepted a TCP connection, with no SRS protocol check.
                bool answered = await Task.WhenAny(connect, Task.Delay(timeout)) == connect && !connect.IsFaulted && client.Connected;
                return new Result { State = answered ? "Ready" : "Unreachable" };
            }
        }
    }

    // Links and invitations of the Companion connection.
    internal static class CompanionConnection
    {
        internal sealed class LocalCandidate
        {
            public string Hostname; public int Port;
            public override string ToString() { return Hostname + ":" + Port; }
        }

        // The relay a Companion session is published through (from atlas-launch.py --companion-remote).
        internal sealed class RelayTarget
        {
            /// <summary>
            /// Only these exact host names pass AllowByLocalAllowlist.
            /// </summary>
            static readonly string[] Allowed = { "companion-relay.example", "api.companion-relay.example" };
            internal readonly string Host, Path, Transport, Fingerprint, Error;
            internal readonly int Port;
            internal RelayTarget(object state)
            {
                // Anything other than a string-keyed dictionary reads as empty, which gives an
                // empty host and port 443 and so fails the allowlist.
                var values = state as Dictionary<string, object> ?? new Dictionary<string, object>();
                Func<string, string> text = key => values.ContainsKey(key) ? Convert.ToString(values[key]) : "";
                Host = text("host"); Path = text("path"); Transport = text("transport"); Fingerprint = text("fingerprint");
                // A missing or non-numeric port becomes 443.
                int port; Port = int.TryParse(text("port"), out port) ? port : 443;
                // Error is fixed at construction; "" means the target passed.
                Error = AllowByLocalAllowlist ? "" : "Remote access is limited to the ATLAS Companion relay. Remote access was not turned on.";
            }
            /// <summary>
            /// Requires an exact, case-sensitive host from the list, port 443, and a path that is
            /// empty or starts with "/".
            /// </summary>
            internal bool AllowByLocalAllowlist { get { return Allowed.Contains(Host) && Port == 443 && (Path == "" || Path.StartsWith("/")); } }
            /// <summary>
            /// Trailing slashes of the path are dropped; for example, path "/pilot/" gives an
            /// origin ending in "/pilot".
            /// </summary>
            internal string Origin { get { return "https://" + Host + (Path ?? "").TrimEnd('/'); } }
        }

        internal static List<string> LocalLinks(Dictionary<string, object> connection)
        {
            var links = new List<string>();
            object value;
            // Any non-string enumerable under lan_urls is read, such as a deserialized JSON array;
            // a string is excluded because it would enumerate characters. A null connection or
            // missing key gives an empty list.
            if (connection != null && connection.TryGetValue("lan_urls", out value) && value is IEnumerable && !(value is string))
                foreach (object link in (IEnumerable)value) links.Add(Convert.ToString(link));
            return links;
        }

        /// <summary>
        /// Due when never verified or once at least a minute has passed; exactly 60 s already
        /// counts as due.
        /// </summary>
        internal static bool VerificationDue(bool verified, DateTime verifiedAt, DateTime now) { return !verified || now - verifiedAt >= TimeSpan.FromMinutes(1); }

        internal static string Invitation(string link)
        {
            int hash = link.IndexOf('#');
            string origin = (hash < 0 ? link : link.Substring(0, hash)).TrimEnd('/');
            return "atlas://connect?" + (hash < 0 ? "" : link.Substring(hash + 1) + "&") + "origin=" + Uri.EscapeDataString(origin);
        }

        // The server answers its session check only with this session's token.
        internal static bool Verify(string origin, string token, string serverId)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(origin.TrimEnd('/') + "/api/v1/session?server_id=" + Uri.EscapeDataString(serverId));
                // Redirects are not followed, so a 3xx answer is not 200 and fails; 4xx, 5xx and
                // the 6 s timeout throw WebException, which is turned into false.
                request.Headers["Authorization"] = "Bearer " + token; request.Timeout = 6000; request.AllowAutoRedirect = false;
                using (var response = (HttpWebResponse)request.GetResponse()) return response.StatusCode == HttpStatusCode.OK;
            }
            catch (WebException) { return false; }
        }

        internal static bool VerifyRemote(string origin, string token, string serverId) { return Verify(origin, token, serverId); }
    }
}
