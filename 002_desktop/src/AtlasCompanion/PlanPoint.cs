/*
 * Models planning waypoints and published procedures read from loosely typed data through the Data
 * and Geo helpers. It also supplies the geometry and text the planner shows. PlanPoint.Read
 * validates one waypoint and builds its uppercase search text. PlanProcedure.Read turns each
 * positioned leg into a PlanPoint and keeps the raw legs for Segments and Details. Points made
 * from procedure legs have no search text until EnsureSearchText runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace AtlasCompanion {
    internal sealed class PlanPoint {
        internal string Id, Name, Ident, Kind, Search;
        internal double Lat, Lon;
        internal static PlanPoint Read(object value) {
            Geo point;
            // Bad coordinates, or a blank or over-long name, throw ArgumentException instead of
            // yielding a partial point.
            if (!Geo.Read(value, out point)) throw new ArgumentException("Invalid waypoint coordinates.");
            string name = Data.Str(value, "name");
            if (string.IsNullOrWhiteSpace(name) || name.Length > 64) throw new ArgumentException("A waypoint name needs 1–64 characters.");
            PlanPoint result = new PlanPoint { Id = Data.Str(value, "id"), Name = name, Ident = Data.Str(value, "ident"), Kind = Data.Str(value, "kind"), Lat = point.Lat, Lon = point.Lon };
            List<string> aliases = new List<string>(); foreach (object alias in Data.Rows(Data.Get(value, "aliases"))) aliases.Add(Data.Text(alias));
            // Aliases only feed Search and are not kept. Invariant uppercasing makes matching
            // culture independent: name Alpha, ident ABC and alias foo give ALPHA ABC FOO.
            result.Search = (result.Name + " " + result.Ident + " " + string.Join(" ", aliases)).ToUpperInvariant(); return result;
        }
        /// <summary>
        /// Fallback for points built without Read, such as procedure legs; an existing Search is
        /// left as it is.
        /// </summary>
        internal void EnsureSearchText() { if (Search == null) Search = (Name + " " + Ident).ToUpperInvariant(); }
        internal object Record() { return new { id = Id, name = Name, ident = Ident, kind = Kind, latitude = Lat, longitude = Lon }; }
        internal string RouteName { get { return string.IsNullOrEmpty(Ident) ? Name : Ident; } }
        /// <summary>
        /// Airports display as name with ident; other points add kind and coordinates to four
        /// decimals in invariant culture. Distance uses the haversine formula, with h clamped to
        /// 0..1 so rounding cannot push Asin out of its domain and return NaN. Bearing is the
        /// initial great-circle bearing: Atan2 gives -180..180 degrees, and adding 360 then taking
        /// the remainder maps that into 0..360, so -90 becomes 270.
        /// </summary>
        public override string ToString() { return Kind == "AIRPORT" ? Name + " (" + Ident + ")" : RouteName + " · " + Name + " · " + Kind + " · " + Lat.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) + ", " + Lon.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture); } internal static double Distance(PlanPoint a, PlanPoint b) { double r = Math.PI / 180, dLat = (b.Lat - a.Lat) * r, dLon = (b.Lon - a.Lon) * r; double h = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(a.Lat * r) * Math.Cos(b.Lat * r) * Math.Pow(Math.Sin(dLon / 2), 2); return 6880.13 * Math.Asin(Math.Sqrt(Math.Max(0, Math.Min(1, h)))); } internal static double Bearing(PlanPoint a, PlanPoint b) { double r = Math.PI / 180, dLon = (b.Lon - a.Lon) * r; return ((Math.Atan2(Math.Sin(dLon) * Math.Cos(b.Lat * r), Math.Cos(a.Lat * r) * Math.Sin(b.Lat * r) - Math.Sin(a.Lat * r) * Math.Cos(b.Lat * r) * Math.Cos(dLon)) / r) + 360) % 360; }
    }
    /// <summary>
    /// Legs keeps every raw leg for Segments and Details, while Points holds only the legs that had
    /// a readable position.
    /// </summary>
    internal sealed class PlanProcedure {
        internal string Id, Name, Airport, Runway, Kind, Transition, Provenance, Brief, Source, ChartRunway;
        internal object[] Legs;
        internal List<PlanPoint> Points = new List<PlanPoint>();
        internal static PlanProcedure Read(object raw) {
            PlanProcedure item = new PlanProcedure { Id = Data.Str(raw, "id"), Name = Data.Str(raw, "name"), Airport = Data.Str(raw, "airport"), Runway = Data.Str(raw, "runway"), Kind = Data.Str(raw, "kind"), Transition = Data.Str(raw, "transition"), Provenance = Data.Str(raw, "provenance"), Brief = Data.Str(raw, "brief"), Source = Data.Str(raw, "source"), ChartRunway = Data.Str(raw, "chart_runway"), Legs = Data.Rows(Data.Get(raw, "legs")) };
            int index = 0;
            // index advances only when a leg yields a point, so ids stay consecutive: positioned
            // A, unpositioned B and positioned C give id:0 and id:1. The leg name serves as both
            // name and ident.
            foreach (object leg in item.Legs) { Geo point; if (Geo.Pair(Data.Get(leg, "position"), out point, false)) item.Points.Add(new PlanPoint { Id = item.Id + ":" + (index++), Name = Data.Str(leg, "name"), Ident = Data.Str(leg, "name"), Kind = item.Kind, Lat = point.Lat, Lon = point.Lon }); }
            return item; }
        public override string ToString() { return Name + (Transition == "" ? "" : " via " + Transition) + (Provenance.StartsWith("ATLAS") ? " [ATLAS sim]" : ""); }
        internal static bool Straight(object leg) { string kind = Data.Str(leg, "kind"); return kind == "FIX" || kind == "COURSE"; }
        /// <summary>
        /// Splits the legs into runs of consecutive FIX or COURSE legs that have positions; any
        /// other leg, or a missing position, ends the run. FIX a, FIX b, HEADING, FIX c gives [[a,
        /// b], [c]], so a run may hold a single point.
        /// </summary>
        internal List<List<Geo>> Segments() {
            List<List<Geo>> result = new List<List<Geo>>(); List<Geo> current = null;
            foreach (object leg in Legs) {
                Geo point;
                if (!Straight(leg) || !Geo.Pair(Data.Get(leg, "position"), out point, false)) { current = null; continue; }
                point.Name = Data.Str(leg, "name");
                if (current == null) { current = new List<Geo>(); result.Add(current); }
                current.Add(point);
            } return result; }
        internal string Details() {
            StringBuilder text = new StringBuilder(Kind + " · " + Name + "\n" + Airport + " · DCS runway " + Runway + (ChartRunway != "" && ChartRunway != Runway ? " (chart " + ChartRunway + ")" : "") + "\n" + Provenance + "\n\n" + Brief + "\n\n");
            if (Transition != "") text.Append("Transition: " + Transition + "\n\n");
            foreach (object leg in Legs) {
                text.Append(Data.Str(leg, "name") + " · " + Data.Str(leg, "kind"));
                // Each altitude key uses its own reference field and falls back to the leg's
                // general reference. An STD reference prints a flight level in hundreds of feet,
                // so 8000 becomes FL 080. Otherwise 8000 prints as 8000 ft plus the reference, or
                // a note that the reference is unspecified.
                foreach (string key in new[] { "minimum_ft", "maximum_ft", "target_ft" }) { double? value = Data.Number(Data.Get(leg, key)); if (value.HasValue) { string reference = Data.Str(leg, key == "minimum_ft" ? "minimum_reference" : key == "maximum_ft" ? "maximum_reference" : "reference"); if (reference == "") reference = Data.Str(leg, "reference"); text.Append(" · " + (key == "minimum_ft" ? "at/above " : key == "maximum_ft" ? "at/below " : "to ") + (reference == "STD" ? "FL " + (value.Value / 100).ToString("000") : value.Value.ToString("0") + " ft " + (reference == "" ? "(reference unspecified)" : reference))); } }
                if (Data.Get(leg, "maximum_ias_kt") != null) text.Append(" · max " + Data.Str(leg, "maximum_ias_kt") + " KIAS");
                // Magnetic course wins; true course shows only when no magnetic value exists.
                if (Data.Get(leg, "course_magnetic") != null) text.Append(" · course " + Data.Str(leg, "course_magnetic") + "°M");
                else if (Data.Get(leg, "course_true") != null) text.Append(" · course " + Data.Str(leg, "course_true") + "°T");
                if (Data.Str(leg, "turn") != "") text.Append(" · turn " + Data.Str(leg, "turn"));
                text.Append("\n");
            }
            text.Append("\nFixed-leg sketch. Heading, altitude, arc and vector legs require the instructions above; gaps are intentional. A STAR is not an approach or landing clearance.\n\nSource: " + Source);
            return text.ToString();
        }
    }
}
