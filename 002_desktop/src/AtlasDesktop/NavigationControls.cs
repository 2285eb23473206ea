/*
 * Custom WinForms controls for the main window: a left rail of seven buttons that widens on hover,
 * a start/stop button coloured by state, a card and a helper that clip controls to rounded
 * rectangles, and small pen-drawn icons. The rail raises Navigate with a button index, while the
 * host marks the current page through SelectPage. Its slide timer passes real elapsed milliseconds
 * to Advance, so a late tick moves the width further instead of stretching the animation.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AtlasDesktop
{
    // The left rail: items 0-6 (Overview, Server setup, Carrier, Radio, System logs, Help & updates, Exit); slides 72 <-> 260 px in 240 ms.
    internal sealed class NavigationRail : Panel
    {
        const int Collapsed = 72, Expanded = 260, Duration = 240;
        /// <summary>
        /// Maps page numbers to button indexes: pages 0-3 are Overview, Server setup, System logs
        /// and Help &amp; updates; Carrier, Radio and Exit are not pages.
        /// </summary>
        static readonly int[] PageItems = { 0, 1, 4, 5 };
        readonly GoldNavigationButton[] items = new GoldNavigationButton[7];
        /// <summary>
        /// Ticks every 15 ms, about 16 frames across the 240 ms slide; a Forms timer ticks on the
        /// UI thread, so the handler can set Width directly.
        /// </summary>
        readonly Timer slide = new Timer { Interval = 15 };
        bool open;
        /// <summary>
        /// elapsed starts at Duration, so the rail is at rest until Expand resets it.
        /// </summary>
        int from = Collapsed, elapsed = Duration;
        DateTime last;
        internal event Action<int> Navigate;
        internal int Selected { get; private set; }
        internal int Frames { get; private set; }

        internal NavigationRail()
        {
            Width = Collapsed; BackColor = Color.FromArgb(10, 21, 32); DoubleBuffered = true;
            string[] titles = { "Overview", "Server setup", "Carrier", "Radio", "System logs", "Help & updates", "Exit" };
            string[] icons = { "session", "setup", "airports", "setup", "logs", "updates", "" };
            for (int i = 0; i < items.Length; i++)
            {
                // A copy per button: the lambda captures this copy, since capturing i would give
                // every button index 7.
                int index = i;
                // Buttons are 48 px tall, 52 px apart from y=96, and span the expanded width; the
                // collapsed rail clips them, and the text starts 60 px in.
                items[i] = new GoldNavigationButton { IconName = icons[i], Text = titles[i], TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(60, 0, 0, 0), FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = BackColor, Bounds = new Rectangle(0, 96 + i * 52, Expanded, 48) };
                items[i].FlatAppearance.BorderSize = 0;
                items[i].Click += delegate { if (Navigate != null) Navigate(index); };
                items[i].MouseEnter += delegate { Expand(true); };
                Controls.Add(items[i]);
            }
            // Collapses only when the cursor is truly outside the rail, since moving from the
            // panel onto a child button raises MouseLeave on the panel too.
            EventHandler leave = delegate { if (!ClientRectangle.Contains(PointToClient(Cursor.Position))) Expand(false); };
            MouseLeave += leave;
            foreach (Control item in items) item.MouseLeave += leave;
            slide.Tick += delegate { Frames++; DateTime now = DateTime.UtcNow; Advance((int)(now - last).TotalMilliseconds); last = now; };
            Disposed += delegate { slide.Dispose(); };
        }

        internal void SelectPage(int page)
        {
            Selected = PageItems[page];
            for (int i = 0; i < items.Length; i++) { items[i].Selected = i == Selected; items[i].Invalidate(); }
        }

        internal void Expand(bool expand)
        {
            open = expand; from = Width; elapsed = 0;
            // When Windows menu animation is turned off, the width jumps to the target at once.
            if (!SystemInformation.IsMenuAnimationEnabled) { from = Target; Width = Target; slide.Stop(); return; }
            // last is reset so the first tick measures from this moment.
            last = DateTime.UtcNow; slide.Start();
        }

        internal void Advance(int milliseconds)
        {
            // Negative intervals count as zero, and the total is capped at Duration.
            elapsed = Math.Min(Duration, elapsed + Math.Max(0, milliseconds));
            // Linear in time from the width at the last Expand; for example, expanding from 72
            // after 120 ms gives 72 + 188 * 120 / 240 = 166.
            Width = from + (Target - from) * elapsed / Duration;
            if (elapsed >= Duration) slide.Stop();
        }

        int Target { get { return open ? Expanded : Collapsed; } }
    }

    // The Start ATLAS button of the setup page; shows whether the session runs.
    internal sealed class StartPill : Button
    {
        bool running;
        /// <summary>
        /// The pill ends are re-clipped on every resize with half the height as radius; setting
        /// Running here applies the first text and colour.
        /// </summary>
        internal StartPill() { FlatStyle = FlatStyle.Flat; ForeColor = Color.White; Font = new Font("Segoe UI", 12F, FontStyle.Bold); Running = false; Resize += delegate { RoundedUi.Clip(this, Height / 2); }; }
        internal bool Running
        {
            get { return running; }
            set { running = value; Text = value ? "Stop ATLAS" : "Start ATLAS"; BackColor = value ? Color.FromArgb(25, 132, 76) : Color.FromArgb(35, 104, 211); }
        }
    }

    internal sealed class RoundedCard : FlowLayoutPanel
    {
        protected override void OnResize(EventArgs e) { base.OnResize(e); RoundedUi.Clip(this, 14); }
    }

    internal static class RoundedUi
    {
        internal static void Clip(Control control, int radius)
        {
            if (control.Width <= 0 || control.Height <= 0) return;
            // The diameter is twice the radius but no more than the shorter side; for example, a
            // 40 px tall pill with radius 20 gets 40, a full semicircle at each end.
            int diameter = Math.Max(1, Math.Min(radius * 2, Math.Min(control.Width, control.Height)));
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddArc(0, 0, diameter, diameter, 180, 90);
                path.AddArc(control.Width - diameter, 0, diameter, diameter, 270, 90);
                path.AddArc(control.Width - diameter, control.Height - diameter, diameter, diameter, 0, 90);
                path.AddArc(0, control.Height - diameter, diameter, diameter, 90, 90);
                path.CloseFigure();
                // The previous Region is disposed only after the new one is in place.
                Region old = control.Region;
                control.Region = new Region(path);
                if (old != null) old.Dispose();
            }
        }
    }

    // Small line icons drawn in place of the icon sheet: column picks the glyph, row 2 is the muted variant.
    internal static class AtlasIcons
    {
        internal static void Draw(Graphics graphics, int column, int row, Rectangle bounds)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Inset by a sixth of each side; for example, 24 px bounds give a 16 px box.
            Rectangle box = Rectangle.Inflate(bounds, -bounds.Width / 6, -bounds.Height / 6);
            // The pen width grows with the icon at width/14 and never drops below 1.5 px.
            using (Pen pen = new Pen(row == 2 ? Color.FromArgb(126, 162, 203) : Color.FromArgb(88, 169, 250), Math.Max(1.5f, bounds.Width / 14f)))
            {
                if (column % 2 == 0) graphics.DrawEllipse(pen, box);
                else graphics.DrawRectangle(pen, box);
                graphics.DrawLine(pen, box.Left + box.Width / 2, box.Top + box.Height / 4, box.Left + box.Width / 2, box.Bottom - box.Height / 4);
            }
        }
    }
}
