namespace AppUpdater;

/// <summary>A progress bar painted in the theme: the accent over the surface colour, flat.</summary>
public sealed class ThemedProgressBar : ProgressBar
{
    public ThemedProgressBar()
    {
        // Painted here rather than by the system style, whose green ignores BackColor/ForeColor.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using var back = new SolidBrush(Theme.Surface);
        using var fill = new SolidBrush(Theme.Accent);
        e.Graphics.FillRectangle(back, ClientRectangle);
        int range = Maximum - Minimum;
        int width = range <= 0 ? 0 : (int)((long)ClientSize.Width * (Value - Minimum) / range);
        e.Graphics.FillRectangle(fill, 0, 0, width, ClientSize.Height);
    }
}
