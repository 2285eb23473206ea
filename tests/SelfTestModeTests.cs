using System;
using System.IO;
using AtlasDesktop;
using Xunit;

// The program's own checks behind --self-test-*, which need ATLAS_UI_SELF_TEST=1 (process-wide: one collection, not in parallel).
[Collection("ATLAS_UI_SELF_TEST")]
public sealed class SelfTestModeTests {
    [Fact]
    public void RadioAdvertisementSelfTestPasses() {
        var dir = Path.Combine(Path.GetTempPath(), "atlas-radio-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("ATLAS_UI_SELF_TEST", "1");
        try { var proof = Path.Combine(dir, "proof.json"); RadioAdvertisement.SelfTest(proof); Assert.Contains("\"status\":\"PASS\"", File.ReadAllText(proof)); }
        finally { Environment.SetEnvironmentVariable("ATLAS_UI_SELF_TEST", null); Directory.Delete(dir, true); }
    }
}
