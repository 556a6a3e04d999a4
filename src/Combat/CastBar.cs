/*
 * Draws a small horizontal progress bar a fixed distance above a tracked Node2D and moves with it
 * every frame. Progress and IsChanneling are set from outside; the bar only reads them when it
 * draws.
 */
using Godot;

namespace AshesOfGrace.Combat;

/// <summary>
/// Cast progress indicator drawn above its caster. Frees itself once the
/// caster is gone.
/// </summary>
public partial class CastBar : Node2D
{
    public Node2D? Caster { get; set; }
    public float Progress { get; set; }
    public bool IsChanneling { get; set; }

    public Color BarColor { get; set; } = new(0.8f, 0.9f, 1.0f, 1.0f);

    private const float Width = 36f;
    private const float Height = 4f;
    /// <summary>
    /// Negative because Godot's Y axis points down, so the bar sits 22 pixels above the caster's
    /// origin.
    /// </summary>
    private const float YOffset = -22f;

    public override void _Process(double delta)
    {
        if (Caster == null || !GodotObject.IsInstanceValid(Caster))
        {
            QueueFree();
            return;
        }
        GlobalPosition = Caster.GlobalPosition;
        // _Draw only runs again when a redraw is requested, so without this the fill would stay at
        // its first drawn width.
        QueueRedraw();
    }

    public override void _Draw()
    {
        // Background
        var bg = new Rect2(new Vector2(-Width * 0.5f, YOffset), new Vector2(Width, Height));
        DrawRect(bg, new Color(0, 0, 0, 0.6f), true);

        // Filled portion
        float p = Mathf.Clamp(Progress, 0f, 1f);
        if (p > 0f)
        {
            var fill = new Rect2(new Vector2(-Width * 0.5f, YOffset), new Vector2(Width * p, Height));
            // Channeling uses a fixed green and ignores BarColor.
            Color c = IsChanneling ? new Color(0.5f, 1.0f, 0.7f, 1f) : BarColor;
            DrawRect(fill, c, true);
        }

        // Border
        DrawRect(bg, new Color(1, 1, 1, 0.7f), false, 1f);
    }
}
