/*
 * Launcher helpers: a status evaluator that turns start-up flags into a state keyword and a user
 * message, plus three owner-drawn WinForms controls. The controls are a switch-style checkbox, a
 * two-button picker that raises a change event, and a button that paints a chevron. The evaluator
 * and the controls share no state. The chevron's direction comes from a flag that the caller sets.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace AtlasDesktop {
    internal sealed class LauncherRuntimeFeedback {
        public string state, text;
        /// <summary>
        /// HasExited throws InvalidOperationException when no process is associated with the
        /// object, so that case counts as not alive.
        /// </summary>
        internal static bool Alive(Process process) {
            try { return process != null && !process.HasExited; }
            catch (InvalidOperationException) { return false; }
        }
        /// <summary>
        /// Flags are checked in a fixed order: failed, then running, then starting, then stopped.
        /// For example, failed and running both true yields "error". The "ready" fallback passes
        /// detail through verbatim, even when it is null.
        /// </summary>
        internal static LauncherRuntimeFeedback Evaluate(bool running, bool starting, bool failed, bool stopped, bool receiving, string detail) {
            if (failed) return new LauncherRuntimeFeedback { state = "error", text = string.IsNullOrWhiteSpace(detail) ? "ATLAS could not start. Check System logs." : detail };
            if (running) return new LauncherRuntimeFeedback { state = "running", text = receiving ? "ATLAS is running and receiving DCS telemetry." : "ATLAS is running. Waiting for DCS telemetry." };
            if (starting) return new LauncherRuntimeFeedback { state = "starting", text = "ATLAS is starting. Please wait…" };
            if (stopped) return new LauncherRuntimeFeedback { state = "stopped", text = "ATLAS is stopped. Your settings are saved." };
            return new LauncherRuntimeFeedback { state = "ready", text = detail };
        }
    }
    internal sealed class GoldToggle : CheckBox {
        internal GoldToggle() { MinimumSize = new Size(0, 32); Cursor = Cursors.Hand; }
        protected override void OnPaint(PaintEventArgs ev) {
            Graphics graphics = ev.Graphics;
            graphics.Clear(BackColor);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // x is the left edge of a 30px track drawn at the right side. y centres the 16px-high
            // track, so a Height of 32 gives y = 8.
            int x = Width - 32;
            int y = (Height - 16) / 2;
            // The label is clipped 3px short of the track. Math.Max keeps the rectangle at least
            // 1px wide when the control is narrower than 35px.
            TextRenderer.DrawText(graphics, Text, Font, new Rectangle(0, 0, Math.Max(1, x - 3), Height), Enabled ? ForeColor : SystemColors.GrayText, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            using (SolidBrush brush = new SolidBrush(!Enabled ? Color.LightGray : Checked ? Color.FromArgb(183, 146, 60) : Color.FromArgb(199, 194, 184))) {
                // Two 16px circles joined by a rectangle form a pill spanning x to x+30.
                graphics.FillEllipse(brush, x, y, 16, 16); graphics.FillRectangle(brush, x + 8, y, 14, 16); graphics.FillEllipse(brush, x + 14, y, 16, 16);
            }
            // The 12px knob sits at x+2 when off and x+16 when on, leaving a 2px margin inside the
            // pill in both positions.
            graphics.FillEllipse(Brushes.White, x + (Checked ? 16 : 2), y + 2, 12, 12);
            if (Focused) ControlPaint.DrawFocusRectangle(graphics, ClientRectangle);
        }
    }
    internal sealed class ProcedureChoice : TableLayoutPanel {
        private readonly Button[] items = new Button[2];
        private int index;
        public event EventHandler SelectedIndexChanged;
        internal ProcedureChoice() {
            RowCount = 1; ColumnCount = 2; MinimumSize = new Size(0, 34); Height = 34; Margin = Padding.Empty;
            for (int i = 0; i < 2; i++) {
                // pick copies i because a C# for-loop variable is shared across iterations.
                // Capturing i directly would make every click assign 2.
                int pick = i; ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                Button button = new Button { Text = i == 0 ? "Class D" : "Full Sim", Dock = DockStyle.Fill, Margin = Padding.Empty, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9F) };
                button.FlatAppearance.BorderColor = Color.FromArgb(217, 201, 166); items[i] = button; Controls.Add(button, i, 0);
                button.Click += (sender, arguments) => SelectedIndex = pick;
            }
        }
        internal int SelectedIndex {
            get { return index; }
            // The value is not range-checked: 0 or 1 highlights one button, and any other value
            // leaves both white. The event is raised on every assignment, even when the index is
            // unchanged.
            set { index = value;
                for (int i = 0; i < 2; i++) items[i].BackColor = i == index ? Color.FromArgb(242, 228, 191) : Color.White;
                if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
            }
        }
    }
    internal sealed class SettingsDisclosure : Button {
        /// <summary>
        /// Expanded is only read during painting, so callers must invalidate the button after
        /// changing it.
        /// </summary>
        internal bool Expanded;
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e); int right = Width - 30; int middle = Height / 2;
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(233, 216, 165))) e.Graphics.FillRectangle(brush, right - 12, middle - 12, 26, 24);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen pen = new Pen(Color.FromArgb(107, 80, 23), 2.5F)) {
                // With direction 1 the middle point lies below the ends, giving a downward
                // chevron. With -1 it flips to point up.
                int direction = Expanded ? -1 : 1;
                e.Graphics.DrawLines(pen, new[] { new Point(right - 6, middle - 3 * direction), new Point(right + 1, middle + 4 * direction), new Point(right + 8, middle - 3 * direction) });
            }
        }
    }
}
