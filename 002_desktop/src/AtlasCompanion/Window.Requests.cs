/*
 * Sends planning and logbook requests to the companion server through client.Json and applies the
 * replies to the form. The awaits let the user keep editing, so each planning request records a
 * revision or generation, or the selections it was made for. A reply that no longer matches is
 * dropped. An AccessException switches planning off through SuspendPlanning. The career methods
 * share the careerBusy flag, so a notes save and a logbook refresh do not run at the same time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace AtlasCompanion {
    internal sealed partial class Window : Form {
        async void SuggestRouteAsync() {
            // The revision is bumped before the early exits, so even a call that returns at once
            // invalidates any suggestion still in flight.
            int revision = ++routeSuggestionRevision;
            PlanPoint from = planFrom.SelectedItem as PlanPoint;
            PlanPoint to = planTo.SelectedItem as PlanPoint;
            if (!allowed) { ShowRouteSuggestion(planningAccessMessage, null); return; }
            if (from == null || to == null) { ShowRouteSuggestion("Choose departure and destination for a route suggestion.", null); return; }
            if (from.Id == to.Id) { ShowRouteSuggestion("Choose a different destination.", null); return; }
            string departureRunway = Convert.ToString(sidRunway.SelectedItem);
            string arrivalRunway = Convert.ToString(starRunway.SelectedItem);
            ShowRouteSuggestion("Finding a connected route…", null);
            try {
                // The explicit runway fields stay blank unless the user picked them, while the SID
                // and STAR runways always carry the current list selections.
                var result = await client.Json("/api/companion/suggest-route", new {
                    bundle = Convert.ToString(planMap.SelectedItem),
                    departure = from.Id,
                    arrival = to.Id,
                    departure_runway = departureRunwayChosen ? departureRunway : "",
                    arrival_runway = arrivalRunwayChosen ? arrivalRunway : "",
                    sid_runway = departureRunway,
                    star_runway = arrivalRunway
                });
                // A newer call, a closed form or lost access makes this reply stale.
                if (IsDisposed || revision != routeSuggestionRevision || !allowed) return;
                if (!Data.Yes(Data.Get(result, "available"))) { ShowRouteSuggestion(Data.Str(result, "message"), null); return; }
                // "ABC DCT XYZ" reads "ABC direct XYZ"; only DCT with a space on each side is
                // replaced.
                string route = Data.Str(result, "route").Replace(" DCT ", " direct ");
                ShowRouteSuggestion("Suggested · " + route + "\nRunways " + Data.Str(result, "dep") + " → " + Data.Str(result, "arr") + (Data.Str(result, "routing_kind") == "ATLAS_CHARTED" ? " · Direct plan; departure and approach assigned by ATC" : " · Planned"), result);
            } catch (AccessException problem) {
                if (!IsDisposed && revision == routeSuggestionRevision) { allowed = false; SuspendPlanning(problem.Message); }
            } catch (Exception) {
                if (!IsDisposed && revision == routeSuggestionRevision) ShowRouteSuggestion("Could not get a suggestion. Choose Refresh or customize your route.", null);
            }
        }
        async Task ConnectAirwayAsync() {
            if (!allowed || SelectedSid == null || SelectedStar == null || airwayChoice.SelectedItem == null) { procedureInfo.Text = "Choose departure and destination, then a SID, STAR and airway."; return; }
            // Asks before replacing existing enroute points; Cancel leaves the plan unchanged.
            if (planLegs.Count > 0 && MessageBox.Show(this, "Replace the current enroute points with this airway connection?", "Connect airway", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            // The selections are captured before the await so the reply can be checked against
            // what the user has chosen by then.
            string procedureSidIdentifier = SelectedSid.Id;
            string procedureStarIdentifier = SelectedStar.Id;
            string bundleIdentifier = Convert.ToString(planMap.SelectedItem);
            string airwaySelection = Convert.ToString(airwayChoice.SelectedItem);
            int requestGeneration = generation;
            try {
                var result = await client.Json("/api/companion/airway", new { bundle = bundleIdentifier, sid = procedureSidIdentifier, star = procedureStarIdentifier, airway = airwaySelection });
                // The reply is used only if the generation, access and all four selections still
                // match; otherwise it is dropped without any message.
                if (IsDisposed || requestGeneration != generation || !allowed || SelectedSid == null || SelectedStar == null || procedureSidIdentifier != SelectedSid.Id || procedureStarIdentifier != SelectedStar.Id || bundleIdentifier != Convert.ToString(planMap.SelectedItem) || airwaySelection != Convert.ToString(airwayChoice.SelectedItem)) return;
                object[] waypoints = Data.Rows(Data.Get(result, "waypoints"));
                List<PlanPoint> connection = new List<PlanPoint>();
                // Skips the first and last waypoint: five returned waypoints keep indices 1 to 3,
                // and fewer than three leave the connection empty.
                for (int index = 1; index < waypoints.Length - 1; index++) {
                    // An invalid waypoint makes Read throw into the general catch below. planLegs
                    // is cleared only after the whole list has been read, so it keeps its old
                    // points in that case.
                    connection.Add(PlanPoint.Read(waypoints[index]));
                }
                planLegs.Clear();
                planLegs.AddRange(connection);
                selectedAirway = airwaySelection;
                selectedAirwayEdges = Data.Rows(Data.Get(result, "edge_ids"));
                RenderPlan(-1); FitPlanningMap();
                procedureInfo.Text = airwaySelection + " · " + Data.Str(result, "distance_nm") + " NM\r\n\r\n" + Data.Str(result, "note");
            } catch (AccessException problem) {
                if (!IsDisposed && requestGeneration == generation) { allowed = false; SuspendPlanning(problem.Message); }
            } catch {
                if (!IsDisposed) procedureInfo.Text = "No connection on this airway for the selected SID and STAR. Check the airway direction and terminal fixes, or choose different procedures.";
            }
        }
        async void SaveNotesAsync() {
            // careerBusy is shared with RefreshCareerAsync. An empty flight id means there is no
            // flight to attach the notes to.
            if (careerBusy || careerFlightId == "") return;
            // The button stays disabled during the save; finally re-enables it only if a flight is
            // still selected.
            careerBusy = true; saveNotes.Enabled = false;
            try { await client.Json("/api/pilot/notes", new { flight_id = careerFlightId, notes = flightNotes.Text }); if (!IsDisposed) careerStatus.Text = "Flight notes saved."; }
            catch (Exception problem) { if (!IsDisposed) careerStatus.Text = problem.Message; }
            finally { careerBusy = false; if (!IsDisposed) saveNotes.Enabled = careerFlightId != ""; }
        }
        async void RefreshCareerAsync() {
            // Skipped while the notes box has focus, so a logbook refresh does not run during note
            // editing.
            if (careerBusy || IsDisposed || flightNotes.Focused) return;
            careerBusy = true;
            try {
                var result = await client.Json("/api/pilot/logbook", null);
                if (!IsDisposed) ApplyLogbook(result);
            } catch {
                // Any failure calls ClearCareer and points the pilot to the account screen.
                if (!IsDisposed) { ClearCareer(); careerStatus.Text = "Logbook unavailable. Open Pilot account to check sign-in."; }
            } finally { careerBusy = false; }
        }
    }
}
