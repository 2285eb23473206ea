/*
 * Runs IntegratedUpdate end to end against an HttpListener feed on a free loopback port, an app
 * folder holding build 2721 and a fresh 2048-bit RSA key whose public half is given to the
 * updater. Publish builds a signed build-2722 package and feed and puts them in the served table,
 * which Serve answers by path. Apply passes in the progress, idle-check and integration callbacks.
 * The tests check three things: a good package is staged, activated and still installed after
 * reopening; a foreign signature or a wrong package hash is refused without changing the install;
 * and a fault after activation rolls everything back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

// Job 11: the updater, through IntegratedUpdate's fixture constructor, a test key and a loopback feed served here.
public sealed class IntegratedUpdateTests : IDisposable {
    readonly string dir = Path.Combine(Path.GetTempPath(), "atlas-update-" + Guid.NewGuid().ToString("N"));
    readonly RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048);
    readonly HttpListener listener = new HttpListener();
    readonly Dictionary<string, byte[]> served = new Dictionary<string, byte[]>();
    readonly List<string> stages = new List<string>();
    readonly string url;
    string App => Path.Combine(dir, "app");
    string Hook => Path.Combine(App, "hook.lua");

    public IntegratedUpdateTests() {
        // Binding to port 0 lets the system choose a free port; the probe is stopped so that the
        // HttpListener can take the port.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/"; probe.Stop();
        // Serve runs in the background until Dispose closes the listener, which makes
        // GetContextAsync throw and ends the loop.
        listener.Prefixes.Add(url); listener.Start(); Task.Run(Serve);
        // The installed app is build 2721: its exe text, a hook file and a signed manifest whose
        // hash matches that text.
        Directory.CreateDirectory(App); File.WriteAllText(Path.Combine(App, "ATLAS.exe"), "build 2721"); File.WriteAllText(Hook, "hook 2721");
        File.WriteAllText(Path.Combine(App, "update-manifest.json"), Manifest(2721, "build 2721"));
    }
    public void Dispose() { listener.Close(); key.Dispose(); Directory.Delete(dir, true); }

    async Task Serve() {
        while (true) {
            HttpListenerContext c; try { c = await listener.GetContextAsync(); } catch { return; }
            // served is locked because Publish may replace entries while requests are being
            // answered; an unknown path leaves body null.
            byte[] body; lock (served) served.TryGetValue(c.Request.Url.AbsolutePath, out body);
            // Unknown paths get a 404 with an empty body.
            c.Response.StatusCode = body == null ? 404 : 200; body = body ?? new byte[0];
            c.Response.ContentLength64 = body.Length; c.Response.OutputStream.Write(body, 0, body.Length); c.Response.Close();
        }
    }
    /// <summary>
    /// Produces the signed envelope: the JSON payload as base64, plus an RSA SHA-256 signature over
    /// those same bytes, made with the test key unless another signer is given.
    /// </summary>
    string Sign(object value, RSACryptoServiceProvider signer = null) {
        var payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value));
        return new JavaScriptSerializer().Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String((signer ?? key).SignData(payload, "SHA256")) });
    }
    /// <summary>
    /// Lowercase hex with the dashes removed, 64 characters for SHA-256.
    /// </summary>
    static string Sha(byte[] data) { using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// bytes takes the string length, which equals the UTF-8 byte count only for ASCII text such as
    /// these build strings.
    /// </summary>
    string Manifest(int build, string exe) => Sign(new { schema = 1, build, product = "atlas", baseline = "test27.21", version = "27." + build, files = new Dictionary<string, object> { { "ATLAS.exe", new { sha256 = Sha(Encoding.UTF8.GetBytes(exe)), bytes = exe.Length } } } });

    // Serves build 2722 as a zip (signed inventory + files/) and a feed naming it.
    void Publish(RSACryptoServiceProvider signer = null, string sha = null) {
        // The archive is created with leaveOpen true, so the MemoryStream can still be read after
        // the archive is disposed.
        var manifest = Manifest(2722, "build 2722"); var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true)) foreach (var entry in new[] { ("update-manifest.json", manifest), ("files/ATLAS.exe", "build 2722") })
            using (var writer = new StreamWriter(archive.CreateEntry(entry.Item1).Open(), new UTF8Encoding(false))) writer.Write(entry.Item2);
        // The release carries the zip's hash, which the sha argument can override to force a
        // mismatch, and the manifest's own hash, tying feed, zip and inventory together.
        var release = new { product = "atlas", baseline = "test27.21", version = "27.2722", build = 2722, url = url + "u.zip", sha256 = sha ?? Sha(zip.ToArray()), bytes = zip.Length, manifest = Sha(Encoding.UTF8.GetBytes(manifest)) };
        // Only the feed uses the optional signer; the manifest inside the zip is always signed
        // with the test key.
        lock (served) { served["/u.zip"] = zip.ToArray(); served["/feed"] = Encoding.UTF8.GetBytes(Sign(new { schema = 1, channel = "stable", products = new Dictionary<string, object> { { "atlas", release } } }, signer)); }
    }
    /// <summary>
    /// Each call builds a new updater over the same app and cache folders, and the tests use it to
    /// see what persisted.
    /// </summary>
    IntegratedUpdate Updater() => new IntegratedUpdate("atlas", App, key.ToXmlString(false), new Uri(url + "feed"), Path.Combine(dir, "cache"), true);
    // As the control window runs it: progress callback, idle check, DCS integration through Integrate.
    Task Apply(IntegratedUpdate update, IntegratedUpdate.Release release, Action<string> fault = null) =>
        update.Apply(release, p => stages.Add(p.stage), IntegratedUpdate.RequireDcsStopped, staged => update.Integrate(new Dictionary<string, string> { { Hook, "hook " + release.build } }, staged), CancellationToken.None, fault);

    [Fact]
    public async Task CheckFindsNewerBuildAndApplyStagesAndActivatesIt() {
        Publish(); var update = Updater();
        var release = await update.Check(CancellationToken.None);
        Assert.Equal(2722, release.build);
        await Apply(update, release);
        // Distinct collapses repeated progress reports, leaving the four stages in their
        // first-seen order.
        Assert.Equal(new[] { "downloading", "verifying", "applying", "current" }, stages.Distinct());
        var reopened = Updater();
        // The active root moves from the original app folder to the staged copy.
        Assert.Equal(2722, reopened.Installed.build); Assert.NotEqual(App, reopened.ActiveRoot);
        Assert.Equal("build 2722", File.ReadAllText(Path.Combine(reopened.ActiveRoot, "ATLAS.exe")));
        Assert.Equal("hook 2722", File.ReadAllText(Hook));
        // With 2722 installed, the feed offers nothing newer, so Check returns null.
        Assert.Null(await reopened.Check(CancellationToken.None));
    }

    [Fact]
    public async Task BadSignatureAndBadHashAreRefused() {
        // A feed signed by an unrelated key must fail as early as Check.
        using (var stranger = new RSACryptoServiceProvider(2048)) Publish(stranger);
        var update = Updater();
        Assert.Equal("Update signature verification failed.", (await Assert.ThrowsAsync<InvalidDataException>(() => update.Check(CancellationToken.None))).Message);
        // The republished feed names a package hash that does not match the zip, so Check passes
        // and verification in Apply fails.
        Publish(sha: new string('0', 64));
        var release = await update.Check(CancellationToken.None);
        Assert.StartsWith("Update verification failed.", (await Assert.ThrowsAsync<InvalidDataException>(() => Apply(update, release))).Message);
        // After the refusal, a fresh updater still reports 2721 and the hook is untouched.
        Assert.Equal(2721, Updater().Installed.build); Assert.Equal("hook 2721", File.ReadAllText(Hook));
    }

    [Fact]
    public async Task FaultAfterIntegrationRollsBack() {
        Publish(); var update = Updater(); var release = await update.Check(CancellationToken.None);
        // The fault callback throws at the after-activation stage, after the hook was rewritten
        // and the new root activated.
        await Assert.ThrowsAsync<IOException>(() => Apply(update, release, stage => { if (stage == "after-activation") throw new IOException("power lost"); }));
        Assert.Equal("hook 2721", File.ReadAllText(Hook));
        // Rollback must restore the hook text, the installed build and the original app folder as
        // the active root.
        var reopened = Updater(); Assert.Equal(2721, reopened.Installed.build); Assert.Equal(App, reopened.ActiveRoot);
    }
}
