/*
 * Names the status effects, covering ailments, buffs and the two shield kinds.
 */
namespace AshesOfGrace.Combat;

public enum StatusEffectKind
{
    Burn,
    Bleed,
    Freeze,
    Slow,
    Intangible,
    SpeedBuff,
    AttackSpeedBuff,
    DamageBuff,
    OneHitShield,
    DamageShield
}
