/*
 * Builds a folder that claims a private experimental IFR build and carries a manifest signed by a
 * freshly made key. It then checks that PrivateIfrBootstrap.Enable throws the signature error and
 * that the three IFR variables end up unset, even though they were set beforehand. The finally
 * block clears the variables and removes the folder whatever the outcome.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// Main's first step: the private IFR gate refuses a build the vendor did not sign and leaves its variables unset.
[Collection("ATLAS_UI_SELF_TEST")] // sets process-wide variables
public sealed class PrivateIfrBootstrapTests {
    static readonly string[] Variables = { "ATLAS_ENABLE_EXPERIMENTAL_IFR", "ATLAS_EXPERIMENTAL_IFR_CATALOG", "ATLAS_EXPERIMENTAL_IFR_DYNAMIC" };

    [Fact]
    public void AnUnsignedFolderIsRefusedAndTheIfrVariablesStayUnset() {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "atlas-ifr-" + Guid.NewGuid().ToString("N"))).FullName;
        try {
            File.WriteAllText(Path.Combine(dir, "ATLAS.exe"), "build");
            // BUILD.json asks for IFR enabled and ready, so the refusal must come from the
            // manifest check.
            File.WriteAllText(Path.Combine(dir, "BUILD.json"), "{\"release_status\":\"PRIVATE_EXPERIMENTAL\",\"experimental_ifr\":{\"enabled\":true,\"ready\":true}}");
            // The payload follows the updater's manifest shape; bytes is 5, the length of the text
            // build.
            var payload = Encoding.UTF8.GetBytes("{\"schema\":1,\"build\":2722,\"product\":\"atlas\",\"baseline\":\"test27.21\",\"version\":\"27.2722\",\"files\":{\"ATLAS.exe\":{\"sha256\":\"" + new string('0', 64) + "\",\"bytes\":5}}}");
            using (var stranger = new RSACryptoServiceProvider(2048)) // a key other than the vendor's
                File.WriteAllText(Path.Combine(dir, "update-manifest.json"), "{\"payload\":\"" + Convert.ToBase64String(payload) + "\",\"signature\":\"" + Convert.ToBase64String(stranger.SignData(payload, "SHA256")) + "\"}");
            // The variables are set to 1 first, so the check that follows passes only if Enable
            // clears them.
            foreach (var name in Variables) Environment.SetEnvironmentVariable(name, "1"); // as a launcher might pass them on
            Assert.Equal("Update signature verification failed.", Assert.Throws<InvalidDataException>(() => PrivateIfrBootstrap.Enable(dir)).Message);
            foreach (var name in Variables) Assert.Null(Environment.GetEnvironmentVariable(name));
        } finally { foreach (var name in Variables) Environment.SetEnvironmentVariable(name, null); Directory.Delete(dir, true); }
    }
}
