/*
 * Replaces the system progress bar drawing with a flat two-color bar, repainting whenever Value is
 * set through this class.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal sealed class IntegratedProgressBar : ProgressBar {
    internal IntegratedProgressBar() {
        // UserPaint makes Windows Forms call OnPaint instead of the native control drawing the
        // bar.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    /// <summary>
    /// Hides the base property so that setting it also invalidates the control; a set through a
    /// ProgressBar reference skips the repaint.
    /// </summary>
    public new int Value {
        get { return base.Value; }
        set {
            base.Value = value;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.Clear(Color.FromArgb(33, 59, 80));
        // Uses long to avoid overflow, and Max guards against zero; e.g. width 200, Value 30,
        // Maximum 100 gives 60 pixels.
        int width = (int)((long)ClientSize.Width * Value / Math.Max(1, Maximum));
        using (SolidBrush brush = new SolidBrush(Color.FromArgb(88, 169, 250))) {
            e.Graphics.FillRectangle(brush, 0, 0, width, ClientSize.Height);
        }
    }
}
