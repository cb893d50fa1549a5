/*
 * Draws a pale circle with a 100-degree ForeColor arc whose angle follows the clock, and a timer
 * repaints it only while the handle exists and the control is visible.
 */
using System.Drawing.Drawing2D;

namespace TELTADOR;

internal sealed class BusySpinner : Control
{
    /// <summary>
    /// Each tick only invalidates, giving about 30 repaints a second.
    /// </summary>
    private readonly System.Windows.Forms.Timer animation = new() { Interval = 33 };

    public BusySpinner()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        AccessibleRole = AccessibleRole.Animation;
        Size = new(22, 22);
        ForeColor = Color.FromArgb(36, 71, 198);
        animation.Tick += (_, _) => Invalidate();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        animation.Enabled = Visible;
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        animation.Enabled = IsHandleCreated && Visible;
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        animation.Stop();
        base.OnHandleDestroyed(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var size = Math.Min(Width, Height);
        if (size < 6) return;
        var stroke = size / 7f;
        // Taking off the stroke plus 2 keeps the centred pen inside the control: at 22 px the
        // ring's outer edge spans 20 px, leaving 1 px on each side.
        var diameter = size - stroke - 2;
        var rectangle = new RectangleF((Width - diameter) / 2, (Height - diameter) / 2, diameter, diameter);
        using var track = new Pen(Color.FromArgb(221, 230, 250), stroke);
        using var arc = new Pen(ForeColor, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.DrawEllipse(track, rectangle);
        // TickCount64 % 900 times 0.4 maps 0 to 899 ms onto 0 to 359.6 degrees, so one turn takes
        // 900 ms even when ticks are missed.
        e.Graphics.DrawArc(arc, rectangle, Environment.TickCount64 % 900 * .4f, 100);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) animation.Dispose();
        base.Dispose(disposing);
    }
}
