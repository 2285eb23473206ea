/*
 * Plans routes from Kutaisi in the Companion's route section, using the airports and airways the
 * backend lists. Planner opens a flying companion on that section and waits for the three
 * departure airports. The helpers pick combo items by their text, switch among the three planner
 * tabs, read the waypoint grid as name@lat,lon pairs and open the review page. The tests cover
 * filing a suggested route with an airway, saving, reopening and exporting a plan, the 128-point
 * limit, a refused off-globe waypoint and field checks on review.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Issue 4, job 6: plan a route (Waypoints, Map & route, Review & file) against the stand-in's catalogue.
[Collection("Display")]
public class PlannerTests
{
    static Companion Planner()
    {
        var companion = new Companion();
        companion.Fly(CompanionTests.AtKutaisi);
        companion.On(() => companion.Window.ShowSection("Plan a route"));
        // The companion is disposed before failing, because the caller's using block never
        // receives it.
        if (!companion.Until(() => Combo(companion, "Departure").Items.Count == 3)) { companion.Dispose(); Assert.True(false, "no airports to plan with"); }
        return companion;
    }

    /// <summary>
    /// Combos are told apart by AccessibleName; First throws when none matches.
    /// </summary>
    static ComboBox Combo(Companion companion, string name) => companion.All.OfType<ComboBox>().First(c => c.AccessibleName == name);

    /// <summary>
    /// Items are matched by ToString, so item is the visible text such as Kutaisi (UGKO); a missing
    /// item throws inside On.
    /// </summary>
    static void Choose(Companion companion, string name, string item) => companion.On(() => { var box = Combo(companion, name); box.SelectedItem = box.Items.Cast<object>().First(i => i.ToString() == item); });

    static void Route(Companion companion)
    {
        Choose(companion, "Departure", "Kutaisi (UGKO)");
        Choose(companion, "Destination", "Batumi (UGSB)");
        Assert.True(companion.Shows("Suggested · UGKO "));
        companion.Click("Apply suggestion");
        Assert.True(companion.Shows("Suggestion applied."));
    }

    /// <summary>
    /// Columns 1 to 3 hold name, latitude and longitude; Single fails if the window holds more than
    /// one grid.
    /// </summary>
    static string Grid(Companion companion) => companion.On(() => string.Join(" ", companion.All.OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>().Select(r => r.Cells[1].Value + "@" + r.Cells[2].Value + "," + r.Cells[3].Value)));

    /// <summary>
    /// The planner's tab control is the one with exactly three pages.
    /// </summary>
    static void Page(Companion companion, string name) => companion.On(() => { var tabs = companion.All.OfType<TabControl>().Single(t => t.TabPages.Count == 3); tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(p => p.Text == name); });

    /// <summary>
    /// Sets departure and destination without applying the suggestion, so the grid starts with only
    /// the two airports.
    /// </summary>
    static void Waypoints(Companion companion) { Choose(companion, "Departure", "Kutaisi (UGKO)"); Choose(companion, "Destination", "Batumi (UGSB)"); Page(companion, "Waypoints"); }

    /// <summary>
    /// The review page counts as open once the Use this route button is visible.
    /// </summary>
    static void Review(Companion companion) { companion.Click("Review route →"); Assert.True(companion.Until(() => companion.All.OfType<Button>().Any(b => b.Text == "Use this route" && b.Visible))); }

    [Fact]
    public void TheAppliedSuggestionAndAnAirwayAreFiledAndTheBackendsMessageShows()
    {
        using (var companion = Planner())
        {
            Route(companion);
            Assert.True(companion.Shows("Suggested · UGKO LAMTI1W LAMTI G11 RIGOS RIGOS1A UGSB"));
            companion.Click("+ Customize route (optional)");
            Choose(companion, "Published airway", "A907");
            companion.Click("Connect selected airway");
            // Connecting the airway asks first, because it replaces the enroute points; Dismiss
            // answers that question.
            Assert.True(Run.Dismiss("Connect airway", 10), "no question before the airway replaces the enroute points");
            Assert.True(companion.Shows("A907 · "));
            Review(companion);
            companion.Click("Use this route");
            // The filed text comes from the backend's reply and is shown alongside the not-cleared
            // status.
            Assert.True(companion.Shows("Filed with ATLAS: UGKO LAMTI1W TISOP RIGOS1A UGSB"));
            Assert.True(companion.Shows("PLANNED · NOT CLEARED"));
        }
    }

    [Fact]
    public void ASavedPlanOpensAgainWithItsWaypointsAndExportsItsDtc()
    {
        using (var companion = Planner())
        {
            Route(companion);
            Page(companion, "Waypoints");
            companion.Click("Add fix");
            // The grid text after adding a fix is the baseline that the reopened plan must match
            // exactly.
            string route = Grid(companion);
            string plan = Path.Combine(companion.Temp, "Kutaisi-Batumi.atlasplan"), dtc = Path.Combine(companion.Temp, "Kutaisi-Batumi.dtc");
            Page(companion, "Map & route");
            companion.Click("Save plan…");
            Assert.True(companion.FileDialog("Save As", plan));
            Assert.True(companion.Shows("Plan saved."));
            // Changing the destination alters the grid, so an equal grid after reopening proves
            // that the plan file restored it.
            Choose(companion, "Destination", "Senaki-Kolkhi (UGKS)");
            Assert.NotEqual(route, Grid(companion));
            companion.Click("Open plan…");
            Assert.True(companion.FileDialog("Open", plan));
            Assert.True(companion.Shows("Plan reopened."));
            Assert.Equal(route, Grid(companion));

            Review(companion);
            companion.Click("Export DTC…");
            // Export asks for confirmation first and only then opens the save dialog.
            Assert.True(Run.Dismiss("Planned route", 10), "no confirmation");
            Assert.True(companion.FileDialog("Save As", dtc));
            Assert.True(companion.Shows("DTC saved."));
            // The exported DTC must carry the planned-not-cleared status.
            Assert.Contains("\"status\": \"PLANNED_NOT_CLEARED\"", File.ReadAllText(dtc));
        }
    }

    [Fact]
    public void APlanHoldsAtMost126EnroutePoints()
    {
        using (var companion = Planner())
        {
            Waypoints(companion);
            var add = companion.Find<Button>(b => b.Text == "Add fix");
            // 127 clicks on top of the two airports would make 129 rows. The cap holds the grid at
            // 128: 126 enroute points plus departure and destination.
            companion.On(() => { for (int i = 0; i < 127; i++) add.PerformClick(); });
            Assert.True(companion.Shows("A saved plan can hold at most 128 points including its airports."));
            Assert.Equal(128, companion.On(() => companion.All.OfType<DataGridView>().Single().Rows.Count));
        }
    }

    [Fact]
    public void AWaypointWithCoordinatesOffTheGlobeIsRefused()
    {
        using (var companion = Planner())
        {
            Waypoints(companion);
            companion.Click("Custom point");
            Assert.True(companion.Until(() => Application.OpenForms.Cast<Form>().Any(f => f.Text == "Custom waypoint")));
            // The fields are read from the dialog's first container in the order name, latitude,
            // longitude.
            Func<TextBox[]> fields = () => Application.OpenForms.Cast<Form>().First(f => f.Text == "Custom waypoint").Controls[0].Controls.OfType<TextBox>().ToArray();
            // Latitude 95 is beyond the 90-degree limit.
            companion.On(() => { var f = fields(); f[0].Text = "OCEAN"; f[1].Text = "95"; f[2].Text = "42"; });
            // BeginInvoke queues the click instead of waiting for it, since the refusal it
            // triggers is a message box that Dismiss must close.
            companion.Host.BeginInvoke((Action)(() => Application.OpenForms.Cast<Form>().First(f => f.Text == "Custom waypoint").AcceptButton.PerformClick()));
            Assert.True(Run.Dismiss("Waypoint", 10), "no refusal");
            // The grid still holds only the two airports, with coordinates to five decimals.
            Assert.Equal("UGKO · departure@42.17610,42.48260 UGSB · destination@41.61030,41.60000", Grid(companion));
        }
    }

    [Fact]
    public void ABadFieldJumpsToItAndARefusalFromFilePlanShowsOnTheReviewPage()
    {
        using (var companion = Planner())
        {
            Route(companion);
            Review(companion);
            var speed = companion.Find<TextBox>(t => t.AccessibleName == "Groundspeed (kt)");
            var endurance = companion.Find<TextBox>(t => t.AccessibleName == "Fuel endurance (H:MM)");
            // 5000 kt is above the 3000 kt limit that the message names.
            companion.On(() => speed.Text = "5000");
            companion.Click("Use this route");
            Assert.True(companion.Shows("Groundspeed in knots must be a whole number from 1 to 3000."));
            // The rejected field must take focus and be visible.
            Assert.True(companion.Until(() => speed.Focused && speed.Visible));
            // A valid speed with 0:05 endurance passes the range checks but is shorter than the
            // route needs.
            companion.On(() => { speed.Text = "400"; endurance.Text = "0:05"; });
            companion.Click("Use this route");
            Assert.True(companion.Shows("Fuel endurance 0:05 is shorter than the "));
            Assert.True(companion.Until(() => endurance.Visible));
        }
    }
}
