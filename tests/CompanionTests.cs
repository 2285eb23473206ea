/*
 * Drives a Companion window with aircraft positions and checks what it shows: the flight strip,
 * clearance, frequencies and briefing, the moving map's followed position, the membership gate,
 * the message when the backend stops, charts, map background packs, the VR link and captain's log
 * notes. Each test builds its own Companion in a using block, so the window and its backend are
 * disposed even when an assertion fails. Fly feeds a position object built by At. Text checks go
 * through Shows, polled checks go through Until, and On wraps every read or change of a control
 * and returns its result.
 */
using System;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;

// Issue 3: the Companion shows the flight (jobs 4, 5, 7), its membership gate and the backend-gone path.
[Collection("Display")]
public class CompanionTests
{
    /// <summary>
    /// Builds the anonymous object handed to Fly, with altitude in metres and speed in metres per
    /// second, as the expected strip text shows: 45 m gives 148 ft, and 3000 m at 200 m/s gives
    /// 9843 ft and 389 kt. The callsign, model, heading and mission fields are fixed, so every
    /// position carries the same blue briefing.
    /// </summary>
    internal static object At(double latitude, double longitude, double altitude, double speed) => new { latitude, longitude, altitude_m = altitude, heading_deg = 250, ground_speed_mps = speed, unit = "Enfield 1-1", callsign = "Enfield 1-1", model = "FA-18C_hornet",
        mission = new { name = "Kutaisi patrol", description = "Patrol the coast.", coalition = "blue", coalition_verified = true, sections = new { mission = "Fly the patrol route." } } };
    /// <summary>
    /// The planner tests share this position, and their Planner helper starts every route from it;
    /// at 0 m/s the strip reads 0 kt.
    /// </summary>
    internal static readonly object AtKutaisi = At(42.1761, 42.4826, 45, 0);

    /// <summary>
    /// The moving map is the MapCanvas with both TaxiMode and PlanningMode off.
    /// </summary>
    static AtlasCompanion.MapCanvas MovingMap(Companion companion) => companion.Find<AtlasCompanion.MapCanvas>(m => !m.TaxiMode && !m.PlanningMode);

    [Fact]
    public void TheMovingMapAndFlightInfoFollowTheAircraft()
    {
        using (var companion = new Companion())
        {
            companion.Fly(AtKutaisi);
            // Fields are joined by three spaces around each separator; 45 m is 147.6 ft, shown
            // rounded as 148.
            Assert.True(companion.Shows("Enfield 1-1   ·   FA-18C_hornet   |   148 ft MSL   |   250° TRUE   |   0 kt GS"));
            Assert.True(companion.Shows("ATC CLEARANCE\n\nEnfield 1-1, Kutaisi Ground, runway 07, taxi to holding point A4 via B, A, A4"));
            Assert.True(companion.Shows("UGKO   ·   Runway 07   ·   Taxi B → A → A4   ·   Hold: A4"));
            Assert.True(companion.Shows("CURRENT\nKutaisi Ground   134.100\n\nHANDOFF\nKutaisi Tower   134.000"));
            Assert.True(companion.Shows("Kutaisi patrol\n\nBLUE COALITION BRIEFING\n\nPatrol the coast."));
            var map = MovingMap(companion);
            // Until polls this check, so it waits for the map to catch up with the fed position;
            // Follow must stay on for the map to keep tracking the aircraft.
            Assert.True(companion.Until(() => map.Follow && map.Flight.Position.Value.Lat == 42.1761 && map.Flight.Position.Value.Lon == 42.4826));
            companion.Fly(At(42.05, 42.0, 3000, 200));
            Assert.True(companion.Until(() => map.Follow && map.Flight.Position.Value.Lat == 42.05 && map.Flight.Position.Value.Lon == 42.0));
            // 3000 m is 9842.5 ft, shown as 9843; 200 m/s is about 388.8 kt, shown as 389.
            Assert.True(companion.Shows("9843 ft MSL   |   250° TRUE   |   389 kt GS"));
        }
    }

    [Fact]
    public void WithoutAMembershipTheWindowAsksForOneAndPlanningStaysSuspended()
    {
        // With member set to false the window starts without a membership, so the gate text stands
        // in place of the flight view.
        using (var companion = new Companion(member: false))
        {
            const string gate = "Sign in with a Companion membership or higher to open Companion.";
            Assert.True(companion.Shows(gate));
            companion.On(() => companion.Window.ShowSection("Plan a route"));
            Assert.True(companion.Until(() => companion.All.OfType<Button>().Any(b => b.Text == "Sign in" && b.Visible)));
            // While the window is gated the planner stays inert: the suggestion button is disabled
            // and the Departure list is empty.
            Assert.False(companion.Find<Button>(b => b.Text == "Apply suggestion").Enabled);
            Assert.Equal(0, companion.On(() => companion.All.OfType<ComboBox>().First(c => c.AccessibleName == "Departure").Items.Count));
            companion.Click("Sign in");
            // The click must register exactly one sign-in within 5 seconds.
            Assert.True(Run.Until(() => companion.SignIns == 1, 5));
            // Posting to the membership test endpoint grants the membership. The gate then lifts,
            // the window waits for the cockpit, and the Departure list fills with its 3 airports.
            companion.Call("/api/test/membership", "{}");
            Assert.True(companion.Shows("Waiting for your cockpit connection"));
            Assert.True(companion.Until(() => companion.All.OfType<ComboBox>().First(c => c.AccessibleName == "Departure").Items.Count == 3));
        }
    }

    [Fact]
    public void AnUnreadableAirportMaskFileLeavesTheMovingMapWorking()
    {
        // The mask file holds only a schema line, and the connection message must still appear.
        using (var companion = new Companion(basemapMasks: "schema: 1"))
        {
            companion.Fly(AtKutaisi);
            Assert.True(companion.Shows("Connected to your aircraft"));
        }
    }

    [Fact]
    public void WhenTheBackendIsGoneTheWindowSaysSoAndSuspendsPlanning()
    {
        using (var companion = new Companion())
        {
            companion.Fly(AtKutaisi);
            Assert.True(companion.Shows("Connected to your aircraft"));
            // Once the backend is killed, the window must show the unavailable message, return the
            // pilot view to waiting and disable route review.
            companion.Backend.Kill();
            Assert.True(companion.Shows("Companion connection unavailable. Radio continues to work."));
            Assert.True(companion.Shows("Waiting for your pilot session."));
            Assert.False(companion.Find<Button>(b => b.Text == "Review route →").Enabled);
        }
    }

    [Fact]
    public void ChartsBackgroundPacksAndTheVrLink()
    {
        using (var companion = new Companion())
        {
            companion.Fly(AtKutaisi);
            Assert.True(companion.Shows("Connected to your aircraft"));
            companion.On(() => companion.Window.ShowSection("Charts"));
            // The charts list is found by its 600-pixel width; it fills only after the section
            // opens, so its count is polled.
            var charts = companion.Find<ComboBox>(c => c.Width == 600);
            Assert.True(companion.Until(() => charts.Items.Count > 0));
            Assert.Contains("Caucasus · ", companion.On(() => (string)charts.Items[0]));
            companion.On(() => charts.SelectedIndex = 0);
            // Selecting the first chart must load an image into the PictureBox; Single fails the
            // test if the window holds none or several.
            Assert.True(companion.Until(() => companion.All.OfType<PictureBox>().Single().Image != null));

            companion.On(() => companion.Window.ShowSection("Moving map"));
            var background = companion.Find<Button>(b => b.Text == "Background");
            companion.On(() => background.PerformClick());
            Assert.True(companion.Until(() => background.Enabled), "the Background menu did not open");
            // Two Down presses and Return pick an entry from the open menu by keyboard. The
            // backend's osm endpoint must then report caucasus-west as selected, and the moving
            // map must show the same background.
            Run.Tool("xdotool", "key Down Down Return");
            // If the check fails, the endpoint's current reply becomes the failure message.
            Assert.True(Run.Until(() => companion.Call("/api/companion/osm").Contains("\"selected\": \"caucasus-west\""), 10), companion.Call("/api/companion/osm"));
            Assert.True(companion.Until(() => MovingMap(companion).Background.SelectedId == "caucasus-west"));

            companion.Click("VR kneeboard");
            // The VR click shows a message box, which Dismiss closes; the link is then read from
            // the clipboard.
            Assert.True(Run.Dismiss("ATLAS VR Kneeboard", 10), "no VR message");
            string link = companion.On(() => Clipboard.GetText());
            // The link must be a loopback URL with a 43-character URL-safe key, and the page it
            // points to must be served.
            Assert.Matches(@"^http://127\.0\.0\.1:\d+/vr\?key=[A-Za-z0-9_-]{43}$", link);
            using (var client = new WebClient()) Assert.Contains("ATLAS VR kneeboard", client.DownloadString(link));
        }
    }

    [Fact]
    public void TheCaptainsLogListsFlightsAndKeepsTheirNotes()
    {
        using (var companion = new Companion())
        {
            companion.Fly(AtKutaisi);
            companion.On(() => companion.Window.ShowSection("Captain's log"));
            // The flight list is the ListBox placed directly in a TableLayoutPanel.
            var flights = companion.Find<ListBox>(l => l.Parent is TableLayoutPanel);
            // One flight from Kutaisi with no destination yet, which is why the text ends in an
            // arrow and a space.
            Assert.True(companion.Until(() => flights.Items.Count == 1 && (string)flights.Items[0] == "Enfield 1-1 · FA-18C_hornet · UGKO → "));
            // The notes box is found as the multiline TextBox limited to 4000 characters.
            var notes = companion.Find<TextBox>(t => t.Multiline && t.MaxLength == 4000);
            companion.On(() => notes.Text = "Crosswind from the south; runway 07.");
            companion.Click("Save flight notes");
            Assert.True(companion.Shows("Flight notes saved."));
            // Clearing the box and refreshing proves that the saved note was reloaded and not just
            // left in the control.
            companion.On(() => notes.Clear());
            companion.Click("Refresh");
            Assert.True(companion.Until(() => notes.Text == "Crosswind from the south; runway 07."));
        }
    }
}
