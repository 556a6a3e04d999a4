using Godot;
using System.Collections.Generic;

namespace AshesOfGrace.Combat;

/// <summary>
/// The brief damage-dealing window during a melee swing. Spawned the
/// frame the swing starts, lives for Lifetime, finds enemies in
/// its arc, damages them once each, and then queues itself free.
/// </summary>
public partial class SwingAttack : Node2D
{
    public float Damage { get; set; } = 20f;
    public float Range { get; set; } = 50f;
    public float ArcWidth { get; set; } = Mathf.Pi * 0.7f;
    public float Lifetime { get; set; } = 0.15f;
    /// <summary>
    /// World-space direction the player is facing. The angular arc is
    /// centered on this vector.
    /// </summary>
    public Vector2 Direction { get; set; } = Vector2.Right;
    /// <summary>Knockback applied to each hit enemy, in pixels/sec.</summary>
    public float Knockback { get; set; }
    /// <summary>Stun duration for each hit enemy, in seconds.</summary>
    public float StunDuration { get; set; }
    public Color VisualColor { get; set; } = new(1f, 0.95f, 0.7f, 1f);
    /// <summary>Hit shape — drives the in-swing visual and the hit-test rule.</summary>
    public AttackShape Shape { get; set; } = AttackShape.Arc;
    /// <summary>True when this swing rolled a critical hit.</summary>
    public bool IsCrit { get; set; }
    /// <summary>
    /// Maximum number of enemies this swing can pierce before stopping.
    /// 99 is &quot;unlimited&quot; for our purposes (any swing dies before hitting 99 enemies).
    /// </summary>
    public int MaxPierces { get; set; } = 99;

    private float _age;
    private readonly HashSet<Node2D> _hitTargets = new();

    public override void _Ready()
    {
        // Apply damage one frame later so the spawner has time to set
        // Direction/Knockback first (Godot's _Ready fires the instant a
        // node enters the tree, which is before the spawner sets fields).
        CallDeferred(MethodName.ApplyDamage);
    }

    public override void _PhysicsProcess(double delta)
    {
        _age += (float)delta;
        // Freeing here rather than redrawing means the final faded frame is never drawn with t at
        // or below zero.
        if (_age >= Lifetime)
        {
            QueueFree();
            return;
        }
        QueueRedraw();
    }

    private void ApplyDamage()
    {
        float aimAngle = Direction.Angle();
        // Collect candidates in arc, sort by distance, deal damage until MaxPierces is hit.
        var hits = new List<(Node2D target, float dist)>();
        foreach (var node in GetTree().GetNodesInGroup("enemies"))
        {
            if (node is not Node2D enemy || _hitTargets.Contains(enemy)) continue;
            var toEnemy = enemy.GlobalPosition - GlobalPosition;
            float dist = toEnemy.Length();
            // The distance test is strict, so an enemy exactly at Range is still in reach.
            if (dist > Range) continue;
            bool inside = Shape switch
            {
                AttackShape.Circle => true,
                AttackShape.Arc => Mathf.Abs(Mathf.Wrap(toEnemy.Angle() - aimAngle, -Mathf.Pi, Mathf.Pi)) <= ArcWidth / 2f,
                AttackShape.Cone => Mathf.Abs(Mathf.Wrap(toEnemy.Angle() - aimAngle, -Mathf.Pi, Mathf.Pi)) <= 0.4f,
                AttackShape.Line => InsideLineHitbox(toEnemy, aimAngle),
                _ => false,
            };
            if (inside) hits.Add((enemy, dist));
        }
        // Nearest first, so when MaxPierces cuts the list short, the closest enemies are the ones
        // damaged.
        hits.Sort((a, b) => a.dist.CompareTo(b.dist));
        int pierced = 0;
        foreach (var (target, _) in hits)
        {
            if (pierced >= MaxPierces) break;
            // Enemies without a HealthComponent, or already dead, are skipped and do not use up a
            // pierce.
            if (target.GetNodeOrNull<HealthComponent>("HealthComponent") is { IsDead: false } health)
            {
                health.TakeDamage(Damage);
                // The hit set guards against damaging the same enemy twice; ApplyDamage itself is
                // only deferred once, from _Ready.
                _hitTargets.Add(target);
                pierced++;
                if (Knockback > 0f && target is Enemy e && !e.KnockbackImmune)
                {
                    // If an enemy sits exactly on the swing origin, the direction is zero and the
                    // enemy gets no push, but the stun is still passed along.
                    var away = (target.GlobalPosition - GlobalPosition).Normalized();
                    e.ApplyKnockback(away * Knockback, StunDuration);
                }
            }
        }
    }

    private bool InsideLineHitbox(Vector2 toEnemy, float aimAngle)
    {
        // The "line" is a thin rectangle along aimAngle, length=Range, width=24.
        var dir = new Vector2(Mathf.Cos(aimAngle), Mathf.Sin(aimAngle));
        float along = toEnemy.Dot(dir);
        if (along < 0f || along > Range) return false;
        // This is the perpendicular distance from the aim line. The limit of 12 is half the
        // 24-wide strip and matches the half-width drawn in DrawLineShape.
        var perp = (toEnemy - dir * along).Length();
        return perp < 12f;
    }

    public override void _Draw()
    {
        // t fades from 1 to 0 over the lifetime. For example, at age 0.075 with Lifetime 0.15, t
        // is 0.5 and the fill alpha is 0.275.
        float t = 1f - (_age / Lifetime);
        float aimAngle = Direction.Angle();
        var fill = new Color(VisualColor.R, VisualColor.G, VisualColor.B, t * 0.55f);
        var edge = new Color(VisualColor.R, VisualColor.G, VisualColor.B, t * 0.95f);
        switch (Shape)
        {
            case AttackShape.Arc:
                DrawArcShape(aimAngle, ArcWidth, fill, edge);
                break;
            case AttackShape.Cone:
                DrawArcShape(aimAngle, 0.8f, fill, edge); // tighter 45° cone
                break;
            case AttackShape.Line:
                DrawLineShape(aimAngle, fill, edge);
                break;
            case AttackShape.Circle:
                DrawCircle(Vector2.Zero, Range, fill);
                DrawArc(Vector2.Zero, Range, 0, Mathf.Tau, 32, edge, 2f);
                break;
        }
    }

    private void DrawArcShape(float aimAngle, float arcWidth, Color fill, Color edge)
    {
        float startAngle = aimAngle - arcWidth / 2f;
        float endAngle = aimAngle + arcWidth / 2f;
        const int segments = 14;
        // The fan needs the center plus segments + 1 rim points, so 16 points for 14 segments.
        var pts = new Vector2[segments + 2];
        pts[0] = Vector2.Zero;
        for (int i = 0; i <= segments; i++)
        {
            float a = startAngle + (endAngle - startAngle) * i / segments;
            pts[i + 1] = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * Range;
        }
        DrawPolygon(pts, new[] { fill });
        for (int i = 0; i < segments; i++)
        {
            float a0 = startAngle + (endAngle - startAngle) * i / segments;
            float a1 = startAngle + (endAngle - startAngle) * (i + 1) / segments;
            var p0 = new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * Range;
            var p1 = new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * Range;
            DrawLine(p0, p1, edge, 2f);
        }
        var startPt = new Vector2(Mathf.Cos(startAngle), Mathf.Sin(startAngle)) * Range;
        var endPt = new Vector2(Mathf.Cos(endAngle), Mathf.Sin(endAngle)) * Range;
        // These two radial edges close the outline of the wedge back to the origin.
        DrawLine(Vector2.Zero, startPt, edge, 1.5f);
        DrawLine(Vector2.Zero, endPt, edge, 1.5f);
    }

    private void DrawLineShape(float aimAngle, Color fill, Color edge)
    {
        var dir = new Vector2(Mathf.Cos(aimAngle), Mathf.Sin(aimAngle));
        // This rotates the aim by 90° and scales it to the 12-pixel half-width used by the line
        // hit test.
        var perp = new Vector2(-dir.Y, dir.X) * 12f;
        var end = dir * Range;
        var pts = new[] { -perp, end - perp, end + perp, perp };
        DrawPolygon(pts, new[] { fill });
        DrawLine(-perp, end - perp, edge, 2f);
        DrawLine(perp, end + perp, edge, 2f);
        DrawLine(end - perp, end + perp, edge, 2f);
    }
}
