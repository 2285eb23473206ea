/*
 * Finds and validates the newest installer release from a hosted releases API and its Atom feed.
 * Latest reads one page of the release list and keeps the highest non-draft supported release that
 * Parse accepts. It then scans the Atom feed for tags that may be newer and, if it finds one,
 * fetches that tag's release directly. Exact fetches one named tag, and every download goes
 * through ReadFeed, which caps the wait with BoundedFeed. Parse checks each asset's URL, sha256
 * digest and size, and Newer supplies the version ordering.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal static class ReleaseFeed {
    /// <summary>
    /// Version shape shared by tag checks, the Atom scan and patch names, for example 0.3.0-beta.7.
    /// It carries no "v" prefix or anchors, so callers add those.
    /// </summary>
    private static readonly string VersionPattern = @"0\.3\.0-(?:test|beta)\.\d+";

    /// <summary>
    /// WebClient whose requests time out after 15000 ms for both connecting and reading, and which
    /// does not follow redirects, so a response must come from the requested URL itself.
    /// </summary>
    private sealed class FeedClient : WebClient {
        protected override WebRequest GetWebRequest(Uri address) {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = 15000;
            HttpWebRequest http = request as HttpWebRequest;
            if (http != null) {
                http.ReadWriteTimeout = 15000;
                http.AllowAutoRedirect = false;
            }
            return request;
        }
    }

    /// <summary>
    /// Describes a release or a single asset. Hash holds the hex digest without its "sha256:"
    /// prefix, Parts holds installer pieces in number order, and Patches maps a from-version to its
    /// patch asset.
    /// </summary>
    internal sealed class Info {
        public string Version;
        public string Url;
        public string Hash;
        public string Name;
        public long Size;
        public Dictionary<string, Info> Patches = new Dictionary<string, Info>();
        public List<Info> Parts = new List<Info>();
    }

    /// <summary>
    /// Races the download against a delay. On timeout it calls abort and throws TimeoutException;
    /// otherwise it returns the download's result or rethrows the download's failure.
    /// </summary>
    internal static async Task<string> BoundedFeed(Task<string> download, Action abort, int timeout = 15000) {
        if (await Task.WhenAny(download, Task.Delay(timeout)) != download) {
            abort();
            // Observes the abandoned task's exception so a later fault is not left unobserved.
            GC.KeepAlive(download.ContinueWith(t => GC.KeepAlive(t.Exception), TaskContinuationOptions.OnlyOnFaulted));
            throw new TimeoutException("Official release feed did not respond in time.");
        }
        return await download;
    }

    private static Task<string> ReadFeed(FeedClient client, string url) {
        return BoundedFeed(client.DownloadStringTaskAsync(url), client.CancelAsync);
    }

    /// <summary>
    /// Accepts only "v" followed by the full pattern; a null tag is treated as empty and fails.
    /// </summary>
    private static bool SupportedTag(string tag) {
        return Regex.IsMatch(tag ?? "", "^v" + VersionPattern + "$");
    }

    internal static async Task<Info> Latest() {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        using (FeedClient client = new FeedClient()) {
            client.Headers[HttpRequestHeader.UserAgent] = "ATLAS-Update-Check";
            string releases = await ReadFeed(client, "https://api.github.com/repos/valnelin/ATLAS-Releases/releases?per_page=100");
            var serializer = new JavaScriptSerializer();
            ArrayList items = serializer.Deserialize<ArrayList>(releases);
            Info newest = null;
            foreach (Dictionary<string, object> item in items) {
                if ((bool)item["draft"]) continue;
                if (!SupportedTag((string)item["tag_name"])) continue;
                Info candidate;
                // Re-serializes the item so Parse validates it exactly as it would a
                // single-release response. A release that fails validation is skipped rather than
                // failing the whole check.
                try { candidate = Parse(serializer.Serialize(item)); } catch (Exception) { continue; }
                if (newest == null || Newer(candidate.Version, newest.Version)) newest = candidate;
            }
            client.Headers[HttpRequestHeader.UserAgent] = "ATLAS-Update-Check";
            string feed = "";
            // A failure to read the Atom feed is tolerated only when the API already yielded a
            // candidate.
            try { feed = await ReadFeed(client, "https://github.com/valnelin/ATLAS-Releases/releases.atom"); }
            catch (WebException) { if (newest == null) throw; }
            catch (TimeoutException) { if (newest == null) throw; }
            string best = newest == null ? null : newest.Version;
            // Atom entry ids end in the tag, so ".../v0.3.0-beta.12</id>" yields 0.3.0-beta.12.
            foreach (Match m in Regex.Matches(feed, @"Repository/\d+/v("+VersionPattern+@")</id>")) {
                string version = m.Groups[1].Value;
                if (best == null || Newer(version, best)) best = version;
            }
            // The tag is fetched only when the feed shows a version newer than every validated
            // one. Here Parse errors propagate instead of being skipped.
            if (best != null && (newest == null || Newer(best, newest.Version))) {
                client.Headers[HttpRequestHeader.UserAgent] = "ATLAS-Update-Check";
                newest = Parse(await ReadFeed(client, "https://api.github.com/repos/valnelin/ATLAS-Releases/releases/tags/v" + best));
            }
            if (newest == null) throw new Exception("No published ATLAS release is available.");
            return newest;
        }
    }

    internal static async Task<Info> Exact(string version) {
        // Validates before building the URL, so only supported version strings reach the request
        // path.
        if (!SupportedTag("v" + version)) throw new InvalidDataException("Unsupported update version.");
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        using (FeedClient client = new FeedClient()) {
            client.Headers[HttpRequestHeader.UserAgent] = "ATLAS-Update-Check";
            return Parse(await ReadFeed(client, "https://api.github.com/repos/valnelin/ATLAS-Releases/releases/tags/v" + version));
        }
    }

    internal static Info Parse(string json) {
        var serializer = new JavaScriptSerializer();
        var release = serializer.Deserialize<Dictionary<string, object>>(json);
        if ((bool)release["draft"]) throw new Exception("Release is not published.");
        string tag = (string)release["tag_name"];
        if (!SupportedTag(tag)) throw new Exception("Unsupported release version.");
        ArrayList assets = (ArrayList)release["assets"];
        foreach (Dictionary<string, object> asset in assets) {
            if ((string)asset["name"] != "ATLAS-Setup.exe") continue;
            string url = (string)asset["browser_download_url"];
            string digest = asset.ContainsKey("digest") ? asset["digest"] as string : null;
            long declaredSize = Convert.ToInt64(asset["size"]);
            // The URL must equal the repository download path for this exact tag, the digest must
            // be lowercase sha256 hex, and the size must be positive and within the cap. Any
            // mismatch rejects the whole release.
            if (url != "https://github.com/valnelin/ATLAS-Releases/releases/download/" + tag + "/ATLAS-Setup.exe" ||
                digest == null || !Regex.IsMatch(digest, "^sha256:[a-f0-9]{64}$") || declaredSize <= 0 || declaredSize > 4000000000L)
                throw new Exception("Release verification metadata is missing or invalid.");
            // Substring(1) drops the tag's "v" and Substring(7) drops "sha256:".
            Info info = new Info { Version = tag.Substring(1), Url = url, Hash = digest.Substring(7), Size = declaredSize, Name = "ATLAS-Setup.exe" };
            // Sorted by part number so the continuity check below walks the parts in order.
            SortedDictionary<int, Info> parts = new SortedDictionary<int, Info>();
            foreach (Dictionary<string, object> candidate in assets) {
                string name = Convert.ToString(candidate["name"]);
                Match partMatch = Regex.Match(name, @"^ATLAS-Setup-(\d+)\.bin$");
                if (!partMatch.Success) continue;
                string candidateDigest = candidate.ContainsKey("digest") ? candidate["digest"] as string : null;
                string candidateUrl = Convert.ToString(candidate["browser_download_url"]);
                long candidateSize = Convert.ToInt64(candidate["size"]);
                int number = int.Parse(partMatch.Groups[1].Value);
                // A malformed or duplicate part rejects the whole release, whereas a bad patch is
                // only skipped.
                if (number < 1 || parts.ContainsKey(number) || candidateDigest == null || !Regex.IsMatch(candidateDigest, "^sha256:[a-f0-9]{64}$") ||
                    candidateSize <= 0 || candidateSize > 2000000000 || candidateUrl != "https://github.com/valnelin/ATLAS-Releases/releases/download/" + tag + "/" + name)
                    throw new Exception("Release installer-part metadata is missing or invalid.");
                parts[number] = new Info { Version = info.Version, Url = candidateUrl, Hash = candidateDigest.Substring(7), Size = candidateSize, Name = name };
            }
            // Part numbers must run 1, 2, 3 and so on with no gap. For example, parts 1 and 3 fail
            // at 3 because 2 was expected. With no parts, the list stays empty.
            int expected = 1;
            foreach (KeyValuePair<int, Info> part in parts) {
                if (part.Key != expected++) throw new Exception("Release installer parts are incomplete.");
                info.Parts.Add(part.Value);
            }
            // Patch names carry the version they upgrade from. Invalid patches are skipped, and a
            // patch must be smaller than the full installer.
            foreach (Dictionary<string, object> candidate in assets) {
                string name = Convert.ToString(candidate["name"]);
                Match m = Regex.Match(name, @"^ATLAS-Patch-from-("+VersionPattern+@")\.zip$");
                if (!m.Success) continue;
                string patchDigest = candidate.ContainsKey("digest") ? candidate["digest"] as string : null;
                string patchUrl = Convert.ToString(candidate["browser_download_url"]);
                long patchSize = Convert.ToInt64(candidate["size"]);
                if (patchDigest == null || !Regex.IsMatch(patchDigest, "^sha256:[a-f0-9]{64}$") || patchSize <= 0 || patchSize >= declaredSize || patchUrl != "https://github.com/valnelin/ATLAS-Releases/releases/download/" + tag + "/" + name) continue;
                info.Patches[m.Groups[1].Value] = new Info {
                    Version = info.Version,
                    Url = patchUrl,
                    Hash = patchDigest.Substring(7),
                    Size = patchSize,
                    Name = name
                };
            }
            return info;
        }
        // Reached only when no asset carries the full installer's name.
        throw new Exception("No full installer is available in this release.");
    }

    /// <summary>
    /// Any test build ranks below any beta, so test.9 is older than beta.1. Within one channel the
    /// number decides, so beta.10 is newer than beta.2. Equal or unmatched versions return false.
    /// </summary>
    internal static bool Newer(string available, string installed) {
        Match a = Regex.Match(available ?? "", @"^0\.3\.0-(test|beta)\.(\d+)$");
        Match i = Regex.Match(installed ?? "", @"^0\.3\.0-(test|beta)\.(\d+)$");
        if (!a.Success || !i.Success) return false;
        int rankA = a.Groups[1].Value == "beta" ? 1 : 0;
        int rankI = i.Groups[1].Value == "beta" ? 1 : 0;
        if (rankA != rankI) return rankA > rankI;
        return int.Parse(a.Groups[2].Value) > int.Parse(i.Groups[2].Value);
    }
}
