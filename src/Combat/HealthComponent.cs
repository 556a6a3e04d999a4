/*
 * Tracks hit points for its parent node. TakeDamage first lets a sibling StatusEffectComponent
 * shield soak damage, then, for a commander, passes a share to a guardian found through
 * GuardianRegistry. It emits Damaged with the remainder and emits Died when HP reaches zero, while
 * Heal and ResetHp restore HP.
 */
using Godot;
using AshesOfGrace.Characters;
namespace AshesOfGrace.Combat;

public partial class HealthComponent : Node
{
    [Export] public float MaxHp { get; set; } = 100f;
    [Export] public bool Invincible { get; set; }

    public float CurrentHp { get; private set; }
    public bool IsDead => CurrentHp <= 0;

    [Signal] public delegate void DamagedEventHandler(float amount);
    [Signal] public delegate void DiedEventHandler();

    public override void _Ready()
    {
        CurrentHp = MaxHp;
    }

    public void TakeDamage(float amount)
    {
        // Dead nodes ignore damage, so Died fires once until ResetHp is called.
        if (IsDead) return;

        var status = GetParent()?.GetNodeOrNull<StatusEffectComponent>("StatusEffectComponent");
        if (status != null && amount > 0)
        {
            status.TryConsumeShield(ref amount);
            if (amount <= 0) return; // shield fully absorbed
        }

        // Guardian absorbs 1/3 of damage dealt to the commander.
        Node2D damageAnchor = GetParent() as Node2D;
        if (damageAnchor != null && damageAnchor.IsInGroup("commander") && amount > 0)
        {
            var guard = GuardianRegistry.FindGuardianForPosition(damageAnchor.GlobalPosition);
            if (guard != null)
            {
                guard.AbsorbGuardianDamage(amount * GuardianRegistry.SoldierShare);
                amount *= GuardianRegistry.OriginalShare;
            }
        }

        EmitSignal(SignalName.Damaged, amount);

        // Damaged is still emitted while Invincible, so hit reactions happen without any HP loss.
        if (Invincible) return;

        CurrentHp = Mathf.Max(CurrentHp - amount, 0f);

        if (CurrentHp <= 0)
            EmitSignal(SignalName.Died);
    }

    public void Heal(float amount)
    {
        // Healing cannot revive a dead node.
        if (IsDead) return;
        CurrentHp = Mathf.Min(CurrentHp + amount, MaxHp);
    }

    public void ResetHp()
    {
        CurrentHp = MaxHp;
    }

    /// <summary>
    /// Returns 0 when MaxHp is zero rather than dividing by it.
    /// </summary>
    public float HpPercent => MaxHp > 0 ? CurrentHp / MaxHp : 0f;
}
