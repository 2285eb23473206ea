/*
 * Exercises InstanceStore in a fresh temporary folder set through ATLAS_DATA_DIR, with
 * ATLAS_UI_SELF_TEST set, covering port allocation, renaming, deletion and refusal while an
 * instance is locked. The constructor sets both variables before building the store from
 * InstanceStore.DataRoot, so the store opens inside the test's folder. Dispose clears both
 * variables and deletes the folder. The collection attribute keeps these tests from running in
 * parallel with others that change the same process-wide variables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using AtlasDesktop;
using Xunit;

// The Control Center's instances, in a temporary data root set as the program's isolated mode sets it (ATLAS_DATA_DIR).
[Collection("ATLAS_UI_SELF_TEST")]
public sealed class InstanceStoreTests : IDisposable {
    /// <summary>
    /// A new GUID for each test instance keeps runs from sharing instance folders.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "atlas-store-" + Guid.NewGuid().ToString("N"));
    readonly InstanceStore store;
    public InstanceStoreTests() {
        Environment.SetEnvironmentVariable("ATLAS_UI_SELF_TEST", "1"); Environment.SetEnvironmentVariable("ATLAS_DATA_DIR", dir);
        store = new InstanceStore(InstanceStore.DataRoot);
    }
    public void Dispose() { Environment.SetEnvironmentVariable("ATLAS_UI_SELF_TEST", null); Environment.SetEnvironmentVariable("ATLAS_DATA_DIR", null); Directory.Delete(dir, true); }
    /// <summary>
    /// The three port settings each instance must own.
    /// </summary>
    static readonly string[] Keys = { "telemetryPort", "radioPort", "mapPort" };

    [Fact]
    public void EnsureAndCreateGiveEachInstanceItsOwnFreePorts() {
        // Holding 9098 forces the store to pick another radio port. If another process already
        // holds the port, the SocketException is swallowed, since the port is busy either way.
        var busy = new TcpListener(IPAddress.Loopback, 9098); try { busy.Start(); } catch (SocketException) { } // the default radio port, taken
        try {
            // After Ensure, two Create calls give instance-2 and instance-3.
            store.Ensure("default"); var ids = new[] { "default", store.Create("default"), store.Create("default") };
            Assert.Equal(new[] { "default", "instance-2", "instance-3" }, store.Ids());
            // 3 instances times 3 keys give 9 ports, which must all differ, and none may be 0 or
            // the held 9098.
            var ports = ids.SelectMany(id => Keys.Select(key => InstanceStore.Port(store.Read(id), key, 0))).ToList();
            Assert.Equal(9, ports.Distinct().Count()); Assert.DoesNotContain(0, ports); Assert.DoesNotContain(9098, ports);
        } finally { busy.Stop(); }
    }

    [Fact]
    public void RenameKeepsTheTrimmedNameAndRefusesAnEmptyOne() {
        string id = store.Create("default");
        store.Rename(id, "  Carrier ops  ");
        // A second InstanceStore over the same folder reads the name, so the trimmed name must
        // have been written to disk.
        Assert.Equal("Carrier ops", new InstanceStore(dir).Name(id));
        // A whitespace-only name throws and leaves the earlier name in place.
        Assert.Throws<InvalidDataException>(() => store.Rename(id, "   "));
        Assert.Equal("Carrier ops", store.Name(id));
    }

    [Fact]
    public void DeleteKeepsTheProfileAndClearsItsTelemetryTargets() {
        string id = store.Create("default"), profile = Path.Combine(dir, "Saved Games", "DCS"), targets = Path.Combine(profile, "Scripts", "ATLAS", "telemetry-targets.json");
        var settings = store.Read(id); settings["dcsProfile"] = profile; store.Save(id, settings);
        Directory.CreateDirectory(Path.GetDirectoryName(targets));
        // The targets file lists default and the new instance under instances, and the new
        // instance under coalition_workers; deletion must remove only the new instance's entries.
        File.WriteAllText(targets, "{\"instances\":{\"default\":9087,\"" + id + "\":" + settings["telemetryPort"] + "},\"coalition_workers\":{\"" + id + "\":\"BLUE\"}}");
        store.DeleteInstance(id);
        Assert.Equal(new[] { "default" }, store.Ids());
        // The instance's settings file must be gone, while the profile folder named in dcsProfile
        // remains.
        Assert.False(File.Exists(Path.Combine(store.Folder(id), "desktop-settings.json")));
        var left = new JavaScriptSerializer().Deserialize<Dictionary<string, Dictionary<string, object>>>(File.ReadAllText(targets));
        Assert.Equal(new[] { "default" }, left["instances"].Keys); Assert.Empty(left["coalition_workers"]);
    }

    [Fact]
    public void AnActiveInstanceRefusesDeletion() {
        string id = store.Create("default");
        // An exclusive lock on runtime.lock makes the instance count as active, and deletion must
        // throw an IOException or a subclass while the handle is open.
        using (File.Open(Path.Combine(store.Folder(id), "runtime.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) { // as its running ControlWindow holds it
            Assert.True(store.ExternalActive(id));
            Assert.ThrowsAny<IOException>(() => store.DeleteInstance(id));
        }
        // After the handle closes, the instance is still listed under its default name, Instance
        // 2.
        Assert.Contains(id, store.Ids()); Assert.Equal("Instance 2", store.Name(id));
    }
}
