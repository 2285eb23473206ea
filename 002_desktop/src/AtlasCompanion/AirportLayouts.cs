/*
 * Loads airport layout records from up to two JSON packs, attaches optional outline polygons to
 * them, and draws their cached images onto a pannable, zoomable map control. MapCanvas keeps a
 * center latitude/longitude and a scale in pixels per degree of latitude. Every draw and fit
 * routine goes through PointOf, which projects points using a cosine correction for longitude.
 * OnPaint layers geography, an optional background, a grid, layouts or an airport index, the taxi
 * diagram or route, ownship and chart labels, in that order. SetFlight takes each new flight view
 * and may refit to the nearest airport while the aircraft is on the ground.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace AtlasCompanion {
/// <summary>
/// Owns the layout list and a small bitmap cache; Dispose releases every cached bitmap.
/// </summary>
internal sealed class AirportLayouts : IDisposable {
 /// <summary>
 /// Ceiling on the summed Width*Height of cached bitmaps. Load accepts images up to 4000x4000
 /// (16,000,000 pixels), so two images that large never stay cached together.
 /// </summary>
 const long PixelBudget = 24000000;
 readonly string directory;
 readonly List<AirportLayout> fields=new List<AirportLayout>();
 /// <summary>
 /// Keyed by layout Id. A null value records a failed load, so that file is not read again until
 /// the entry is evicted.
 /// </summary>
 readonly Dictionary<string,Bitmap> images=new Dictionary<string,Bitmap>();
 /// <summary>
 /// Insertion order used for eviction. A cache hit does not requeue its key, so eviction is
 /// first-in first-out, not least-recently-used.
 /// </summary>
 readonly Queue<string> order=new Queue<string>();
 long decodedPixels;
 /// <summary>
 /// The Caucasus pack is read from the root folder and the PersianGulf pack from a subfolder. Masks
 /// are attached after sorting, so only layouts already read can receive one.
 /// </summary>
 internal AirportLayouts(string assets){directory=Path.Combine(assets,"airport-layouts");ReadPack(directory,"Caucasus");ReadPack(Path.Combine(directory,"PersianGulf"),"PersianGulf");fields.Sort((a,b)=>StringComparer.OrdinalIgnoreCase.Compare(a.Name,b.Name));LoadBasemapMasks();}
 /// <summary>
 /// Skips files over 32 KB and requires schema 1 and a matching terrain. An entry is kept only if
 /// its Id fits the pattern (four uppercase letters or digits, or a fixed prefix plus 1–24
 /// characters) and all four corner pairs parse. The outer box must also lie strictly north-east of
 /// its south-west corner; the field box is not ordered. An exception ends the pack but keeps
 /// entries already added. A blank name falls back to the Id.
 /// </summary>
 void ReadPack(string folder,string terrain){string path=Path.Combine(folder,"layouts.json");if(!File.Exists(path))return;try{if(new FileInfo(path).Length>32768)return;object document=Data.Json().DeserializeObject(File.ReadAllText(path));if(Data.Number(Data.Get(document,"schema"))!=1||Data.Str(document,"terrain")!=terrain)return;foreach(object raw in Data.Rows(Data.Get(document,"airports"))){AirportLayout candidate=new AirportLayout{Id=Data.Str(raw,"id"),Name=Data.Str(raw,"name"),Terrain=terrain,Directory=folder};if(!Regex.IsMatch(candidate.Id,@"\A(?:[A-Z0-9]{4}|ATLAS-[A-Z0-9-]{1,24})\z"))continue;if(candidate.Name.Length==0)candidate.Name=candidate.Id;if(Geo.Pair(Data.Get(raw,"southwest"),out candidate.Southwest,false)&&Geo.Pair(Data.Get(raw,"northeast"),out candidate.Northeast,false)&&Geo.Pair(Data.Get(raw,"field_southwest"),out candidate.FieldSouthwest,false)&&Geo.Pair(Data.Get(raw,"field_northeast"),out candidate.FieldNortheast,false)&&candidate.Northeast.Lat>candidate.Southwest.Lat&&candidate.Northeast.Lon>candidate.Southwest.Lon)fields.Add(candidate);}}catch(IOException){}catch(UnauthorizedAccessException){}catch(ArgumentException){}catch(InvalidOperationException){}}
 void LoadBasemapMasks(){try{
  FileInfo file=new FileInfo(Path.Combine(directory,"basemap-masks.json"));
  if(!file.Exists||file.Length>65536)return;
  object doc=Data.Json().DeserializeObject(File.ReadAllText(file.FullName));
  if(Data.Number(Data.Get(doc,"schema"))!=1||Data.Str(doc,"terrain")!="Caucasus")return;
  object raw=Data.Get(doc,"airports");
  foreach(AirportLayout f in fields){
   object[] rows=Data.Rows(Data.Get(raw,f.Id));
   // Masks must have between 3 and 128 vertices inclusive.
   if(rows.Length<3||rows.Length>128)continue;
   var polygon=new List<Geo>(rows.Length);
   // Each vertex must lie within the layout box widened by 0.01 degree; a south edge at 43.50
   // accepts latitudes down to 43.49. The first failing vertex stops the loop.
   foreach(object row in rows){Geo point;if(!Geo.Pair(row,out point,false)||point.Lat<f.Southwest.Lat-.01||point.Lat>f.Northeast.Lat+.01||point.Lon<f.Southwest.Lon-.01||point.Lon>f.Northeast.Lon+.01)break;polygon.Add(point);}
   // The mask is assigned only when every vertex passed, so a partly invalid ring leaves the
   // layout's mask as it was.
   if(polygon.Count==rows.Length)f.BasemapMask=polygon.ToArray();
  }
 }catch(IOException){}catch(UnauthorizedAccessException){}catch(ArgumentException){}catch(InvalidOperationException){}}
 internal bool Available{get{return fields.Count>0;}}
 internal IEnumerable<AirportLayout> Fields{get{return fields.AsReadOnly();}}
 internal bool Supports(View view){return fields.Exists(delegate(AirportLayout candidate){return Matches(candidate,view);});}
 /// <summary>
 /// An empty view terrain matches every layout.
 /// </summary>
 static bool Matches(AirportLayout field,View view){return string.IsNullOrEmpty(view.Terrain)||string.Equals(field.Terrain,view.Terrain,StringComparison.OrdinalIgnoreCase);}
 internal IEnumerable<AirportLayout> VisibleFields(View view){return fields.FindAll(delegate(AirportLayout candidate){return Matches(candidate,view);});}
 /// <summary>
 /// Considers only layouts whose box contains the position. A layout whose Id equals view.Airport
 /// is returned at once. Otherwise the smallest squared distance to a center in raw degrees wins.
 /// For a flight at (42.0, 41.0), a center at (42.1, 41.0) scores 0.01 and beats one at (42.0,
 /// 41.2), which scores 0.04.
 /// </summary>
 internal AirportLayout Nearby(View view){
  if(!Supports(view)||view.Position==null)return null;
  Geo flight=view.Position.Value;AirportLayout selected=null;double best=double.PositiveInfinity;
  foreach(AirportLayout f in fields){
   if(!Matches(f,view)||!f.Contains(flight))continue;
   if(f.Id==view.Airport)return f;
   Geo c=f.Center;double dy=flight.Lat-c.Lat,dx=flight.Lon-c.Lon,score=dx*dx+dy*dy;
   if(score<best){selected=f;best=score;}
  }
  return selected;
 }
 Bitmap Load(AirportLayout field){
  // A cache hit returns even a null entry.
  Bitmap bitmap;if(images.TryGetValue(field.Id,out bitmap))return bitmap;
  // Files over 2 MB and images over 4000 pixels on a side leave bitmap null. Copying into a new
  // Bitmap lets the stream and source image be disposed right away.
  try{string path=Path.Combine(field.Directory,field.Id+".png");if(new FileInfo(path).Length<=2097152){using(FileStream stream=File.OpenRead(path))using(Image image=Image.FromStream(stream)){if(image.Width<=4000&&image.Height<=4000)bitmap=new Bitmap(image);}}}catch(IOException){}catch(UnauthorizedAccessException){}catch(ArgumentException){}
  long pixels=bitmap==null?0:(long)bitmap.Width*bitmap.Height;
  // Evicts the oldest entries until fewer than six remain and the new image fits the budget. An
  // image is at most 16,000,000 pixels, under the 24,000,000 budget, so the condition is false
  // once the queue is empty.
  while(order.Count>=6||decodedPixels+pixels>PixelBudget){string key=order.Dequeue();Bitmap old=images[key];if(old!=null){decodedPixels-=(long)old.Width*old.Height;old.Dispose();}images.Remove(key);}
  decodedPixels+=pixels;order.Enqueue(field.Id);images[field.Id]=bitmap;return bitmap;
 }
 /// <summary>
 /// Returns true if any layout image was drawn. Images load only for layouts that appear on screen
 /// at 225x155 pixels or more and intersect the clip.
 /// </summary>
 internal bool Draw(Graphics graphics,Rectangle clip,Func<Geo,PointF> project,bool hasDetailedBackground,bool maskBasemap=true){
  bool drawn=false;
  foreach(AirportLayout f in fields){
   // Top-left is north-west and bottom-right is south-east, because screen Y grows southward.
   PointF topLeft=project(new Geo(f.Northeast.Lat,f.Southwest.Lon,"")),bottomRight=project(new Geo(f.Southwest.Lat,f.Northeast.Lon,""));
   RectangleF area=RectangleF.FromLTRB(topLeft.X,topLeft.Y,bottomRight.X,bottomRight.Y);
   if(area.Width<225||area.Height<155||!area.IntersectsWith(clip))continue;
   Bitmap image=Load(f);if(image==null)continue;
   if(maskBasemap&&f.BasemapMask.Length>=3){
    Color surface=hasDetailedBackground?Color.FromArgb(251,250,246):Color.FromArgb(247,249,250);
    // A mask fills the layout outline with a near-white tint matched to the background.
    using(SolidBrush fill=new SolidBrush(surface))graphics.FillPolygon(fill,Array.ConvertAll(f.BasemapMask,point=>project(point)));
   } else if(!drawn&&!hasDetailedBackground)using(SolidBrush fill=new SolidBrush(Color.FromArgb(247,249,250)))graphics.FillRectangle(fill,clip);
   InterpolationMode old=graphics.InterpolationMode;
   // The interpolation mode is restored in finally so later drawing on the shared Graphics keeps
   // its previous setting.
   try{graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;graphics.DrawImage(image,area);}finally{graphics.InterpolationMode=old;}
   drawn=true;
  }
  return drawn;
 }
 public void Dispose(){foreach(Bitmap bitmap in images.Values)if(bitmap!=null)bitmap.Dispose();images.Clear();order.Clear();decodedPixels=0;}
}
internal class MapCanvas : Control {
 Point drag;
 /// <summary>
 /// lastAirportFocus holds the Id last fitted, so SetFlight refits only when the nearest airport
 /// changes.
 /// </summary>
 bool dragging;internal View Flight=new View();internal bool Follow=true,TaxiMode,PlanningMode;internal object Diagram;internal object[] Geography=new object[0];double lat=42,lon=42,scale=60;internal OfflineBackground Background;internal AirportLayouts Layouts;string lastAirportFocus="";
 internal bool HasGeography{get{return Geography.Length>0;}}
 /// <summary>
 /// Parses the text after the first '=' with any trailing ';' removed. When there is no '=',
 /// IndexOf returns -1 and the whole text is parsed.
 /// </summary>
 internal void LoadGeography(string text){Geography=Data.Rows(Data.Get(Data.Parse(text.Substring(text.IndexOf('=')+1).Trim().TrimEnd(';')),"features"));Invalidate();}
 internal MapCanvas(){DoubleBuffered=true;BackColor=Color.FromArgb(233,243,248);Dock=DockStyle.Fill;TabStop=true;AccessibleName="Companion map. Drag to pan; mouse wheel or plus and minus to zoom.";}
 internal void CenterFlight(){Follow=true;if(Flight.Position!=null){lat=Flight.Position.Value.Lat;lon=Flight.Position.Value.Lon;}Invalidate();}
 /// <summary>
 /// Scale is clamped to 0.1–500000 pixels per degree here, in CenterPoint and in FitBounds.
 /// </summary>
 internal void Zoom(double factor){scale=Math.Max(.1,Math.Min(500000,scale*factor));Invalidate();}
 internal void CenterPoint(Geo p,double zoom){lat=p.Lat;lon=p.Lon;scale=Math.Max(.1,Math.Min(500000,zoom));Follow=false;Invalidate();}
 /// <summary>
 /// A change of flight identity clears the remembered airport. Auto-fit runs only while following,
 /// on a control of at least 200x200 pixels, and in one of the listed ground states.
 /// </summary>
 internal void SetFlight(View flight){if(Flight.Identity!=flight.Identity)lastAirportFocus="";Flight=flight;if(!Follow||Width<200||Height<200||Layouts==null)return;string state=Data.Str(flight.Procedure,"state");bool surface=state=="PARKED"||state=="STARTUP"||state=="TAXI_OUT"||state=="TAXIING"||state=="HOLD_SHORT"||state=="TAXI_IN"||state=="PARKING";if(!surface)return;AirportLayout f=Layouts.Nearby(flight);if(f!=null&&lastAirportFocus!=f.Id)FitAirport();}
 internal bool FitAirport(){AirportLayout field=Layouts==null?null:Layouts.Nearby(Flight);if(field==null)return false;lastAirportFocus=field.Id;ShowAirport(field);return true;}
 internal void ShowAirport(AirportLayout field){FitBounds(field.FieldSouthwest.Lat,field.FieldSouthwest.Lon,field.FieldNortheast.Lat,field.FieldNortheast.Lon);}
 /// <summary>
 /// Fits the centers of visible layouts. A single layout gives a zero span, which FitBounds floors
 /// at 0.0005 degrees.
 /// </summary>
 internal void ShowAirportOverview(){if(Layouts==null||!Layouts.Supports(Flight))return;double south=90,west=180,north=-90,east=-180;foreach(AirportLayout f in Layouts.VisibleFields(Flight)){Geo c=f.Center;south=Math.Min(south,c.Lat);west=Math.Min(west,c.Lon);north=Math.Max(north,c.Lat);east=Math.Max(east,c.Lon);}FitBounds(south,west,north,east);}
 internal void Fit(){if(TaxiMode&&FitAirport())return;
 List<Geo> pts=TaxiMode?Flight.Taxi:Flight.Route;
 // In taxi mode with no assigned taxi points, the diagram's bounds pairs supply the extent.
 if(pts.Count==0&&TaxiMode){object[] rows=Data.Rows(Data.Get(Diagram,"bounds"));var boundsPoints=new List<Geo>();Geo point;foreach(object r in rows)if(Geo.Pair(r,out point,false))boundsPoints.Add(point);pts=boundsPoints;}
 // With no points at all, the view recenters on the flight and uses a fixed scale: 30000 for
 // taxiing, 300 otherwise.
 if(pts.Count==0){CenterFlight();scale=TaxiMode?30000:300;return;}double south=90,north=-90,west=180,east=-180;foreach(Geo p in pts){south=Math.Min(south,p.Lat);north=Math.Max(north,p.Lat);west=Math.Min(west,p.Lon);east=Math.Max(east,p.Lon);}FitBounds(south,west,north,east);}
 /// <summary>
 /// Leaves a 50-pixel margin per side and takes the tighter axis. In an 800x600 control at latitude
 /// 60 (cos 0.5) with 0.1-degree spans, width gives 700/0.05=14000 and height 500/0.1=5000, so the
 /// scale is 5000. Cos() already uses the new center latitude.
 /// </summary>
 void FitBounds(double south,double west,double north,double east){lat=(north+south)/2;lon=(east+west)/2;scale=Math.Min((Math.Max(1,Width-100))/Math.Max(0.0005,(east-west)*Cos()),(Math.Max(1,Height-100))/Math.Max(0.0005,(north-south)));scale=Math.Max(.1,Math.Min(500000,scale));Follow=false;Invalidate();}
 /// <summary>
 /// The 0.03 floor keeps longitude scaling finite near the poles.
 /// </summary>
 double Cos(){return Math.Max(.03,Math.Cos(lat*Math.PI/180));}
 protected PointF PointOf(Geo p){return new PointF((float)((p.Lon-lon)*Cos()*scale+Width/2),(float)((lat-p.Lat)*scale+Height/2));}
 protected double MapScale{get{return scale;}}
 protected override void OnMouseDown(MouseEventArgs e){base.OnMouseDown(e);Focus();if(e.Button==MouseButtons.Left){dragging=true;Capture=true;drag=e.Location;Follow=false;}}
 /// <summary>
 /// Converts the drag delta to degrees with the same scale and cosine as PointOf, and clamps
 /// latitude to ±85.
 /// </summary>
 protected override void OnMouseUp(MouseEventArgs e){dragging=false;Capture=false;base.OnMouseUp(e);}protected override void OnMouseMove(MouseEventArgs e){if(dragging){lon-=(e.X-drag.X)/scale/Cos();lat=Math.Max(-85,Math.Min(85,lat+(e.Y-drag.Y)/scale));drag=e.Location;Invalidate();}base.OnMouseMove(e);}
 protected override void OnMouseWheel(MouseEventArgs e){Zoom(e.Delta>0?1.4:1/1.4);base.OnMouseWheel(e);}
 protected override void OnKeyDown(KeyEventArgs e){if(e.KeyCode==Keys.Add||e.KeyCode==Keys.Oemplus)Zoom(1.4);if(e.KeyCode==Keys.Subtract||e.KeyCode==Keys.OemMinus)Zoom(1/1.4);if(e.KeyCode==Keys.Home)CenterFlight();base.OnKeyDown(e);}
 void Line(Graphics g,List<Geo> pts,Color color,float width,bool dashed){if(pts.Count<2)return;using(Pen pen=new Pen(color,width)){if(dashed)pen.DashStyle=DashStyle.Dash;g.DrawLines(pen,pts.ConvertAll(PointOf).ToArray());}}
 /// <summary>
 /// All or nothing: one unparseable pair returns an empty list.
 /// </summary>
 List<Geo> Pairs(object raw,bool lonFirst=false){List<Geo> result=new List<Geo>();Geo p;foreach(object row in Data.Rows(raw))if(!Geo.Pair(row,out p,lonFirst))return new List<Geo>();else result.Add(p);return result;}
 void GeographyPath(Graphics g,object coords,string type,string kind){
  if(type=="MultiPolygon"){foreach(object part in Data.Rows(coords))GeographyPath(g,part,"Polygon",kind);return;}
  // Alternate fill lets inner rings cut holes, and rings with fewer than three points are dropped.
  // Land is painted white; other kinds use BackColor.
  if(type=="Polygon"){using(GraphicsPath path=new GraphicsPath(FillMode.Alternate)){foreach(object ring in Data.Rows(coords)){List<Geo> points=Pairs(ring,true);if(points.Count>=3)path.AddPolygon(points.ConvertAll(PointOf).ToArray());}using(SolidBrush fill=new SolidBrush(kind=="land"?Color.White:BackColor))g.FillPath(fill,path);}return;}
  if(type=="MultiLineString"){foreach(object part in Data.Rows(coords))GeographyPath(g,part,"LineString",kind);return;}
  if(type=="LineString")Line(g,Pairs(coords,true),Color.FromArgb(158,184,196),1,false);
 }
 void DrawAirportIndex(Graphics g){
  List<RectangleF> occupied=new List<RectangleF>();
  // Labels are placed greedily in name order, skipping any that overlap an earlier box or leave
  // the control. The symbol is still drawn when its label is skipped. Full names appear from scale
  // 350 up; below that only the Id is shown.
  foreach(AirportLayout f in Layouts.VisibleFields(Flight)){PointF center=PointOf(f.Center);if(!ClientRectangle.Contains((int)center.X,(int)center.Y))continue;ChartSymbols.Point(g,center,"AIRPORT",Brand.Ink);string label=scale>=350?f.ToString():f.Id;SizeF size=g.MeasureString(label,Font);RectangleF box=new RectangleF(center.X+8,center.Y-size.Height-4,size.Width+3,size.Height+3);if(box.Left<0||box.Right>Width||box.Top<0||occupied.Exists(delegate(RectangleF other){return other.IntersectsWith(box);}))continue;ChartSymbols.Label(g,label,Font,Brand.Ink,box.X,box.Y);occupied.Add(box);}
 }
 protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;
  // Following recenters before any projection, so every layer uses the same center.
  if(Follow&&Flight.Position!=null){lat=Flight.Position.Value.Lat;lon=Flight.Position.Value.Lon;}
  // Culls features whose bbox lies outside a window reaching one full control width and height
  // from the center in each direction.
  foreach(object feature in Geography){object[] bbox=Data.Rows(Data.Get(feature,"bbox"));if(bbox.Length!=4)continue;double west=Convert.ToDouble(bbox[0]),south=Convert.ToDouble(bbox[1]),east=Convert.ToDouble(bbox[2]),north=Convert.ToDouble(bbox[3]);if(east<lon-Width/scale/Cos()||west>lon+Width/scale/Cos()||north<lat-Height/scale||south>lat+Height/scale)continue;object geom=Data.Get(feature,"geometry");GeographyPath(g,Data.Get(geom,"coordinates"),Data.Str(geom,"type"),Data.Str(feature,"kind"));}
  // A detailed base counts only if the background actually drew, and layout masks are turned off
  // over it.
  bool backgroundDrawn=Background!=null&&Background.Draw(g,ClientSize,lat,lon,scale,Cos(),PointOf);bool detailedBase=backgroundDrawn&&Background.DcsF10;
  using(Pen grid=new Pen(Color.FromArgb(25,60,85,100))){for(int x=0;x<Width;x+=100)g.DrawLine(grid,x,0,x,Height);for(int y=0;y<Height;y+=100)g.DrawLine(grid,0,y,Width,y);}
  bool layoutsDrawn=Layouts!=null&&Layouts.Supports(Flight)&&Layouts.Draw(g,ClientRectangle,PointOf,backgroundDrawn,!detailedBase);
  if(!layoutsDrawn&&!TaxiMode&&!PlanningMode&&Layouts!=null&&Layouts.Supports(Flight))DrawAirportIndex(g);
  // Draw the official taxi diagram underneath live aircraft and taxi instructions.
  if(TaxiMode&&!layoutsDrawn){var labels=new HashSet<string>();foreach(object l in Data.Rows(Data.Get(Diagram,"lines"))){List<Geo> pts=Pairs(Data.Get(l,"points"),false);Line(g,pts,Color.SlateGray,3,Data.Yes(Data.Get(l,"restricted")));string label=Data.Str(l,"label");if(pts.Count>0&&label!=""){PointF mid=PointOf(pts[pts.Count/2]);if(mid.X>=0&&mid.X<Width-25&&mid.Y>=45&&mid.Y<Height-45&&labels.Add(label))g.DrawString(label,Font,Brushes.Black,mid);}}
   // Runway labels pair with ends by index, up to the shorter of the two lists.
   foreach(object r in Data.Rows(Data.Get(Diagram,"runways"))){List<Geo> ends=Pairs(Data.Get(r,"ends"),false);Line(g,ends,Color.FromArgb(110,125,136),12,false);object[] runwayLabels=Data.Rows(Data.Get(r,"labels"));for(int i=0;i<Math.Min(ends.Count,runwayLabels.Length);i++)g.DrawString(Data.Text(runwayLabels[i]),Font,Brushes.Black,PointOf(ends[i]));}
  }
  // && binds tighter than ||: taxi mode always counts as surface; otherwise layouts must be drawn,
  // a taxi route assigned and a nearby layout found.
  bool surface=TaxiMode||layoutsDrawn&&Flight.Taxi.Count>0&&Layouts.Nearby(Flight)!=null;
  // The taxi route stays dashed until the readback is accepted; a dot marks its final point.
  if(surface){Line(g,Flight.Taxi,layoutsDrawn?Color.DarkMagenta:ChartSymbols.Selected,4,!Flight.TaxiAccepted);if(Flight.Taxi.Count>0){PointF end=PointOf(Flight.Taxi[Flight.Taxi.Count-1]);g.FillEllipse(Brushes.OrangeRed,end.X-6,end.Y-6,12,12);}}
  else if(Flight.Accepted||Flight.Filed){
   Color c=Flight.Accepted?ChartSymbols.Selected:ChartSymbols.Route;Line(g,Flight.Route,c,3,!Flight.Accepted);foreach(Geo p in Flight.Route){PointF v=PointOf(p);ChartSymbols.Point(g,v,"FIX",c);ChartSymbols.Label(g,p.Name,Font,Brand.Ink,v.X+8,v.Y-19);} }
  // Own ship.
  if(Flight.Position!=null){PointF p=PointOf(Flight.Position.Value);GraphicsState save=g.Save();g.TranslateTransform(p.X,p.Y);g.RotateTransform((float)(Data.Number(Data.Get(Flight.Aircraft,"heading_deg"))??0));g.FillPolygon(Brushes.RoyalBlue,new[]{new PointF(0,-13),new PointF(-8,10),new PointF(0,5),new PointF(8,10)});g.Restore(save);}
  // Chart furniture: north-up, course scale, data source.
  string source=detailedBase?"DCS F10 map · © Eagle Dynamics":backgroundDrawn?"© OpenStreetMap contributors · ODbL":layoutsDrawn?"ATLAS surface model":"Natural Earth / ATLAS";ChartSymbols.Label(g,"N ↑   ·   "+source+"   ·   "+(layoutsDrawn?"Airport layouts":PlanningMode?"Planning map":TaxiMode?"Taxi centerlines":"Ownship & flight plan"),Font,Brand.Ink,10,10);
  // Planning mode stops before the connection notices, status bar and scale bar.
  if(PlanningMode)return;
  if(!Flight.Live)ChartSymbols.Label(g,"Waiting for your cockpit connection",Font,Brand.Ink,20,45);
  else if(Flight.Position==null)ChartSymbols.Label(g,"Ownship position unavailable",Font,Brand.Ink,20,45);
  // The 100-pixel bar spans 100/scale degrees of latitude at 60 NM per degree. Scale 300 gives
  // "20.0 NM"; scale 30000 gives "0.20 NM".
  string status=surface?Flight.Taxi.Count==0?"No assigned taxi route":Flight.TaxiAccepted?"Taxi readback accepted":"Dashed taxi route: readback pending":Flight.Accepted?"CLEARED · readback accepted":Flight.Filed?"PLANNED · NOT CLEARED":"No planned route";using(SolidBrush b=new SolidBrush(Color.White))g.FillRectangle(b,0,Height-32,Width,32);ChartSymbols.Label(g,status,Font,Brand.Ink,10,Height-26);double miles=100/scale*60;string scaleText=miles.ToString(miles<1?"0.00":"0.0",System.Globalization.CultureInfo.InvariantCulture)+" NM";using(Pen scalePen=new Pen(Brand.Ink,2)){g.DrawLine(scalePen,Width-120,Height-44,Width-20,Height-44);g.DrawLine(scalePen,Width-120,Height-48,Width-120,Height-40);g.DrawLine(scalePen,Width-20,Height-48,Width-20,Height-40);}ChartSymbols.Label(g,scaleText,Font,Brand.Ink,Width-120,Height-66);}
}
internal sealed class WorkspaceTabs : TabControl {
 internal bool HeadersHidden;
 protected override void WndProc(ref Message m){
  // While HeadersHidden is set, this message returns 1 without base handling; every other message
  // goes to the base control.
  if(HeadersHidden&&m.Msg==0x1328){m.Result=(IntPtr)1;return;}
  base.WndProc(ref m);
 }
}
}
