using System.Collections.Generic;
using Godot;
namespace AshesOfGrace.Combat;

/// <summary>
/// Tracks timed status effects on a combatant. Effects modify movement / attack speed
/// and gate whether the entity can act (freeze). One component per combatant.
/// </summary>
public partial class StatusEffectComponent : Node
{
    public const float DotTickInterval = 0.5f;
    public const float FreezeReapplyCooldown = 4f;

    /// <summary>True unless the entity has a hard-CC (Freeze) active.</summary>
    public bool CanAct => !Has(StatusEffectKind.Freeze);

    /// <summary>True if the entity currently has the Intangible status.</summary>
    public bool IsIntangible => Has(StatusEffectKind.Intangible);

    /// <summary>Movement speed multiplier, composed as product of all active speed-affecting effects.</summary>
    public float MoveSpeedMultiplier { get; private set; } = 1f;

    /// <summary>Attack speed multiplier (>1 = faster swings/casts).</summary>
    public float AttackSpeedMultiplier { get; private set; } = 1f;

    /// <summary>Outgoing damage multiplier from buffs.</summary>
    public float DamageMultiplier { get; private set; } = 1f;

    private readonly List<Effect> _effects = new();
    private float _freezeCooldownTimer;

    /// <summary>
    /// ShieldRemaining is only used by DamageShield, and TickAccum only by Burn and Bleed.
    /// </summary>
    private class Effect
    {
        public StatusEffectKind Kind;
        public float Remaining;
        public float Magnitude;
        public float TickAccum;
        public float ShieldRemaining;
    }

    public bool Has(StatusEffectKind kind)
    {
        for (int i = 0; i < _effects.Count; i++)
        {
            if (_effects[i].Kind == kind) return true;
        }
        return false;
    }

    /// <summary>
    /// Apply an effect. For Slow/SpeedBuff/AttackSpeedBuff/DamageBuff/Freeze/Intangible, existing entries
    /// of the same kind are refreshed rather than stacked. Freeze is rate-limited.
    /// </summary>
    public void Apply(StatusEffectKind kind, float duration, float magnitude = 1f)
    {
        // Freeze rate-limit: ignore re-apply while in cooldown.
        if (kind == StatusEffectKind.Freeze)
        {
            // The cooldown starts when a freeze is accepted, including when it only refreshes an
            // existing freeze. Any Freeze within the next 4 seconds is dropped entirely.
            if (_freezeCooldownTimer > 0f) return;
            _freezeCooldownTimer = FreezeReapplyCooldown;
        }

        // Refresh instead of stacking for buff/slow/freeze/intangible kinds.
        if (kind == StatusEffectKind.Slow || kind == StatusEffectKind.SpeedBuff
            || kind == StatusEffectKind.AttackSpeedBuff || kind == StatusEffectKind.DamageBuff
            || kind == StatusEffectKind.Freeze || kind == StatusEffectKind.Intangible)
        {
            for (int i = 0; i < _effects.Count; i++)
            {
                if (_effects[i].Kind == kind)
                {
                    // Refresh only ever extends. With 2s left, re-applying for 1s keeps 2s.
                    // Duration and magnitude are merged independently.
                    _effects[i].Remaining = Mathf.Max(_effects[i].Remaining, duration);
                    // For slow, keep the stronger (lower) multiplier; otherwise keep the higher one.
                    if (kind == StatusEffectKind.Slow)
                    {
                        // A lower multiplier is a stronger slow. Applying 0.7 over an existing 0.5
                        // keeps 0.5.
                        _effects[i].Magnitude = Mathf.Min(_effects[i].Magnitude, magnitude);
                    }
                    else
                    {
                        _effects[i].Magnitude = Mathf.Max(_effects[i].Magnitude, magnitude);
                    }
                    RecalculateMultipliers();
                    return;
                }
            }
        }

        var eff = new Effect { Kind = kind, Remaining = duration, Magnitude = magnitude };
        // For DamageShield, magnitude is the absorb pool, and Remaining is still its lifetime.
        if (kind == StatusEffectKind.DamageShield)
            eff.ShieldRemaining = magnitude;
        _effects.Add(eff);
        RecalculateMultipliers();
    }

    /// <summary>
    /// Consume a shield effect against incoming damage. Returns true if damage was absorbed.
    /// OneHitShield: absorbs all damage, then removes itself.
    /// DamageShield: absorbs up to ShieldRemaining, reduces or depletes the shield.
    /// </summary>
    public bool TryConsumeShield(ref float damage)
    {
        // Zero or negative damage leaves every shield untouched.
        if (damage <= 0f) return false;

        bool consumed = false;

        // Check for OneHitShield first (takes priority)
        for (int i = 0; i < _effects.Count; i++)
        {
            // Only the first OneHitShield is spent, and it absorbs any amount of damage.
            if (_effects[i].Kind == StatusEffectKind.OneHitShield)
            {
                damage = 0f;
                _effects.RemoveAt(i);
                RecalculateMultipliers();
                return true;
            }
        }

        // Check for DamageShield
        for (int i = _effects.Count - 1; i >= 0 && damage > 0f; i--)
        {
            if (_effects[i].Kind == StatusEffectKind.DamageShield)
            {
                float absorbed = Mathf.Min(damage, _effects[i].ShieldRemaining);
                damage -= absorbed;
                _effects[i].ShieldRemaining -= absorbed;
                consumed = true;
                if (_effects[i].ShieldRemaining <= 0f)
                {
                    _effects.RemoveAt(i);
                }
            }
        }

        if (consumed)
            RecalculateMultipliers();

        return consumed;
    }

    /// <summary>
    /// Advance effect timers. DoT effects deal damage to the supplied HealthComponent
    /// (which may be null if the entity has no HP, e.g. a static object).
    /// </summary>
    public void Tick(float dt, HealthComponent? hp)
    {
        if (_freezeCooldownTimer > 0f)
        {
            _freezeCooldownTimer = Mathf.Max(0f, _freezeCooldownTimer - dt);
        }

        bool changed = false;

        // Reverse order keeps indices valid across RemoveAt.
        for (int i = _effects.Count - 1; i >= 0; i--)
        {
            var eff = _effects[i];

            eff.Remaining -= dt;

            if (eff.Kind == StatusEffectKind.Burn || eff.Kind == StatusEffectKind.Bleed)
            {
                eff.TickAccum += dt;
                // At most one DoT hit lands per Tick call. The leftover carries over, so with dt
                // 1.2 the accumulator goes to 1.2, one hit lands, and 0.7 remains, which fires
                // again on the next call.
                if (eff.TickAccum >= DotTickInterval)
                {
                    eff.TickAccum -= DotTickInterval;
                    if (hp != null && !hp.IsDead)
                    {
                        // Magnitude is damage per tick, not per second. Burn and Bleed are never
                        // refreshed, so each Apply adds its own entry and these stack.
                        hp.TakeDamage(eff.Magnitude);
                    }
                }
            }

            // The DoT step runs before expiry, so a tick that comes due in the same frame the
            // effect ends still lands.
            if (eff.Remaining <= 0f)
            {
                _effects.RemoveAt(i);
                changed = true;
            }
        }

        if (changed)
        {
            RecalculateMultipliers();
        }
    }

    /// <summary>
    /// Called after every change to the list, because the multiplier properties are cached, not
    /// computed on read.
    /// </summary>
    private void RecalculateMultipliers()
    {
        float move = 1f;
        float atk = 1f;
        float dmg = 1f;

        for (int i = 0; i < _effects.Count; i++)
        {
            switch (_effects[i].Kind)
            {
                // Slow and SpeedBuff multiply into one value: 0.5 × 1.5 gives 0.75.
                case StatusEffectKind.Slow:
                case StatusEffectKind.SpeedBuff:
                    move *= _effects[i].Magnitude;
                    break;
                case StatusEffectKind.AttackSpeedBuff:
                    atk *= _effects[i].Magnitude;
                    break;
                case StatusEffectKind.DamageBuff:
                    dmg *= _effects[i].Magnitude;
                    break;
            }
        }

        // Clamp to sane ranges so a stacking glitch can't produce silly values.
        MoveSpeedMultiplier = Mathf.Clamp(move, 0.05f, 10f);
        // Clamping bounds the result, so a stack of 0.01 slows still yields 0.05 movement.
        AttackSpeedMultiplier = Mathf.Clamp(atk, 0.1f, 10f);
        DamageMultiplier = Mathf.Clamp(dmg, 0.1f, 10f);
    }

    /// <summary>Strip all effects.</summary>
    public void ClearAll()
    {
        _effects.Clear();
        RecalculateMultipliers();
    }
}
