/*
 * Makes a flat blue button with bold text and darker hover and press shades, and when disabled it
 * paints its own light fill and dark blue text in place of the default look.
 */
namespace TELTADOR;

internal sealed class PrimaryButton : Button
{
    public PrimaryButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        FlatAppearance.MouseOverBackColor = Color.FromArgb(29, 59, 172);
        FlatAppearance.MouseDownBackColor = Color.FromArgb(21, 47, 144);
        UseVisualStyleBackColor = false;
        BackColor = Color.FromArgb(36, 71, 198);
        ForeColor = Color.White;
        Font = new("Segoe UI", 10, FontStyle.Bold);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (Enabled || SystemInformation.HighContrast)
        {
            base.OnPaint(e);
            return;
        }

        e.Graphics.Clear(Color.FromArgb(227, 235, 254));
        // NoPrefix shows ampersands as written, and EndEllipsis trims text that is too wide for
        // the button.
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Color.FromArgb(50, 72, 131),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
            TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
}
