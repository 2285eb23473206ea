/*
 * Holds an airport's identity, folder, bounds and basemap mask, derives the field centre, and
 * tests whether a point falls near the field.
 */
#nullable disable
namespace AtlasCompanion;

sealed class AirportLayout {
  internal string Id, Name, Terrain, Directory;
  internal Geo Southwest, Northeast, FieldSouthwest, FieldNortheast;
  internal Geo[] BasemapMask = new Geo[0];
  internal Geo Center => new((FieldSouthwest.Lat + FieldNortheast.Lat) / 2, (FieldSouthwest.Lon + FieldNortheast.Lon) / 2, "");
  public override string ToString() { return Name + " (" + Id + ")"; }
  internal bool Contains(Geo point) {
    // The field box is widened by 0.002 degrees of latitude and 0.003 degrees of longitude on each
    // side.
    return point.Lat >= FieldSouthwest.Lat - 0.002 && point.Lat <= FieldNortheast.Lat + 0.002 && point.Lon >= FieldSouthwest.Lon - 0.003 && point.Lon <= FieldNortheast.Lon + 0.003;
  }
}
