/*
 * Identifies each active ability. Many entries begin with a prefix such as Soldier, Healer, Rogue,
 * Ranger or Apprentice, matching the ClassFamily names.
 */
namespace AshesOfGrace.Combat;

public enum ActiveAbilityId
{
    ShieldCharge,
    SoldierGreatSwing,
    Sanctuary,
    HealerBenediction,
    HealerLifebloom,
    HealerChampionsBoon,
    ShadowStrike,
    RogueDecoy,
    RogueChargeSlash,
    Volley,
    RangerLineVolley,
    RangerTargetVolley,
    RangerConeOfArrows,
    RangerHeavyArrow,
    Fireball,
    ApprenticeIceBlast,
    ApprenticeLightning,
    ApprenticeTornado
}
