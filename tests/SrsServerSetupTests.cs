/*
 * Tests the SRS server setup against throwaway files under the temp folder. The first edits a
 * hand-written server.cfg for single-player and then multiplayer, reading the port back in
 * between. The second builds an install folder and a data folder with marker server executables,
 * migrates the legacy copy, and checks the update flag before and after installing. Both tests
 * delete their files in finally, so a failed assertion leaves nothing behind.
 */
using System;
using System.IO;
using AtlasDesktop;
using Xunit;

// Launch SRS Server: the session type written into SRS's server.cfg, and the address's port read back from it.
public sealed class SrsServerSetupTests {
    [Fact]
    public void SinglePlayerTurnsCoalitionSecurityOffMultiplayerBackOnAndThePortIsKept() {
        var config = Path.Combine(Path.GetTempPath(), "atlas-srs-" + Guid.NewGuid().ToString("N") + ".cfg");
        try {
            // The input lacks SPECTATORS_AUDIO_DISABLED and EXTERNAL_AWACS_MODE, so the check
            // below proves that ApplyMode writes those keys itself, with CRLF line endings.
            File.WriteAllText(config, "[General Settings]\r\nCOALITION_AUDIO_SECURITY=True\r\nALLOW_RADIO_ENCRYPTION=False\r\n[Server Settings]\r\nSERVER_PORT=5010\r\n");
            SrsServerSetup.ApplyMode(config, "SINGLE_PLAYER");
            var text = File.ReadAllText(config);
            foreach (var line in new[] { "COALITION_AUDIO_SECURITY=False", "SPECTATORS_AUDIO_DISABLED=False", "EXTERNAL_AWACS_MODE=True", "ALLOW_RADIO_ENCRYPTION=False" }) Assert.Contains(line + "\r\n", text);
            Assert.Equal(5010, SrsServerSetup.ServerPort(config));
            SrsServerSetup.ApplyMode(config, "MULTIPLAYER");
            text = File.ReadAllText(config);
            // Checking for both strings proves that the single-player value was replaced rather
            // than left beside the new one.
            Assert.Contains("COALITION_AUDIO_SECURITY=True\r\n", text); Assert.DoesNotContain("COALITION_AUDIO_SECURITY=False", text);
        } finally { File.Delete(config); }
    }

    // Local SRS: a server moved over from the legacy runtime folder is older than the bundled one, so it still needs the update.
    [Fact]
    public void AMigratedLegacyServerStillNeedsTheBundledUpdate() {
        var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "atlas-srs-" + Guid.NewGuid().ToString("N"))).FullName;
        try {
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "install", "srs")).FullName, "SRS-Server.exe"), "bundled");
            // The two copies hold different text, so the migrated legacy server cannot match the
            // bundled one.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "data", "runtime", "srs-server")).FullName, "SRS-Server.exe"), "legacy");
            var installer = new SrsInstaller(Path.Combine(root, "install"), Path.Combine(root, "data"));
            installer.MigrateLegacyRuntime();
            Assert.True(File.Exists(Path.Combine(root, "data", "srs-server", "SRS-Server.exe")));
            Assert.True(installer.UpdateNeeded());
            installer.Install("");
            Assert.False(installer.UpdateNeeded());
        } finally { Directory.Delete(root, true); }
    }
}
