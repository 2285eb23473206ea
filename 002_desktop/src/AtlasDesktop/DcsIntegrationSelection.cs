/*
 * Decides whether a DCS Saved Games profile runs as a full client or a dedicated server, from a
 * stored setting or from which config file sits in the profile's Config folder. Choice reads and
 * validates the stored mode, Suggested infers one from files, and Resolve combines them and
 * confirms the matching file exists. SameProfile compares two profile paths.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace AtlasDesktop {
    internal static class DcsIntegrationSelection {
        internal static string Choice(Dictionary<string, object> settings) {
            // A missing key yields an empty string, which Resolve treats as no choice and replaces
            // with Suggested.
            if (!settings.ContainsKey("dcsIntegrationMode")) return "";
            // A non-string value becomes null here and so fails the check below.
            string value = settings["dcsIntegrationMode"] as string;
            if (value != "FullClient" && value != "Dedicated") throw new InvalidDataException("Choose Full client or Dedicated server for this instance.");
            return value;
        }
        internal static string Suggested(string profile) {
            // options.lua is tested first, so a profile holding both files is suggested as
            // FullClient, as is a blank profile or one with neither file.
            if (!string.IsNullOrWhiteSpace(profile)) { if (File.Exists(Path.Combine(profile, "Config", "options.lua"))) return "FullClient"; if (File.Exists(Path.Combine(profile, "Config", "serverSettings.lua"))) return "Dedicated"; }
            return "FullClient";
        }
        internal static string Resolve(string profile, string choice) {
            if (string.IsNullOrWhiteSpace(profile)) throw new InvalidDataException("Choose a DCS Saved Games profile in this instance first.");
            string fullProfile = Path.GetFullPath(profile.Trim());
            string mode = string.IsNullOrEmpty(choice) ? Suggested(fullProfile) : choice;
            if (mode != "FullClient" && mode != "Dedicated") throw new InvalidDataException("Choose Full client or Dedicated server for this instance.");
            string configFile = mode == "FullClient" ? "options.lua" : "serverSettings.lua";
            // A suggested mode is checked too: a profile with no Config files is suggested
            // FullClient, then rejected because options.lua is missing.
            if (!File.Exists(Path.Combine(fullProfile, "Config", configFile))) throw new InvalidDataException("The selected DCS profile has no " + configFile + " for " + (mode == "FullClient" ? "Full client" : "Dedicated server") + ". Choose the matching configured profile.");
            return mode;
        }
        internal static bool SameProfile(string a, string b) {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            // Trailing separators are trimmed so "C:\DCS\" and "c:\dcs" match under the
            // case-insensitive comparison below.
            string left = Path.GetFullPath(a.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string right = Path.GetFullPath(b.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }
}
