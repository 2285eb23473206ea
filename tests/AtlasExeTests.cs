/*
 * Runs the built ATLAS.exe as a child process and checks how it refuses to start. With no
 * arguments or an unknown mode it must show a message titled ATLAS, which Run.Dismiss closes, and
 * exit with 1. With --verify-private-ifr it must exit with 2 and name update-manifest.json on
 * standard error.
 */
using System.IO;
using Xunit;

// Jobs 2 and 3: ATLAS.exe, run as a user runs it, stops at the signed-build gate on a machine without the signed build.
[Collection("Display")]
public class AtlasExeTests
{
    static readonly string Exe = Path.Combine(Run.Bin, "ATLAS.exe");

    [Fact]
    public void TheGateRefusesInItsMessageBoxOrOnStandardError()
    {
        foreach (var arguments in new[] { "", "--no-such-mode" })
            using (var atlas = Run.Program(Exe, arguments, Path.Combine(Path.GetTempPath(), "unused-browser.log")))
            {
                try
                {
                    Assert.True(Run.Dismiss("ATLAS", 30), "no ATLAS message for '" + arguments + "'");
                    Assert.True(atlas.WaitForExit(10000));
                    Assert.Equal(1, atlas.ExitCode);
                }
                finally { if (!atlas.HasExited) atlas.Kill(); }
            }
        using (var verify = Run.Program(Exe, "--verify-private-ifr", Path.Combine(Path.GetTempPath(), "unused-browser.log")))
        {
            // Standard error is read to the end before waiting, so a full pipe cannot keep the
            // child from exiting.
            string refusal = verify.StandardError.ReadToEnd();
            Assert.True(verify.WaitForExit(30000));
            Assert.Equal(2, verify.ExitCode);
            Assert.Contains("update-manifest.json", refusal);
        }
    }
}
