using System;
using System.IO;
using AtlasDesktop;
using Xunit;

// Runs alone, after the other collections: the variables these tests set are process-wide and programs started meanwhile would inherit them.
[CollectionDefinition("ATLAS_UI_SELF_TEST", DisableParallelization = true)]
public sealed class SelfTestCollection { }

// The program's own checks behind --self-test-*, which need ATLAS_UI_SELF_TEST=1 (process-wide: one collection, not in parallel).
[Collection("ATLAS_UI_SELF_TEST")]
public sealed class SelfTestModeTests : IDisposable {
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "atlas-selftest-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Set per test and cleared in Dispose, so the variable never outlives a test.
    /// </summary>
    public SelfTestModeTests() { Environment.SetEnvironmentVariable("ATLAS_UI_SELF_TEST", "1"); }
    public void Dispose() { Environment.SetEnvironmentVariable("ATLAS_UI_SELF_TEST", null); Directory.Delete(dir, true); }

    [Fact]
    public void RadioAdvertisementSelfTestPasses() {
        // The self-test writes its verdict to the given path.
        var proof = Path.Combine(dir, "proof.json"); RadioAdvertisement.SelfTest(proof); Assert.Contains("\"status\":\"PASS\"", File.ReadAllText(proof));
    }

    [Fact]
    public void CloudVoiceSettingsSelfTestPasses() {
        // This self-test writes its verdict beside the image, as proof + ".json".
        var proof = Path.Combine(dir, "speech.png"); CloudVoiceSettings.SelfTest(proof); Assert.Contains("\"status\":\"PASS\"", File.ReadAllText(proof + ".json"));
    }
}
