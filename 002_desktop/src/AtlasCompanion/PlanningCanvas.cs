/*
 * Draws a planning map over the base map canvas and turns left clicks into selections of points or
 * procedures. Each paint draws layers from back to front: airways, unselected procedures, fixes,
 * airports, the enroute line, the selected SID and STAR, enroute points, the selected point, and
 * then the legend strip. While painting, every drawn point and procedure segment is recorded in
 * hit lists. Mouse-up then tests the click against those lists, so hit testing always reflects the
 * last paint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Globalization;

namespace AtlasCompanion
{
 sealed class PlanningCanvas:MapCanvas
 {
  internal PlanProcedure Sid,Star;
  internal PlanPoint Selected;
  internal Action<PlanPoint> PointSelected;
  internal Action<PlanProcedure> ProcedureSelected;
  internal object[] Airways = new object[0];
  internal string HighlightAirway = "";
  internal bool ShowAirways = true;
  internal List<PlanPoint> Fixes = new List<PlanPoint>();
  internal List<PlanPoint> Airports = new List<PlanPoint>(),Enroute=new List<PlanPoint>();
  internal List<PlanProcedure> Procedures = new List<PlanProcedure>();
  internal bool ShowFixes = true,ShowSids = true,ShowStars = true;
  /// <summary>
  /// Both lists are cleared and refilled on every paint, in drawing order, so later entries lie on
  /// top.
  /// </summary>
  readonly List<Tuple<PointF,PlanPoint>> pointHits = new List<Tuple<PointF,PlanPoint>>();
  readonly List<Tuple<PointF,PointF,PlanProcedure>> lineHits = new List<Tuple<PointF,PointF,PlanProcedure>>();
  /// <summary>
  /// Location of the last mouse-down, compared on mouse-up to tell a click from a drag.
  /// </summary>
  Point down;

  internal PlanningCanvas()
  {
   PlanningMode = true;
   Follow = false;
   AccessibleName = "Planning map. Pan and zoom; select a fix or procedure to inspect it.";
  }

  static Geo GeoOf(PlanPoint p){return new Geo{Lat=p.Lat,Lon=p.Lon,Name=p.RouteName};}

  void DrawPoint(System.Drawing.Graphics g,PlanPoint p,Color color,bool label,bool airport=false)
  {
   var pt=PointOf(GeoOf(p));
   // Points outside the view, or under the top 35 pixels or bottom 28-pixel legend strip, are
   // neither drawn nor clickable.
   if(pt.X<0||pt.X>Width||pt.Y<35||pt.Y>Height-28) return;
   ChartSymbols.Point(g,pt,airport?"AIRPORT":p.Kind,color);
   if(label) ChartSymbols.Label(g,p.RouteName,Font,color,pt.X+8,pt.Y-17);
   pointHits.Add(Tuple.Create(pt,p));
  }

  void DrawProcedure(System.Drawing.Graphics g,PlanProcedure p,bool selected)
  {
   var color=p.Kind=="SID"?ChartSymbols.Sid:ChartSymbols.Star;
   if(!selected) color=Color.FromArgb(80,color);
   using(var pen=new Pen(color,selected?3:1))
    foreach(var seg in p.Segments())
     for(var i=1;i<seg.Count;i++)
     {
      PointF a=PointOf(seg[i-1]),b=PointOf(seg[i]);
      g.DrawLine(pen,a,b);
      lineHits.Add(Tuple.Create(a,b,p));
     }
   if(selected)foreach(var x in p.Points) DrawPoint(g,x,color,true);
  }

  protected override void OnPaint(PaintEventArgs e)
  {
   base.OnPaint(e);
   var g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;
   pointHits.Clear();lineHits.Clear();
   if(ShowAirways)
   {
    var fixIndex=new Dictionary<string,PlanPoint>();
    foreach(var f in Fixes)fixIndex[f.Id]=f;
    var done=new HashSet<string>();
    foreach(var airway in Airways)
    {
     string id=Data.Str(airway,"airway"),a=Data.Str(airway,"from"),b=Data.Str(airway,"to");
     // The endpoints are ordered so both directions share one key. For example, airway A1 from X
     // to Y and from Y to X both give "A1:X:Y", so the segment is drawn once.
     var key=id+":"+(string.CompareOrdinal(a,b)<0?a+":"+b:b+":"+a);
     if(!done.Add(key)||!fixIndex.ContainsKey(a)||!fixIndex.ContainsKey(b))continue;
     var p1=PointOf(GeoOf(fixIndex[a]));var p2=PointOf(GeoOf(fixIndex[b]));
     bool sel=id==HighlightAirway,available=Data.Str(airway,"status")=="AVAILABLE";
     using(var pen=new Pen(sel?ChartSymbols.Selected:ChartSymbols.Airway,sel?3:1))
     {
      if(!available)pen.DashStyle=DashStyle.Dot;
      g.DrawLine(pen,p1,p2);
     }
     // The distance and lower-limit text is nested inside this test, so an unselected airway needs
     // a scale above 900 before any label appears.
     if(sel || MapScale>900)
     {
      var text=id;
      var distanceNm=Data.Number(Data.Get(airway,"distance_nm"));
      if(distanceNm.HasValue && MapScale>500)text+=" · "+distanceNm.Value.ToString("0.0",CultureInfo.InvariantCulture)+" NM";
      var lower=Data.Number(Data.Get(airway,"lower_ft"));
      if(lower.HasValue && MapScale>1200)
      {
       var reference=Data.Str(airway,"lower_reference");
       // A standard reference is shown as a three-digit flight level, so 12000 gives "FL 120". Any
       // other reference shows the raw feet followed by the reference text.
       text+=" · "+(reference=="STD"?"FL "+(lower.Value/100).ToString("000"):lower.Value.ToString("0")+" ft "+reference);
      }
      ChartSymbols.Label(g,text,Font,sel?ChartSymbols.Selected:ChartSymbols.Airway,(p1.X+p2.X)/2,(p1.Y+p2.Y)/2);
     }
    }
   }
   // The selected SID and STAR are skipped here and drawn later in full colour, on top of the
   // others.
   foreach(var p in Procedures)
    if((p.Kind=="SID"?ShowSids:ShowStars)&& p!=Sid && p!=Star)DrawProcedure(g,p,false);
   if(ShowFixes)
    foreach(var f in Fixes)DrawPoint(g,f,Color.FromArgb(89,105,122),MapScale>1200);
   foreach(var a in Airports)DrawPoint(g,a,Brand.Ink,MapScale>100,true);
   using(var route=new Pen(ChartSymbols.Route,2){DashStyle=DashStyle.Dash})
    for(var i=1;i<Enroute.Count;i++)g.DrawLine(route,PointOf(GeoOf(Enroute[i-1])),PointOf(GeoOf(Enroute[i])));
   if(Sid!=null&&ShowSids)DrawProcedure(g,Sid,true);
   if(Star!=null&&ShowStars)DrawProcedure(g,Star,true);
   foreach(var p in Enroute)DrawPoint(g,p,ChartSymbols.Route,true);
   if(Selected!=null)
   {
    DrawPoint(g,Selected,Brand.Ink,true);var c=PointOf(GeoOf(Selected));
    using(var p=new Pen(Brand.Ink,2))g.DrawEllipse(p,c.X-9,c.Y-9,18,18);
   }
   // Covers the bottom 28 pixels that DrawPoint already leaves empty.
   using(var strip=new SolidBrush(Color.White))g.FillRectangle(strip,0,Height-28,Width,28);
   g.DrawString("SID: teal · STAR: purple · Airway: blue · Selected: amber",Font,Brushes.Black,8,Height-23);
  }

  protected override void OnMouseDown(MouseEventArgs e){down=e.Location;base.OnMouseDown(e);}

  protected override void OnMouseUp(MouseEventArgs e)
  {
   base.OnMouseUp(e);
   // A Manhattan movement above 5 pixels counts as a pan: moving 3 by 3 (6) is ignored.
   if(e.Button!=MouseButtons.Left||Math.Abs(e.X-down.X)+Math.Abs(e.Y-down.Y)>5)return;
   // Scans backwards so the topmost point wins. Points take priority over procedure lines.
   for(var i=pointHits.Count-1;i>=0;i--)
   {
    var hit=pointHits[i];
    if(Math.Abs(e.X-hit.Item1.X)<9&&Math.Abs(e.Y-hit.Item1.Y)<9)
    {
     Selected=hit.Item2;
     Invalidate();
     if(PointSelected!=null)PointSelected(Selected);
     return;
    }
   }
   for(var i=lineHits.Count-1;i>=0;i--)
   {
    var hit=lineHits[i];
    double vx=hit.Item2.X-hit.Item1.X,vy=hit.Item2.Y-hit.Item1.Y;
    double lengthSquared=vx*vx+vy*vy;
    // Segments shorter than one pixel are skipped to avoid dividing by a near-zero length.
    if(lengthSquared<1)continue;
    // t is the click's projection onto the segment, clamped to its ends. For a segment from (0,0)
    // to (10,0) and a click at (4,5), t=0.4 and the squared distance is 25, which is under 49 (7
    // pixels), so it is a hit.
    double t=Math.Max(0,Math.Min(1,((e.X-hit.Item1.X)*vx+(e.Y-hit.Item1.Y)*vy)/lengthSquared));
    double dx=hit.Item1.X+t*vx-e.X,dy=hit.Item1.Y+t*vy-e.Y;
    if(dx*dx+dy*dy<49)
    {
     if(ProcedureSelected!=null)ProcedureSelected(hit.Item3);
     return;
    }
   }
  }
 }
}
