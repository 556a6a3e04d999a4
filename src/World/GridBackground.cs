/*
 * Draws a grid of vertical then horizontal lines centred on the node's origin and spanning
 * AreaSize, with every fourth line in the accent colour.
 */
using Godot;

namespace AshesOfGrace.World;

public partial class GridBackground : Node2D
{
    /// <summary>
    /// Spacing between lines; must be positive for the drawing loops to advance.
    /// </summary>
    [Export] public int GridSize { get; set; } = 25;
    [Export] public Vector2 AreaSize { get; set; } = new Vector2(600, 600);
    [Export] public Color GridColor { get; set; } = new Color(0.18f, 0.18f, 0.24f, 1f);
    [Export] public Color AccentColor { get; set; } = new Color(0.22f, 0.22f, 0.30f, 1f);

    public override void _Draw()
    {
        float halfWidth = AreaSize.X / 2f;
        float halfHeight = AreaSize.Y / 2f;

        int majorEvery = 4;
        int index = 0;

        // With 600 width and spacing 25, x runs from -300 to 300 inclusive, giving 25 lines;
        // indices 0, 4, …, 24 use AccentColor.
        for (float x = -halfWidth; x <= halfWidth; x += GridSize)
        {
            var color = (index % majorEvery == 0) ? AccentColor : GridColor;
            DrawLine(new Vector2(x, -halfHeight), new Vector2(x, halfHeight), color);
            index++;
        }

        // A separate counter so the accent pattern restarts at the top edge.
        int idy = 0;
        for (float y = -halfHeight; y <= halfHeight; y += GridSize)
        {
            var color = (idy % majorEvery == 0) ? AccentColor : GridColor;
            DrawLine(new Vector2(-halfWidth, y), new Vector2(halfWidth, y), color);
            idy++;
        }
    }
}
