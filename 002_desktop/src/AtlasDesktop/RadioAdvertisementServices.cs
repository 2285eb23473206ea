/*
 * Works out the host:port that the radio service advertises and saves it in a file under a root
 * folder. Endpoint keeps the host from the saved value, or falls back to srs when nothing is
 * saved, and swaps in the instance port. Sync reads the file, calls Endpoint, and rewrites the
 * file through a temporary copy only when the result differs. SelfTest runs only in test mode. It
 * checks both methods against fixed cases and a fixture folder, then writes a JSON proof.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
namespace AtlasDesktop {
    internal static class RadioAdvertisement {
        internal static string Endpoint(string previous, string srs, int port) {
            // The port is validated first, so a bad port throws even when nothing would be
            // written.
            if (port < 1024 || port > 65535) throw new InvalidDataException("Invalid instance Radio port.");
            // With no saved value and port 9098, Endpoint returns null and Sync leaves the file
            // absent.
            if (string.IsNullOrWhiteSpace(previous) && port == 9098) return null;
            string public_value = string.IsNullOrWhiteSpace(previous) ? srs : previous.Trim();
            Match match = Regex.Match(public_value, @"^([A-Za-z0-9][A-Za-z0-9.\-]*):([0-9]{1,5})$");
            int public_port;
            if (!match.Success || !int.TryParse(match.Groups[2].Value, out public_port) || public_port < 1 || public_port > 65535)
                throw new InvalidDataException("Invalid Radio connection address. Review Player radio onboarding settings.");
            return match.Groups[1].Value + ":" + port;
        }
        internal static void Sync(string root, string srs, int port) {
            string path = Path.Combine(root, "radio-public-address.txt");
            // The file is capped at 256 bytes before it is read.
            if (File.Exists(path) && new FileInfo(path).Length > 256) throw new InvalidDataException("Radio connection address is too long.");
            string before = File.Exists(path) ? File.ReadAllText(path) : null;
            string value = Endpoint(before, srs, port);
            // The comparison is against the raw file text, not the trimmed text. A file ending in
            // a newline is therefore rewritten even when the address is unchanged.
            if (value == null || value == before) return;
            Directory.CreateDirectory(root);
            // The temp file gets a unique name in the same folder. The finally block deletes it if
            // the write or swap fails.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllText(temp, value, new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        internal static void SelfTest(string proof) {
            if (Environment.GetEnvironmentVariable("ATLAS_UI_SELF_TEST") != "1") throw new InvalidOperationException("Use isolated test mode.");
            if (Endpoint("atlas.example.test:9098", "127.0.0.1:5002", 9103) != "atlas.example.test:9103" ||
                Endpoint(null, "127.0.0.1:5002", 9103) != "127.0.0.1:9103" ||
                Endpoint(null, "127.0.0.1:5002", 9098) != null ||
                Endpoint("atlas.example.test:9103", "127.0.0.1:5002", 9104) != "atlas.example.test:9104")
                throw new Exception("Instance Radio advertisement mismatch.");
            string root = Path.Combine(Path.GetDirectoryName(proof), "radio-advertisement-fixture");
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "radio-public-address.txt"), "atlas.example.test:9098");
            // The second call should find the saved value already current and return without
            // writing.
            Sync(root, "127.0.0.1:5002", 9103);
            Sync(root, "127.0.0.1:5002", 9103);
            if (File.ReadAllText(Path.Combine(root, "radio-public-address.txt")) != "atlas.example.test:9103") throw new Exception("Advertisement not saved.");
            bool invalid = false; try { Endpoint("https://invalid/path", "127.0.0.1:5002", 9103); } catch (InvalidDataException) { invalid = true; }
            if (!invalid) throw new Exception("Invalid endpoint accepted.");
            // The proof is written only after every check above has passed.
            File.WriteAllText(proof, "{\"status\":\"PASS\",\"allocated_port\":true,\"stale_public_port_migrated\":true,\"hostname_preserved\":true,\"legacy_default_retained\":true,\"isolated_fixture\":true}");
        }
    }
}
