/*
 * Loads the Companion's embedded fonts and logo once, on first use of Brand, and exposes them with
 * a fixed colour palette; BrandMark paints that logo beside a letter-spaced wordmark. Data reads
 * the loosely typed results of JavaScriptSerializer, turning missing keys, wrong types and
 * non-finite numbers into null, empty strings or a dash instead of exceptions. The three exception
 * types carry fixed or caller-supplied messages for access, sign-in and plan-request failures.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AtlasCompanion
{
    internal static class Brand
    {
        [DllImport("gdi32.dll")] private static extern IntPtr AddFontMemResourceEx(IntPtr data, uint length, IntPtr reserved, ref uint count);
        /// <summary>
        /// These lists keep every font collection and unmanaged copy alive for the process
        /// lifetime. They must stay declared above Body, Display and Mono: static initializers run
        /// in textual order, and LoadFont would otherwise find them null.
        /// </summary>
        private static readonly List<PrivateFontCollection> fonts = new List<PrivateFontCollection>();
        private static readonly List<IntPtr> memory = new List<IntPtr>();
        /// <summary>
        /// Reads a manifest resource prefixed with CompanionBrand. into bytes. A missing resource
        /// throws IOException, which during static initialization surfaces as a
        /// TypeInitializationException on first use of Brand.
        /// </summary>
        private static byte[] Resource(string name)
        {
            using (Stream stream = typeof(Brand).Assembly.GetManifestResourceStream("CompanionBrand." + name))
            {
                if (stream == null) throw new IOException("Companion branding resources missing.");
                using (MemoryStream output = new MemoryStream()) { stream.CopyTo(output); return output.ToArray(); }
            }
        }
        /// <summary>
        /// Copies the font bytes into unmanaged memory, registers them with GDI, adds the same
        /// pointer to a private GDI+ collection, then returns that collection's first family.
        /// </summary>
        private static FontFamily LoadFont(string name)
        {
            byte[] font = Resource(name + ".ttf");
            IntPtr pointer = Marshal.AllocHGlobal(font.Length);
            Marshal.Copy(font, 0, pointer, font.Length);
            memory.Add(pointer);
            uint count = 0;
            AddFontMemResourceEx(pointer, (uint)font.Length, IntPtr.Zero, ref count);
            PrivateFontCollection collection = new PrivateFontCollection();
            collection.AddMemoryFont(pointer, font.Length);
            fonts.Add(collection);
            return collection.Families[0];
        }
        private static Image LoadLogo()
        {
            using (MemoryStream stream = new MemoryStream(Resource("atlas-mark.png")))
            using (Image loaded = Image.FromStream(stream))
            { return new Bitmap(loaded); }
        }
        internal static readonly FontFamily Body = LoadFont("InstrumentSans");
        internal static readonly FontFamily Display = LoadFont("Archivo");
        internal static readonly FontFamily Mono = LoadFont("AzeretMono");
        internal static readonly Image Logo = LoadLogo();
        /// <summary>
        /// Each call returns a new Font that the caller owns and must dispose, as BrandMark does in
        /// its using block.
        /// </summary>
        internal static Font BodyFont(float size) { return new Font(Body, size, FontStyle.Regular); }
        internal static Font BodyFont(float size, FontStyle style) { return new Font(Body, size, style); }
        internal static Font DisplayFont(float size) { return new Font(Display, size, FontStyle.Regular); }
        internal static readonly Color Paper = Color.FromArgb(242, 244, 245), Ink = Color.FromArgb(19, 32, 51), Muted = Color.FromArgb(74, 86, 104), Yellow = Color.FromArgb(247, 207, 10), Rule = Color.FromArgb(203, 211, 219);
        internal static readonly Color Warning = Color.FromArgb(166, 48, 48), Gold = Yellow;
    }
    internal sealed class BrandMark : Control
    {
        internal BrandMark() { Width = 185; Dock = DockStyle.Left; AccessibleName = "ATLAS"; DoubleBuffered = true; }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // Scales the logo to 42 pixels high while keeping its aspect ratio, so a 200 by 100
            // logo is drawn 84 wide and centred vertically.
            float logoHeight = 42f, logoWidth = logoHeight * Brand.Logo.Width / Brand.Logo.Height;
            e.Graphics.DrawImage(Brand.Logo, 0, (Height - logoHeight) / 2f, logoWidth, logoHeight);
            using (Font font = Brand.DisplayFont(16))
            using (SolidBrush brush = new SolidBrush(Brand.Ink))
            {
                float x = logoWidth + 12f;
                // Drawing one letter at a time with typographic formatting, plus 2.5 pixels after
                // each, spaces out the wordmark, which starts 12 pixels right of the logo.
                foreach (char glyph in "ATLAS")
                {
                    string text = glyph.ToString();
                    SizeF size = e.Graphics.MeasureString(text, font, 100, StringFormat.GenericTypographic);
                    e.Graphics.DrawString(text, font, brush, x, (Height - size.Height) / 2f, StringFormat.GenericTypographic);
                    x += size.Width + 2.5f;
                }
            }
        }
    }
    internal static class Data
    {
        /// <summary>
        /// Anything that is not a deserialized JSON object counts as empty, so Get on null, an
        /// array or a number returns null instead of throwing.
        /// </summary>
        internal static Dictionary<string, object> Map(object v){ return v as Dictionary<string, object> ?? new Dictionary<string, object>(); }
        internal static object Get(this object v, string key){ object value; return Map(v).TryGetValue(key, out value) ? value : null; }
        /// <summary>
        /// Strings pass through and value types use invariant formatting so decimals keep a dot.
        /// Null and other reference types give an empty string.
        /// </summary>
        internal static string Text(object v){ return v as string ?? (v is ValueType ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : ""); }
        internal static string Str(object v, string key){ return Text(Get(v,key)); }
        /// <summary>
        /// An empty value counts as missing, so both an absent key and "" yield the fallback.
        /// </summary>
        internal static string Str(object v, string key, string fallback){ string s=Str(v,key); return s==""?fallback:s; }
        internal static bool Bool(object v, string key){ return Yes(Get(v,key)); }
        internal static void Require(bool condition, string message){ if(!condition) throw new ArgumentException(message); }
        internal static bool Fatal(Exception e){ return e is OutOfMemoryException || e is StackOverflowException || e is AccessViolationException; }
        internal static object Parse(string text){ return Json().DeserializeObject(text); }
        internal static PointF Position(object v){ return new PointF((float)(Number(Get(v,"longitude")) ?? 0), (float)(Number(Get(v,"latitude")) ?? 0)); }
        /// <summary>
        /// Arrays may arrive as object[] or ArrayList; anything else, including null, yields an
        /// empty array.
        /// </summary>
        internal static object[] Rows(object v){ var a=v as object[]; if(a!=null)return a; var list=v as System.Collections.ArrayList; return list==null?new object[0]:list.ToArray(); }
        /// <summary>
        /// Numeric strings are rejected, so "5" gives null while 5 gives 5.0; NaN and infinities
        /// also count as missing.
        /// </summary>
        internal static double? Number(object v){ if(v==null||v is bool||v is string)return null; double n; return double.TryParse(Text(v),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out n)&&!double.IsNaN(n)&&!double.IsInfinity(n)?n:(double?)null; }
        /// <summary>
        /// Only a real boolean true counts; the string "true" or the number 1 gives false.
        /// </summary>
        internal static bool Yes(object v){ return v is bool && (bool)v; }
        internal static JavaScriptSerializer Json(){ return new JavaScriptSerializer{MaxJsonLength=33554432,RecursionLimit=100}; }
        /// <summary>
        /// Scales, then rounds to a whole number: 1000 with factor 0.5 and suffix " m" gives "500
        /// m". A missing value shows a dash.
        /// </summary>
        internal static string Measure(object v,double factor,string suffix){ double? n=Number(v); return n==null?"—":((n.Value*factor).ToString("0",System.Globalization.CultureInfo.InvariantCulture)+suffix); }
        /// <summary>
        /// Converts hertz to megahertz with three decimals, so 118300000 gives "118.300". Zero,
        /// negative or missing values show a dash.
        /// </summary>
        internal static string Frequency(object v){ double? n=Number(v); return n==null||n.Value<=0?"—":(n.Value/1000000.0).ToString("0.000",System.Globalization.CultureInfo.InvariantCulture); }
    }
    internal sealed class AccessException : Exception { internal AccessException() : base("Sign in with a Companion membership or higher to open Companion.") {} }
    internal sealed class FlightSignInException : Exception { internal FlightSignInException() : base("Sign in to your ATLAS account to use Flights.") {} }
    /// <summary>
    /// Deriving from IOException lets callers that catch IOException handle plan-request failures
    /// too.
    /// </summary>
    internal sealed class PlanRequestException : IOException { internal PlanRequestException(string message) : base(message) {} }
}
