/*
 * Talks to a local Companion service over loopback HTTP and turns its replies into map-ready data.
 * Client checks an invitation URL, keeps its key as a cookie, and sends every call through
 * Request, which limits time and size and maps error statuses to specific exceptions; Json and
 * VrLink build on it. Geo parses coordinates, View.Read turns a snapshot into a View with route
 * and taxi lists, and ChartSymbols draws point symbols, haloed labels and a legend dialog. Dispose
 * cancels the shared token, which aborts any request still running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace AtlasCompanion {
internal sealed class Client : IDisposable {
    private readonly Uri origin;
    private readonly CookieContainer cookies=new CookieContainer();
    private readonly CancellationTokenSource stopped=new CancellationTokenSource();
    internal Client(string invitation) {
        Uri u; if(!Uri.TryCreate(invitation,UriKind.Absolute,out u)||u.Scheme!="http"||u.Host!="127.0.0.1"||u.Port<=0||u.AbsolutePath!="/"||u.Fragment!=""||u.UserInfo!=""||!u.Query.StartsWith("?key=",StringComparison.Ordinal)) throw new ArgumentException("Invalid Companion connection.");
        // The key is everything after the five characters "?key=", so any further parameters stay
        // in it; '&' and '=' then fail the character check below.
        string key=u.Query.Substring(5); if(key.Length<32||key.Length>128) throw new ArgumentException("Invalid Companion key.");
        // char.IsLetterOrDigit also passes non-ASCII letters; the only other characters allowed
        // are '-' and '_'.
        foreach(char c in key) if(!char.IsLetterOrDigit(c)&&c!='-'&&c!='_') throw new ArgumentException("Invalid Companion key.");
        // Only scheme, host and port are kept, so each request path resolves against this root.
        origin=new Uri(u.GetLeftPart(UriPartial.Authority)+"/");
        // The cookie name carries the port, so port 5000 gives "atlas_radio_companion_5000"; path
        // "/" sends it with every /api/ request.
        cookies.Add(origin,new Cookie("atlas_radio_companion_"+u.Port,key,"/"){HttpOnly=true});
    }
    /// <summary>
    /// The default limit is 2 MiB (2 × 1024 × 1024 bytes).
    /// </summary>
    internal async Task<byte[]> Request(string path, object body=null, int limit=2097152) {
        // Paths must stay under /api/ and cannot climb with "..", add a query or fragment, or use
        // backslashes.
        if(!path.StartsWith("/api/",StringComparison.Ordinal)||path.Contains("..")||path.Contains("?")||path.Contains("#")||path.Contains("\\")) throw new ArgumentException("Invalid Companion request.");
        // Fails at once after Dispose has cancelled the shared token.
        stopped.Token.ThrowIfCancellationRequested();
        // No proxy, no redirects followed, and a new connection for each call.
        HttpWebRequest request=(HttpWebRequest)WebRequest.Create(new Uri(origin,path)); request.Proxy=null; request.AllowAutoRedirect=false; request.CookieContainer=cookies; request.KeepAlive=false;
        request.Headers["Origin"]=origin.GetLeftPart(UriPartial.Authority); request.Headers["X-ATLAS-Pilot"]="1";
        // The linked source fires on Dispose or after 6000 ms. Either way the registration aborts
        // the request, which surfaces as a WebException and ends in the generic message below.
        using(CancellationTokenSource scriptLimit=CancellationTokenSource.CreateLinkedTokenSource(stopped.Token)) {
            scriptLimit.CancelAfter(6000);
            using(scriptLimit.Token.Register(request.Abort)) {
                try {
                    if(body!=null) {
                        byte[] bytes=Encoding.UTF8.GetBytes(Data.Json().Serialize(body));
                        // Bodies over 32768 bytes are refused before anything is sent. This
                        // IOException is not a WebException, so it passes through the catch
                        // unchanged.
                        if(bytes.Length>32768) throw new IOException("The plan is too large.");
                        request.Method="POST"; request.ContentType="application/json"; request.ContentLength=bytes.Length;
                        using(Stream ms=await request.GetRequestStreamAsync()) await ms.WriteAsync(bytes,0,bytes.Length);
                    }
                    using(WebResponse response=await request.GetResponseAsync())
                    using(HttpWebResponse ok=(HttpWebResponse)response) {
                        // Catches non-200 replies that come back without a WebException, such as a
                        // redirect that is not followed.
                        if(ok.StatusCode!=HttpStatusCode.OK) throw new IOException("Unexpected Companion response.");
                        // A missing Content-Length reads as -1 and passes, so the read loop
                        // enforces the limit as well. Example: at 2093056 bytes, another 8192
                        // gives 2101248, which is over 2097152 and throws.
                        if(ok.ContentLength>limit) throw new IOException("Companion response is too large.");
                        using(Stream stream=ok.GetResponseStream())
                        using(MemoryStream data=new MemoryStream()) {
                            byte[] buffer=new byte[8192]; int n;
                            while((n=await stream.ReadAsync(buffer,0,buffer.Length))>0) {
                                if(data.Length+n>limit) throw new IOException("Companion response is too large.");
                                data.Write(buffer,0,n);
                            }
                            return data.ToArray();
                        }
                    }
                } catch(WebException x) {
                    // Response is null on timeouts and aborts, and the null checks below keep
                    // those on the generic path.
                    using(HttpWebResponse r=x.Response as HttpWebResponse) {
                        // A 401 means flight sign-in only on the flights path. Elsewhere it falls
                        // through to the generic error.
                        if(r!=null&&r.StatusCode==HttpStatusCode.Unauthorized&&path=="/api/companion/flights") throw new FlightSignInException();
                        if(r!=null&&r.StatusCode==HttpStatusCode.Forbidden) throw new AccessException();
                        // A 400 from the plan, flights or osm paths with a declared body of 1–4096
                        // bytes is read for its "error" text. Parse failures are ignored, and a
                        // blank reason or one over 400 characters falls to the generic error.
                        if(r!=null&&r.StatusCode==HttpStatusCode.BadRequest&&(path=="/api/companion/file-plan"||path=="/api/companion/flights"||path.StartsWith("/api/companion/osm/",StringComparison.Ordinal))&&r.ContentLength>0&&r.ContentLength<=4096) { string reason=""; try { using(StreamReader reader=new StreamReader(r.GetResponseStream())) reason=Data.Str(Data.Json().DeserializeObject(reader.ReadToEnd()),"error"); } catch(IOException) { } catch(ArgumentException) { } catch(InvalidOperationException) { } if(!string.IsNullOrWhiteSpace(reason)&&reason.Length<=400) throw new PlanRequestException(reason); }
                    }
                    // Reached by every other failure, including timeouts, aborts and unmatched
                    // statuses.
                    throw new IOException("Companion connection unavailable. Radio continues to work.");
                }
            }
        }
    }
    /// <summary>
    /// The planning catalog may be up to 8 MiB (8388608 bytes); every other path keeps the 2 MiB
    /// limit. Bytes are decoded as UTF-8 before deserializing.
    /// </summary>
    internal async Task<Dictionary<string,object>> Json(string path, object body=null) { byte[] d=await Request(path,body,path=="/api/companion/planning-catalog"?8388608:2097152); return Data.Json().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(d)); }
    internal async Task<string> VrLink() {
        Dictionary<string,object> reply=await Json("/api/companion/vr-link");
        // The link must share the origin's scheme, host and port, use path /vr, and have a query
        // of exactly "?key=" followed by 43 URL-safe characters.
        Uri u; if(!Uri.TryCreate(Data.Str(reply,"url"),UriKind.Absolute,out u)||u.GetLeftPart(UriPartial.Authority)!=origin.GetLeftPart(UriPartial.Authority)||u.AbsolutePath!="/vr"||u.Fragment!=""||u.UserInfo!=""||!System.Text.RegularExpressions.Regex.IsMatch(u.Query,"^\\?key=[A-Za-z0-9_-]{43}$")) throw new IOException("The VR link is unavailable.");
        return u.AbsoluteUri;
    }
    internal bool HasAccount, UsesClientMap; internal string AccountId=""; internal object PlannedRoute; internal Font Font { get { return Brand.BodyFont(10); } }
    /// <summary>
    /// Always returns a faulted task and makes no network call.
    /// </summary>
    internal Task<object> Request(System.Net.Http.HttpMethod method, string path, object body=null) { return Task.FromException<object>(new System.Net.Http.HttpRequestException("The ATLAS account service is not reachable from Companion.")); }
    /// <summary>
    /// Shows the artifact as serialized JSON text.
    /// </summary>
    internal void ShowArtifact(IWin32Window owner, string title, object artifact) { MessageBox.Show(owner, Data.Json().Serialize(artifact), title); }
    /// <summary>
    /// Cancelling also triggers every linked per-request source, which aborts pending requests.
    /// </summary>
    public void Dispose() { stopped.Cancel(); stopped.Dispose(); }
}
internal struct Geo {
    internal double Lat,Lon; internal string Name;
    internal Geo(double lat,double lon,string name="") { Lat=lat; Lon=lon; Name=name; }
    /// <summary>
    /// Needs numeric latitude and longitude within ±90 and ±180. On failure g stays default and
    /// false is returned.
    /// </summary>
    internal static bool Read(object a,out Geo g) { g=new Geo(); double? la=Data.Number(Data.Get(a,"latitude")), lo=Data.Number(Data.Get(a,"longitude")); if(la==null||lo==null||Math.Abs(la.Value)>90||Math.Abs(lo.Value)>180) return false; g=new Geo(la.Value,lo.Value,Data.Str(a,"name")); return true; }
    internal static bool Pair(object a,out Geo g,bool lonFirst=false) {
        // Uses only the first two elements; lonFirst swaps them, so [13.4, 52.5] gives lat 52.5
        // and lon 13.4.
        g=new Geo(); object[] xs=Data.Rows(a); if(xs.Length<2)return false; double? u=Data.Number(xs[0]),v=Data.Number(xs[1]); if(u==null||v==null)return false; double lat=lonFirst?v.Value:u.Value, lon=lonFirst?u.Value:v.Value; if(Math.Abs(lat)>90||Math.Abs(lon)>180)return false; g=new Geo(lat,lon); return true;
    }
}
internal static class ChartSymbols {
    internal static readonly Color Route=Color.FromArgb(151,53,140),Airway=Color.FromArgb(61,100,151),Selected=Color.FromArgb(159,105,0),Sid=Color.FromArgb(0,113,136),Star=Color.FromArgb(128,59,164);
    /// <summary>
    /// Upper-cases the kind and strips '_' and '/', so "vor/dme" becomes "VORDME". Anything
    /// containing VOR maps to VOR or VORDME, and unknown kinds become FIX.
    /// </summary>
    internal static string Kind(string raw) { string v=(raw??"").ToUpperInvariant().Replace("_","").Replace("/",""); if(v=="AIRPORT")return v; if(v.Contains("VOR")){return v.Contains("DME")?"VORDME":"VOR";} return v=="NDB"||v=="DME"||v=="TACAN"?v:"FIX"; }
    internal static void Point(Graphics g,PointF p,string kind,Color color) {
        kind=Kind(kind);
        using(Pen pen=new Pen(color,1.4f))
        using(SolidBrush brush=new SolidBrush(color)) {
            // A white 12 px disc backs each symbol so lines underneath do not cut through it.
            g.FillEllipse(Brushes.White,p.X-6,p.Y-6,12,12);
            if(kind=="AIRPORT") { g.DrawEllipse(pen,p.X-6,p.Y-6,12,12); g.DrawLine(pen,p.X-3,p.Y+4,p.X+3,p.Y-4); return; }
            if(kind=="NDB") { pen.DashStyle=DashStyle.Dot; g.DrawEllipse(pen,p.X-6,p.Y-6,12,12); g.FillEllipse(brush,p.X-1.5f,p.Y-1.5f,3,3); return; }
            // Hexagon of radius 6; VOR/DME adds a 14 px square around it.
            if(kind=="VOR"||kind=="VORDME"||kind=="TACAN") { PointF[] points=new PointF[6]; for(int i=0;i<6;i++){double a=i*Math.PI/3; points[i]=new PointF(p.X+(float)Math.Cos(a)*6,p.Y+(float)Math.Sin(a)*6);} g.DrawPolygon(pen,points); if(kind=="VORDME")g.DrawRectangle(pen,p.X-7,p.Y-7,14,14); g.FillEllipse(brush,p.X-1,p.Y-1,2,2); return; }
            if(kind=="DME") { g.DrawRectangle(pen,p.X-5,p.Y-5,10,10); return; }
            // The fallback triangle is drawn for FIX and for every kind not matched above.
            g.DrawPolygon(pen,new[]{new PointF(p.X,p.Y-6),new PointF(p.X-5,p.Y+4),new PointF(p.X+5,p.Y+4)});
        }
    }
    internal static void Label(Graphics g,string text,Font font,Color color,float x,float y) {
        // Point size becomes pixels through DpiY/72, so 10 pt at 96 DPI is about 13.3 px. The
        // white 3 px outline is drawn first, then the fill on top.
        using(GraphicsPath path=new GraphicsPath()) { path.AddString(text,font.FontFamily,(int)font.Style,font.SizeInPoints*g.DpiY/72,new PointF(x,y),StringFormat.GenericDefault); using(Pen halo=new Pen(Color.White,3){LineJoin=LineJoin.Round})g.DrawPath(halo,path); using(SolidBrush brush=new SolidBrush(color)) g.FillPath(brush,path); }
    }
    internal static void Legend(IWin32Window owner) {
        using(Form dialog=new Form{Text="ATLAS chart symbols",Size=new Size(520,445),StartPosition=FormStartPosition.CenterParent,BackColor=Color.White,ForeColor=Brand.Ink,Font=Brand.BodyFont(10),MinimizeBox=false,MaximizeBox=false})
        using(Panel panel=new Panel{Dock=DockStyle.Fill}) {
            // Rows are 32 px apart from y 22, so after six kinds y is 214 and the notes start at
            // 222.
            panel.Paint+=delegate(object sender,PaintEventArgs e) { Graphics g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias; int y=22; foreach(string kind in new[]{"FIX","VOR","VORDME","NDB","DME","AIRPORT"}) { Point(g,new PointF(28,y+7),kind,Brand.Ink); g.DrawString(kind=="FIX"?"Named fix (reporting obligation not encoded)":kind=="VORDME"?"VOR/DME":kind,dialog.Font,Brushes.Black,50,y); y+=32; } g.DrawString("Blue: airway    Teal: SID    Purple: STAR\nAmber: selected airway / accepted route\nMagenta dashed: planned, not cleared\nDotted airway: unavailable\nProcedure gaps: non-fixed legs; read the instructions\nDistances: NM. Altitude limits: source reference shown.\nATLAS simulator chart · not a Navigraph product",dialog.Font,Brushes.Black,18,y+8); };
            dialog.Controls.Add(panel); dialog.ShowDialog(owner);
        }
    }
}
internal sealed class View {
    /// <summary>
    /// Waiting is one shared instance whose snapshot holds only status "waiting".
    /// </summary>
    internal object Snapshot; internal static readonly View Waiting=new View{Snapshot=new Dictionary<string,object>{{"status","waiting"}}};
    /// <summary>
    /// Sets only Snapshot, so Live stays false and the lists stay empty.
    /// </summary>
    internal static View Sample(float lon,float lat) { return new View{Snapshot=new Dictionary<string,object>{{"status","sample"},{"aircraft",new object[]{new Dictionary<string,object>{{"latitude",lat},{"longitude",lon}}}}}}; }
    internal object Aircraft,Procedure,Details,Instruction,Mission; internal string Identity="",Airport="",Terrain=""; internal List<Geo> Route=new List<Geo>(),Taxi=new List<Geo>(); internal bool Live,Accepted,Filed,TaxiAccepted; internal Geo? Position;
    internal static View Read(object snapshot) {
        // Returns an empty view unless status is "live", there is exactly one aircraft, it is not
        // stale, and age_s is between 0 and 3. An age of 3.5 gives an empty view.
        View v=new View(); object[] aircraft=Data.Rows(Data.Get(snapshot,"aircraft")); if(Data.Str(snapshot,"status")!="live"||aircraft.Length!=1) return v; object c=aircraft[0]; double? age=Data.Number(Data.Get(c,"age_s")); if(Data.Yes(Data.Get(c,"stale"))||age==null||age<0||age>3)return v; v.Live=true; v.Aircraft=c; v.Identity=Data.Str(snapshot,"session")+":"+Data.Str(c,"id"); v.Procedure=Data.Get(c,"procedure"); v.Details=Data.Get(v.Procedure,"details"); v.Instruction=Data.Get(v.Procedure,"last_instruction"); v.Mission=Data.Get(snapshot,"mission"); v.Airport=Data.Str(v.Procedure,"airport"); v.Terrain=Data.Str(snapshot,"terrain"); Geo g; if(Geo.Read(c,out g))v.Position=g;
        // CLEARED sets Accepted; FILED or PLANNED sets Filed. The route loads only for those, at
        // 128 points or fewer, and one unreadable point clears the whole list.
        object filed=Data.Get(v.Details,"ifr_navigation"); v.Accepted=Data.Str(filed,"status")=="CLEARED"; v.Filed=Data.Str(filed,"status")=="FILED"||Data.Str(filed,"status")=="PLANNED"; object[] route=Data.Rows(Data.Get(filed,"route")); if((v.Accepted||v.Filed)&&route.Length<=128) foreach(object p in route) { if(!Geo.Read(p,out g)){v.Route.Clear();break;} v.Route.Add(g); }
        // Taxi points load whatever the route status, read latitude first, with the same 128-point
        // cap and all-or-nothing rule.
        object taxi=Data.Get(v.Procedure,"surface_route"); object[] points=Data.Rows(Data.Get(taxi,"points")); if(points.Length<=128)foreach(object p in points) { if(!Geo.Pair(p,out g)){v.Taxi.Clear();break;} v.Taxi.Add(g); } v.TaxiAccepted=Data.Yes(Data.Get(v.Procedure,"taxi_readback_accepted"));
        return v;
    }
}
}
