/*
 * A timed ground hazard that counts up each physics frame and draws a pulsing telegraph until
 * TelegraphDuration elapses. It then deals full Damage once to targets inside its shape and stays
 * in an active phase for ActiveDuration. After that it either frees itself or lingers, dealing 30%
 * ticks every half second until LingerDuration runs out. Hostile zones hit the first "commander"
 * node and "party" members, while other zones hit "enemies" and may knock them back. IsPointInside
 * is the one shape test behind both damage and GetNearestSafePosition.
 */
using Godot;

namespace AshesOfGrace.Combat;

public partial class AoeZone : Node2D
{
    // === CONFIG ===
    public AoeShape Shape { get; set; }
    /// <summary>
    /// Read once in _Ready for group membership, so it must be set before the node enters the tree.
    /// </summary>
    public bool Hostile { get; set; } = true; // hostile AoEs harm party AND commander
    public float TelegraphDuration { get; set; } = 0.8f;
    public float ActiveDuration { get; set; } = 0.4f;
    /// <summary>
    /// Zero or negative skips lingering, and the node frees itself as soon as the active phase
    /// ends.
    /// </summary>
    public float LingerDuration { get; set; } = 2.0f; // remains on ground after hit (fire, etc.)
    /// <summary>
    /// Used only by non-hostile zones, and only when greater than zero.
    /// </summary>
    public float KnockbackForce { get; set; }
    public float StunDuration { get; set; }

    // === SHAPE DEFINITIONS (determined at creation) ===
    public float Radius { get; set; } = 50;
    public float Width { get; set; } = 40;  // for rectangle
    public float Length { get; set; } = 100;  // for rectangle
    public float ArcWidth { get; set; } = Mathf.Pi / 2;  // for cone (radians)
    /// <summary>
    /// In radians; 0 points along +X from the node's origin.
    /// </summary>
    public float Facing { get; set; }  // for rectangle/cone — direction AoE points
    public float Damage { get; set; } = 20f;

    // === STATE ===
    private float _timer = 0;
    private bool _detonated = false;
    private bool _lingering = false;
    private float _lingerTimer = 0;
    private float _lingerTickTimer = 0;

    /// <summary>
    /// Goes negative once the telegraph has finished.
    /// </summary>
    public float TimeUntilDetonation => TelegraphDuration - _timer;
    /// <summary>
    /// False from detonation onward, including the active and linger phases.
    /// </summary>
    public bool IsDangerous => !_detonated;

    public override void _Ready()
    {
        if (Hostile) AddToGroup("hostile_aoe");
    }

    public override void _PhysicsProcess(double delta)
    {
        float dt = (float)delta;
        _timer += dt;

        // Setting the flag right after Detonate makes the full hit happen exactly once. With the
        // default 0.8 s telegraph at 60 fps, it fires on about the 48th frame.
        if (!_detonated && _timer >= TelegraphDuration)
        {
            Detonate();
            _detonated = true;
        }

        // With the defaults (0.8 + 0.4) this happens at 1.2 s. It can be the same frame as
        // detonation if ActiveDuration is shorter than a frame.
        if (_detonated && !_lingering && _timer >= TelegraphDuration + ActiveDuration)
        {
            if (LingerDuration > 0)
            {
                _lingering = true;
                _lingerTimer = 0;
            }
            else QueueFree();
        }

        // The tick timer only counts while lingering, so the first tick comes 0.5 s after
        // lingering starts. With Damage 20 each tick deals 6, and a 2 s linger gives up to four
        // ticks.
        if (_lingering)
        {
            _lingerTimer += dt;
            _lingerTickTimer += dt;
            if (_lingerTickTimer >= 0.5f) // damage tick every 0.5s while lingering (e.g. fire)
            {
                // Resetting to zero drops any leftover time, so ticks come slightly later than
                // every 0.5 s.
                _lingerTickTimer = 0;
                DamageTargetsInside(Damage * 0.3f);
            }
            if (_lingerTimer >= LingerDuration) QueueFree();
        }

        // Redraws every physics frame because the telegraph alpha is animated from _timer.
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (!_detonated)
        {
            // For the last 0.15 s before detonation the zone flashes solid white with a thicker
            // outline.
            bool urgent = TelegraphDuration - _timer < 0.15f;

            Color fill, outline;
            if (urgent)
            {
                fill = new Color(1f, 1f, 1f, 0.85f);
                outline = new Color(1f, 1f, 1f, 1f);
            }
            else
            {
                // Alpha swings between 0 and 0.8 with a period of about 0.63 s, so the fill alpha
                // peaks at 0.32.
                float alpha = 0.4f + 0.4f * Mathf.Sin(_timer * 10f);
                fill = new Color(1f, 0.15f, 0.15f, alpha * 0.4f);
                outline = new Color(1f, 0.2f, 0.2f, 0.85f);
            }
            DrawShape(fill, outline, urgent ? 3f : 2f);
            return;
        }

        if (_lingering)
        {
            // Fades from 1 to 0 over the linger. LingerDuration is positive here because lingering
            // is only entered when it is.
            float fade = 1f - (_lingerTimer / LingerDuration);
            Color fill = new Color(1f, 0.4f, 0.1f, fade * 0.3f);
            Color outline = new Color(1f, 0.3f, 0.1f, fade * 0.6f);
            DrawShape(fill, outline, 1.5f);
            return;
        }

        // Drawn during the active phase, between detonation and the start of lingering.
        DrawShape(new Color(1f, 0.6f, 0.2f, 0.7f), new Color(1f, 0.7f, 0.3f, 0.9f), 2f);
    }

    private void DrawShape(Color fill, Color outline, float outlineWidth)
    {
        switch (Shape)
        {
            case AoeShape.Circle:
                // All shapes are drawn in local coordinates around the node's origin.
                DrawCircle(Vector2.Zero, Radius, fill);
                DrawArc(Vector2.Zero, Radius, 0, Mathf.Tau, 32, outline, outlineWidth);
                break;

            case AoeShape.Rectangle:
                Vector2 forward = new Vector2(Mathf.Cos(Facing), Mathf.Sin(Facing));
                // The rectangle starts at the origin and extends Length along Facing. For example,
                // Facing 0, Width 40 and Length 100 give the corners (0,-20), (100,-20), (100,20)
                // and (0,20).
                Vector2 right = new Vector2(-forward.Y, forward.X) * (Width / 2);
                Vector2 farEnd = forward * Length;
                Vector2[] corners = new Vector2[]
                {
                    -right, farEnd - right, farEnd + right, right
                };
                DrawPolygon(corners, new Color[] { fill });
                DrawLine(corners[0], corners[1], outline, outlineWidth);
                DrawLine(corners[1], corners[2], outline, outlineWidth);
                DrawLine(corners[2], corners[3], outline, outlineWidth);
                DrawLine(corners[3], corners[0], outline, outlineWidth);
                break;

            case AoeShape.Cone:
                int segments = 16;
                float startAngle = Facing - ArcWidth / 2;
                float endAngle = Facing + ArcWidth / 2;
                // Triangle fan: the origin plus segments + 1 arc points, 18 in all.
                Vector2[] points = new Vector2[segments + 2];
                points[0] = Vector2.Zero;
                for (int i = 0; i <= segments; i++)
                {
                    float a = startAngle + (endAngle - startAngle) * i / segments;
                    points[i + 1] = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * Radius;
                }
                DrawPolygon(points, new Color[] { fill });
                // The outline is the arc drawn as straight pieces, then the two radial edges.
                for (int i = 0; i < segments; i++)
                {
                    float a = startAngle + (endAngle - startAngle) * i / segments;
                    float b = startAngle + (endAngle - startAngle) * (i + 1) / segments;
                    Vector2 pa = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * Radius;
                    Vector2 pb = new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * Radius;
                    DrawLine(pa, pb, outline, outlineWidth);
                }
                Vector2 edgeA = new Vector2(Mathf.Cos(startAngle), Mathf.Sin(startAngle)) * Radius;
                Vector2 edgeB = new Vector2(Mathf.Cos(endAngle), Mathf.Sin(endAngle)) * Radius;
                DrawLine(Vector2.Zero, edgeA, outline, outlineWidth);
                DrawLine(Vector2.Zero, edgeB, outline, outlineWidth);
                break;
        }
    }

    private void Detonate()
    {
        // Only the detonation deals full Damage; linger ticks pass a reduced amount.
        DamageTargetsInside(Damage);
    }

    private void DamageTargetsInside(float dmg)
    {
        // Hostile hits skip the IsDead check and never knock back; enemy hits skip dead targets.
        if (Hostile)
        {
            // Damage commander
            var cmd = GetTree().GetFirstNodeInGroup("commander") as Node2D;
            // Only the first node in the group is tested, and only its origin has to fall inside
            // the shape.
            if (cmd != null && IsPointInside(cmd.GlobalPosition))
            {
                var health = cmd.GetNodeOrNull<HealthComponent>("HealthComponent");
                health?.TakeDamage(dmg);
            }
            // Damage party members
            foreach (var p in GetTree().GetNodesInGroup("party"))
            {
                if (p is Node2D pn && IsPointInside(pn.GlobalPosition))
                {
                    var health = pn.GetNodeOrNull<HealthComponent>("HealthComponent");
                    health?.TakeDamage(dmg);
                }
            }
        }
        else
        {
            foreach (var e in GetTree().GetNodesInGroup("enemies"))
            {
                if (e is Node2D n && IsPointInside(n.GlobalPosition))
                {
                    var health = n.GetNodeOrNull<HealthComponent>("HealthComponent");
                    if (health != null && !health.IsDead)
                    {
                        health.TakeDamage(dmg);
                        if (KnockbackForce > 0 && n is Enemy enemy && !enemy.KnockbackImmune)
                        {
                            // Pushes away from the zone's origin; a target exactly on the origin
                            // is pushed toward +X.
                            Vector2 dir = (n.GlobalPosition - GlobalPosition).Normalized();
                            if (dir == Vector2.Zero) dir = Vector2.Right;
                            enemy.ApplyKnockback(dir * KnockbackForce, StunDuration);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Given a world-space point that's inside this AoE, returns the nearest
    /// position just outside the boundary. Used by AI to pick escape positions.
    /// </summary>
    public Vector2 GetNearestSafePosition(Vector2 worldPoint, float margin = 15f)
    {
        // Computed in local space, but every candidate returned is in world space.
        Vector2 localPoint = worldPoint - GlobalPosition;

        switch (Shape)
        {
            case AoeShape.Rectangle:
            {
                Vector2 forward = new Vector2(Mathf.Cos(Facing), Mathf.Sin(Facing));
                Vector2 right = new Vector2(-forward.Y, forward.X);
                // Three exits compete: p1 leaves through the nearer long side, p2 goes behind the
                // start edge, and p3 goes past the far end. Ties favour p1, then p2. For example,
                // Facing 0, Width 40, Length 100, margin 15 and local point (30,5) give p1 =
                // (30,35) at distance 30, p2 = (-15,5) at 45 and p3 = (115,5) at 85, so p1 wins.
                float along = localPoint.Dot(right);
                float dir = along >= 0 ? 1f : -1f;
                Vector2 p1 = GlobalPosition + forward * localPoint.Dot(forward)
                           + right * dir * (Width / 2 + margin);
                Vector2 p2 = GlobalPosition - forward * margin + right * along;
                Vector2 p3 = GlobalPosition + forward * (Length + margin) + right * along;
                float d1 = worldPoint.DistanceTo(p1);
                float d2 = worldPoint.DistanceTo(p2);
                float d3 = worldPoint.DistanceTo(p3);
                if (d1 <= d2 && d1 <= d3) return p1;
                if (d2 <= d3) return p2;
                return p3;
            }
            case AoeShape.Cone:
            {
                Vector2 centerDir = new Vector2(Mathf.Cos(Facing), Mathf.Sin(Facing));
                float dist = localPoint.Length();
                Vector2 outward = dist > 1f ? localPoint.Normalized() : Vector2.Right;
                // Always moves at least margin, even when the point is already beyond the radius.
                float needed = Mathf.Max(Radius + margin - dist, margin);
                Vector2 awayFromCenter = worldPoint + outward * needed;
                float alongForward = localPoint.Dot(centerDir);
                // Lands margin behind the line through the origin that is perpendicular to Facing.
                Vector2 behind = worldPoint - centerDir * (alongForward + margin);
                Vector2 perp = new Vector2(-centerDir.Y, centerDir.X);
                float perpAmount = localPoint.Dot(perp);
                float sideDir = perpAmount >= 0 ? 1f : -1f;
                float halfArc = ArcWidth / 2f;
                // dist * sin(halfArc) estimates the cone's half-width at this distance. For a 90°
                // arc at distance 60 that is about 42.4, plus a 15 margin, minus the current
                // sideways offset.
                float needAngle = dist * Mathf.Sin(halfArc) + margin - Mathf.Abs(perpAmount);
                Vector2 sideways = needAngle > 0
                    ? worldPoint + perp * sideDir * needAngle
                    : worldPoint + perp * sideDir * margin;
                float dAway = worldPoint.DistanceTo(awayFromCenter);
                float dBehind = worldPoint.DistanceTo(behind);
                float dSide = worldPoint.DistanceTo(sideways);
                // Candidates that would still be inside are ruled out. awayFromCenter is the
                // fallback and is not checked.
                if (IsPointInside(behind)) dBehind = float.MaxValue;
                if (IsPointInside(sideways)) dSide = float.MaxValue;
                if (dBehind <= dSide && dBehind <= dAway) return behind;
                if (dSide <= dAway) return sideways;
                return awayFromCenter;
            }
            default:
            {
                // Handles Circle and any other shape. For Radius 50 and margin 15, a point 20 from
                // the centre moves 45 and lands 65 out, which is Radius + margin.
                float distToCenter = localPoint.Length();
                Vector2 dir = distToCenter > 1f ? localPoint.Normalized() : Vector2.Right;
                float needed = Mathf.Max(Radius + margin - distToCenter, margin);
                return worldPoint + dir * needed;
            }
        }
    }

    /// <summary>
    /// Check if a world-space point falls within this AoE's active shape.
    /// Shared between DamageTargetsInside and AI threat checks.
    /// </summary>
    public bool IsPointInside(Vector2 worldPoint)
    {
        Vector2 localPoint = worldPoint - GlobalPosition;

        switch (Shape)
        {
            case AoeShape.Circle:
                // Squared lengths avoid a square root; points on the boundary count as inside.
                return localPoint.LengthSquared() <= Radius * Radius;

            case AoeShape.Rectangle:
            {
                Vector2 forward = new Vector2(Mathf.Cos(Facing), Mathf.Sin(Facing));
                Vector2 right = new Vector2(-forward.Y, forward.X);
                float alongForward = localPoint.Dot(forward);
                float alongRight = localPoint.Dot(right);
                // Points behind the origin or past Length are outside, matching the drawn
                // rectangle.
                return alongForward >= 0 && alongForward <= Length
                    && Mathf.Abs(alongRight) <= Width / 2;
            }

            case AoeShape.Cone:
                if (localPoint.LengthSquared() > Radius * Radius) return false;
                float angle = localPoint.Angle();
                // Wrapping to [-π, π) handles the seam. With Facing π - 0.1 and a point at angle
                // -π + 0.1, the raw difference of -2π + 0.2 wraps to 0.2.
                float diff = Mathf.Abs(Mathf.Wrap(angle - Facing, -Mathf.Pi, Mathf.Pi));
                return diff <= ArcWidth / 2;

            default:
                // Unrecognised shapes never contain a point, so they deal no damage.
                return false;
        }
    }
}
