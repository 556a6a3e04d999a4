using Godot;

namespace AshesOfGrace.World;

/// <summary>
/// A blocking StaticBody2D used to seal room entrances. It is sized with
/// SetSize and removed shortly after Open is called.
/// </summary>
public partial class Gate : StaticBody2D
{
    /// <summary>
    /// Assigned in SetSize, so Open must only be called after SetSize has run.
    /// </summary>
    private ColorRect _visual = null!;

    public int RoomIndex { get; set; }

    /// <summary>
    /// The gate sits on layer 2 and its mask is zero, so it scans for nothing. Bodies that should
    /// be stopped by gates need bit 2 in their own mask.
    /// </summary>
    public override void _Ready()
    {
        // Layer 2 ("Gates").
        CollisionLayer = 2;
        CollisionMask = 0;
    }

    /// <summary>Sets the gate's collision + visual footprint.</summary>
    public void SetSize(Vector2 size)
    {
        // Each call adds another shape and rect, so SetSize is meant to be called once per gate.
        var shape = new CollisionShape2D { Shape = new RectangleShape2D { Size = size } };
        AddChild(shape);

        // Offsets of half the size each way centre the rect on the body's origin, matching the
        // centred RectangleShape2D.
        _visual = new ColorRect
        {
            OffsetLeft = -size.X / 2f,
            OffsetTop = -size.Y / 2f,
            OffsetRight = size.X / 2f,
            OffsetBottom = size.Y / 2f,
            Color = new Color(0.6f, 0.15f, 0.15f, 0.9f),
        };
        AddChild(_visual);
    }

    /// <summary>Recolours the gate and drops its collision so the party can pass.</summary>
    public void Open()
    {
        _visual.Color = new Color(0.15f, 0.6f, 0.2f, 0.5f);
        // Clearing the layer drops the gate out of every mask, so bodies can pass before the node
        // is freed.
        CollisionLayer = 0;
        // Deferred so the change isn't made mid-physics-step.
        SetDeferred("monitoring", false);

        // Removed after a short delay so the opened colour is briefly shown.
        GetTree().CreateTimer(0.3).Timeout += () =>
        {
            // The gate may already have been freed, for example with its room, before the 0.3 s
            // timer fires.
            if (GodotObject.IsInstanceValid(this))
            {
                QueueFree();
            }
        };
    }
}
