/*
 * SetPack checks a pack description and turns it into tile URL prefixes. A change of prefix
 * increments the generation, clears every cache and repaints. Draw clips the visible area to the
 * pack bounds and picks a zoom level. It then draws cached raster tiles, or vector tiles through
 * DrawVector. Tiles that are not cached yet are fetched, with at most five requests pending at
 * once. Each finished fetch stores its result, even a null failure, and records its key in a
 * shared FIFO. When that FIFO holds more than 96 keys, the oldest raster or vector entry is
 * evicted. Fetches carry the generation as a ticket, so results for an earlier pack are thrown
 * away.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace AtlasCompanion;

// Draws the offline raster basemap (generated PMTiles or DCS F10 tiles) plus the vector detail basemap,
// requesting only validated tile coordinates from the companion.
sealed class OfflineBackground : IDisposable {
  /// <summary>
  /// The cache limit counts raster and vector entries together, because both go through the same
  /// order queue.
  /// </summary>
  const int CacheLimit = 96, PendingLimit = 5;
  /// <summary>
  /// Vector coordinates run from 0 to 4096 across one tile edge. Points accepts values up to ±8192,
  /// so shapes may reach past the tile.
  /// </summary>
  const float VectorExtent = 4096;
  readonly Client client;
  readonly Action repaint;
  /// <summary>
  /// A null bitmap marks a failed fetch, so that tile is not requested again until it is evicted or
  /// cleared.
  /// </summary>
  readonly Dictionary<string, Bitmap> cache = new();
  readonly Dictionary<string, VectorTile> vectors = new();
  readonly Queue<string> order = new();
  /// <summary>
  /// A key stays here until its fetch result is stored. Together with the cache check, this means
  /// each key is fetched once, so the later cache.Add never meets a duplicate.
  /// </summary>
  readonly HashSet<string> pending = new();
  string source, vectorSource;
  internal bool DcsF10 { get; private set; }
  internal string SelectedId { get; private set; } = "";
  internal bool Available => source != null;
  double west, south, east, north;
  /// <summary>
  /// The generation is incremented whenever the tile source changes.
  /// </summary>
  int minimum, maximum, detailMaximum, generation;
  bool disposed;
  internal OfflineBackground(Client client, Action repaint) {
    this.client = client;
    this.repaint = repaint;
  }
  internal void SetPack(object pack) {
    string id = Data.Str(pack, "id");
    string revision = Data.Str(pack, "revision");
    bool dcsF10 = Data.Str(pack, "imagery") == "dcs-f10-local";
    string src = null;
    string vector = null;
    var b = Data.Rows(Data.Get(pack, "bounds"));
    // A missing minzoom or maxzoom becomes 0, which fails the minimum >= 3 check below.
    int minimum = (int)(Data.Number(Data.Get(pack, "minzoom")) ?? 0), maximum = (int)(Data.Number(Data.Get(pack, "maxzoom")) ?? 0);
    if (System.Text.RegularExpressions.Regex.IsMatch(id, @"\A[a-z0-9][a-z0-9-]{0,47}\z")
      && System.Text.RegularExpressions.Regex.IsMatch(revision, @"\A[a-f0-9]{1,32}-[a-f0-9]{1,16}\z")
      && b.Length == 4 && minimum >= 3 && minimum <= maximum && maximum <= (dcsF10 ? 18 : 14)) {
      var w = Data.Number(b[0]); var s = Data.Number(b[1]); var e = Data.Number(b[2]); var n = Data.Number(b[3]);
      // Lifted comparisons with a null bound are false, so any missing or non-numeric bound
      // rejects the pack.
      if (w >= -180 && e <= 180 && s >= -85 && n <= 85 && w < e && s < n) {
        west = w.Value; south = s.Value; east = e.Value; north = n.Value;
        this.minimum = minimum; this.maximum = maximum;
        src = "/api/companion/osm/tile/" + id + "/" + revision + "/";
        // detail_maxzoom defaults to the raster maximum, which gives no vector source. Vector
        // detail needs non-DCS imagery and a detail level above the raster maximum but no higher
        // than 15.
        detailMaximum = (int)(Data.Number(Data.Get(pack, "detail_maxzoom")) ?? maximum);
        if (!dcsF10 && detailMaximum > maximum && detailMaximum <= 15) vector = "/api/companion/osm/vector/" + id + "/" + revision + "/";
      }
    }
    // The prefix includes both id and revision, so only an unchanged pack, or a second invalid
    // one, keeps the caches.
    if (source == src) return;
    // Fetches started before this point now fail the ticket check and discard their results.
    generation++;
    Clear();
    source = src; vectorSource = vector;
    SelectedId = src == null ? "" : id;
    DcsF10 = src != null && dcsF10;
    repaint();
  }
  /// <summary>
  /// Gives the Web Mercator tile column as a fraction. For example, longitude 0 at size 8 gives 4.
  /// </summary>
  static double Column(double longitude, int size) => (longitude + 180) * size / 360;
  static double Row(double latitude, int size) {
    // Latitude is limited to ±85 degrees because the Mercator row diverges at the poles. Latitude
    // 0 gives size/2.
    double constrained = Math.Max(-85.0, Math.Min(latitude, 85.0)) * Math.PI / 180;
    return (1 - Math.Log(Math.Tan(Math.PI / 4 + constrained / 2)) / Math.PI) * size / 2;
  }
  /// <summary>
  /// Returns the northwest corner of tile (x, y), so Corner(x+1, y+1) is its southeast corner. For
  /// example, Corner(0, 0, 1) gives longitude -180 and latitude of about 85.05.
  /// </summary>
  static Geo Corner(int x, int y, int size) => new() { Lon = x * 360.0 / size - 180, Lat = Math.Atan(Math.Sinh(Math.PI * (1 - 2.0 * y / size))) * 180 / Math.PI };
  /// <summary>
  /// Returns false when nothing was painted: no source, a view outside the pack, a zoom level
  /// beyond the pack, more than 64 tiles, or only uncached tiles.
  /// </summary>
  internal bool Draw(Graphics g, Size view, double lat, double lon, double scale, double cos, Func<Geo, PointF> point) {
    if (source == null || view.Width < 1 || view.Height < 1) return false;
    // The half-width in degrees of longitude is pixels divided by scale times cos. It is limited
    // to the pack's west and east edges.
    double minLon = Math.Max(west, lon - view.Width / (2 * scale * cos));
    double maxLon = Math.Min(east, lon + view.Width / (2 * scale * cos));
    double minLat = Math.Max(south, lat - view.Height / (2 * scale));
    double maxLat = Math.Min(north, lat + view.Height / (2 * scale));
    if (minLon >= maxLon || minLat >= maxLat) return false;
    // Choose a whole tile level from the renderer's actual scale: Mercator tiles contain
    // 256 source pixels, then let the normal graphics transform supply display
    // resolution.
    double requestedZoom = Math.Log(360 * scale * cos / 256, 2);
    // If 360·scale·cos equals 256·1024, the requested zoom is exactly 10.
    int rounded = (int)Math.Round(requestedZoom);
    // Vector tiles replace raster only when the rounded level is finer than the raster maximum.
    bool vector = vectorSource != null && rounded > maximum;
    // Without vector detail, the generated basemap is not stretched far beyond its
    // highest level.
    if (!DcsF10 && !vector && requestedZoom > maximum + Math.Log(1.8, 2)) return false;
    // For example, with raster maximum 14, detail maximum 15 and rounded 16, vector drawing uses
    // 15. With minimum 3, a rounded level of 2 becomes 3.
    int zoom = Math.Min(vector ? detailMaximum : maximum, Math.Max(minimum, rounded));
    int n = 1 << zoom;
    int left = Math.Max(0, (int)Column(minLon, n)), right = Math.Min(n - 1, (int)Column(maxLon, n));
    // Tile rows grow southward, so the north edge gives the top row.
    int top = Math.Max(0, (int)Row(maxLat, n)), bottom = Math.Min(n - 1, (int)Row(minLat, n));
    // Views needing more than 64 tiles, such as 9 by 8, draw nothing rather than starting many
    // fetches.
    if ((right - left + 1) * (bottom - top + 1) > 64) return false;
    bool painted = false;
    // The clip set below must not leak into the caller's later drawing.
    var savedState = g.Save();
    try {
      var c0 = point(new() { Lat = maxLat, Lon = minLon });
      var c1 = point(new() { Lat = minLat, Lon = maxLon });
      // Tile parts outside the pack bounds are clipped away.
      g.SetClip(RectangleF.FromLTRB(c0.X, c0.Y, c1.X, c1.Y), CombineMode.Intersect);
      for (int y = top; y <= bottom; y++)
        for (int x = left; x <= right; x++) {
          if (vector) {
            var corner = point(Corner(x, y, n));
            var opposite = point(Corner(x + 1, y + 1, n));
            painted |= DrawVector(g, zoom, x, y, RectangleF.FromLTRB(corner.X, corner.Y, opposite.X, opposite.Y), point);
            continue;
          }
          string key = zoom + "/" + x + "/" + y;
          if (!cache.TryGetValue(key, out Bitmap tile)) {
            // When five fetches are pending, the tile is skipped for now. It is requested on a
            // later Draw, and every completed fetch triggers a repaint.
            if (pending.Count < PendingLimit && pending.Add(key)) Fetch(source, key, generation);
          } else if (tile != null) {
            var t0 = point(Corner(x, y, n)); var t1 = point(Corner(x + 1, y + 1, n));
            g.DrawImage(tile, RectangleF.FromLTRB(t0.X, t0.Y, t1.X, t1.Y));
            painted = true;
          }
        }
    } finally { g.Restore(savedState); }
    return painted;
  }
  /// <summary>
  /// Any image that is not 256 by 256, or that fails with one of the caught exceptions, is stored
  /// as null.
  /// </summary>
  async void Fetch(string pack, string key, int ticket) {
    Bitmap tile = null;
    try {
      byte[] bytes = await client.Request(pack + key + ".png", null, 393216);
      using var ms = new MemoryStream(bytes);
      using var image = Image.FromStream(ms, false, true);
      // Copying into a new Bitmap detaches the image from the MemoryStream, which is disposed when
      // the method ends.
      if (image.Width == 256 && image.Height == 256) tile = new Bitmap(image);
    } catch (IOException) { } catch (ArgumentException) { } catch (ExternalException) { }
    catch (OperationCanceledException) { } catch (AccessException) { }
    // Pending is not touched here, because Clear already emptied it when the generation changed.
    if (disposed || ticket != generation) { tile?.Dispose(); return; }
    pending.Remove(key); cache.Add(key, tile); Remember(key); repaint();
  }

  /// <summary>
  /// Area layers are painted in array order, so runways and airport buildings cover land and water.
  /// Each colour array lines up by index with its name array.
  /// </summary>
  sealed class VectorTile {
    static readonly string[] areas = { "land", "green", "water", "building", "airport_road", "pavement", "runway", "airport_building" };
    static readonly Color[] areaColors = { Color.FromArgb(251, 250, 246), Color.FromArgb(231, 238, 224), Color.FromArgb(227, 237, 242), Color.FromArgb(222, 220, 215), Color.FromArgb(226, 230, 234), Color.FromArgb(197, 204, 208), Color.FromArgb(59, 61, 66), Color.FromArgb(83, 101, 122) };
    static readonly string[] lines = { "river", "local", "major" };
    static readonly Color[] lineColors = { Color.FromArgb(175, 202, 214), Color.FromArgb(207, 202, 194), Color.FromArgb(194, 159, 123) };
    /// <summary>
    /// Each shape's rings are followed by a null entry. Draw fills every ring of one shape as a
    /// single alternate-mode path, which leaves holes unfilled.
    /// </summary>
    readonly List<PointF[]>[] polygons;
    readonly List<PointF[]>[] paths;
    readonly List<KeyValuePair<PointF, string>> labels = new();
    internal VectorTile(object json) {
      var shapes = Data.Get(json, "shapes");
      polygons = new List<PointF[]>[areas.Length];
      for (int layer = 0; layer < areas.Length; layer++) {
        polygons[layer] = new();
        foreach (object shape in Data.Rows(Data.Get(shapes, areas[layer]))) {
          foreach (object ring in Data.Rows(shape)) {
            var points = Points(ring);
            if (points.Length >= 3) polygons[layer].Add(points);
          }
          // The null separator is added even when no ring survived. Draw skips filling an empty
          // path.
          polygons[layer].Add(null);
        }
      }
      paths = new List<PointF[]>[lines.Length];
      for (int layer = 0; layer < lines.Length; layer++) {
        paths[layer] = new();
        foreach (object line in Data.Rows(Data.Get(shapes, lines[layer]))) {
          var points = Points(line);
          if (points.Length >= 2) paths[layer].Add(points);
        }
      }
      foreach (object label in Data.Rows(Data.Get(json, "labels"))) {
        // A label row is [x, y, text]. Its coordinates go through Points for the same validation
        // as the shapes.
        var row = Data.Rows(label); var point = row.Length == 3 ? Points(new object[] { row[0], row[1] }) : Array.Empty<PointF>();
        if (point.Length == 1 && row[2] is string text && text.Length > 0 && text.Length <= 120)
          labels.Add(new(point[0], text));
      }
    }
    static PointF[] Points(object row) {
      var numbers = Data.Rows(row);
      // The input is a flat list x0, y0, x1, y1 and so on. An odd count, a non-int entry or a
      // value beyond ±8192 rejects the whole ring. For example, [0,0,4096,0,4096,4096] gives three
      // points.
      if (numbers.Length % 2 != 0) return Array.Empty<PointF>();
      var points = new PointF[numbers.Length / 2];
      for (int i = 0; i < points.Length; i++) {
        if (numbers[2 * i] is not int x || numbers[2 * i + 1] is not int y || Math.Abs((long)x) > 8192 || Math.Abs((long)y) > 8192)
          return Array.Empty<PointF>();
        points[i] = new(x, y);
      }
      return points;
    }
    /// <summary>
    /// For example, x = 2048 in a 200-wide target with left edge 10 maps to 110.
    /// </summary>
    static PointF Project(PointF p, RectangleF target) => new(target.Left + p.X * target.Width / VectorExtent, target.Top + p.Y * target.Height / VectorExtent);
    static PointF[] Project(PointF[] points, RectangleF target) => Array.ConvertAll(points, p => Project(p, target));
    internal void Draw(Graphics g, RectangleF target) {
      // The tile starts filled with the water color; land and other areas are painted over it.
      using (var sea = new SolidBrush(areaColors[2])) g.FillRectangle(sea, target);
      for (int layer = 0; layer < areas.Length; layer++) {
        if (polygons[layer].Count == 0) continue;
        using var brush = new SolidBrush(areaColors[layer]);
        using var path = new GraphicsPath(FillMode.Alternate);
        foreach (var ring in polygons[layer]) {
          if (ring != null) path.AddPolygon(Project(ring, target));
          else if (path.PointCount != 0) { g.FillPath(brush, path); path.Reset(); }
        }
      }
      for (int layer = 0; layer < lines.Length; layer++) {
        if (paths[layer].Count == 0) continue;
        using var pen = new Pen(lineColors[layer], layer == 2 ? 2 : 1.25f) { LineJoin = LineJoin.Round };
        foreach (var line in paths[layer]) g.DrawLines(pen, Project(line, target));
      }
      // Labels are drawn last, so they sit above all areas and lines.
      using var font = Brand.BodyFont(8);
      using var text = new SolidBrush(Color.FromArgb(80, 101, 118));
      foreach (var pair in labels) {
        g.DrawString(pair.Value, font, text, Project(pair.Key, target));
      }
    }
  }

  /// <summary>
  /// The method tries the requested level first, then coarser ancestors down to the raster maximum
  /// plus one. For example, with raster maximum 12, request 15 and x = 100, level 13 uses shift 2
  /// and tile x 25. A missing tile starts a fetch and returns at once. Only a failed null tile
  /// falls back to a coarser level.
  /// </summary>
  bool DrawVector(Graphics g, int requested, int x, int y, RectangleF bounds, Func<Geo, PointF> point) {
    for (int zoom = requested; zoom > maximum; zoom--) {
      int shift = requested - zoom, tileX = x >> shift, tileY = y >> shift;
      string key = "v/" + zoom + "/" + tileX + "/" + tileY;
      if (!vectors.TryGetValue(key, out VectorTile tile)) {
        if (pending.Count < PendingLimit && pending.Add(key)) FetchVector(vectorSource, key, generation);
        return false;
      }
      if (tile == null) continue;
      int n = 1 << zoom;
      var c0 = point(Corner(tileX, tileY, n)); var c1 = point(Corner(tileX + 1, tileY + 1, n));
      var old = g.Save();
      // The ancestor is drawn over its full extent but clipped to the requested tile's rectangle.
      try { g.SetClip(bounds, CombineMode.Intersect); tile.Draw(g, RectangleF.FromLTRB(c0.X, c0.Y, c1.X, c1.Y)); }
      finally { g.Restore(old); }
      return true;
    }
    return false;
  }

  async void FetchVector(string pack, string key, int ticket) {
    VectorTile tile = null;
    try {
      // The key arrives as v/{z}/{x}/{y}; the request drops the v/ prefix.
      byte[] bytes = await client.Request(pack + key.Substring(2) + ".json", null, 393216);
      tile = new VectorTile(Data.Json().DeserializeObject(Encoding.UTF8.GetString(bytes)));
    } catch (IOException) { } catch (ArgumentException) { } catch (InvalidOperationException) { }
    catch (OperationCanceledException) { } catch (AccessException) { }
    // Stale or post-dispose results are dropped before they reach vectors.
    if (disposed || ticket != generation) return;
    pending.Remove(key); vectors.Add(key, tile); Remember(key); repaint();
  }

  /// <summary>
  /// Once more than 96 keys are recorded, the oldest is evicted. Raster bitmaps, including null
  /// entries, are found in the cache first; any other key is removed from vectors.
  /// </summary>
  void Remember(string key) {
    order.Enqueue(key);
    if (order.Count <= CacheLimit) return;
    string old = order.Dequeue();
    if (cache.TryGetValue(old, out Bitmap bitmap)) { bitmap?.Dispose(); cache.Remove(old); }
    else vectors.Remove(old);
  }
  /// <summary>
  /// Pending is emptied, so fetches still in flight keep their keys out of it. Their results are
  /// then discarded by the generation or disposed check.
  /// </summary>
  void Clear() {
    foreach (Bitmap tile in cache.Values) tile?.Dispose();
    cache.Clear(); vectors.Clear(); order.Clear(); pending.Clear();
  }

  /// <summary>
  /// Setting disposed before Clear makes any fetch that completes later drop its result.
  /// </summary>
  public void Dispose() { disposed = true; Clear(); }
}
