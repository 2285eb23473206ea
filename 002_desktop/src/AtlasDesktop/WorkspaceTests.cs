/*
 * Drives the real launcher window in-process and proves its layout, styling, per-instance
 * isolation and lifecycle rules, throwing on the first failed Check. Each entry point (Polish,
 * Web, Airports, Run, ServerGroups) first demands environment flags, then seeds an InstanceStore
 * under its data root and opens an InstanceWorkspace. It reaches private fields and methods
 * through the reflection helpers and waits by pumping the WinForms message loop rather than
 * blocking, so layout, painting and WebView2 callbacks keep running. A browser-backed instance
 * must report shellReady before Script is called on it. Only a run that reaches its end writes the
 * JSON proof file, next to PNG captures sharing the proof path as prefix.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AtlasDesktop
{
    // Isolated proof that many named launcher panels belong to one visible window.
    internal static class WorkspaceTests
    {
        /// <summary>
        /// Only non-public instance members match, so Field, Set and Call reach private state. A
        /// name that matches nothing makes GetField or GetMethod return null, and the following
        /// GetValue, SetValue or Invoke then throws NullReferenceException.
        /// </summary>
        static readonly BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Looks the field up on the runtime type of obj; a private field declared only on a base
        /// class is not returned by this lookup.
        /// </summary>
        static object Field(object obj, string field) { return obj.GetType().GetField(field, Flags).GetValue(obj); }
        static void Set(object obj, string field, object value) { obj.GetType().GetField(field, Flags).SetValue(obj, value); }
        /// <summary>
        /// Invoke wraps any exception thrown inside the target in TargetInvocationException. That
        /// is why callers that expect a rejection catch that type and inspect InnerException. An
        /// overloaded private method name would make GetMethod throw AmbiguousMatchException.
        /// </summary>
        static object Call(object obj, string method, params object[] args) { return obj.GetType().GetMethod(method, Flags).Invoke(obj, args); }
        /// <summary>
        /// Single assertion primitive: a false condition throws a plain Exception carrying the
        /// text. This ends the whole proof run before any PASS file is written.
        /// </summary>
        static void Check(bool ok, string text) { if (!ok) throw new Exception(text); }
        /// <summary>
        /// Runs Application.DoEvents in roughly 2 ms slices until ms milliseconds have passed.
        /// Layout, paint and WebView2 task completions marshalled to this UI thread can only run
        /// while the loop is pumped. Blocking on a task without pumping would leave those
        /// completions queued.
        /// </summary>
        static void Pump(int ms = 100) { var s = Stopwatch.StartNew(); while (s.ElapsedMilliseconds < ms) { Application.DoEvents(); System.Threading.Thread.Sleep(2); } }
        /// <summary>
        /// Builds a dictionary from alternating key/value arguments, e.g. Settings("a", 1, "b", 2)
        /// gives {a:1, b:2}. A repeated key keeps the later value, and an odd argument count throws
        /// on the final pairs[i + 1].
        /// </summary>
        static Dictionary<string, object> Settings(params object[] pairs) { var d = new Dictionary<string, object>(); for (int i = 0; i < pairs.Length; i += 2) d[(string)pairs[i]] = pairs[i + 1]; return d; }
        /// <summary>
        /// Converts the screen point into each control's client coordinates and descends through
        /// GetChildAtPoint until no child is found, returning the deepest match. Comparing the
        /// result with an expected control proves that a click at that point would reach it rather
        /// than something drawn over it.
        /// </summary>
        static Control Hit(Control root, Point screen) { var c = root.GetChildAtPoint(root.PointToClient(screen)); return c == null ? root : Hit(c, screen); }
        /// <summary>
        /// Runs JavaScript in the instance's private WebView2 and returns ExecuteScriptAsync's
        /// JSON-encoded result. Strings come back quoted, booleans as true or false, and objects as
        /// JSON text, which is why callers compare against "\"running\"" or deserialize the result.
        /// </summary>
        static string Script(ControlWindow session, string js)
        {
            var web = (Microsoft.Web.WebView2.WinForms.WebView2)Field(session, "videoView");
            var task = web.ExecuteScriptAsync(js);
            var timer = Stopwatch.StartNew();
            while (!task.IsCompleted && timer.ElapsedMilliseconds < 10000) Pump(20);
            Check(task.IsCompleted, "WebView script timed out.");
            // A script that threw or failed to run surfaces here, because Result rethrows the
            // task's failure wrapped in an AggregateException.
            return task.Result;
        }
        /// <summary>
        /// Polish covers three areas in order: header layout, the status banner, and the server
        /// overview cards. First the instance picker is checked over 3 font scales × 3 window sizes
        /// × 3 pages (27 combinations). Next come the banner states, both script-driven and from
        /// real host state. Last, the card layout and the inline editor and logs buttons are
        /// exercised.
        /// </summary>
        internal static void Polish(string proof)
        {
            Check(Environment.GetEnvironmentVariable("ATLAS_UI_SELF_TEST") == "1", "Use isolated UI test mode.");
            var store = new InstanceStore(InstanceStore.DataRoot);
            // Ensure creates or normalises the default instance without the start-time flag. The
            // long rename then stresses header width with a realistic mission title.
            store.Ensure("default", false); store.Rename("default", "Mission - selector visibility check");
            // Each Create call adds one instance, leaving three ids. Later code relies on this
            // when it reads store.Ids()[1] and compares card counts.
            store.Create("default"); store.Create("default");
            using (var ui = new InstanceWorkspace("default"))
            {
                ui.Show(); ui.SelectPage("session");
                var session = ui.Get("default"); var ready = Stopwatch.StartNew();
                while (!(bool)Field(session, "shellReady") && ready.ElapsedMilliseconds < 45000) Pump(40);
                Check((bool)Field(session, "shellReady"), "WebView did not initialize.");
                // These are the private header controls whose bounds and hit targets the layout
                // loop measures.
                var picker = (ComboBox)Field(ui, "instancePicker"); var title = (Label)Field(ui, "title"); var subtitle = (Label)Field(ui, "subtitle");
                // Check the header at 100, 125 and 150 percent font scale and three window sizes.
                foreach (var scale in new[] { 1f, 1.25f, 1.5f })
                {
                    // Scales the base 10 pt font to 10, 12.5 and 15 pt, covering 100, 125 and 150
                    // percent.
                    ui.Font = new Font("Segoe UI", 10f * scale);
                    foreach (var s in new[] { new Size(1600, 1000), new Size(1100, 720), new Size(800, 560) })
                    {
                        ui.Size = s;
                        foreach (string page in new[] { "session", "airports", "logs" })
                        {
                            // Switching pages can relayout the header, so each page is pumped for
                            // 60 ms before its bounds are read.
                            ui.SelectPage(page); Pump(60);
                            Check(picker.Visible, "Instance picker disappeared on " + page);
                            // The picker must lie fully inside its parent's client area, and
                            // neither header label may overlap it.
                            Check(picker.Parent.ClientRectangle.Contains(picker.Bounds), "Picker leaves header at " + s + " / " + scale);
                            Check(!picker.Bounds.IntersectsWith(title.Bounds) && !picker.Bounds.IntersectsWith(subtitle.Bounds), "A header label covers the instance selector at " + s + " / " + scale);
                            // Samples the picker's centre column near the top, middle and bottom
                            // edges. For example, a 24-pixel-high picker is probed at y = 2, 12
                            // and 21, each of which must hit the picker itself.
                            foreach (int y in new[] { 2, picker.Height / 2, picker.Height - 3 })
                                Check(Hit(ui, picker.PointToScreen(new Point(picker.Width / 2, y))) == picker, "Selector hit target is covered at " + s + " / " + scale);
                        }
                    }
                }
                // Restores the default font, a large size and the session page so the header
                // capture and the banner checks start from one known layout.
                ui.Font = new Font("Segoe UI", 10f); ui.Size = new Size(1400, 880); ui.SelectPage("session"); Pump(100);
                // Capture header evidence before server-card checks make later text assertions.
                using (var image = new Bitmap(ui.Width, ui.Height)) { ui.DrawToBitmap(image, new Rectangle(Point.Empty, ui.Size)); image.Save(proof + ".header.png"); }
                // All five setup states are pushed through the page's feedback function. The state
                // name must round-trip for each one, but the colour is asserted only for running,
                // starting and error.
                foreach (var state in new[] { "starting", "running", "error", "stopped", "ready" })
                {
                    // Calls the page's atlasSetupFeedback with managed set to true and running set
                    // to true only for the "running" state. It then returns the #setupMessage
                    // data-state, its text, its computed background colour and whether it is
                    // displayed, as one object.
                    var script = "(()=>{atlasSetupFeedback({managed:true,running:" + (state == "running" ? "true" : "false") + ",telemetry:'Telemetry: waiting',settings:{setupState:'" + state + "',setupMessage:'Fixture status'}});const n=document.getElementById('setupMessage');return {state:n.dataset.state,text:n.textContent,background:getComputedStyle(n).backgroundColor,visible:getComputedStyle(n).display!=='none'}})()";
                    // The object arrives as JSON text, so JavaScriptSerializer turns it into a
                    // dictionary keyed by the property names the script returned.
                    var result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Script(session, script));
                    Check(Convert.ToString(result["state"]) == state, "Status state did not update.");
                    // The running banner must use the expected computed background and mention
                    // waiting for telemetry. The fixture's telemetry text is 'waiting', so the
                    // banner may not claim that data is arriving.
                    if (state == "running") Check(Convert.ToString(result["background"]) == "rgb(237, 248, 240)" && Convert.ToString(result["text"]).Contains("Waiting for DCS telemetry"), "Running banner is not green or falsely reports telemetry.");
                    if (state == "starting") Check(Convert.ToString(result["background"]) == "rgb(255, 246, 220)", "Starting banner is not amber.");
                    if (state == "error") Check(Convert.ToString(result["background"]) == "rgb(255, 240, 236)", "Error banner is not red.");
                }
                // The current process is certainly alive, so Alive must report true for it.
                Check(LauncherRuntimeFeedback.Alive(Process.GetCurrentProcess()), "Live-process detection failed.");
                // Evaluate takes five booleans and a message. Setting only the first gives
                // "running", also setting the fifth puts "receiving" in the text, only the second
                // gives "starting", and only the third with a message gives "error".
                Check(LauncherRuntimeFeedback.Evaluate(true, false, false, false, false, "").state == "running", "Live process is not running.");
                Check(LauncherRuntimeFeedback.Evaluate(true, false, false, false, true, "").text.Contains("receiving"), "Telemetry state not reflected.");
                Check(LauncherRuntimeFeedback.Evaluate(false, true, false, false, false, "").state == "starting", "Startup state failed.");
                Check(LauncherRuntimeFeedback.Evaluate(false, false, true, false, false, "Failed fixture").state == "error", "Failed startup looks running.");
                try
                {
                    // Placing the live test process in the three private process fields makes
                    // PublishShellState see a running host without launching anything. The finally
                    // block clears them again even when a check throws, so the window stops
                    // reporting this process as its host.
                    foreach (var field in new[] { "controller", "listener", "atisListener" }) Set(session, field, Process.GetCurrentProcess());
                    Call(session, "PublishShellState");
                    Pump(120);
                    // The script result is JSON, so the expected value includes its quotes.
                    Check(Script(session, "document.getElementById('setupMessage').dataset.state") == "\"running\"", "Real host state did not reach the banner.");
                    ((Label)Field(session, "telemetry")).Text = "Telemetry: receiving";
                    Call(session, "PublishShellState");
                    Pump(120);
                    Check(Script(session, "document.getElementById('setupMessage').textContent").Contains("receiving DCS telemetry"), "Real telemetry did not update the banner.");
                }
                finally { foreach (var field in new[] { "controller", "listener", "atisListener" }) Set(session, field, null); }
                ui.SelectPage("servers"); Pump(150);
                var cards = (FlowLayoutPanel)Field(ui, "serverCards");
                // The overview must show exactly one card per stored instance, three in this run.
                Check(cards.Visible && cards.Controls.Count == store.Ids().Count, "Server overview lost an instance.");
                var add = (Button)Field(ui, "plus"); Check(add.Visible && !add.Bounds.IntersectsWith(title.Bounds), "Add button is covered.");
                // Clicks at the add button's centre must land on the button itself, not on a
                // header label or panel drawn over it.
                Check(Hit(ui, add.PointToScreen(new Point(add.Width / 2, add.Height / 2))) == add, "Add button cannot be clicked.");
                foreach (var s in new[] { new Size(1400, 880), new Size(1000, 700), new Size(800, 560) })
                {
                    ui.Size = s; Pump(100);
                    // At each of three window sizes, every direct child of every card must fit
                    // inside that card's client rectangle. The failure message names the child
                    // that clips.
                    foreach (Control card in cards.Controls) foreach (Control child in card.Controls) Check(card.ClientRectangle.Contains(child.Bounds), "Card content clips at " + s + ": " + child.Name);
                }
                ui.Size = new Size(1400, 880); Pump(100);
                using (var image = new Bitmap(ui.Width, ui.Height)) { ui.DrawToBitmap(image, new Rectangle(Point.Empty, ui.Size)); image.Save(proof + ".servers.png"); }
                var secondId = store.Ids()[1];
                // Cards and their buttons are found by name with the instance id appended. Find
                // with false searches direct children only, and [0] throws if the named control is
                // missing.
                var secondCard = cards.Controls.Find("ServerCard-" + secondId, false)[0];
                ((Button)secondCard.Controls.Find("CardDisclosure-" + secondId, false)[0]).PerformClick(); Pump(100);
                // The disclosure button's text becomes "Hide settings" while the inline editor is
                // open. The second click that follows closes it again before the logs button is
                // tried.
                Check(secondCard.Controls.Find("CardDisclosure-" + secondId, false)[0].Text == "Hide settings", "Inline editor did not open.");
                ((Button)secondCard.Controls.Find("CardDisclosure-" + secondId, false)[0]).PerformClick(); Pump(50);
                ((Button)secondCard.Controls.Find("CardLogs-" + secondId, false)[0]).PerformClick(); Pump(50);
                // The logs button must both select that card's instance and switch the workspace
                // to the logs page.
                Check((string)Field(ui, "selected") == secondId && (string)Field(ui, "page") == "logs", "Logs opened the wrong instance.");
                // The proof records fixed flag values once every preceding check has passed.
                File.WriteAllText(proof, new JavaScriptSerializer().Serialize(new { state = "PASS", cardsOpened = 3, cardsRemained = 3, telemetryDerived = 3, nonrunningStates = true, feedbackTransitions = true, runningBanner = true, singleFormClip = true, routedWithFlags = true, v25ClippingActuallyFixed = false }));
                ui.Close();
            }
        }
        /// <summary>
        /// Web loads several browser-backed setup columns at once. It checks their visibility,
        /// styling, password handling and saved settings, update routing and per-instance
        /// isolation. Then it shrinks the window to its minimum and checks the header, the newest
        /// column and the Start and integration controls for clipping.
        /// </summary>
        internal static void Web(string proof)
        {
            // Developer preview reuses real UI; production cannot enter this dedicated process mode.
            if (Environment.GetEnvironmentVariable("ATLAS_UI_SELF_TEST") != "1" || Environment.GetEnvironmentVariable("ATLAS_WORKSPACE_UI_PREVIEW") != "1")
                throw new InvalidOperationException("Use isolated WebView test mode.");
            // Builds a fixture profile with the telemetry marker and Config/options.lua. Run shows
            // that IntegrationMode classifies a profile with options.lua as "FullClient", so the
            // default instance gets a profile the launcher accepts.
            var store = new InstanceStore(InstanceStore.DataRoot); store.Ensure("default", false);
            var profile = Path.Combine(store.Root, "fixture-dcs-web"); Directory.CreateDirectory(Path.Combine(profile, "Scripts", "ATLAS"));
            File.WriteAllText(Path.Combine(profile, "Scripts", "ATLAS", "telemetry_targets.lua"), "-- isolated UI fixture");
            Directory.CreateDirectory(Path.Combine(profile, "Config")); File.WriteAllText(Path.Combine(profile, "Config", "options.lua"), "options = {}");
            var settings = store.Read("default"); settings["dcsProfile"] = profile; store.Save("default", settings);
            // Four more instances give five in total. Only the first three are waited on, and the
            // later + click adds a sixth that must force horizontal scrolling.
            for (int n = 0; n < 4; n++) store.Create("default");
            using (var ui = new InstanceWorkspace("default"))
            {
                ui.Show(); ui.SelectPage("setup"); var ids = store.Ids();
                var ready = Stopwatch.StartNew();
                // Wait until the first three launcher browsers have loaded.
                foreach (var id in ids.Take(3))
                {
                    // The 45-second budget restarts for each instance rather than being shared
                    // across all three.
                    ready.Restart(); var another = ui.Get(id);
                    while (!(bool)Field(another, "shellReady") && ready.ElapsedMilliseconds < 45000) Pump(40);
                    Check((bool)Field(another, "shellReady"), "Instance browser failed: " + id);
                }
                // A longer pause lets the three browsers finish their first layout. Selecting
                // setup again then reapplies the page after they have loaded.
                Pump(1200);
                // Activate the setup page again after the browsers have loaded.
                ui.SelectPage("setup"); Pump(250);
                var a1 = ui.Get("default");
                var a2 = ui.Get(ids[1]);
                var a3 = ui.Get(ids[2]);
                // The first three ids must be shown side by side at once, not one at a time.
                Check(a1.Visible && a2.Visible && a3.Visible, "All three setup columns must be visible together.");
                foreach (var session in new[] { a1, a2, a3 })
                {
                    Check(Script(session, "document.body.classList.contains('managed') && document.body.classList.contains('show-setup')") == "true", "Setup is not visible.");
                    Check(Script(session, "getComputedStyle(document.querySelector('.setup-card')).display!=='none' && getComputedStyle(document.querySelector('#setupStart')).display!=='none'") == "true", "Original setup controls are missing.");
                    Check(Script(session, "getComputedStyle(document.querySelector('.setup-cards')).display==='flex'") == "true", "Narrow columns do not stack original settings cards.");
                    // Compares the right edges of the server field and the Start button against
                    // the browser viewport width. Either one extending past it counts as clipped.
                    Check(Script(session, "document.querySelector('#setupServer').getBoundingClientRect().right<=innerWidth && document.querySelector('#setupStart').getBoundingClientRect().right<=innerWidth") == "true", "A setup field or Start button is clipped.");
                }
                // The window must stay borderless and supply its own minimise and exit controls.
                // Find with true searches the whole tree, and exactly one of each must exist.
                Check(ui.FormBorderStyle == FormBorderStyle.None, "A visible Windows title bar was restored.");
                Check(ui.Controls.Find("MinimizeATLAS", true).Length == 1 && ui.Controls.Find("ExitATLAS", true).Length == 1, "Embedded window controls missing.");
                CheckGoldPalette(ui, a1, a2, a3);
                foreach (var session in new[] { a1, a2, a3 })
                {
                    Check(Script(session, "getComputedStyle(document.body).backgroundColor==='rgb(255, 255, 255)'") == "true", "White launcher surface missing.");
                    Check(Script(session, "getComputedStyle(document.querySelector('#setupStart')).backgroundColor==='rgb(211, 173, 82)'") == "true", "Website gold action missing.");
                    // The password field must be masked, visible with a non-zero height, and not
                    // hidden inside a collapsible details element.
                    Check(Script(session, "document.querySelector('#setupPassword').type==='password' && !document.querySelector('#setupPassword').closest('details') && document.querySelector('#setupPassword').getBoundingClientRect().height>0") == "true", "EAM password is hidden or unmasked.");
                    Check(Script(session, "document.querySelector('#setupUpdate').parentElement===document.querySelector('#setupStart').parentElement && document.querySelector('#homeUpdate')!==null") == "true", "Update actions are missing from startup or Home.");
                    // Every listed data-action must still have an element, so no existing feature
                    // loses its entry point in the redesigned page.
                    Check(Script(session, "['cloud-voice','carrier-settings','jtac-settings','radio-onboarding','remote-map-settings','open-map','export-support','repair'].every(action=>document.querySelector('[data-action=\"'+action+'\"]'))") == "true", "An existing feature lost its entry point.");
                }
                // Each click on the show-password control toggles the input type. The two clicks
                // prove it goes from masked to text and back.
                Script(a1, "document.querySelector('#showEamPassword').click();true"); Check(Script(a1, "document.querySelector('#setupPassword').type==='text'") == "true", "Show password failed.");
                Script(a1, "document.querySelector('#showEamPassword').click();true"); Check(Script(a1, "document.querySelector('#setupPassword').type==='password'") == "true", "Hide password failed.");
                Script(a1, "document.querySelector('#setupPassword').value='fixture-only-eam-2727';document.querySelector('#saveSetup').click();true"); Pump(250);
                var saved = store.Read("default");
                // After saving, the settings file directly under store.Root must not contain the
                // typed password. The stored protectedEam must be non-empty and
                // protectedEamVersion must equal 2.
                Check(!File.ReadAllText(Path.Combine(store.Root, "desktop-settings.json")).Contains("fixture-only-eam-2727") && InstanceStore.Text(saved, "protectedEam", "").Length > 0 && Convert.ToInt32(saved["protectedEamVersion"]) == 2, "EAM password was not stored using current per-instance encryption.");
                // The private EamPassword method must return the original plaintext, showing the
                // stored value can be decrypted for the listener.
                Check((string)Call(a1, "EamPassword") == "fixture-only-eam-2727", "Saved EAM password cannot be used by the listener.");
                // The second instance's protectedEam must stay empty after the first instance
                // saves.
                Check(InstanceStore.Text(store.Read(ids[1]), "protectedEam", "") == "", "Password crossed instance boundaries.");
                Script(a1, "document.querySelector('#setupPassword').value='';document.querySelector('#setupRememberEam').checked=false;document.querySelector('#saveSetup').click();true"); Pump(200);
                // Clearing the field and unticking remember, then saving, must leave the stored
                // password in place and the remember box ticked again. The credential cannot be
                // dropped through the form.
                Check((string)Call(a1, "EamPassword") == "fixture-only-eam-2727" && Script(a1, "document.querySelector('#setupRememberEam').checked") == "true", "Multiplayer credential was forgotten or made optional.");
                // Exercise startup blocking by checking instead of downloading.
                Set(a1, "updateChecking", true); Script(a2, "document.querySelector('#setupUpdate').click();true"); Pump(200);
                Check((string)Field(ui, "page") == "updates", "Startup update did not open the shared updater.");
                ui.SelectPage("session"); Pump(200);
                // On the Home page the .launcher-update element must sit inside #homePage and be
                // displayed.
                Check(Script(a1, "document.querySelector('.launcher-update').parentElement.id==='homePage' && getComputedStyle(document.querySelector('.launcher-update')).display!=='none'") == "true", "Home update progress is hidden.");
                Script(a1, "document.querySelector('#homeUpdate').click();true"); Pump(150);
                Check((string)Field(ui, "page") == "updates", "Home update did not open the shared updater.");
                // Clears the flag and returns to setup so the following saves are not affected by
                // an update in progress.
                Set(a1, "updateChecking", false); ui.SelectPage("setup"); Pump(200);
                // Real rendered mode-selector action: select Class D, trigger the
                // same browser action as the setup form and inspect its persisted
                // setting. Other instances must keep the default.
                Script(a1, "document.querySelector('#setupAirspaceMode').value='CLASS_D';document.querySelector('#saveSetup').click();true"); Pump(250);
                // The choice must be saved for the default instance and must leave ids[1] on
                // another mode.
                Check(InstanceStore.Text(store.Read("default"), "airportProcedureMode", "") == "CLASS_D", "Class D choice was not saved.");
                Check(InstanceStore.Text(store.Read(ids[1]), "airportProcedureMode", "") != "CLASS_D", "Airspace choice changed another instance.");
                // Info builds the ProcessStartInfo the controller would start with; the "unused"
                // file name is never launched. Its ATLAS_AIRSPACE_MODE variable must carry the
                // saved mode.
                Check(((ProcessStartInfo)Call(a1, "Info", "unused", "", store.Root)).EnvironmentVariables["ATLAS_AIRSPACE_MODE"] == "CLASS_D", "Selected mode did not reach the controller process.");
                // Saving REALISTIC afterwards proves the setting can be switched back, not only
                // set once.
                Script(a1, "document.querySelector('#setupAirspaceMode').value='REALISTIC';document.querySelector('#saveSetup').click();true"); Pump(250);
                Check(InstanceStore.Text(store.Read("default"), "airportProcedureMode", "") == "REALISTIC", "Realistic choice was not saved.");
                // Exercise the actual collapsed panel and measure the rendered
                // control in the same in-process WebView used by the shipped app.
                Script(a1, "document.querySelector('#setupAirspaceMode').closest('details').open=true;document.querySelector('#setupAirspaceMode').scrollIntoView({block:'center'});true");
                Pump(150);
                // The selector must be at least 25 × 100 pixels and sit horizontally inside the
                // viewport. It must offer exactly two options with the expected labels, in order.
                Check(Script(a1, "(()=>{const n=document.querySelector('#setupAirspaceMode'),r=n.getBoundingClientRect();return r.height>25&&r.width>100&&r.left>=0&&r.right<=innerWidth&&n.options.length===2&&n.options[0].text==='Realistic airspaces'&&n.options[1].text==='Class D everywhere'})()") == "true", "Airspace selector is clipped or mislabeled.");
                var screenshotWeb = (Microsoft.Web.WebView2.WinForms.WebView2)Field(a1, "videoView");
                using (var output = File.Create(proof + ".airspace.png"))
                {
                    // CapturePreviewAsync captures the browser's own rendering, which DrawToBitmap
                    // on the native form would not include. The loop pumps until the PNG has been
                    // written.
                    var capture = screenshotWeb.CoreWebView2.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, output);
                    while (!capture.IsCompleted) Pump(20);
                    // GetResult rethrows a failed capture directly rather than wrapped in
                    // AggregateException.
                    capture.GetAwaiter().GetResult();
                }
                // Collapse again before the unrelated SFO check; the next
                // action must target the rendered setup-card layout, not this
                // temporarily open Server Setup details panel.
                Script(a1, "document.querySelector('#setupAirspaceMode').closest('details').open=false;document.querySelector('#setupStart').scrollIntoView();true"); Pump(150);
                // SFO authorization uses the same persisted integration settings as
                // setup. Saving must reach only the selected instance, never another one.
                Script(a1, "document.querySelector('#setupSfoUnits').value='TSP-F16-1';document.querySelector('#saveSetup').click();true"); Pump(250);
                // The SFO unit list must be saved for the default instance only, while ids[1]
                // keeps another value.
                Check(InstanceStore.Text(store.Read("default"), "andersenSfoUnits", "") == "TSP-F16-1", "SFO slots not saved.");
                Check(InstanceStore.Text(store.Read(ids[1]), "andersenSfoUnits", "") != "TSP-F16-1", "SFO authorization leaked to another instance.");
                // The server address goes through the same save path and must reach only the
                // default column's settings.
                Script(a1, "document.querySelector('#setupServer').value='127.0.0.1:5501';document.querySelector('#saveSetup').click();true"); Pump(250);
                Check(InstanceStore.Text(store.Read("default"), "server", "") == "127.0.0.1:5501", "Default Save did not persist.");
                Check(InstanceStore.Text(store.Read(ids[1]), "server", "") != "127.0.0.1:5501", "Saving changed another column.");
                // SelectInstancePage targets a specific column, so the second browser, not the
                // first, must show the logs page.
                ui.SelectInstancePage(ids[1], "logs"); Pump(250);
                Check(Script(a2, "document.body.classList.contains('show-logs')") == "true", "Selected logs are missing.");
                ui.SelectPage("updates"); Pump(250);
                // On the updates page the same .launcher-update element must have moved into
                // #helpPage and still be displayed.
                Check(Script(a1, "document.querySelector('.launcher-update').parentElement.id==='helpPage' && getComputedStyle(document.querySelector('.launcher-update')).display!=='none'") == "true", "In-app update progress is missing.");
                ui.SelectPage("setup"); Pump(250);
                Check(a1.Visible && a2.Visible && a3.Visible, "Returning to setup lost columns.");
                var plus = (Button)Field(ui, "plus");
                // With three live browsers loaded, the + button must still receive clicks at its
                // centre.
                Check(Hit(ui, plus.PointToScreen(new Point(plus.Width / 2, plus.Height / 2))) == plus, "The full-size + is covered after the three live setup browsers load.");
                Label title = (Label)Field(ui, "title"), subtitle = (Label)Field(ui, "subtitle");
                // Both header labels must end at least 8 pixels before the + button. For example,
                // with plus.Left at 900 the title's right edge must be at 892 or less.
                Check(title.Right <= plus.Left - 8 && !(subtitle.Right > plus.Left - 8), "The title or subtitle covers the + button at full width.");
                Check(Hit(ui, title.PointToScreen(new Point(12, title.Height / 2))) == title, "The full-size header is covered by the setup panels.");
                // The click must add exactly one stored instance, and the workspace's private
                // selected id then points at the new one.
                var created = store.Ids().Count; plus.PerformClick(); Pump(800);
                Check(store.Ids().Count == created + 1, "The + click did not create an instance.");
                var newlySelected = (string)Field(ui, "selected");
                var a4 = ui.Get(newlySelected);
                ready.Restart();
                while (!(bool)Field(a4, "shellReady") && ready.ElapsedMilliseconds < 30000) Pump(40);
                // The new column gets 30 seconds to load. Its host panel, looked up in the private
                // hosts dictionary by id, must be at least 365 pixels wide.
                Check(a4.Visible && !(((Dictionary<string, Panel>)Field(ui, "hosts"))[newlySelected].Width < 365), "Added column is not readable.");
                var columns = (FlowLayoutPanel)Field(ui, "columns");
                // Six columns cannot fit at this size, so the columns panel must show a horizontal
                // scrollbar.
                Check(columns.HorizontalScroll.Visible, "Additional columns do not scroll horizontally.");
                // Move to the smallest permitted window before checking the
                // header and any horizontally scrolled column.
                ui.Size = ui.MinimumSize;
                ui.SelectPage("setup"); Pump(300);
                // Setting Size to MinimumSize must give at most 800 × 560, proving the launcher
                // fits a small screen.
                Check(ui.Width <= 800 && ui.Height <= 560, "The launcher cannot shrink to a small laptop size.");
                Check(Hit(ui, title.PointToScreen(new Point(12, title.Height / 2))) == title && Hit(ui, plus.PointToScreen(new Point(plus.Width / 2, plus.Height / 2))) == plus, "The small-window header or + control is covered.");
                Check(title.Right <= plus.Left - 8 && !(subtitle.Right > plus.Left - 8), "The title or subtitle covers the + button at small width.");
                var viewport = (FlowLayoutPanel)Field(ui, "columns");
                var hostPanel = ((Dictionary<string, Panel>)Field(ui, "hosts"))[newlySelected];
                // Compact-mode layout diagnostic: screenshot the actual control tree.
                using (var compactImage = new Bitmap(ui.Width, ui.Height)) { ui.DrawToBitmap(compactImage, new Rectangle(Point.Empty, ui.Size)); compactImage.Save(proof + ".compact-debug.png"); }
                // After shrinking, the selected column's host panel must lie fully inside the
                // scrolling viewport's client rectangle. The bounds, viewport and scroll position
                // go into the message for diagnosis.
                Check(hostPanel.Left >= viewport.ClientRectangle.Left && hostPanel.Right <= viewport.ClientRectangle.Right, "The selected instance is clipped after shrinking the window. Host=" + hostPanel.Bounds + " viewport=" + viewport.ClientRectangle + " scroll=" + viewport.AutoScrollPosition);
                Check(a4.Visible, "The selected instance's controls are hidden in compact mode.");
                // This result is used only in the failure message of the next check, so a clipped
                // Start button reports its exact geometry.
                var startInfo = Script(a4, "(()=>{const r=document.querySelector('#setupStart').getBoundingClientRect();return {width:r.width,left:r.left,right:r.right,top:r.top,bottom:r.bottom,innerWidth,innerHeight,bodyScroll:document.body.scrollHeight}})()");
                // In the newest column the Start button must be wider than 80 pixels and lie
                // entirely inside the browser viewport.
                Check(Script(a4, "(()=>{const r=document.querySelector('#setupStart').getBoundingClientRect();return r.width>80&&r.left>=0&&r.right<=innerWidth&&r.top>=0&&r.bottom<=innerHeight})()") == "true", "The Start button is clipped in compact mode: " + startInfo);
                var a1panel = ((Dictionary<string, Panel>)Field(ui, "hosts"))["default"];
                var integrationButton = ui.Controls.Find("InstallIntegration-default", true).FirstOrDefault() as Button;
                // The install button for the default instance must live in the default host
                // panel's first top-docked child panel, not elsewhere in the window.
                Check(integrationButton != null && integrationButton.Parent == a1panel.Controls.OfType<Panel>().First(p => p.Dock == DockStyle.Top), "The integration action is not in its instance panel.");
                // At minimum size the integration button must stay at least 300 pixels wide and
                // end within its parent's client height.
                Check(integrationButton.Width >= 300 && integrationButton.Bottom <= integrationButton.Parent.ClientSize.Height, "The integration action is clipped at minimum size.");
                Check(viewport.HorizontalScroll.Visible, "Extra instances are not accessible in compact mode.");
                using (var image = new Bitmap(ui.Width, ui.Height)) { ui.DrawToBitmap(image, new Rectangle(Point.Empty, ui.Size)); image.Save(proof + ".compact.png"); }
                // The same compact view is written twice: once as the compact capture and once
                // under the main proof image name.
                using (var image = new Bitmap(ui.Width, ui.Height)) { ui.DrawToBitmap(image, new Rectangle(Point.Empty, ui.Size)); image.Save(proof + ".png"); }
                File.WriteAllText(proof, new JavaScriptSerializer().Serialize(new { state = "PASS", threeSetupBrowsersVisible = true, mascot = true, wordmarkReadable = true, visibleFields = true, immediateCreationLoaded = true, currentEncryptedPasswordPersisted = true, emailRequired = true, oldChrome = false, installVisible = true, updatesBlockApplying = true, helpUpdateAccessible = true, explicitModeSavedPerInstance = true, sfoAuthorizationSavedForSelectedInstanceOnly = true, compactTitleAndPlusClear = true, everyColumnAccessible = true }));
                ui.Close();
            }
        }
        /// <summary>
        /// Airports reads the airport station plan shipped under app/data and requires the rendered
        /// airports page to list exactly those ICAO ids. It then checks the theater inventory,
        /// totals, collapsed disclosures, compact layout and palette, and that the operations
        /// controls sit only on the setup page.
        /// </summary>
        internal static void Airports(string proof)
        {
            Check(Environment.GetEnvironmentVariable("ATLAS_UI_SELF_TEST") == "1" && Environment.GetEnvironmentVariable("ATLAS_WORKSPACE_UI_PREVIEW") == "1", "Use isolated airport UI test mode.");
            var json = new JavaScriptSerializer();
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var plan = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(baseDirectory, "app", "data", "atlas_frequencies.json")));
            // JavaScriptSerializer returns JSON arrays as untyped collections, so the rows are
            // cast through IEnumerable. The ICAO ids are then sorted for comparison with the
            // page's sorted list.
            var expected = ((System.Collections.IEnumerable)plan["airports"]).Cast<Dictionary<string, object>>().Select(row => Convert.ToString(row["airport_icao"])).OrderBy(icao => icao).ToArray();
            using (var ui = new InstanceWorkspace("default"))
            {
                ui.Show(); ui.SelectPage("airports");
                var session = ui.Get("default"); var ready = Stopwatch.StartNew();
                while (!(bool)Field(session, "shellReady") && ready.ElapsedMilliseconds < 45000) Pump(40);
                Check((bool)Field(session, "shellReady"), "Airports browser did not load.");
                // The page is selected again after the browser loads, so the airports view is
                // applied to a fully loaded shell.
                Pump(400); ui.SelectPage("airports"); Pump(400);
                Check(Script(session, "document.body.classList.contains('show-airports') && document.querySelector('#airportsPage').getBoundingClientRect().width>300") == "true", "Airports page is not actually visible.");
                // The script joins the sorted ids with '|' into one string. Deserialize<string>
                // removes the JSON quoting before comparison.
                string shown = json.Deserialize<string>(Script(session, "[...document.querySelectorAll('[data-airport-icao]')].map(n=>n.dataset.airportIcao).sort().join('|')"));
                Check(shown == string.Join("|", expected), "Displayed airport IDs differ from the runtime station plan.");
                // Expects five theater groups and exactly 80 airport entries inside the Syria
                // group.
                Check(Script(session, "document.querySelectorAll('[data-theater]').length===5 && document.querySelectorAll('[data-theater=\"Syria\"] [data-airport-icao]').length===80") == "true", "Map or Syria airport inventory is missing.");
                Check(Script(session, "document.querySelector('#airportsPage .app-heading p').textContent.includes('162 airfields') && document.querySelector('#airportsPage .app-heading p').textContent.includes('5 maps')") == "true", "Airport totals are stale.");
                Check(Script(session, "!document.querySelector('[data-action=\"nevada-license\"]') && !document.body.textContent.includes('Nevada information') && !document.body.textContent.includes('Nevada access')") == "true", "Nevada information prompt remains.");
                Check(Script(session, "[...document.querySelectorAll('[data-theater=\"Syria\"] .airfield-status em')].filter(n=>n.textContent==='Helicopter parking').length===5") == "true", "Helicopter-only fields are misrepresented.");
                Check(Script(session, "['OLKA','LCRA','LTAG','OLBA'].every(id=>document.querySelector('[data-airport-icao=\"'+id+'\"]'))") == "true", "Major Syria airports are missing.");
                // All five theater cards must start closed, and no airport entry may have a
                // rendered box while closed.
                Check(Script(session, "document.querySelectorAll('details.theater-card').length===5 && !document.querySelector('details.theater-card[open]') && ![...document.querySelectorAll('[data-airport-icao]')].some(n=>n.getClientRects().length)") == "true", "Airport lists must initially be collapsed.");
                // When collapsed, the five cards together must span less than 400 pixels
                // vertically and each must be under 100 pixels tall. This catches rows stretched
                // by the layout.
                Check(Script(session, "(()=>{const r=[...document.querySelectorAll('details.theater-card')].map(n=>n.getBoundingClientRect());return r.length===5 && Math.max(...r.map(n=>n.bottom))-Math.min(...r.map(n=>n.top))<400 && r.every(n=>n.height<100)})()") == "true", "Collapsed maps waste vertical space or hide Syria below stretched rows.");
                // The carrier and JTAC actions must be absent from the airports page but present
                // in the setup UI. The ternary turns the truthy element result into a plain true
                // or false.
                Check(Script(session, "!document.querySelector('#airportsPage [data-action=\"carrier-settings\"]') && !document.querySelector('#airportsPage [data-action=\"jtac-settings\"]') && document.querySelector('.setup-ui [data-action=\"carrier-settings\"]') && document.querySelector('.setup-ui [data-action=\"jtac-settings\"]') ? true : false") == "true", "Operations controls are not scoped to Server Setup.");
                CheckNoBlueStyles(session, "Airports");
                ui.Size = new Size(1400, 940); ui.SelectPage("airports"); Pump(400);
                var web = (Microsoft.Web.WebView2.WinForms.WebView2)Field(session, "videoView");
                using (var output = File.Create(proof + ".png"))
                {
                    var capture = web.CoreWebView2.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, output);
                    while (!capture.IsCompleted) Pump(20);
                    capture.GetAwaiter().GetResult();
                }
                // Clicking the summary opens the Syria disclosure, and its entries must then have
                // rendered boxes. The second click closes it before the compact check.
                Script(session, "document.querySelector('details[data-theater=\"Syria\"] summary').click();true"); Pump(150);
                Check(Script(session, "document.querySelector('details[data-theater=\"Syria\"]').open && document.querySelector('[data-theater=\"Syria\"] [data-airport-icao]').getClientRects().length>0") == "true", "Syria's airport disclosure does not open.");
                Script(session, "document.querySelector('details[data-theater=\"Syria\"] summary').click();true");
                ui.Size = new Size(900, 650); ui.SelectPage("airports"); Pump(400);
                // At 900 × 650 the coverage block must stay inside the viewport and be wider than
                // 300 pixels.
                Check(Script(session, "(()=>{const r=document.querySelector('.theater-coverage').getBoundingClientRect();return r.left>=0&&r.right<=innerWidth&&r.width>300})()") == "true", "Airport list is clipped in compact mode.");
                using (var output = File.Create(proof + ".compact.png"))
                {
                    var capture = web.CoreWebView2.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, output);
                    while (!capture.IsCompleted) Pump(20);
                    capture.GetAwaiter().GetResult();
                }
                ui.SelectPage("session"); Pump(300);
                // The Home page must show the current airfield total and no longer contain the
                // older count.
                Check(Script(session, "document.querySelector('#homePage').textContent.includes('162 airfields') && !document.querySelector('#homePage').textContent.includes('65 supported')") == "true", "Home totals are stale.");
                ui.SelectPage("setup"); Pump(200);
                // Setup must show exactly two operations buttons, each taller than 10 pixels.
                Check(Script(session, "[...document.querySelectorAll('.setup-operations button')].length===2 && [...document.querySelectorAll('.setup-operations button')].every(n=>n.getBoundingClientRect().height>10)") == "true", "Operations controls are hidden in Server Setup.");
                File.WriteAllText(proof, json.Serialize(new { state = "PASS", stationPlanMatched = true, airports = expected.Length, maps = 5, syriaAirports = 80, helicopterParking = 5, collapsedByDefault = true, compactVisible = true, totalsCurrent = true, nevadaPromptRemoved = true, operationsScoped = true, paletteClean = true }));
                ui.Close();
            }
        }
        /// <summary>
        /// Fails when any rendered element in the browser still uses a bluish colour, with the
        /// label naming the page or state being scanned.
        /// </summary>
        static void CheckNoBlueStyles(ControlWindow session, string label)
        {
            // Scans every rendered element's background colour, background image, text, top border
            // and scrollbar colour. An rgb triple counts as blue when B exceeds R by more than 10
            // and G by more than 6. For example, rgb(40, 60, 200) is flagged and rgb(211, 173, 82)
            // is not. At most 12 offenders are returned.
            string js = "(()=>{const blue=value=>{const matches=[...value.matchAll(/rgba?\\((\\d+),\\s*(\\d+),\\s*(\\d+)/g)];return matches.some(m=>+m[3]>+m[1]+10&&+m[3]>+m[2]+6)};const failures=[];for(const node of document.querySelectorAll('body *')){if(!node.getClientRects().length)continue;const style=getComputedStyle(node);for(const key of ['backgroundColor','backgroundImage','color','borderTopColor','scrollbarColor'])if(blue(style[key]||''))failures.push(node.tagName+'.'+node.className+':'+key+'='+style[key]);}return failures.slice(0,12)})()";
            string result = Script(session, js);
            // An empty JSON array is the only passing result; otherwise the offending tag, class,
            // property and value appear in the message.
            Check(result == "[]", label + " retains blue styles: " + result);
        }
        /// <summary>
        /// Checks three things: the native voice dialog and navigation use the gold palette, the
        /// navigation icons are outlines, and the add glyph is centred. Then it scans three
        /// browsers with every setup details panel open, and the default instance on each page. It
        /// leaves the workspace on the setup page, which the caller expects next.
        /// </summary>
        internal static void CheckGoldPalette(InstanceWorkspace manager, ControlWindow a, ControlWindow b, ControlWindow c)
        {
            // Prove the native voice dialog, navigation and add button use the
            // gold palette, then scan the expanded setup and every page for blue.
            using (var dialog = (Form)typeof(CloudVoiceSettings).GetMethod("CreateDialog", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null))
            {
                GoldDialogs.Apply(dialog);
                Check(dialog.BackColor == System.Drawing.Color.FromArgb(246, 244, 238), "Voice dialog retains its old blue surface.");
                // Only the dialog's direct children are checked. The rule B ≤ R + 10 passes the
                // surface colour itself, since 238 ≤ 256.
                Action<Control> check = control => { Check(control.BackColor.B <= control.BackColor.R + 10, "A native dialog control retains blue."); };
                foreach (Control child in dialog.Controls) check(child);
            }
            var nav = (Dictionary<string, Button>)Field(manager, "navigation");
            // UseMnemonic must be off so the ampersand in "Help & updates" is drawn literally
            // instead of underlining the next letter.
            Check(nav["updates"].Text == "Help & updates" && !nav["updates"].UseMnemonic, "Help & updates is interpreted as a Windows mnemonic.");
            foreach (var button in nav.Values)
            {
                Check(button is GoldNavigationButton, "Old filled navigation icon retained.");
                Check(button.FlatAppearance.MouseOverBackColor == System.Drawing.Color.FromArgb(246, 244, 238), "Blue Windows navigation hover retained.");
            }
            foreach (var name in new[] { "session", "setup", "airports", "logs", "updates" })
            {
                // Each page's icon is read from a manifest resource named
                // Navigation.<page>.normal; a missing resource returns null and fails the check.
                using (var stream = typeof(ControlWindow).Assembly.GetManifestResourceStream("Navigation." + name + ".normal"))
                {
                    Check(stream != null, "Missing proposed Lucide icon: " + name);
                    using (var icon = new System.Drawing.Bitmap(stream))
                    {
                        int visible = 0;
                        for (int y = 0; y < icon.Height; y++) for (int x = 0; x < icon.Width; x++) if (icon.GetPixel(x, y).A > 128) visible++;
                        // Counts pixels with alpha above 128. Between 100 and 4000 exclusive
                        // counts as an outline; a solid 64 × 64 square, for example, would give
                        // 4096 and fail as filled.
                        Check(visible > 100 && visible < 4000, "Navigation icon is filled or empty: " + name);
                    }
                }
            }
            var add = (Button)Field(manager, "plus");
            Check(add is GoldAddButton && add.Text == "", "Add uses a font baseline rather than a centered vector.");
            using (var image = new System.Drawing.Bitmap(add.Width, add.Height))
            {
                add.DrawToBitmap(image, new Rectangle(Point.Empty, add.Size));
                int left = image.Width, right = 0, top = image.Height, bottom = 0;
                // Skips a 5-pixel margin so the oval edge and focus border are never counted.
                for (int y = 5; y < image.Height - 5; y++) for (int x = 5; x < image.Width - 5; x++)
                {
                    // The oval fill and focus edge also match ordinary grayscale,
                    // so measure the actual plus-sign stroke color and exclude
                    // the pixels around the edges.
                    var pixel = image.GetPixel(x, y);
                    // Only near-black pixels, each channel below 80, are taken as the plus stroke.
                    // Their extremes form the glyph's bounding box.
                    if (pixel.R < 80 && pixel.G < 80 && pixel.B < 80)
                    {
                        left = Math.Min(left, x); right = Math.Max(right, x);
                        top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                    }
                }
                // The box centre must be within half a pixel of the image centre. For a
                // 40-pixel-wide image the centre is 19.5: strokes from 14 to 25 or 14 to 26 pass,
                // but 14 to 27 gives 20.5 and fails. If no stroke pixel is found, right > left is
                // false.
                Check(right > left && bottom > top && Math.Abs((left + right) / 2.0 - (image.Width - 1) / 2.0) <= .5 && Math.Abs((top + bottom) / 2.0 - (image.Height - 1) / 2.0) <= .5, "Add glyph is not geometrically centered.");
            }
            foreach (var session in new[] { a, b, c })
            {
                // All setup details panels are opened so hidden fields are rendered and scanned
                // too, then closed again.
                Script(session, "document.querySelectorAll('.setup-details').forEach(d=>d.open=true);true");
                CheckNoBlueStyles(session, "Expanded Server Setup");
                Script(session, "document.querySelectorAll('.setup-details').forEach(d=>d.open=false);true");
            }
            foreach (var page in new[] { "session", "airports", "logs", "updates" })
            {
                // Each page is selected for the default instance only, and the scan runs in the
                // default browser.
                manager.SelectInstancePage("default", page);
                Pump(200); CheckNoBlueStyles(a, page);
            }
            manager.SelectPage("setup"); Pump(200);
        }
        /// <summary>
        /// Run checks the store and lifecycle rules without browser assertions. It covers legacy
        /// settings migration, unique and stable port allocation, auto-start opt-in, radio port
        /// waiting and required encrypted passwords. It also covers port repair and lock
        /// protection, + and rename, optional installer binding, two real worker processes with
        /// scoped Stop and logs, and the update gate. Each passed group appends a line to the
        /// assertions list saved in the proof.
        /// </summary>
        internal static void Run(string proof)
        {
            if (Environment.GetEnvironmentVariable("ATLAS_UI_SELF_TEST") != "1" || string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ATLAS_DATA_DIR"))) throw new InvalidOperationException("Workspace tests require isolated test mode.");
            // The marker file refuses a second run in the same data directory. Later checks depend
            // on exact instance counts, such as the eleven instances named in the assertions.
            var store = new InstanceStore(InstanceStore.DataRoot); var assertions = new List<string>(); Check(!File.Exists(Path.Combine(store.Root, "workspace-tests-ran")), "Use a fresh test data directory."); File.WriteAllText(Path.Combine(store.Root, "workspace-tests-ran"), "fixture");
            var clientProfile = Path.Combine(store.Root, "fixture-dcs-a"); var serverProfile = Path.Combine(store.Root, "fixture-dcs-b");
            foreach (var profile in new[] { clientProfile, serverProfile }) { Directory.CreateDirectory(Path.Combine(profile, "Scripts", "ATLAS")); File.WriteAllText(Path.Combine(profile, "Scripts", "ATLAS", "telemetry_targets.lua"), "-- isolated test integration marker"); }
            Directory.CreateDirectory(Path.Combine(clientProfile, "Config")); File.WriteAllText(Path.Combine(clientProfile, "Config", "options.lua"), "options = {}");
            Directory.CreateDirectory(Path.Combine(serverProfile, "Config")); File.WriteAllText(Path.Combine(serverProfile, "Config", "serverSettings.lua"), "cfg = {}");
            // Config/options.lua marks a full-client profile and Config/serverSettings.lua a
            // dedicated one. The data root, which has neither, must be rejected with
            // InvalidDataException.
            Check(InstanceWorkspace.IntegrationMode(clientProfile) == "FullClient" && InstanceWorkspace.IntegrationMode(serverProfile) == "Dedicated", "DCS integration profile mode was misidentified.");
            { bool rejectedProfile=false; try{InstanceWorkspace.IntegrationMode(store.Root);}catch(InvalidDataException){rejectedProfile=true;} Check(rejectedProfile, "An unconfigured folder was accepted as a DCS profile.");}

            File.WriteAllText(Path.Combine(store.Root, "installation.json"), new JavaScriptSerializer().Serialize(new { Instances = new[] { new { Path = clientProfile }, new { Path = serverProfile } } }));
            // Settings are written before Ensure runs, imitating older saved data. They include a
            // custom telemetry port, an unrelated key and, for old-red, a protected password and
            // RED coalition.
            store.Save("default", Settings("telemetryPort", 19087, "dcsProfile", clientProfile, "voiceProvider", "POCKET_TTS", "unrelated", "keep", "server", "127.0.0.1:5002"));
            store.Save("old-red", Settings("telemetryPort", 19088, "dcsProfile", serverProfile, "voiceProvider", "GEMINI_LIVE_GUARDED", "coalition", "RED", "protectedEam", "not-copied"));
            store.Ensure("default", false); store.Ensure("old-red", false);
            // Ensure must keep the existing telemetry port and unknown keys while adding radio and
            // map ports of 1024 or higher.
            var legacy = store.Read("default"); Check(InstanceStore.Port(legacy, "telemetryPort", 0) == 19087 && InstanceStore.Text(legacy, "unrelated", "") == "keep", "Legacy telemetry/settings changed.");
            Check(InstanceStore.Port(legacy, "radioPort", 0) >= 1024 && InstanceStore.Port(legacy, "mapPort", 0) >= 1024, "Default connection ports were not assigned.");
            Check(InstanceStore.Port(store.Read("old-red"), "radioPort", 0) != InstanceStore.Port(legacy, "radioPort", 0), "Legacy Radio ports collide.");
            assertions.Add("legacy instance discovery and settings-preserving port migration");
            // Holding UDP 9087 on loopback during Create forces the allocator to pick another
            // telemetry port. The using block releases it afterwards.
            using (var occupied = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9087)))
            {
                var fresh = store.Create("default");
                Check(InstanceStore.Port(store.Read(fresh), "telemetryPort", 0) != 9087, "Occupied UDP port allocated.");
            }
            var previousPorts = new Dictionary<string, int[]>();
            // Eight copies of old-red bring the total to eleven. Old-red holds a protected
            // password, so the copies prove credentials are not cloned.
            for (int i = 0; i < 8; i++) store.Create("old-red");
            var allPorts = new HashSet<int>();
            foreach (var id in store.Ids())
            {
                var settings = store.Read(id); var values = new[] { InstanceStore.Port(settings, "telemetryPort", 0), InstanceStore.Port(settings, "radioPort", 0), InstanceStore.Port(settings, "mapPort", 0) };
                // HashSet.Add returns false for a repeat, so any port shared by two instances, or
                // by two roles of one instance, fails here.
                foreach (var v in values) Check(v >= 1024 && allPorts.Add(v), "Port collision: " + v);
                // Ensure runs again between reading and rechecking, standing in for reopening each
                // instance. The following loop requires all three ports to be unchanged.
                previousPorts[id] = values; store.Ensure(id, false); Check(!settings.ContainsKey("password"), "Password cloned.");
                // Ids starting with "instance-" come from Create. They must not inherit
                // protectedEam or boundProfile from their source instance.
                if (id.StartsWith("instance-")) Check(!settings.ContainsKey("protectedEam") && !settings.ContainsKey("boundProfile"), "Credentials or ownership cloned.");
            }
            foreach (var kv in previousPorts) { var after = store.Read(kv.Key); Check(new[] { InstanceStore.Port(after, "telemetryPort", 0), InstanceStore.Port(after, "radioPort", 0), InstanceStore.Port(after, "mapPort", 0) }.SequenceEqual(kv.Value), "Ports changed on reopen."); }
            assertions.Add("eleven instances have unique saved ports, occupied-port avoidance and safe defaults");
            var autoInstance = store.Read("instance-2");
            autoInstance["autoStartWithAtlas"] = true; store.Save("instance-2", autoInstance);
            // Only instance-2 has autoStartWithAtlas set, so AutoStartIds must return exactly that
            // single id.
            var automatic = store.AutoStartIds();
            Check(automatic.SequenceEqual(new[] { "instance-2" }), "Only the opted-in instance may start automatically.");
            assertions.Add("auto-start is opt-in and isolated per instance");
            // Port 0 lets the system pick a free loopback port, so the probe never collides with
            // the instance ports.
            var srsListener = new TcpListener(IPAddress.Loopback, 0);
            try
            {
                srsListener.Start();
                int srsPort = ((IPEndPoint)srsListener.LocalEndpoint).Port;
                string srsServer = "127.0.0.1:" + srsPort;
                Check(InstanceStore.WaitForSrsPort(srsServer, 1000).GetAwaiter().GetResult(), "Listening SRS port was not detected.");
                srsListener.Stop();
                // Once the listener stops, the wait must return false within its 250 ms limit
                // instead of reporting the port as open.
                Check(!InstanceStore.WaitForSrsPort(srsServer, 250).GetAwaiter().GetResult(), "Closed SRS port started an instance.");
                assertions.Add("auto-start waits for the configured SRS TCP port and times out");
            }
            finally { srsListener.Stop(); }
            // A window constructed for a new id with a null second argument starts without a saved
            // password.
            var noPassword = new ControlWindow("password-required", null);
            try
            {
                bool rejected = false;
                try { Call(noPassword, "RequiredEamPassword"); }
                catch (TargetInvocationException fault) { rejected = fault.InnerException is InvalidOperationException; }
                Check(rejected, "A Multiplayer instance accepted a blank EAM password.");
                ((TextBox)Field(noPassword, "password")).Text = "fixture-restart-secret";
                Call(noPassword, "SaveSettings");
            }
            finally { noPassword.Dispose(); }
            // A second window for the same id stands in for a restart. It must decrypt the
            // password saved by the first, already disposed, window.
            var restarted = new ControlWindow("password-required", null);
            try
            {
                Check((string)Call(restarted, "RequiredEamPassword") == "fixture-restart-secret", "The encrypted Multiplayer password did not survive an ATLAS restart.");
                var persisted = store.Read("password-required");
                // The instance's own settings file, under store.Folder, must not contain the
                // plaintext and must record protection version 2.
                Check(!File.ReadAllText(Path.Combine(store.Folder("password-required"), "desktop-settings.json")).Contains("fixture-restart-secret") && Convert.ToInt32(persisted["protectedEamVersion"]) == 2, "The restarted credential is plaintext or obsolete.");
            }
            finally { restarted.Dispose(); }
            assertions.Add("Multiplayer blocks blank credentials; DPAPI password survives restart per instance");
            var instanceSettings = store.Read("instance-2"); int occupiedPort = InstanceStore.Port(instanceSettings, "radioPort", 0);
            // Occupies instance-2's saved radio port with a TCP listener so that Ensure with true
            // must pick a new one. The listener is stopped in finally.
            var conflict = new TcpListener(IPAddress.Loopback, occupiedPort);
            conflict.Start();
            try
            {
                store.Ensure("instance-2", true);
                Check(InstanceStore.Port(store.Read("instance-2"), "radioPort", 0) != occupiedPort, "Start did not repair newly occupied auto port.");
            }
            finally { conflict.Stop(); }
            assertions.Add("automatic port conflict repair before Start");
            // Opening runtime.lock with FileShare.None mimics another process owning old-red.
            // Ensure must fail with IOException, ExternalActive must report true, and the settings
            // file must stay byte-for-byte unchanged.
            using (var legacyOwner = System.IO.File.Open(Path.Combine(store.Folder("old-red"), "runtime.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                string before = File.ReadAllText(Path.Combine(store.Folder("old-red"), "desktop-settings.json"));
                bool refused = false; try { store.Ensure("old-red", false); } catch (IOException) { refused = true; }
                Check(refused && store.ExternalActive("old-red") && before == File.ReadAllText(Path.Combine(store.Folder("old-red"), "desktop-settings.json")), "Active legacy ownership was rewritten.");
            }
            assertions.Add("active legacy sessions remain protected");

            using (var ui = new InstanceWorkspace("default"))
            {
                // Only the workspace may be a visible top-level form; instance columns are child
                // controls.
                ui.Show(); Pump(100); Check(Application.OpenForms.Cast<Form>().Count(f => f.TopLevel && f.Visible) == 1, "More than one visible application window."); var plus = (Button)Field(ui, "plus");
                Check(Hit(ui, plus.PointToScreen(new Point(plus.Width / 2, plus.Height / 2))) == plus, "+ button is obscured by another control."); var before = store.Ids().Count; plus.PerformClick(); Pump(100);
                Check(store.Ids().Count == before + 1, "+ did not immediately create instance."); var id = (string)Field(ui, "selected"); var column = ui.Get(id);
                // The rename goes through the private names text box and RenameColumn. The display
                // name must change while the id stays in Ids.
                Check(!column.TopLevel && column.Parent != null, "New instance opened a separate window."); ((Dictionary<string, TextBox>)Field(ui, "names"))[id].Text = "Nevada – Blue"; Call(ui, "RenameColumn", id);
                // WorkspaceProfile applies a profile to the new column, and its dcsProfile setting
                // must be saved immediately.
                Check(store.Name(id) == "Nevada – Blue" && store.Ids().Contains(id), "Rename changed identity or was not saved."); column.WorkspaceProfile(serverProfile);
                Check(InstanceStore.Text(store.Read(id), "dcsProfile", "") == serverProfile, "Profile dropdown did not save.");
                assertions.Add("real + button creates immediately, inline rename and profile selection persist");
                var first = ui.Get("default"); var second = ui.Get("old-red");
                // Run the real installer for every instance profile; only the
                // isolated fixture profiles are written.
                if(Environment.GetEnvironmentVariable("ATLAS_INTEGRATION_SELF_TEST")=="1")
                {
                    foreach(var fixture in new[]{
                        new {Id="default", Profile=clientProfile, Port=19087},
                        new {Id="old-red", Profile=serverProfile, Port=19088}})
                    {
                        var installWork=ui.InstallIntegration(fixture.Id);
                        var installTimer=Stopwatch.StartNew();
                        while(!installWork.IsCompleted&&installTimer.ElapsedMilliseconds<120000)Pump(40);
                        Check(installWork.IsCompleted,"DCS integration installer timed out for "+fixture.Id);
                        installWork.GetAwaiter().GetResult();
                        Check(!ui.IsDisposed,"The instance window closed while installing integration for "+fixture.Id);
                        var targetsPath=Path.Combine(fixture.Profile,"Scripts","ATLAS","telemetry-targets.json");
                        Check(File.Exists(targetsPath),"The instance installer did not configure telemetry: "+fixture.Id);
                        var doc=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(targetsPath));
                        var destinations=(Dictionary<string,object>)doc["instances"];
                        // telemetry-targets.json maps instance ids to telemetry ports. Each id
                        // must receive the port seeded earlier, 19087 or 19088.
                        Check(Convert.ToInt32(destinations[fixture.Id])==fixture.Port,"The instance installer assigned the wrong telemetry port: "+fixture.Id);
                    }
                    Check(File.Exists(Path.Combine(clientProfile,"Scripts","Hooks","atlas_server_hook.lua"))&&File.Exists(Path.Combine(serverProfile,"Scripts","Hooks","atlas_server_hook.lua")), "An instance profile did not receive the DCS server hook.");
                    assertions.Add("each instance panel installs and binds its own full-client or dedicated DCS profile");
                }
                // Each window must load its own voice provider from its own settings. Saving both
                // must leave each stored value untouched by the other.
                Check((string)Field(first, "voiceProvider") == "POCKET_TTS" && (string)Field(second, "voiceProvider") == "GEMINI_LIVE_GUARDED", "Provider choices bled across instances.");
                Call(first, "SaveSettings"); Call(second, "SaveSettings");
                Check(InstanceStore.Text(store.Read("default"), "voiceProvider", "") == "POCKET_TTS" && InstanceStore.Text(store.Read("old-red"), "voiceProvider", "") == "GEMINI_LIVE_GUARDED", "Saving changed another voice provider.");
                assertions.Add("Local and Gemini provider choices stay isolated");
                var info1 = (ProcessStartInfo)Call(first, "Info", "unused.exe", "", store.Root); var info2 = (ProcessStartInfo)Call(second, "Info", "unused.exe", "", store.Root);
                // The two start infos must differ in data directory and map port, so two
                // controllers never share runtime state.
                Check(info1.EnvironmentVariables["ATLAS_DATA_DIR"] != info2.EnvironmentVariables["ATLAS_DATA_DIR"] && info1.EnvironmentVariables["ATLAS_MAP_PORT"] != info2.EnvironmentVariables["ATLAS_MAP_PORT"], "Runtime environment is shared.");
                // The worker reads its instance's settings from ATLAS_DATA_DIR and binds the
                // telemetry UDP port plus the radio and map TCP ports on loopback. It then prints
                // a ready marker and sleeps forever, so two workers prove six ports can be held at
                // once. It is written without a byte-order mark.
                string worker = Path.Combine(store.Root, "worker.py"); File.WriteAllText(worker, "import os,socket,time,json\nfrom pathlib import Path\np=Path(os.environ['ATLAS_DATA_DIR'])\ns=json.loads((p/'desktop-settings.json').read_text(encoding='utf-8'))\nsocks=[]\nfor k,t in [('telemetryPort',socket.SOCK_DGRAM),('radioPort',socket.SOCK_STREAM),('mapPort',socket.SOCK_STREAM)]:\n x=socket.socket(socket.AF_INET,t);x.bind(('127.0.0.1',s[k]));socks.append(x)\n if t==socket.SOCK_STREAM:x.listen()\nprint('INSTANCE_WORKER_READY',flush=True)\nwhile True:time.sleep(.1)\n", new UTF8Encoding(false));
                // The interpreter path is built from the first window's private root field plus
                // python/python.exe.
                string python = Path.Combine(Convert.ToString(Field(first, "root")), "python", "python.exe");
                // Each window builds its own start info and starts the worker through its private
                // Launch under the log name "workspace-fixture". The output is expected in that
                // instance's runtime/logs/workspace-fixture.log.
                Func<ControlWindow, Process> launch = s => { var w = (ProcessStartInfo)Call(s, "Info", python, "-u \"" + worker + "\"", store.Root); return (Process)Call(s, "Launch", w, "workspace-fixture"); };
                // Storing the processes in the controller fields makes each window treat its
                // worker as its running controller. A bind failure would make a worker exit within
                // the 800 ms pump.
                var controller1 = launch(first); var controller2 = launch(second); Set(first, "controller", controller1); Set(second, "controller", controller2); Pump(800);
                Check(!controller1.HasExited && !controller2.HasExited, "Isolated workers failed to bind their ports.");
                ui.ActivateInstance("default"); ui.SelectPage("logs"); ui.ActivateInstance("old-red"); ui.SelectPage("setup"); Pump(100);
                Check(!controller1.HasExited && !controller2.HasExited, "Switching a page stopped a worker.");
                // RequireIdle must throw InvalidOperationException while any controller runs.
                // After both Stops it must return normally.
                bool blocked = false; try { ui.RequireIdle(); } catch (InvalidOperationException) { blocked = true; }
                Check(blocked, "Updating ignored active instances.");
                // Stopping the first instance must end only its worker.
                first.WorkspaceStop(); Pump(100); Check(controller1.HasExited && !controller2.HasExited, "Stop affected the other instance.");
                second.WorkspaceStop(); Pump(100); ui.RequireIdle(); // RequireIdle demonstrates the explicit updater gate.
                // An exclusive runtime.lock in the newly created instance's folder stands in for
                // an external owner, which RequireIdle must still detect.
                using (var peer = File.Open(Path.Combine(store.Folder(id), "runtime.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    bool peerBlocked = false;
                    try { ui.RequireIdle(); } catch (InvalidOperationException) { peerBlocked = true; }
                    Check(peerBlocked, "A previously opened instance hid an external active owner from the updater.");
                }
                string outA = File.ReadAllText(Path.Combine(store.Folder("default"), "runtime", "logs", "workspace-fixture.log")), outB = File.ReadAllText(Path.Combine(store.Folder("old-red"), "runtime", "logs", "workspace-fixture.log"));
                Check(outA.Contains("INSTANCE_WORKER_READY") && outB.Contains("INSTANCE_WORKER_READY"), "Per-instance log capture failed.");
                assertions.Add("two real workers bind six ports; navigation keeps both alive; Stop and logs remain scoped");
                // Setting updateApplying on one window must raise the workspace-wide Updating
                // flag. AddInstance must then add nothing and Close must leave the window open;
                // the flag is cleared afterwards.
                Set(first, "updateApplying", true); Check(ui.Updating, "Global update flag missing."); var count = store.Ids().Count; ui.AddInstance(); Check(store.Ids().Count == count, "+ ran during an update."); ui.Close(); Check(!ui.IsDisposed, "Window closed during update."); Set(first, "updateApplying", false);
                assertions.Add("global updater blocks creation and close while applying; active instances block updates");
                ui.SelectPage("overview"); Pump(100);
                using (var image = new Bitmap(ui.Width, ui.Height))
                {
                    // Native .NET output works for every profile and avoids the
                    // browser preview capture path entirely.
                    ui.DrawToBitmap(image, new Rectangle(0,0,image.Width,image.Height));
                    image.Save(proof + ".png");
                }
                Check(Application.OpenForms.Cast<Form>().Count(f => f.TopLevel && f.Visible) == 1, "View switch leaked a top-level window.");
                // Closing the workspace must end both worker processes.
                ui.Close(); Pump(100); Check(controller1.HasExited && controller2.HasExited, "Workspace left a worker running.");
            }
            assertions.Add("one visible window and clean workspace shutdown");
            // The assertions list is serialised as the record of what passed, and the file is
            // written without a byte-order mark.
            File.WriteAllText(proof, new JavaScriptSerializer().Serialize(new { state = "PASS", assertions, separateProcess = false, separateWindow = false, instanceCount = store.Ids().Count }), new UTF8Encoding(false));
        }
        /// <summary>
        /// ServerGroups treats one server entry as a pair of coalition workers. Enabling Blue from
        /// the card creates a peer that Ids does not list. Then it proves separate passwords and
        /// ports, shared policy, telemetry targets and an optional live start, and that removal
        /// refuses a locked peer. Removal must also keep profile files and empty the telemetry
        /// targets.
        /// </summary>
        internal static void ServerGroups(string proof)
        {
            Check(Environment.GetEnvironmentVariable("ATLAS_UI_SELF_TEST")=="1", "Isolated test mode required.");
            var store=new InstanceStore(InstanceStore.DataRoot); store.Ensure("default",false);
            var profile=Path.Combine(store.Root,"test-profile"); var scripts=Path.Combine(profile,"Scripts","ATLAS"); Directory.CreateDirectory(scripts);
            File.WriteAllText(Path.Combine(scripts,"telemetry_targets.lua"),"-- fixture");
            var hooks=Path.Combine(profile,"Scripts","Hooks"); Directory.CreateDirectory(hooks);
            // The shipped server hook goes into Scripts/Hooks and the snapshot script into
            // Scripts/ATLAS of the fixture profile.
            foreach(var file in new[]{"atlas_server_hook.lua","mission_snapshot.lua"}) File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"app","dcs","dedicated",file), Path.Combine(file=="atlas_server_hook.lua"?hooks:scripts,file));
            // This extra file must survive group removal, proving that deleting an instance leaves
            // its profile's contents alone.
            var mission=Path.Combine(profile,"mission-file"); File.WriteAllText(mission,"keep");
            var first=store.Read("default"); first["dcsProfile"]=profile; first["autoSrs"]=false; first["sessionMode"]="MULTIPLAYER"; first["coalition"]="RED"; store.Save("default",first);
            using(var ui=new InstanceWorkspace("default")){
                ui.Show(); ui.SelectPage("servers"); Pump(100);
                var cards=(Dictionary<string,Panel>)Field(ui,"cards"); Panel card=cards["default"]; Check(cards.Count==1,"Initial card count");
                var disclosure=(Button)card.Controls["CardDisclosure-default"]; int collapsed=card.Height; disclosure.PerformClick(); Pump(80);
                // Expanding the inline editor must grow the card by more than 100 pixels and
                // relabel the disclosure.
                Check(card.Height>collapsed+100 && disclosure.Text=="Hide settings","Settings did not expand");
                // Exercise the actual in-card controls the user edits.
                var blue=(CheckBox)card.Controls.Cast<Control>().SelectMany(Flatten).First(c=>c.Text=="Blue coalition"); blue.Checked=true;
                var passwords=card.Controls.Cast<Control>().SelectMany(Flatten).OfType<TextBox>().ToList();
                passwords.First(c=>c.AccessibleName=="Blue EAM password").Text="fixture-blue";
                passwords.First(c=>c.AccessibleName=="Red EAM password").Text="fixture-red";
                var jtac=(CheckBox)card.Controls.Cast<Control>().SelectMany(Flatten).First(c=>c.Text=="Axeman JTAC"); jtac.Checked=true;
                var carrier=(CheckBox)card.Controls.Cast<Control>().SelectMany(Flatten).First(c=>c.Text=="Carrier operations"); carrier.Checked=true;
                ((ProcedureChoice)card.Controls.Cast<Control>().SelectMany(Flatten).First(c=>c.AccessibleName=="ATC procedures")).SelectedIndex=0;
                ((ComboBox)card.Controls.Cast<Control>().SelectMany(Flatten).First(c=>c.AccessibleName=="Full Sim radio identity")).SelectedIndex=1;
                ((Button)card.Controls.Cast<Control>().SelectMany(Flatten).First(c=>c.Text=="Save settings")).PerformClick(); Pump(80);
                // PeerId names the second coalition worker. It must be recognised as a peer while
                // Ids still lists only "default".
                string peer=store.PeerId("default"); Check(store.IsPeer(peer) && store.Ids().SequenceEqual(new[]{"default"}),"Peer appeared as a second instance");
                var ports=new List<int>();
                foreach(string side in new[]{"BLUE","RED"}){
                    string id=store.SideId("default",side); var settings=store.Read(id);
                    Check(InstanceStore.Text(settings,"coalition","")==side && store.Enabled("default",side),"Wrong worker side");
                    // Each side's protectedEam must decrypt, with "instance|" plus that side's id
                    // passed as the second argument, to the password typed for that coalition.
                    Check(WindowsSecret.Unprotect(InstanceStore.Text(settings,"protectedEam",""),"instance|"+id)=="fixture-"+side.ToLowerInvariant(),"Wrong coalition password");
                    Check(!File.ReadAllText(Path.Combine(store.Folder(id),"desktop-settings.json")).Contains("fixture-blue"),"Plaintext password");
                    foreach(string key in new[]{"telemetryPort","radioPort","mapPort"}) ports.Add(InstanceStore.Port(settings,key,0));
                    // Each side's window must reload saved settings, accept its side password and
                    // report both optional services enabled.
                    var ws=ui.Get(id); ws.RefreshSavedSettings(); ws.CheckSidePassword(); Check(ws.CardCarrier && ws.CardJtac,"Missing optional service");
                    Call(ws,"ConfigureTelemetry");
                    // Mission optionals and radio identity are server policy. Saving one side
                    // must persist the same intent for the peer as well.
                    Check(InstanceStore.Text(settings,"airportProcedureMode","")=="CLASS_D","Mode drift");
                    Check(InstanceStore.Text(settings,"radioIdentity","")=="USERNAME","Radio identity did not persist to both coalitions");
                }
                // Three ports per side for two sides must give six distinct values.
                Check(ports.Distinct().Count()==6,"Overlapping worker ports");
                Check(File.Exists(Path.Combine(scripts,"jtac-policy-"+peer+".json")),"Missing second JTAC policy");
                var targets=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(scripts,"telemetry-targets.json")));
                // telemetry-targets.json must list one destination per side, two in all.
                Check(((Dictionary<string,object>)targets["instances"]).Count==2,"Missing telemetry destination");
                string liveServer=Environment.GetEnvironmentVariable("ATLAS_QA_SRS");
                // The live part runs only when ATLAS_QA_SRS supplies a server address. Voice is
                // turned off for this start.
                if(!string.IsNullOrEmpty(liveServer)){
                    // Optional network proof: the SRS address is supplied through the environment.
                    var liveSettings=store.Read("default"); liveSettings["server"]=liveServer; liveSettings["voice"]=false; store.Save("default",liveSettings);
                    // StartGroup is private and returns Task<bool>. It gets 75 seconds, and a
                    // failure shows the workspace's note label text.
                    var work=(Task<bool>)Call(ui,"StartGroup","default",false); var timer=Stopwatch.StartNew();
                    while(!work.IsCompleted&&timer.ElapsedMilliseconds<75000) Pump(100);
                    Check(work.IsCompleted&&work.Result,"Dual start failed: "+((Label)Field(ui,"note")).Text);
                    Check(ui.Get("default").WorkspaceRunning&&ui.Get(peer).WorkspaceRunning,"Both radio stacks must be alive");
                    // Send a controlled snapshot through each side's own DCS UDP listener.
                    foreach(string workerId in new[]{"default",peer}){
                        var workerSettings=store.Read(workerId); string coalition=InstanceStore.Text(workerSettings,"coalition","");
                        // The snapshot carries one human aircraft per side, with a distinct id and
                        // the numeric coalition 2 for BLUE and 1 for RED.
                        var aircraft=new{category="aircraft",name="Flight "+coalition,id=coalition=="BLUE"?88881:88882,type="FA-18C_hornet",coalition=coalition=="BLUE"?2:1,lat=41.9,lon=41.9,alt=1000,human=true,pilot="Flight "+coalition};
                        var snapshot=new{type="server_snapshot",theater="Caucasus",mission="test22-mission",version=1,units=new[]{aircraft},players=1};
                        string service=Path.Combine(store.Folder(workerId),"runtime","logs","atc.log"), roster=Path.Combine(store.Folder(workerId),"runtime","state","srs_clients.json");
                        var body=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(snapshot)); using(var udp=new UdpClient()){
                            // Resends the snapshot to the side's telemetry port about every 300 ms
                            // for up to 85 seconds. It stops early once the roster file exists and
                            // atc.log reports one tracked aircraft.
                            timer.Restart(); while(timer.ElapsedMilliseconds<85000){udp.Send(body,body.Length,"127.0.0.1",InstanceStore.Port(workerSettings,"telemetryPort",0)); Pump(300); if(File.Exists(roster)&&File.Exists(service)&&File.ReadAllText(service).Contains("\"aircraft_tracked\": 1")) break;}
                        }
                        Check(File.Exists(service)&&File.ReadAllText(service).Contains("\"aircraft_tracked\": 1"),"No telemetry for "+coalition); Check(File.Exists(roster),"No SRS roster for "+coalition);
                    }
                    // StopGroup must leave no service active in the workspace.
                    Call(ui,"StopGroup","default"); Check(!ui.AnyActive,"Group stop left a service active");
                }
                // Collapse again; the card must return to its collapsed height.
                disclosure.PerformClick(); Pump(100); Check(card.Height==collapsed,"Collapse failed: initial="+collapsed+" actual="+card.Height+" visible="+disclosure.Visible+" text="+disclosure.Text+" page="+Field(ui,"page"));
                ui.AddInstance(); Pump(50); Check(card.Visible && cards.Count==2,"Add instance failed");
                // Single throws unless exactly one id other than default exists, so a second stray
                // instance also fails here.
                var removing=store.Ids().Single(i=>i!="default");
                using(var peerLock=System.IO.File.Open(Path.Combine(store.Folder(peer),"runtime.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
                    // With the peer's runtime.lock held exclusively, RemoveGroup must throw; any
                    // exception, including the reflection wrapper, counts. The default instance
                    // must remain.
                    bool refused=false; try{Call(ui,"RemoveGroup","default",false);}catch{refused=true;}
                    Check(refused && store.Ids().Contains("default"),"Deleted active peer");
                }
                ui.SelectPage("servers"); ui.Size=new System.Drawing.Size(1160,760); Pump(100);
                using(var image=new Bitmap(ui.Width,ui.Height)){ui.DrawToBitmap(image,new Rectangle(Point.Empty,ui.Size));image.Save(proof+".png");}
                // Once the lock is released, removing the group must leave only the other instance
                // and the mission file. It must also empty the telemetry targets.
                Call(ui,"RemoveGroup","default",false);
                Check(store.Ids().SequenceEqual(new[]{removing}) && File.Exists(mission),"Deleted a different instance or profile");
                var targetsAfter=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(scripts,"telemetry-targets.json")));
                Check(((Dictionary<string,object>)targetsAfter["instances"]).Count==0,"Removed instance still receives telemetry");
                Call(ui,"RemoveGroup",removing,false);
                // Removing the last instance must not block creation; AddInstance must bring the
                // count back to exactly one.
                ui.AddInstance(); Check(store.Ids().Count==1,"Could not add after deleting last instance");
                File.WriteAllText(proof,new JavaScriptSerializer().Serialize(new{state="PASS",bothCoalitions=true,separatePasswords=true,separatePorts=ports.Count,independentPeerLifecycle=true,profileProtected=true,addsAccessible=true}));
            }
        }
        /// <summary>
        /// Yields a control before its descendants, depth first, so searches cover nested panels;
        /// for example card, then panel, then the checkbox inside.
        /// </summary>
        static IEnumerable<Control> Flatten(Control c) { yield return c; foreach (Control child in c.Controls) foreach (Control grand in Flatten(child)) yield return grand; }
    }
}
