/*
 * Draws a translucent, pulsing outline of an area of effect (a circle, a forward rectangle or a
 * cone) around this node's own origin, so the shape follows the node's position. Callers set the
 * shape and size properties. _Process queues a redraw every frame, and _Draw rebuilds the whole
 * shape from the current values. Facing, in radians, turns only the rectangle and the cone.
 */
using Godot;

namespace AshesOfGrace.Combat;

public partial class AbilityPreview : Node2D
{
    public AoeShape Shape { get; set; } = AoeShape.Circle;
    public float Radius { get; set; } = 50f;
    public float Width { get; set; } = 40f;
    public float Length { get; set; } = 100f;
    public float ArcWidth { get; set; } = Mathf.Pi / 2f;
    public float Facing { get; set; } = 0f;
    public Color PreviewColor { get; set; } = new Color(1f, 1f, 1f, 1f);

    public override void _Process(double delta)
    {
        // Godot calls _Draw only when a redraw is queued; doing it every frame keeps the pulse
        // moving and picks up property changes, since these auto-properties never request one.
        QueueRedraw();
    }

    public override void _Draw()
    {
        // Pulsing effect based on time
        float pulse = 0.5f + 0.3f * Mathf.Sin(Time.GetTicksMsec() / 100f);
        // The sine swings pulse between 0.2 and 0.8, one cycle about every 628 ms, so the border
        // alpha below runs from 0.76 to 0.94 while the fill stays at 0.15; PreviewColor's own
        // alpha is ignored.
        var fillColor = new Color(PreviewColor.R, PreviewColor.G, PreviewColor.B, 0.15f);
        var borderColor = new Color(PreviewColor.R, PreviewColor.G, PreviewColor.B, 0.7f + pulse * 0.3f);

        switch (Shape)
        {
            case AoeShape.Circle:
                DrawCircle(Vector2.Zero, Radius, fillColor);
                DrawArc(Vector2.Zero, Radius, 0f, Mathf.Tau, 32, borderColor, 2f);
                break;

            case AoeShape.Rectangle:
                // Rectangle extends forward from origin. Facing is the forward direction.
                // Width is perpendicular to facing, Length is along facing.
                var forward = new Vector2(Mathf.Cos(Facing), Mathf.Sin(Facing));
                // Example: Facing 0, Width 40, Length 100 gives forward (1, 0) and perp (0, 20),
                // so the corners are (0, -20), (100, -20), (100, 20) and (0, 20).
                var perp = new Vector2(-forward.Y, forward.X) * (Width / 2f);
                var corners = new Vector2[]
                {
                    -perp,                 // back-left
                    forward * Length - perp, // front-left
                    forward * Length + perp, // front-right
                    perp,                  // back-right
                };
                DrawPolygon(corners, new Color[] { fillColor });
                DrawLine(corners[0], corners[1], borderColor, 2f);
                DrawLine(corners[1], corners[2], borderColor, 2f);
                DrawLine(corners[2], corners[3], borderColor, 2f);
                DrawLine(corners[3], corners[0], borderColor, 2f);
                break;

            case AoeShape.Cone:
                int segments = 16;
                float startAngle = Facing - ArcWidth / 2f;
                float endAngle = Facing + ArcWidth / 2f;
                // One slot for the origin plus segments + 1 arc points, 18 in all; with the
                // default ArcWidth of π/2 and Facing 0 the arc runs from -π/4 to π/4 in steps of
                // π/32.
                var conePoints = new Vector2[segments + 2];
                conePoints[0] = Vector2.Zero;
                for (int i = 0; i <= segments; i++)
                {
                    float angle = startAngle + (endAngle - startAngle) * i / segments;
                    conePoints[i + 1] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * Radius;
                }
                DrawPolygon(conePoints, new Color[] { fillColor });
                // Edge lines
                for (int i = 0; i < segments; i++)
                {
                    float a1 = startAngle + (endAngle - startAngle) * i / segments;
                    float a2 = startAngle + (endAngle - startAngle) * (i + 1) / segments;
                    Vector2 p1 = new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * Radius;
                    Vector2 p2 = new Vector2(Mathf.Cos(a2), Mathf.Sin(a2)) * Radius;
                    DrawLine(p1, p2, borderColor, 2f);
                }
                // Two side lines from origin to edges
                var edge1 = new Vector2(Mathf.Cos(startAngle), Mathf.Sin(startAngle)) * Radius;
                var edge2 = new Vector2(Mathf.Cos(endAngle), Mathf.Sin(endAngle)) * Radius;
                DrawLine(Vector2.Zero, edge1, borderColor, 2f);
                DrawLine(Vector2.Zero, edge2, borderColor, 2f);
                break;
        }
    }
}
