// Stand-in for the Godot engine: plain 2D physics. Circles and axis-aligned rectangles sit at their
// CollisionShape2D's global position; areas report bodies that start to overlap them, and character
// bodies slide along the static bodies in their mask.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public class Shape2D : Resource { }

public class CircleShape2D : Shape2D
{
    public float Radius { get; set; } = 10f;
}

public class RectangleShape2D : Shape2D
{
    public Vector2 Size { get; set; } = new(20f, 20f);
}

public class CollisionShape2D : Node2D
{
    public Shape2D? Shape { get; set; }
}

public class CollisionObject2D : Node2D
{
    public uint CollisionLayer { get; set; } = 1;
    public uint CollisionMask { get; set; } = 1;

    internal IEnumerable<(Shape2D Shape, Vector2 Centre)> Shapes() =>
        Children.OfType<CollisionShape2D>().Where(c => c.Shape != null).Select(c => (c.Shape!, c.GlobalPosition));
}

public class PhysicsBody2D : CollisionObject2D { }

public class StaticBody2D : PhysicsBody2D { }

public class CharacterBody2D : PhysicsBody2D
{
    /// <summary>Longest step taken at once, so fast bodies don't pass through thin walls.</summary>
    private const float MaxStep = 4f;

    public Vector2 Velocity { get; set; }

    /// <summary>
    /// Moves by Velocity × physics delta, one axis at a time, and doesn't enter a static body whose
    /// layer is in the mask: the blocked axis stops and the body slides along the other.
    /// </summary>
    public bool MoveAndSlide()
    {
        var motion = Velocity * (float)GetPhysicsProcessDeltaTime();
        if (motion == Vector2.Zero || !IsInsideTree) return false;
        var blockers = GetTree().StaticShapes()
            .Where(s => (s.Body.CollisionLayer & CollisionMask) != 0)
            .Select(s => (s.Shape, s.Centre)).ToList();
        var own = Shapes().Select(s => (s.Shape, Offset: s.Centre - GlobalPosition)).ToList();
        if (blockers.Count == 0 || own.Count == 0)
        {
            Position += motion;
            return false;
        }

        int steps = Math.Max(1, (int)MathF.Ceiling(motion.Length() / MaxStep));
        var step = motion / steps;
        bool blockedX = false, blockedY = false;
        for (int i = 0; i < steps; i++)
        {
            if (!blockedX) blockedX = !TryStep(new Vector2(step.X, 0f), own, blockers);
            if (!blockedY) blockedY = !TryStep(new Vector2(0f, step.Y), own, blockers);
        }
        if (blockedX) Velocity = new Vector2(0f, Velocity.Y);
        if (blockedY) Velocity = new Vector2(Velocity.X, 0f);
        return blockedX || blockedY;
    }

    /// <summary>A step is refused when it makes the body overlap a blocker it didn't overlap before.</summary>
    private bool TryStep(Vector2 step, List<(Shape2D Shape, Vector2 Offset)> own, List<(Shape2D Shape, Vector2 Centre)> blockers)
    {
        if (step == Vector2.Zero) return true;
        var from = GlobalPosition;
        var to = from + step;
        foreach (var blocker in blockers)
        {
            foreach (var (shape, offset) in own)
            {
                if (Physics.Overlap(shape, to + offset, blocker.Shape, blocker.Centre)
                    && !Physics.Overlap(shape, from + offset, blocker.Shape, blocker.Centre))
                    return false;
            }
        }
        Position += step;
        return true;
    }
}

public class Area2D : CollisionObject2D
{
    public delegate void BodyEnteredEventHandler(Node2D body);

    internal List<Node2D> OverlappingBodies { get; set; } = new();

    public event BodyEnteredEventHandler BodyEntered
    {
        add => Connect("body_entered", new Callable(value));
        remove => Disconnect("body_entered", new Callable(value));
    }

    public Collections.Array<Node2D> GetOverlappingBodies() => new(OverlappingBodies.Where(b => IsInstanceValid(b) && b.IsInsideTree));
}

internal static class Physics
{
    /// <summary>After the physics callbacks: each area learns which bodies overlap it now.</summary>
    internal static void DetectOverlaps(SceneTree tree)
    {
        var nodes = tree.NodesInTreeOrder();
        var bodies = nodes.OfType<PhysicsBody2D>().ToArray();
        var bodyShapes = new Dictionary<PhysicsBody2D, List<(Shape2D Shape, Vector2 Centre)>>();
        foreach (var area in nodes.OfType<Area2D>().ToArray())
        {
            List<(Shape2D Shape, Vector2 Centre)>? own = null;
            var now = new List<Node2D>();
            foreach (var body in bodies)
            {
                if ((body.CollisionLayer & area.CollisionMask) == 0) continue;
                own ??= area.Shapes().ToList();
                if (!bodyShapes.TryGetValue(body, out var shapes)) bodyShapes[body] = shapes = body.Shapes().ToList();
                if (own.Any(a => shapes.Any(b => Overlap(a.Shape, a.Centre, b.Shape, b.Centre)))) now.Add(body);
            }
            var entered = now.Except(area.OverlappingBodies).ToList();
            area.OverlappingBodies = now;
            foreach (var body in entered)
            {
                if (area.IsInsideTree && body.IsInsideTree) area.EmitSignal("body_entered", body);
            }
        }
    }

    /// <summary>Touching shapes don't overlap; only a positive overlap counts.</summary>
    internal static bool Overlap(Shape2D a, Vector2 pa, Shape2D b, Vector2 pb)
    {
        switch (a, b)
        {
            case (CircleShape2D ca, CircleShape2D cb):
                return pa.DistanceTo(pb) < ca.Radius + cb.Radius;
            case (RectangleShape2D ra, RectangleShape2D rb):
                return Math.Abs(pa.X - pb.X) < (ra.Size.X + rb.Size.X) / 2f && Math.Abs(pa.Y - pb.Y) < (ra.Size.Y + rb.Size.Y) / 2f;
            case (CircleShape2D c, RectangleShape2D r):
                return CircleOverlapsRect(pa, c.Radius, pb, r.Size);
            case (RectangleShape2D r, CircleShape2D c):
                return CircleOverlapsRect(pb, c.Radius, pa, r.Size);
            default:
                return false;
        }
    }

    private static bool CircleOverlapsRect(Vector2 centre, float radius, Vector2 rectCentre, Vector2 size)
    {
        var closest = new Vector2(
            Math.Clamp(centre.X, rectCentre.X - size.X / 2f, rectCentre.X + size.X / 2f),
            Math.Clamp(centre.Y, rectCentre.Y - size.Y / 2f, rectCentre.Y + size.Y / 2f));
        return centre.DistanceTo(closest) < radius;
    }
}
