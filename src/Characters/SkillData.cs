/*
 * Enumerates how a skill chooses its targets, what triggers it, and which effect it applies. The
 * effects range from plain damage and healing to named special behaviours. Targeting covers single
 * picks, the user itself, and everyone in range.
 */
namespace AshesOfGrace.Characters;

public enum SkillTargeting
{
    NearestEnemy,
    LowestHpAlly,
    Self,
    AllAlliesInRange,
    AllEnemiesInRange
}

public enum SkillTriggerType
{
    OnAttack,
    OnHeal,
    OnTimer,
    Always
}

public enum SkillEffect
{
    Damage,
    Heal,
    Shield,
    Taunt,
    SpeedBuff,
    DamageBuff,
    AoeBurst,
    SpawnShieldWall,
    StackBarrier,
    RegisterGuardian,
    BuffNextAttackCrit,
    BuffNextAttackBleed,
    KiteHop,
    EnableBasicAttackPierce,
    EnableBasicAttackSlow,
    EnableShadowStep,
    EnableDodgeChance,
    EnableStoneSkin,
    EnableFireAttacks,
    EnableIceAttacks,
    EnableBasicAttackCdr,
    EnableHealerRevive
}
