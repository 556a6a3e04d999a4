/*
 * Places a rectangular blocker in front of a party member and soaks up damage through Absorb. Each
 * physics frame it turns toward the nearest living enemy and moves to sit StandoffDistance in
 * front of the owner. It frees itself when its pool empties, its Duration passes or the owner is
 * gone. _Ready sets the owner's HasActiveShieldWall flag and _ExitTree clears it, and _Draw shades
 * the fill by the remaining ShieldHp.
 */
using AshesOfGrace.Characters;
using Godot;

namespace AshesOfGrace.Combat;

// A short wall spawned in front of its owner that absorbs damage for a duration.
// "Directional" means the wall is re-oriented every physics frame toward the nearest
// living enemy and kept at a standoff distance in front of the owner.
public partial class DirectionalShieldWall : StaticBody2D
{
    /// <summary>
    /// Must be set before the wall enters the tree: without it _Ready neither aims nor sets the
    /// flag, and the first physics frame frees the wall.
    /// </summary>
    public PartyMember? OwnerMember { get; set; }
    public float Width { get; set; } = 110f;
    public float Thickness { get; set; } = 14f;
    public float StandoffDistance { get; set; } = 28f;
    public float Duration { get; set; } = 6f;
    /// <summary>
    /// Pool consumed by Absorb; at zero or below, IsBroken becomes true and the next physics frame
    /// frees the wall. _Draw treats 80 as full.
    /// </summary>
    public float ShieldHp { get; set; } = 80f;
    /// <summary>
    /// Keeps its last value when no living enemy is found, so the wall holds its previous heading.
    /// </summary>
    public Vector2 Facing { get; private set; } = Vector2.Right;

    private float _age;
    private CollisionShape2D? _collision;
    private RectangleShape2D? _shape;

    public bool IsBroken => ShieldHp <= 0f;

    public override void _Ready()
    {
        CollisionLayer = 1u;
        // A mask of 0 means the wall scans no layers itself; only bodies whose mask includes its
        // layer collide with it.
        CollisionMask = 0u;

        _shape = new RectangleShape2D
        {
            Size = new Vector2(Thickness, Width),
        };
        _collision = new CollisionShape2D { Shape = _shape };
        AddChild(_collision);

        // Aiming here as well means the first drawn frame already faces an enemy instead of the
        // default right.
        SnapFacingToNearestEnemy();
        Rotation = Facing.Angle();

        if (OwnerMember is not null)
        {
            OwnerMember.HasActiveShieldWall = true;
        }
    }

    public override void _ExitTree()
    {
        // IsInstanceValid skips an owner that was freed before the wall.
        if (OwnerMember is not null && GodotObject.IsInstanceValid(OwnerMember))
        {
            OwnerMember.HasActiveShieldWall = false;
        }
    }

    public override void _PhysicsProcess(double delta)
    {
        // These checks run before aging, so a broken wall or a lost owner is removed whatever
        // Duration remains.
        if (OwnerMember is null || !GodotObject.IsInstanceValid(OwnerMember) || IsBroken)
        {
            QueueFree();
            return;
        }

        _age += (float)delta;
        if (_age >= Duration)
        {
            QueueFree();
            return;
        }

        SnapFacingToNearestEnemy();
        Rotation = Facing.Angle();
        // Example: with the owner at (100, 50) facing (0, -1), the wall centre goes to (100, 22).
        GlobalPosition = OwnerMember.GlobalPosition + (Facing * StandoffDistance);

        // Redrawing every frame lets the fill alpha follow ShieldHp as Absorb lowers it.
        QueueRedraw();
    }

    private void SnapFacingToNearestEnemy()
    {
        if (OwnerMember is null)
        {
            return;
        }

        Node2D? nearest = null;
        float nearestDist = float.MaxValue;

        foreach (Node node in GetTree().GetNodesInGroup("enemies"))
        {
            if (node is not Node2D enemy)
            {
                continue;
            }

            // Enemies with no HealthComponent child, or already dead ones, are never targeted.
            HealthComponent? hp = enemy.GetNodeOrNull<HealthComponent>("HealthComponent");
            if (hp is null || hp.IsDead)
            {
                continue;
            }

            float d = OwnerMember.GlobalPosition.DistanceTo(enemy.GlobalPosition);
            if (d < nearestDist)
            {
                nearestDist = d;
                nearest = enemy;
            }
        }

        if (nearest is not null)
        {
            Vector2 toEnemy = (nearest.GlobalPosition - OwnerMember.GlobalPosition).Normalized();
            // Normalized gives a zero vector when the enemy sits exactly on the owner, and this
            // check then keeps the previous Facing.
            if (toEnemy.LengthSquared() > 0.01f)
            {
                Facing = toEnemy;
            }
        }
    }

    // Returns the damage that "spills over" past the wall.
    public float Absorb(float damage)
    {
        // A broken wall or a non-positive hit passes the damage through unchanged.
        if (IsBroken || damage <= 0f)
        {
            return damage;
        }

        // Example: ShieldHp 30 and damage 50 absorbs 30 and returns 20, which leaves the wall
        // broken.
        float absorbed = Mathf.Min(damage, ShieldHp);
        ShieldHp -= absorbed;
        return damage - absorbed;
    }

    public override void _Draw()
    {
        // Draw a rectangle outline + translucent fill in local space (rotation handled above).
        Vector2 local_tl = new Vector2(-Thickness / 2f, -Width / 2f);
        Vector2 local_tr = new Vector2(Thickness / 2f, -Width / 2f);
        Vector2 local_br = new Vector2(Thickness / 2f, Width / 2f);
        Vector2 local_bl = new Vector2(-Thickness / 2f, Width / 2f);

        // Fill alpha runs from 0.15 when empty to 0.5 at 80 HP or more; ShieldHp 40 gives t 0.5
        // and alpha 0.325.
        float t = Mathf.Clamp(ShieldHp / 80f, 0f, 1f);
        Color fill = new Color(0.55f, 0.7f, 1f, 0.35f * t + 0.15f);
        Color outline = new Color(0.7f, 0.85f, 1f, 0.9f);

        Vector2[] poly = { local_tl, local_tr, local_br, local_bl };
        DrawPolygon(poly, new[] { fill });
        DrawLine(local_tl, local_tr, outline, 2f);
        DrawLine(local_tr, local_br, outline, 2f);
        DrawLine(local_br, local_bl, outline, 2f);
        DrawLine(local_bl, local_tl, outline, 2f);
    }
}
