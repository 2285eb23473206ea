/*
 * Keeps a side-by-side installation up to date. The base folder holds a signed inventory, and
 * newer generations are staged under a per-installation cache folder, with a small pointer file
 * selecting one. The constructor reads the base inventory, follows the pointer when it names a
 * valid newer build, and replays any interrupted integration journal. Check fetches the signed
 * channel; Apply downloads the package with resume and hash checks, then ApplyArchive builds and
 * verifies a new generation before switching the pointer. Every metadata path passes Safe, folders
 * with reparse points are refused, and two cache lock files coordinate updating and running
 * processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// One instance is bound to a product and a base folder; ActiveRoot and Installed change only after
/// a successful activation in ApplyArchive.
/// </summary>
internal sealed class IntegratedUpdate {
    internal readonly string Product, BaseRoot, Cache;
    private readonly string publicKey;
    private readonly Uri feedUrl;
    /// <summary>
    /// When set, only loopback http addresses are allowed and any integration destination under the
    /// base folder is accepted.
    /// </summary>
    private readonly bool fixture;
    /// <summary>
    /// Signed inventory read from the base folder; it is the reference for build comparisons and
    /// for files reused unchanged from the base.
    /// </summary>
    private readonly Manifest baseline;
    /// <summary>
    /// UTF-8 without a byte-order mark that throws on invalid byte sequences, so malformed metadata
    /// fails instead of being silently altered.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// Lets an unchanged base file appear in a staged generation without copying its bytes;
    /// ApplyArchive falls back to File.Copy when this returns false.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateHardLink", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLink(string file, string existing, IntPtr security);
    /// <summary>
    /// These switches turn off legacy path handling and long-path blocking. They sit in the static
    /// constructor so they are set before any path API in this class runs.
    /// </summary>
    static IntegratedUpdate() {
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
    }
    internal string ActiveRoot { get; private set; }
    internal Manifest Installed { get; private set; }

    /// <summary>
    /// A fresh serializer per call, with the length limit raised to 20 million characters so large
    /// inventories can be parsed.
    /// </summary>
    private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 20 * 1000 * 1000 }; }
    /// <summary>
    /// Lowercase hex SHA-256 of a file's contents, always 64 characters, the same form the
    /// ^[a-f0-9]{64}$ checks elsewhere expect.
    /// </summary>
    internal static string Hash(string file) { using (var s = File.OpenRead(file)) using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant(); }
    private static string Digest(byte[] value) { using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(value)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Walks from the full path up to the drive root and throws if any existing component is a link
    /// or junction; components that do not exist yet are skipped. The loop ends when
    /// Path.GetDirectoryName returns null at the root.
    /// </summary>
    private static void PlainDirectory(string path) {
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) {
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Update folders cannot contain links or junctions.");
        }
    }
    /// <summary>
    /// Maps a forward-slash relative name from metadata to a full path under root. It throws rather
    /// than returning anything outside root; checkFiles=false validates the name only, without
    /// touching the disk.
    /// </summary>
    internal static string Safe(string root, string name, bool checkFiles = true) {
        // Rejects empty names, backslashes, drive colons, leading slashes, wildcard and
        // redirection characters, and control characters, so only '/' can separate parts.
        if (string.IsNullOrEmpty(name) || name.Contains("\\") || name.Contains(":") || name.StartsWith("/") || name.IndexOfAny(new[] { (char)0, '*', '?', '<', '>', '|', '"' }) >= 0 || name.Any(c => c < 0x20)) throw new InvalidDataException("Invalid update file path.");
        // Each part must be non-empty, must not be "." or "..", must not end in a dot or space,
        // and must not be a reserved device name; "nul.txt" is refused as well as "NUL".
        foreach (var part in name.Split('/')) if (part == "" || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)", RegexOptions.IgnoreCase)) throw new InvalidDataException("Invalid update file path.");
        var full = Path.GetFullPath(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator in the prefix matters: with root C:\A, the path C:\A2\x must not
        // pass just because it starts with "C:\A".
        if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update file escaped its application folder.");
        if (checkFiles) PlainDirectory(full);
        return full;
    }
    /// <summary>
    /// Compares versions by their runs of digits, padding the shorter list with zeros. For example,
    /// "1.10.2" vs "1.9" gives [1,10,2] vs [1,9], which differ at index 1 where 10 &gt; 9, so the
    /// result is positive; "1.0" equals "1".
    /// </summary>
    internal static int Compare(string left, string right) { var a = Regex.Matches(left ?? "", @"\d+").Cast<Match>().Select(m => long.Parse(m.Value)).ToArray(); var b = Regex.Matches(right ?? "", @"\d+").Cast<Match>().Select(m => long.Parse(m.Value)).ToArray(); for (int i = 0; i < Math.Max(a.Length, b.Length); i++) { long x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0; if (x != y) return x.CompareTo(y); } return 0; }
    /// <summary>
    /// Writes a text file so readers see either the old or the new content. The temporary sits in
    /// the same folder, File.Replace is used when a target exists and File.Move otherwise, and the
    /// finally block removes a leftover temporary after any failure.
    /// </summary>
    internal static void Atomic(string file, string content) {
        PlainDirectory(file); Directory.CreateDirectory(Path.GetDirectoryName(file));
        var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temporary, content, Utf8); if (File.Exists(file)) File.Replace(temporary, file, null); else File.Move(temporary, file); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Expected SHA-256 and size of one file in an inventory; the dictionary key is the file's
    /// relative path.
    /// </summary>
    internal sealed class Pin { public string sha256; public long bytes; }
    internal sealed class Manifest { public int schema, build; public string product, baseline, version; public Dictionary<string, Pin> files; }
    /// <summary>
    /// One channel entry. manifest is the SHA-256 of the package's inventory text, and the repair_*
    /// fields are read only by DownloadRepair.
    /// </summary>
    internal sealed class Release { public string product, baseline, version, url, sha256, manifest, repair_url, repair_sha256; public int build; public long bytes, repair_bytes; }
    /// <summary>
    /// Signed wrapper: payload is base64 JSON, and signature is base64 over those exact payload
    /// bytes.
    /// </summary>
    private sealed class Envelope { public string payload, signature; }
    private sealed class Feed { public int schema; public string channel; public Dictionary<string, Release> products; }
    /// <summary>
    /// Contents of current.json: a "v/&lt;24 hex&gt;" generation folder under the cache and the
    /// SHA-256 of that folder's inventory file.
    /// </summary>
    private sealed class Pointer { public string directory, manifest; }
    /// <summary>
    /// Integration journal: before holds each destination's original bytes in base64, or null when
    /// the file did not exist, and after holds the SHA-256 of the content written.
    /// </summary>
    private sealed class Journal { public string manifest; public Dictionary<string, string> before, after; }
    internal sealed class Progress { public string stage, detail; public int percent; public long received, total; }

    /// <summary>
    /// Verifies the envelope and only then parses the payload as T. The size cap is checked before
    /// any parsing, and a bad signature throws before the payload is interpreted.
    /// </summary>
    private T Signed<T>(string text) {
        if (text.Length > 19 * 1000 * 1000) throw new InvalidDataException("Update metadata is too large.");
        var envelope = Json().Deserialize<Envelope>(text);
        if (envelope == null || envelope.payload == null || envelope.signature == null) throw new InvalidDataException("Unsigned update metadata.");
        var payload = Convert.FromBase64String(envelope.payload);
        // RSA verification with SHA-256 against the embedded public key; PersistKeyInCsp=false
        // keeps the imported key out of the machine key store.
        using (var key = new RSACryptoServiceProvider()) { key.PersistKeyInCsp = false; key.FromXmlString(publicKey); if (!key.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(envelope.signature))) throw new InvalidDataException("Update signature verification failed."); }
        return Json().Deserialize<T>(Utf8.GetString(payload));
    }
    private Manifest ReadManifest(string text) {
        var manifest = Signed<Manifest>(text);
        // Besides the signature, the inventory must use schema 1, name this product and the fixed
        // baseline label, have build ≥ 2721, and list 1 to 50,000 files.
        if (manifest == null || manifest.schema != 1 || manifest.product != Product || manifest.baseline != "test27.21" || manifest.build < 2721 || string.IsNullOrEmpty(manifest.version) || manifest.version.Length > 120 || manifest.files == null || manifest.files.Count < 1 || manifest.files.Count > 50000) throw new InvalidDataException("This update belongs to another product or installation.");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Names are validated without touching the disk. The case-insensitive set rejects two keys
        // that differ only in case, which the parsed dictionary would otherwise keep as separate
        // entries on a case-insensitive file system.
        foreach (var pair in manifest.files) { Safe(BaseRoot, pair.Key, false); if (!seen.Add(pair.Key) || pair.Value == null || !Regex.IsMatch(pair.Value.sha256 ?? "", "^[a-f0-9]{64}$") || pair.Value.bytes < 0 || pair.Value.bytes > 10000000000) throw new InvalidDataException("Invalid update inventory."); }
        // Every inventory must contain the product's executable; OpenSelected relies on this when
        // it looks up the hash.
        var executable = Product == "atlas" ? "ATLAS.exe" : "ATLAS-Radio.exe";
        if (!manifest.files.ContainsKey(executable)) throw new InvalidDataException("Update is missing its application.");
        return manifest;
    }
    /// <summary>
    /// Production constructor: embedded key, fixed channel address, default cache location, fixture
    /// mode off.
    /// </summary>
    internal IntegratedUpdate(string product, string original) : this(product, original, "<RSAKeyValue><Modulus>xZw+L7xAJbC571i/McuCyqJhJoLGWS9w558J96hpgZXy8pQ0aAwfR3H8bTsm5tXARzPTNjNFW48x6Xtb81KrxRffDaTjGEeiAbbrC6U25LMl38Ty4f6HKAVp9HnZAWFMvdohIr1y+Y0NaSERaA0yQCsL9J0VhEKMuLqelRlANDywTToyT3E1ru00usG/lJrLwIDStMMa1LihVPoIOtRp+zxma6UHaj8zVYsyWq/nBi8aLjxMuge+U71MaX8rwiTfN/q5g/MzKm1Hoxt8qe5rf0LcsjTnCNwfrSX59VcMDnP/Uk0Yy+9425f3VN4J2S088PTxVigTndogCGyU61nh8v9LrcTrfMNUZtA4cGfTemZZ+7rLWXdCfNo4n3eXZ6ZCeAWFHHES3Q9bEg6c3m3uMG2BcRgtAKp/Q4HE2cFeibxh3QrCreG1vIXqx/DCiWGHgbRG4KRcQsYwNjYHIXfV6GCwZs6WiZMacZgB9sAUBWINNTaTOA5QB9tVy4RA/SWb</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>", new Uri("https://updates.example/api/updates/stable"), null, false) { }
    /// <summary>
    /// Sets only the product, base folder and key, so Certified can verify an inventory without
    /// creating a cache or reading a pointer.
    /// </summary>
    private IntegratedUpdate(string product, string original, string key) { Product = product; BaseRoot = original; publicKey = key; }
    /// <summary>
    /// Reads update-manifest.json under root and returns it only if the signature and all inventory
    /// rules pass.
    /// </summary>
    internal static Manifest Certified(string product, string root) { var probe = new IntegratedUpdate(product, root, "<RSAKeyValue><Modulus>xZw+L7xAJbC571i/McuCyqJhJoLGWS9w558J96hpgZXy8pQ0aAwfR3H8bTsm5tXARzPTNjNFW48x6Xtb81KrxRffDaTjGEeiAbbrC6U25LMl38Ty4f6HKAVp9HnZAWFMvdohIr1y+Y0NaSERaA0yQCsL9J0VhEKMuLqelRlANDywTToyT3E1ru00usG/lJrLwIDStMMa1LihVPoIOtRp+zxma6UHaj8zVYsyWq/nBi8aLjxMuge+U71MaX8rwiTfN/q5g/MzKm1Hoxt8qe5rf0LcsjTnCNwfrSX59VcMDnP/Uk0Yy+9425f3VN4J2S088PTxVigTndogCGyU61nh8v9LrcTrfMNUZtA4cGfTemZZ+7rLWXdCfNo4n3eXZ6ZCeAWFHHES3Q9bEg6c3m3uMG2BcRgtAKp/Q4HE2cFeibxh3QrCreG1vIXqx/DCiWGHgbRG4KRcQsYwNjYHIXfV6GCwZs6WiZMacZgB9sAUBWINNTaTOA5QB9tVy4RA/SWb</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"); return probe.ReadManifest(File.ReadAllText(Safe(root, "update-manifest.json"), Utf8)); }
    /// <summary>
    /// Throws on an unknown product. The order matters: the cache is resolved before the pointer is
    /// read, and recovery runs last, once ActiveRoot is known.
    /// </summary>
    internal IntegratedUpdate(string product, string original, string key, Uri feed, string cache, bool test) {
        if (product != "atlas" && product != "radio") throw new ArgumentException("Unknown product.");
        Product = product; publicKey = key; feedUrl = feed; fixture = test;
        BaseRoot = Path.GetFullPath(original).TrimEnd('\\'); PlainDirectory(BaseRoot);
        // The default cache folder is keyed by the first 12 hex characters of the SHA-256 of the
        // lowercased base path, so two installations of one product never share a cache.
        Cache = cache ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ATLAS Updates", product == "atlas" ? "a" : "r", Digest(Utf8.GetBytes(BaseRoot.ToLowerInvariant())).Substring(0, 12));
        PlainDirectory(Cache); Directory.CreateDirectory(Cache);
        // A base folder without a valid signed inventory throws here, so no instance exists for
        // it.
        baseline = ReadManifest(File.ReadAllText(Safe(BaseRoot, "update-manifest.json"), Utf8));
        Installed = baseline; ActiveRoot = BaseRoot;
        var pointer = Safe(Cache, "current.json");
        if (File.Exists(pointer)) {
            if (new FileInfo(pointer).Length > 4096) throw new InvalidDataException("Invalid installed update pointer.");
            var saved = Json().Deserialize<Pointer>(File.ReadAllText(pointer));
            // Rejects a pointer whose folder is not exactly "v/" plus 24 hex characters or whose
            // hash is not 64 hex characters, before either value is used as a path or compared.
            if (saved == null || !Regex.IsMatch(saved.directory ?? "", "^v/[a-f0-9]{24}$") || !Regex.IsMatch(saved.manifest ?? "", "^[a-f0-9]{64}$")) throw new InvalidDataException("Invalid installed update pointer.");
            var directory = Safe(Cache, saved.directory); var manifestPath = Safe(directory, "update-manifest.json");
            // The inventory file must hash to the recorded value before its signature is checked,
            // so a swapped generation is caught even if it carries a validly signed older
            // inventory.
            if (Hash(manifestPath) != saved.manifest) throw new InvalidDataException("Installed update metadata changed.");
            var manifest = ReadManifest(File.ReadAllText(manifestPath, Utf8));
            // A pointer naming a build no newer than the base is ignored, and the base folder
            // stays active.
            if (manifest.build > baseline.build) { Installed = manifest; ActiveRoot = directory; }
        }
        // Runs after ActiveRoot is final, because recovery decides from the active generation
        // whether the interrupted update was activated.
        RecoverIntegration();
    }

    /// <summary>
    /// A generation folder holds .atlas-origin.json (written by ApplyArchive) pointing at the base;
    /// a folder without the marker is itself the base. The method throws if the running folder is
    /// no longer the active generation.
    /// </summary>
    internal static string OriginalRoot(string executing, string product) {
        var marker = Path.Combine(executing, ".atlas-origin.json");
        if (!File.Exists(marker)) return executing;
        if (new FileInfo(marker).Length > 4096) throw new InvalidDataException("Invalid application origin.");
        var values = Json().Deserialize<Dictionary<string, string>>(File.ReadAllText(marker));
        // The origin must be an absolute path; a missing key or a relative value throws.
        string root; if (!values.TryGetValue("root", out root) || !Path.IsPathRooted(root)) throw new InvalidDataException("Invalid application origin.");
        var probe = new IntegratedUpdate(product, root);
        if (!string.Equals(Path.GetFullPath(executing).TrimEnd('\\'), probe.ActiveRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("This application generation is no longer selected. Open ATLAS from its normal shortcut.");
        return root;
    }
    /// <summary>
    /// Returns false when the verified executable of the active generation is the one already
    /// running, and true after starting it instead. It throws if the file's hash differs from the
    /// inventory.
    /// </summary>
    internal bool OpenSelected(string[] args) {
        var executable = Product == "atlas" ? "ATLAS.exe" : "ATLAS-Radio.exe";
        var selected = Safe(ActiveRoot, executable);
        if (Hash(selected) != Installed.files[executable].sha256) throw new InvalidDataException("Application verification failed. Repair this installation.");
        if (string.Equals(Path.GetFullPath(Application.ExecutablePath), selected, StringComparison.OrdinalIgnoreCase)) return false;
        // Each argument has its quotes removed and its trailing backslashes doubled before being
        // wrapped in quotes, so `C:\dir\` becomes `"C:\dir\\"` and the closing quote is not
        // escaped.
        Process.Start(new ProcessStartInfo(selected, string.Join(" ", args.Select(a => "\"" + Regex.Replace(a.Replace("\"", ""), @"(\\+)$", "$1$1") + "\""))) { UseShellExecute = false, WorkingDirectory = ActiveRoot }); return true;
    }

    /// <summary>
    /// Outside fixture mode, only https on the default port, with no user info, to one fixed
    /// channel path or to two download path prefixes on a second fixed host is accepted.
    /// </summary>
    private bool Allowed(Uri uri) {
        if (fixture) return uri.Scheme == "http" && uri.IsLoopback;
        return uri.Scheme == "https" && uri.IsDefaultPort && uri.UserInfo == "" && ((uri.Host == "updates.example" && uri.AbsolutePath == "/api/updates/stable") || (uri.Host == "downloads.example" && (uri.AbsolutePath.StartsWith("/updates/", StringComparison.Ordinal) || uri.AbsolutePath.StartsWith("/releases/", StringComparison.Ordinal))));
    }
    private HttpWebRequest Request(Uri uri) {
        if (!Allowed(uri)) throw new InvalidDataException("Update address is not an official ATLAS address.");
        // Redirects are turned off, so a redirect comes back as a non-OK status and fails the
        // callers' checks instead of reaching an unchecked address.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; var request = (HttpWebRequest)WebRequest.Create(uri); request.AllowAutoRedirect = false; request.UserAgent = "ATLAS-Integrated-Update/1"; request.Timeout = 15000; request.ReadWriteTimeout = 30000; return request;
    }
    /// <summary>
    /// Races the response against a 15-second delay. A cancelled token completes the delay early,
    /// so the request is aborted and cancellation is rethrown; otherwise a timeout is reported.
    /// </summary>
    private static async Task<HttpWebResponse> Response(HttpWebRequest request, CancellationToken cancel) {
        var pending = request.GetResponseAsync(); var first = await Task.WhenAny(pending, Task.Delay(15000, cancel));
        if (first != pending) { request.Abort(); cancel.ThrowIfCancellationRequested(); throw new TimeoutException("Update server did not respond. Retry when online."); }
        return (HttpWebResponse)await pending;
    }

    /// <summary>
    /// Downloads and verifies the signed channel. It returns null when the published build is not
    /// newer than Installed, unless includeInstalled is set.
    /// </summary>
    internal async Task<Release> Check(CancellationToken cancel, bool includeInstalled = false) {
        // Cancellation aborts the request, so a pending read ends promptly instead of waiting for
        // the read timeout.
        var request = Request(feedUrl); using (cancel.Register(request.Abort)) using (var response = await Response(request, cancel)) {
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 2000000) throw new InvalidDataException("Invalid update channel response.");
            // The body is buffered with a running 2,000,000-byte cap because ContentLength can be
            // absent (-1), and then it goes through Signed.
            using (var stream = response.GetResponseStream()) using (var ms = new MemoryStream()) { var chunk = new byte[8192]; int count; while ((count = await stream.ReadAsync(chunk, 0, chunk.Length, cancel)) > 0) { if (ms.Length + count > 2000000) throw new InvalidDataException("Update channel is too large."); ms.Write(chunk, 0, count); } var feed = Signed<Feed>(Utf8.GetString(ms.ToArray())); Release release;
                if (feed == null || feed.schema != 1 || feed.channel != "stable" || feed.products == null || !feed.products.TryGetValue(Product, out release) || release.product != Product || release.baseline != baseline.baseline || release.build < 2721 || release.version == null || release.version.Length > 120 || !Regex.IsMatch(release.manifest ?? "", "^[a-f0-9]{64}$")) throw new InvalidDataException("Invalid update channel.");
                // The download fields are validated only after this check, so a channel with no
                // newer build returns null even if those fields are unusable.
                if (!includeInstalled && release.build <= Installed.build) return null;
                if (release.bytes <= 0 || release.bytes > 4000000000L || !Regex.IsMatch(release.sha256 ?? "", "^[a-f0-9]{64}$") || !Allowed(new Uri(release.url))) throw new InvalidDataException("Invalid update download.");
                return release;
            }
        }
    }

    /// <summary>
    /// Downloads the repair installer named in the channel for the radio product and returns its
    /// durable verified path. The running-process check is repeated at the end because the download
    /// can take a long time.
    /// </summary>
    internal async Task<string> DownloadRepair(Action<Progress> progress, CancellationToken cancel) {
        RequireDcsStopped(); if (Product != "radio") throw new InvalidOperationException("Repair is available for Radio only.");
        // includeInstalled is passed so that a channel whose build equals the installed one still
        // offers the repair; the installer URL must pass Allowed, end in .exe, and have a size of
        // at most 256 MiB.
        var release = await Check(cancel, true); Uri uri; if (release == null || !Uri.TryCreate(release.repair_url, UriKind.Absolute, out uri) || !Allowed(uri) || !uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || release.repair_bytes <= 0 || release.repair_bytes > 268435456 || !Regex.IsMatch(release.repair_sha256 ?? "", "^[a-f0-9]{64}$")) throw new InvalidDataException("No verified Radio repair installer is published. Open updates.example/downloads.");
        var downloaded = await Download(new Release { url = uri.AbsoluteUri, sha256 = release.repair_sha256, bytes = release.repair_bytes }, progress, cancel);
        // Download stores the file under a .zip name keyed by hash, so it is copied to an .exe
        // name and hashed again before being returned.
        var durable = Safe(Cache, "downloads/" + release.repair_sha256 + "-Radio-Setup.exe"); File.Copy(downloaded, durable, true);
        if (Hash(durable) != release.repair_sha256) throw new InvalidDataException("Repair installer verification failed.");
        RequireDcsStopped(); Report(progress, "ready", 100, "Repair installer verified. Setup will keep your saved settings.", 0, 0); return durable;
    }

    private static void Report(Action<Progress> progress, string stage, int percent, string detail, long received = 0, long total = 0) { if (progress != null) progress(new Progress { stage = stage, percent = percent, detail = detail, received = received, total = total }); }
    /// <summary>
    /// Produces downloads/&lt;sha256&gt;.zip in the cache, resuming a .partial file when the server
    /// honours a range request. The final file appears only after the full hash matches.
    /// </summary>
    private async Task<string> Download(Release release, Action<Progress> progress, CancellationToken cancel) {
        var final = Safe(Cache, "downloads/" + release.sha256 + ".zip"); var partial = final + ".partial"; Directory.CreateDirectory(Path.GetDirectoryName(final));
        // A complete cached package is reused without any network access.
        if (File.Exists(final) && new FileInfo(final).Length == release.bytes && Hash(final) == release.sha256) return final;
        if (File.Exists(final)) File.Delete(final);
        // A partial file of exactly the expected size that hashes correctly is promoted; one that
        // is the same size but hashes wrong, or is larger, is discarded and the download restarts
        // from zero.
        var offset = File.Exists(partial) ? new FileInfo(partial).Length : 0; if (offset >= release.bytes) { if (offset == release.bytes && Hash(partial) == release.sha256) { File.Move(partial, final); return final; } File.Delete(partial); offset = 0; }
        var request = Request(new Uri(release.url)); if (offset > 0) request.AddRange(offset);
        using (cancel.Register(request.Abort)) using (var response = await Response(request, cancel)) {
            var resumed = offset > 0 && response.StatusCode == HttpStatusCode.PartialContent;
            // The range must match exactly. For example, offset 3000 of 5000 bytes requires "bytes
            // 3000-4999/5000" before anything is appended.
            if (resumed) { if (response.Headers["Content-Range"] != "bytes " + offset + "-" + (release.bytes - 1) + "/" + release.bytes) throw new InvalidDataException("Invalid resumed download."); }
            // A server that ignores the range and answers 200 restarts the file from zero, because
            // FileMode.Create below truncates the partial file.
            if (!resumed) { if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("Update download failed."); offset = 0; }
            // When a length is sent, it must equal the bytes still missing; for the example above
            // that is 2000.
            if (response.ContentLength >= 0 && response.ContentLength != release.bytes - offset) throw new InvalidDataException("Update size changed.");
            using (var stream = response.GetResponseStream()) using (var file = new FileStream(partial, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 131072, true)) {
                long received = offset; var timer = Stopwatch.StartNew(); var buffer = new byte[131072]; int count;
                // The download maps to 0–65 percent. For example, 2500 of 5000 bytes reports 32,
                // and the speed counts only bytes fetched in this session.
                while ((count = await stream.ReadAsync(buffer, 0, buffer.Length, cancel)) > 0) { if ((received += count) > release.bytes) throw new InvalidDataException("Update exceeded its expected size."); await file.WriteAsync(buffer, 0, count, cancel); var mb = (received - offset) / Math.Max(0.1, timer.Elapsed.TotalSeconds) / 1048576.0; Report(progress, "downloading", (int)(received * 65 / release.bytes), "Downloading: " + (received / 1048576) + " / " + Math.Max(1, release.bytes / 1048576) + " MB · " + mb.ToString("0.0") + " MB/s", received, release.bytes); }
                if (received != release.bytes) throw new IOException("Download interrupted. Click Update to resume.");
            }
        }
        // A hash mismatch deletes the partial file so the next attempt starts fresh rather than
        // resuming corrupt data.
        cancel.ThrowIfCancellationRequested(); Report(progress, "verifying", 66, "Verifying the downloaded update...", 0, 0); if (Hash(partial) != release.sha256) { File.Delete(partial); throw new InvalidDataException("Update verification failed. Your installed version is unchanged."); }
        File.Move(partial, final); return final;
    }

    /// <summary>
    /// Returns a read handle that shares read access. Several leases can coexist, but while any is
    /// open ApplyArchive cannot take its exclusive handle on the same file, so activation waits.
    /// </summary>
    internal IDisposable SessionLease() { var path = Safe(Cache, "session.lock"); if (!File.Exists(path)) using (File.Open(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite)) { } return File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read); }
    /// <summary>
    /// Throws if a process with either of the two listed names is running; each returned Process is
    /// disposed, including on the throw path.
    /// </summary>
    internal static void RequireDcsStopped() { foreach (var name in new[] { "DCS", "DCS_server" }) { var processes = Process.GetProcessesByName(name); try { if (processes.Length > 0) throw new InvalidOperationException("Close DCS before updating. Your session will not be interrupted."); } finally { foreach (var process in processes) process.Dispose(); } } }

    /// <summary>
    /// Applies a release chosen earlier from Check. The update.lock handle opened with
    /// FileShare.None makes a second Apply in another process fail while this one runs.
    /// </summary>
    internal async Task Apply(Release release, Action<Progress> progress, Action requireIdle, Func<string, Action> integration, CancellationToken cancel, Action<string> fault = null) {
        PlainDirectory(Cache); if (release == null || release.product != Product || release.build <= Installed.build || release.baseline != baseline.baseline) throw new InvalidDataException("Update selection is no longer current.");
        using (var updateLock = File.Open(Safe(Cache, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
            // State is re-read from disk under the lock, which also replays any pending journal,
            // because another process may have activated a generation since this instance was
            // built.
            requireIdle(); var current = new IntegratedUpdate(Product, BaseRoot, publicKey, feedUrl, Cache, fixture);
            // If the on-disk state already has this build or a newer one, this instance adopts it
            // and reports completion without downloading.
            if (current.Installed.build >= release.build) { ActiveRoot = current.ActiveRoot; Installed = current.Installed; Report(progress, "current", 100, "Update already complete. " + (Product == "atlas" ? "Click Start ATLAS when ready." : "Click Connect when ready."), 0, 0); return; }
            if (current.Installed.build != Installed.build) throw new InvalidOperationException("Another window changed this installation. Check for updates again.");
            // A cancelled token aborts the request, which may surface as a web error, so any
            // failure after cancellation is reported as OperationCanceledException.
            string zip; try { zip = await Task.Run(() => Download(release, progress, cancel), cancel); } catch { if (cancel.IsCancellationRequested) throw new OperationCanceledException(cancel); throw; }
            await Task.Run(() => ApplyArchive(release, zip, progress, requireIdle, integration, cancel, fault), cancel);
        }
    }
    /// <summary>
    /// Builds a complete, verified generation folder and then activates it by rewriting
    /// current.json. On any failure after activation, the old pointer and the integration changes
    /// are restored.
    /// </summary>
    private void ApplyArchive(Release release, string zip, Action<Progress> progress, Action requireIdle, Func<string, Action> integration, CancellationToken cancel, Action<string> fault) {
        // The folder name uses the first 24 hex characters of the inventory hash, which satisfies
        // the ^v/[a-f0-9]{24}$ pointer check in the constructor.
        var relative = "v/" + release.manifest.Substring(0, 24); var staging = Safe(Cache, relative); var current = Safe(Cache, "current.json");
        if (string.Equals(staging, ActiveRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Cannot stage over the running application generation.");
        // A leftover folder from an earlier attempt is deleted whole, after confirming it holds no
        // links, so no stale file survives into the new generation.
        if (Directory.Exists(staging)) { PlainDirectory(staging); Directory.Delete(staging, true); } Directory.CreateDirectory(staging);
        var activated = false; Action rollbackIntegration = null;
        // Saved before anything changes; null means no pointer existed, and rollback then deletes
        // the file instead of rewriting it.
        var oldPointer = File.Exists(current) ? File.ReadAllText(current) : null;
        try {
            using (var archive = ZipFile.OpenRead(zip)) {
                var manifestEntry = archive.GetEntry("update-manifest.json"); if (manifestEntry == null || manifestEntry.Length > 19000000) throw new InvalidDataException("Missing signed update inventory.");
                // The inventory text must hash to the value in the signed channel before its own
                // signature and rules are checked.
                string manifestText; using (var reader = new StreamReader(manifestEntry.Open(), Utf8)) manifestText = reader.ReadToEnd(); if (Digest(Utf8.GetBytes(manifestText)) != release.manifest) throw new InvalidDataException("Update inventory differs from the channel.");
                // Build and version must match the channel entry, and the build must still be
                // newer than Installed.
                var validated = ReadManifest(manifestText); if (validated.build != release.build || validated.version != release.version || validated.build <= Installed.build) throw new InvalidDataException("Update version mismatch or downgrade.");
                var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase); long declared = 0;
                // Every archive entry except the inventory must sit under "files/", appear in the
                // inventory with its exact size, and appear only once. Declared sizes may total at
                // most 16,000,000,000 bytes.
                foreach (var entry in archive.Entries) { if (entry.FullName == "update-manifest.json") continue; if (!entry.FullName.StartsWith("files/", StringComparison.Ordinal)) throw new InvalidDataException("Unexpected update contents."); var name = entry.FullName.Substring(6); Safe(staging, name); Pin expected; if (entries.ContainsKey(name) || !validated.files.TryGetValue(name, out expected) || entry.Length != expected.bytes || (declared += entry.Length) > 16000000000L) throw new InvalidDataException("Invalid or duplicate update contents."); entries.Add(name, entry); }
                // Iterates the inventory rather than the archive, so every listed file ends up
                // staged. Files missing from the archive are taken from the base folder.
                int done = 0; foreach (var expected in validated.files) { cancel.ThrowIfCancellationRequested(); var destination = Safe(staging, expected.Key); Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // Packaged files are extracted to their destination; files not packaged must
                    // match the base inventory's hash and size exactly, otherwise the package is
                    // treated as incomplete.
                    ZipArchiveEntry entry; if (entries.TryGetValue(expected.Key, out entry)) using (var input = entry.Open()) using (var output = File.Create(destination)) input.CopyTo(output);
                    else { Pin old; if (!baseline.files.TryGetValue(expected.Key, out old) || old.sha256 != expected.Value.sha256 || old.bytes != expected.Value.bytes) throw new InvalidDataException("Update package is incomplete: " + expected.Key); var source = Safe(BaseRoot, expected.Key); if (!CreateHardLink(destination, source, IntPtr.Zero)) File.Copy(source, destination); }
                    // Every staged file is hashed again, whether extracted, linked or copied.
                    // Progress spans 68–97 percent; for example, 100 of 200 files reports 68 + 14
                    // = 82.
                    if (new FileInfo(destination).Length != expected.Value.bytes || Hash(destination) != expected.Value.sha256) throw new InvalidDataException("Application verification failed: " + expected.Key); done++; if (done % 50 == 0 || done == validated.files.Count) Report(progress, "applying", 68 + done * 29 / validated.files.Count, "Preparing update: " + done + " / " + validated.files.Count + " files", 0, 0);
                }
                // The origin marker lets OriginalRoot, when run from inside this generation, find
                // the base folder again.
                File.WriteAllText(Safe(staging, "update-manifest.json"), manifestText, Utf8); File.WriteAllText(Safe(staging, ".atlas-origin.json"), Json().Serialize(new { root = BaseRoot }), Utf8);
                cancel.ThrowIfCancellationRequested(); requireIdle();
                // An exclusive handle on session.lock fails while any SessionLease is held, so a
                // running session blocks activation with an error instead of having its files
                // switched.
                using (FileStream integrationLock = File.Open(Safe(Cache, "session.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                    if (fault != null) fault("before-integration");
                    // integration receives the staged folder and returns the action that undoes
                    // its changes; the catch block below runs it if anything later fails.
                    if (integration != null) rollbackIntegration = integration(staging); if (fault != null) fault("before-activation"); requireIdle();
                    // Rewriting the pointer is the activation step; a later run of the constructor
                    // selects this generation from it.
                    Atomic(current, Json().Serialize(new Pointer { directory = relative, manifest = release.manifest })); activated = true; if (fault != null) fault("after-activation");
                    ActiveRoot = staging; Installed = validated;
                }
            }
            Report(progress, "current", 100, "Update complete. " + (Product == "atlas" ? "Click Start ATLAS when ready." : "Click Connect when ready."), 0, 0);
            // Deleting the journal after success keeps the constructor's recovery from undoing the
            // integration of a completed update.
            var pending = Safe(Cache, "pending-integration.dat"); if (File.Exists(pending)) File.Delete(pending);
        }
        catch {
            // The pointer is restored only if it was actually rewritten.
            if (activated) {
                if (oldPointer == null) File.Delete(current); else Atomic(current, oldPointer);
            }
            if (rollbackIntegration != null) rollbackIntegration();
            throw;
        }
    }

    /// <summary>
    /// Overwrites each destination with the text of its source file and returns an action that
    /// restores the earlier contents in reverse order. If a write fails partway, the files already
    /// touched are restored before rethrowing.
    /// </summary>
    internal static Action ReplaceIntegration(Dictionary<string, string> replacements) {
        var originals = new Dictionary<string, byte[]>(); var touched = new List<string>();
        // A destination that did not exist beforehand is deleted on rollback rather than restored.
        Action rollback = () => { foreach (var path in touched.AsEnumerable().Reverse()) { if (originals[path] == null) { if (File.Exists(path)) File.Delete(path); } else Atomic(path, Utf8.GetString(originals[path])); } };
        try { foreach (var replacement in replacements) { PlainDirectory(replacement.Key); originals[replacement.Key] = File.Exists(replacement.Key) ? File.ReadAllBytes(replacement.Key) : null; touched.Add(replacement.Key); Atomic(replacement.Key, File.ReadAllText(replacement.Value, Utf8)); } return rollback; }
        catch { rollback(); throw; }
    }
    /// <summary>
    /// Writes integration content to the allowed destinations after first saving a recovery
    /// journal. Returns an action that undoes the writes and removes the journal.
    /// </summary>
    internal Action Integrate(Dictionary<string, string> contents, string staged) {
        var journal = Safe(Cache, "pending-integration.dat");
        // The journal records the hash of the staged inventory, which RecoverIntegration compares
        // against the active generation to tell whether activation happened.
        var entry = new Journal { manifest = Hash(Safe(staged, "update-manifest.json")), before = new Dictionary<string, string>(), after = new Dictionary<string, string>() };
        foreach (var item in contents) { ValidateIntegrationPath(item.Key); PlainDirectory(item.Key); entry.before[item.Key] = File.Exists(item.Key) ? Convert.ToBase64String(File.ReadAllBytes(item.Key)) : null; entry.after[item.Key] = Digest(Utf8.GetBytes(item.Value)); }
        // The journal is encrypted for the current user, with the base path as extra entropy, so
        // it only decrypts for the same user and the same base folder.
        var protectedBytes = ProtectedData.Protect(Utf8.GetBytes(Json().Serialize(entry)), Utf8.GetBytes(BaseRoot), DataProtectionScope.CurrentUser);
        // The journal is on disk before any destination changes, so a crash during the writes can
        // be undone by the next constructor.
        var temporary = journal + ".tmp"; File.WriteAllBytes(temporary, protectedBytes); if (File.Exists(journal)) File.Replace(temporary, journal, null); else File.Move(temporary, journal);
        try { foreach (var item in contents) Atomic(item.Key, item.Value); }
        catch { RestoreJournal(entry); File.Delete(journal); throw; }
        return () => { RestoreJournal(entry); if (File.Exists(journal)) File.Delete(journal); };
    }
    /// <summary>
    /// Accepts one of four fixed script paths under the user's Saved Games folder, the radio
    /// product's bridge runtime file in the base folder, or in fixture mode any path under the base
    /// folder.
    /// </summary>
    private void ValidateIntegrationPath(string path) {
        var full = Path.GetFullPath(path);
        var saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Saved Games").TrimEnd('\\') + "\\";
        bool dcs = full.StartsWith(saved, StringComparison.OrdinalIgnoreCase) && new[] { "Scripts\\ATLAS\\mission_snapshot.lua", "Scripts\\Hooks\\atlas_server_hook.lua", "Scripts\\ATLAS\\telemetry_targets.lua", "Scripts\\ATLAS\\atlas_export.lua" }.Any(s => full.EndsWith("\\" + s, StringComparison.OrdinalIgnoreCase));
        bool bridge = Product == "radio" && full.Equals(Path.Combine(BaseRoot, "bridge-runtime.txt"), StringComparison.OrdinalIgnoreCase);
        // Anything else throws, including a path read from a restored journal.
        if (!dcs && !bridge && !(fixture && full.StartsWith(BaseRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Unrecognized DCS integration destination.");
    }
    /// <summary>
    /// Restores each journal destination, but first refuses if its current content matches neither
    /// the written version nor the original, so later edits are not overwritten.
    /// </summary>
    private void RestoreJournal(Journal entry) {
        // Paths from the journal are validated again because the journal is read back from disk.
        foreach (var item in entry.before) { ValidateIntegrationPath(item.Key); PlainDirectory(item.Key); var before = item.Value == null ? null : Convert.FromBase64String(item.Value); if (File.Exists(item.Key)) { var current = Hash(item.Key); if (current != entry.after[item.Key] && (before == null || current != Digest(before))) throw new IOException("An integration file was edited after the interrupted update. Its recovery backup was preserved."); } if (before == null) { if (File.Exists(item.Key)) File.Delete(item.Key); } else Atomic(item.Key, Utf8.GetString(before)); }
    }
    /// <summary>
    /// Replays an interrupted integration when the constructor runs. If the journal's inventory
    /// hash matches the active generation, the update was activated and its integration stays;
    /// otherwise the original files are restored. Either way, the journal is deleted afterwards.
    /// </summary>
    private void RecoverIntegration() {
        var path = Safe(Cache, "pending-integration.dat"); if (!File.Exists(path)) return; if (new FileInfo(path).Length > 4000000) throw new InvalidDataException("Invalid update recovery journal.");
        // Decryption needs the same user and the same base path as Integrate used.
        var decrypted = ProtectedData.Unprotect(File.ReadAllBytes(path), Utf8.GetBytes(BaseRoot), DataProtectionScope.CurrentUser);
        var entry = Json().Deserialize<Journal>(Utf8.GetString(decrypted)); if (entry == null || entry.before == null || entry.after == null || entry.before.Count > 32 || !Regex.IsMatch(entry.manifest ?? "", "^[a-f0-9]{64}$")) throw new InvalidDataException("Invalid update recovery journal.");
        // A journal with no activated generation is undone only when the two listed processes are
        // not running; RequireDcsStopped throws otherwise, which leaves the journal for a later
        // run.
        bool activated = ActiveRoot != BaseRoot && Hash(Safe(ActiveRoot, "update-manifest.json")) == entry.manifest; if (!activated) { RequireDcsStopped(); RestoreJournal(entry); } File.Delete(path);
    }
}
