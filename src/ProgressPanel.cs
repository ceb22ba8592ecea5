/*
 * Draws a flat progress bar: setting Value clamps it to 0..1 and repaints, and OnPaint lays a
 * left-aligned fill over the whole track.
 */
namespace LabLauncher;

internal sealed class ProgressPanel : Control
{
    private float value;
    public float Value
    {
        get => value;
        set { this.value = Math.Clamp(value, 0, 1); Invalidate(); }
    }
    public Color Track { get; set; } = Color.DimGray;
    public Color Fill { get; set; } = Color.Cyan;

    public ProgressPanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using var track = new SolidBrush(Track);
        e.Graphics.FillRectangle(track, ClientRectangle);
        using var fill = new SolidBrush(Fill);
        // The fill width is truncated to whole pixels; for example, Width 200 at 0.375 fills 75.
        e.Graphics.FillRectangle(fill, 0, 0, (int)(Width * value), Height);
    }
}
