// Stand-in for the Godot engine: canvas items and 2D nodes. There is no renderer: the Draw calls draw
// nothing, but DrawString keeps the texts a node drew in its last _Draw so the host can show them.
using System.Collections.Generic;

namespace Godot;

public enum HorizontalAlignment
{
    Left,
    Center,
    Right,
    Fill
}

public class CanvasItem : Node
{
    private bool _redrawQueued;
    private readonly List<string> _drawnTexts = new();

    /// <summary>The texts DrawString drew in the last _Draw.</summary>
    internal IReadOnlyList<string> DrawnTexts => _drawnTexts;

    public bool Visible { get; set; } = true;

    public int ZIndex { get; set; }

    public virtual void _Draw() { }

    public void QueueRedraw() => _redrawQueued = true;

    internal void DrawIfQueued()
    {
        if (!_redrawQueued) return;
        _redrawQueued = false;
        _drawnTexts.Clear();
        _Draw();
    }

    public Vector2 GetGlobalMousePosition() => GetViewport().MousePosition;

    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1f, bool antialiased = false) { }

    public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }

    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false) { }

    public void DrawPolygon(Vector2[] points, Color[] colors, Vector2[]? uvs = null, Texture2D? texture = null) { }

    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }

    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, Color? modulate = null,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
    {
        _drawnTexts.Add(text);
    }
}

public class Node2D : CanvasItem
{
    public new class SignalName : Node.SignalName { }

    public class MethodName { }

    public Vector2 Position { get; set; }
    public float Rotation { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;

    /// <summary>The 2D parents' positions plus its own; rotation and scale are not applied.</summary>
    public Vector2 GlobalPosition
    {
        get => GetParent() is Node2D parent ? parent.GlobalPosition + Position : Position;
        set => Position = GetParent() is Node2D parent ? value - parent.GlobalPosition : value;
    }
}

public class Camera2D : Node2D
{
    public Vector2 Zoom { get; set; } = Vector2.One;
}

public class Polygon2D : Node2D
{
    public Vector2[] Polygon { get; set; } = System.Array.Empty<Vector2>();
    public Color Color { get; set; } = Colors.White;
}

public class Line2D : Node2D
{
    private readonly List<Vector2> _points = new();

    public float Width { get; set; } = 10f;
    public Color DefaultColor { get; set; } = Colors.White;

    public void AddPoint(Vector2 position, int index = -1)
    {
        if (index < 0 || index > _points.Count) _points.Add(position);
        else _points.Insert(index, position);
    }
}

public class CanvasLayer : Node { }
