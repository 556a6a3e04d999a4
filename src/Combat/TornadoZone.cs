/*
 * Each physics frame moves the zone toward TargetPosition, pushes every live Enemy within Radius
 * inward and sideways through ApplyExternalPull, and damages them all on one shared tick. Age
 * drives both self-removal at Duration and the fade and swirl in _Draw.
 */
using Godot;

namespace AshesOfGrace.Combat;

// Drifts toward TargetPosition while alive for `Duration` seconds, pulling nearby
// enemies inward (perpendicular spin bias) and dealing small repeating tick damage.
public partial class TornadoZone : Node2D
{
    public Vector2 TargetPosition { get; set; } = Vector2.Zero;
    public float TravelSpeed { get; set; } = 90f;
    public float Radius { get; set; } = 80f;
    public float Duration { get; set; } = 4f;
    public float DamagePerTick { get; set; } = 6f;
    public float TickInterval { get; set; } = 0.4f;
    public float PullVelocity { get; set; } = 320f;
    public float SpinVelocity { get; set; } = 90f;

    float _age;
    float _tickTimer;

    public override void _PhysicsProcess(double delta)
    {
        float d = (float)delta;
        _age += d;
        _tickTimer += d;

        Vector2 toTarget = TargetPosition - GlobalPosition;
        float distToTarget = toTarget.Length();
        if (distToTarget > 1f)
        {
            Vector2 step = toTarget.Normalized() * TravelSpeed * d;
            // Clamps the final step so the zone lands on the target rather than overshooting; the
            // 1-unit check above stops movement once it is that close.
            if (step.Length() > distToTarget) step = toTarget;
            GlobalPosition += step;
        }

        bool tickNow = _tickTimer >= TickInterval;
        // Resets to zero rather than subtracting, so leftover time is dropped and ticks can land
        // slightly later than TickInterval.
        if (tickNow) _tickTimer = 0f;

        foreach (Node node in GetTree().GetNodesInGroup("enemies"))
        {
            if (node is not Enemy enemy) continue;
            HealthComponent hp = enemy.GetNodeOrNull<HealthComponent>("HealthComponent");
            if (hp == null || hp.IsDead) continue;

            Vector2 toCenter = GlobalPosition - enemy.GlobalPosition;
            float dist = toCenter.Length();
            if (dist > Radius) continue;

            // An enemy at the exact centre gets a zero direction and so receives no pull, avoiding
            // a division by a near-zero distance.
            Vector2 radial = dist > 0.01f ? toCenter / dist : Vector2.Zero;
            // Rotating the inward direction by 90 degrees gives the spin component.
            Vector2 tangent = new Vector2(-radial.Y, radial.X);
            Vector2 pull = radial * PullVelocity + tangent * SpinVelocity;
            enemy.ApplyExternalPull(pull);

            if (tickNow) hp.TakeDamage(DamagePerTick);
        }

        if (_age >= Duration) QueueFree();
        QueueRedraw();
    }

    public override void _Draw()
    {
        float fadeIn = Mathf.Min(_age * 4f, 1f);
        // Fades over the last half second: with Duration 4 and age 3.75, 1 - 0.25/0.5 gives 0.5.
        float fadeOut = Mathf.Max(0f, 1f - (_age - (Duration - 0.5f)) / 0.5f);
        float alpha = Mathf.Min(fadeIn, fadeOut);

        float swirlPhase = _age * 8f;
        for (int i = 0; i < 3; i++)
        {
            float rInner = Radius * (0.4f + 0.3f * i);
            DrawArc(Vector2.Zero, rInner, swirlPhase + i * 0.7f, swirlPhase + Mathf.Pi * 1.3f + i * 0.7f,
                24, new Color(0.7f, 0.9f, 1f, alpha * 0.45f), 2f);
        }
        DrawCircle(Vector2.Zero, Radius, new Color(0.6f, 0.85f, 1f, alpha * 0.08f));
    }
}
