/*
 * An Area2D that, on each TryAttack call, damages every overlapping body whose HealthComponent
 * child is alive, then locks itself until a cooldown counted down in _PhysicsProcess runs out.
 */
using Godot;
namespace AshesOfGrace.Combat;

public partial class HitboxComponent : Area2D
{
    [Export] public float Damage { get; set; } = 10f;
    [Export] public float AttackCooldown { get; set; } = 1f;

    float _cooldownTimer;

    public bool CanAttack => _cooldownTimer <= 0f;

    public override void _PhysicsProcess(double delta)
    {
        if (_cooldownTimer > 0f)
            _cooldownTimer -= (float)delta;
    }

    /// <summary>Attempt to deal damage to overlapping targets. Returns true if hit.</summary>
    public bool TryAttack()
    {
        if (!CanAttack) return false;

        bool hit = false;

        foreach (var body in GetOverlappingBodies())
        {
            var health = body.GetNodeOrNull<HealthComponent>("HealthComponent");
            if (health != null && !health.IsDead)
            {
                health.TakeDamage(Damage);
                hit = true;
            }
        }

        // The cooldown starts only after a hit, so a miss lets the caller try again on the next
        // frame.
        if (hit)
            _cooldownTimer = AttackCooldown;

        return hit;
    }
}
