/*
 * Tests two carrier features against temporary folders. CarrierRecoveryHandoffTests builds a
 * stopped older session next to the current one: an owner proof whose key matches the profile's
 * recovery policy, settings naming the same profile and port, and an empty runtime.lock. It checks
 * that Acquire finds that session and that Commit replaces the policy and keeps a backup. It also
 * checks that Acquire refuses while the lock is held, while the callback reports another window,
 * or when the proof's key differs. NativeCarrierSettingsTests fills in the real dialog from a
 * timer and reads back the saved JSON or the status line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using AtlasDesktop;
using Xunit;

// Carrier recovery moving from an older ATLAS installation's session to this one, on the same DCS profile.
public sealed class CarrierRecoveryHandoffTests : IDisposable {
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, and Dispose
    /// deletes it.
    /// </summary>
    readonly string common = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "atlas-handoff-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Two dashless GUIDs make a 64-character hex key, the same length as the foreign key written
    /// in the refusal test.
    /// </summary>
    readonly string key = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
    readonly int port;
    string Current => Path.Combine(common, "ATLAS-Fly-Solo");
    string Old => Path.Combine(common, "ATLAS-Test26");
    string Profile => Path.Combine(common, "Saved Games DCS");
    string Policy => Path.Combine(Profile, "Scripts", "ATLAS", "carrier-recovery-policy.json");
    Dictionary<string, object> Previous => new Dictionary<string, object> { { "schema", "atlas.carrier.recovery-policy.v1" }, { "enabled", true }, { "key", key }, { "port", port }, { "owner", "default" } };

    // The old session, stopped: its owner proof, its settings on this profile and telemetry port, its runtime lock; the profile's policy names it.
    public CarrierRecoveryHandoffTests() {
        // Binding UDP to port 0 lets the system choose a free port; the socket closes at once and
        // only the number is kept.
        using (var probe = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0))) port = ((System.Net.IPEndPoint)probe.Client.LocalEndPoint).Port;
        foreach (var folder in new[] { Current, Old, Path.GetDirectoryName(Policy) }) Directory.CreateDirectory(folder);
        var json = new JavaScriptSerializer();
        File.WriteAllText(Path.Combine(Old, "carrier-recovery-owner.json"), json.Serialize(new { key }));
        File.WriteAllText(Path.Combine(Old, "desktop-settings.json"), json.Serialize(new { dcsProfile = Profile, boundProfile = Profile, telemetryPort = port }));
        File.WriteAllText(Path.Combine(Old, "runtime.lock"), "");
        File.WriteAllText(Policy, json.Serialize(Previous));
    }
    public void Dispose() { Directory.Delete(common, true); }
    CarrierRecoveryHandoff Acquire(bool launcherActive = false) => CarrierRecoveryHandoff.Acquire(common, Current, Profile, Policy, Previous, () => launcherActive);

    [Fact]
    public void TheOldOwnersProofHandsRecoveryOverAndCommitKeepsABackup() {
        string original = File.ReadAllText(Policy), backup;
        using (var handoff = Acquire()) {
            Assert.Equal(Old, handoff.SourceRoot);
            backup = handoff.Commit(new Dictionary<string, object> { { "schema", "atlas.carrier.recovery-policy.v1" }, { "enabled", true }, { "owner", "default" } });
        }
        // The backup holds the policy text exactly as it was before Commit.
        Assert.Equal(original, File.ReadAllText(backup));
        Assert.DoesNotContain(key, File.ReadAllText(Policy));
    }

    [Fact]
    public void RefusedWithoutTheOldOwnersProofOrWhileTheOldSessionRuns() {
        string original = File.ReadAllText(Policy);
        // Holding runtime.lock open with FileShare.None makes the old session look as if it is
        // still running.
        using (File.Open(Path.Combine(Old, "runtime.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.Contains("The old runtime is active", Assert.Throws<InvalidOperationException>(() => Acquire()).Message);
        Assert.Contains("Close the other ATLAS window", Assert.Throws<InvalidOperationException>(() => Acquire(true)).Message);
        File.WriteAllText(Path.Combine(Old, "carrier-recovery-owner.json"), "{\"key\":\"" + new string('a', 64) + "\"}"); // another session's proof
        // Once the proof's key no longer matches the policy, no older installation qualifies.
        Assert.Contains("A single verified older installation could not be found", Assert.Throws<InvalidOperationException>(() => Acquire()).Message);
        // None of the refused attempts changed the policy file.
        Assert.Equal(original, File.ReadAllText(Policy));
    }
}

// The carrier dialog's "Native airwing" settings: filled in and saved as a user does.
[Collection("Display")]
public sealed class NativeCarrierSettingsTests : IDisposable {
    readonly string dir = Path.Combine(Path.GetTempPath(), "atlas-airwing-" + Guid.NewGuid().ToString("N"));
    string Saved => Path.Combine(dir, "native-carrier-settings.json");
    public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

    // Opens the dialog as the carrier dialog's button does, types carrier, AI groups and tanker, presses Save; returns the status line.
    string Save(string carrier, string ai, string tanker) {
        // Show returns only after the dialog closes; the timer ticks on this thread during that
        // wait and fills in the dialog.
        string status = null; var timer = new Timer { Interval = 100 };
        timer.Tick += (s, e) => {
            // Polls every 100 ms until a form with the dialog's title is open.
            var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "ATLAS - Native airwing settings"); if (form == null) return;
            // Fields are found by position: the first three text boxes in the first control are
            // carrier, AI groups and tanker.
            timer.Stop(); var fields = form.Controls[0].Controls; var boxes = fields.OfType<TextBox>().ToArray();
            boxes[0].Text = carrier; boxes[1].Text = ai; boxes[2].Text = tanker;
            var buttons = fields.OfType<FlowLayoutPanel>().Last(); ((Button)buttons.Controls[0]).PerformClick(); // Save native settings
            status = fields[fields.GetChildIndex(buttons) - 1].Text; // the status line above the buttons
            // Closes the dialog if it is still shown, so Show returns.
            if (!form.IsDisposed && form.Visible) form.Close();
        };
        timer.Start(); NativeCarrierSettings.Show(null, dir); timer.Dispose();
        return status;
    }

    [Fact]
    public void SaveWritesTheAirwing() {
        // An empty status means the save went through; the CRLF-separated AI box becomes a
        // two-item array.
        Assert.Equal("", Save("CVN-71 Roosevelt", "VFA-31\r\nVFA-213", "Texaco 1"));
        var saved = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Saved));
        Assert.Equal("CVN-71 Roosevelt", saved["carrier_name"]); Assert.Equal(new object[] { "VFA-31", "VFA-213" }, saved["ai_groups"]);
        Assert.Equal("Texaco 1", saved["tanker_group"]); Assert.Equal(true, saved["enabled"]);
    }

    [Fact]
    public void SharedRolesAndOverlongNamesAreRefusedAndNothingIsSaved() {
        // Using the same group as both an AI group and the tanker is refused.
        Assert.Equal("Recovery AI, tanker and helicopter groups must have separate roles.", Save("CVN-71", "VFA-31\r\nTexaco 1", "Texaco 1"));
        // A 129-character name is one past the limit.
        Assert.StartsWith("Use DCS group/unit names of at most 128 characters", Save(new string('C', 129), "", ""));
        Assert.False(File.Exists(Saved));
    }
}
