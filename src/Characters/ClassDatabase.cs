/*
 * Holds the game's Tier 1 class definitions and skill definitions in two static dictionaries that
 * the static constructor fills once, then hands them out by lookup. BuildClasses registers five
 * classes keyed by family, BuildSkills registers every skill under its string ID, and BuildKits
 * then attaches a starter kit to each class and validates it, so the three builders must run in
 * that order. Lookups return the shared stored instances, or null when a key is absent. The list
 * methods return fresh lists that still hold those same instances.
 */
using System.Collections.Generic;
using AshesOfGrace.Combat;

namespace AshesOfGrace.Characters;

/// <summary>
/// Hardcoded class definitions and Tier 1 skill pool.
/// </summary>
public static class ClassDatabase
{
    /// <summary>
    /// Keyed by family, and only the five families registered in BuildClasses have entries, so any
    /// other ClassFamily value looks up to null. Entries are changed after insertion when BuildKits
    /// assigns their Kit.
    /// </summary>
    private static readonly Dictionary<ClassFamily, ClassDefinition> Tier1Classes = new();
    /// <summary>
    /// Keyed by skill ID string with the default comparer, which is ordinal and case-sensitive, so
    /// "ranger_volley" is found but "Ranger_Volley" is not.
    /// </summary>
    private static readonly Dictionary<string, SkillDefinition> Skills = new();

    /// <summary>
    /// Runs once, before the first access to any member, and the runtime guarantees that single run
    /// even across threads. If a builder or a kit validation throws, the exception surfaces as a
    /// TypeInitializationException and every later use of the class fails the same way.
    /// </summary>
    static ClassDatabase()
    {
        // Classes come first because BuildKits indexes Tier1Classes directly and would throw
        // KeyNotFoundException for a family not yet registered.
        BuildClasses();
        BuildSkills();
        // Kits run last: they attach to the class entries built above and name passive IDs that
        // BuildSkills has already registered.
        BuildKits();
    }

    /// <summary>
    /// Returns the stored instance itself, so every caller shares it and a change made through one
    /// reference is seen by all. An unregistered family yields null rather than an exception.
    /// </summary>
    public static ClassDefinition GetClass(ClassFamily family)
    {
        return Tier1Classes.TryGetValue(family, out var def) ? def : null;
    }

    /// <summary>
    /// An absent ID yields null, but a null skillId makes Dictionary.TryGetValue throw
    /// ArgumentNullException.
    /// </summary>
    public static SkillDefinition GetSkill(string skillId)
    {
        return Skills.TryGetValue(skillId, out var skill) ? skill : null;
    }

    /// <summary>
    /// Filters by scanning every registered skill and asking each definition whether the family may
    /// use it. The result therefore depends on IsAllowedFor, including how it treats the universal
    /// passives whose allowed list is empty. The list is new on each call and empty when nothing
    /// matches, and its order follows dictionary enumeration, which callers should not rely on.
    /// </summary>
    public static List<SkillDefinition> GetSkillsForClass(ClassFamily family)
    {
        var result = new List<SkillDefinition>();
        foreach (var skill in Skills.Values)
        {
            if (skill.IsAllowedFor(family))
                result.Add(skill);
        }
        return result;
    }

    /// <summary>
    /// Copies the values into a new list, so callers can add or remove entries without touching the
    /// catalog, but the SkillDefinition objects inside are the shared stored ones.
    /// </summary>
    public static List<SkillDefinition> GetAllSkills()
    {
        return new List<SkillDefinition>(Skills.Values);
    }

    /// <summary>
    /// Each class is stored under its own family, which is also its Family value. Indexer
    /// assignment silently overwrites if a family is assigned twice. Values not set here, such as
    /// PassiveSlots and, for four classes, DetectionRangeMultiplier, keep whatever defaults
    /// ClassDefinition declares.
    /// </summary>
    private static void BuildClasses()
    {
        // Highest BaseHp of the five (140) and the largest StrengthMultiplier (1.4), paired with a
        // short Arc attack of range 38 and the largest knockback (220) and stun (0.35) in the
        // table. Every SkillPool ID in this method matches a key registered in BuildSkills.
        Tier1Classes[ClassFamily.Soldier] = new ClassDefinition
        {
            ClassName = "Soldier",
            Family = ClassFamily.Soldier,
            Tier = ClassTier.Tier1,
            StrengthMultiplier = 1.4f,
            DexterityMultiplier = 0.8f,
            IntelligenceMultiplier = 0.6f,
            BraveryMultiplier = 1.2f,
            BaseHp = 140f,
            AttackDamage = 8f,
            AttackSpeed = 1.5f,
            MoveSpeed = 220f,
            AttackRange = 38f,
            AttackKnockback = 220f,
            AttackStunDuration = 0.35f,
            AttackShape = AttackShape.Arc,
            ClassColor = new Godot.Color(0.6f, 0.6f, 0.9f),
            SkillPool = new Godot.Collections.Array<string> { "soldier_shield_bash", "soldier_taunt", "soldier_fortify" }
        };

        // Lowest BaseHp (70), the highest IntelligenceMultiplier (1.5) and the slowest MoveSpeed
        // (170), with a Cone attack of range 90.
        Tier1Classes[ClassFamily.Apprentice] = new ClassDefinition
        {
            ClassName = "Apprentice",
            Family = ClassFamily.Apprentice,
            Tier = ClassTier.Tier1,
            StrengthMultiplier = 0.5f,
            DexterityMultiplier = 0.8f,
            IntelligenceMultiplier = 1.5f,
            BraveryMultiplier = 0.7f,
            BaseHp = 70f,
            AttackDamage = 18f,
            AttackSpeed = 1.0f,
            MoveSpeed = 170f,
            AttackRange = 90f,
            AttackKnockback = 60f,
            AttackStunDuration = 0.15f,
            AttackShape = AttackShape.Cone,
            ClassColor = new Godot.Color(0.6f, 0.3f, 0.9f),
            SkillPool = new Godot.Collections.Array<string> { "apprentice_fireball", "apprentice_arcane_burst", "apprentice_mana_shield" }
        };

        // Longest AttackRange (200) but the lowest AttackDamage (6), and its pool holds only heal
        // and shield skills.
        Tier1Classes[ClassFamily.Healer] = new ClassDefinition
        {
            ClassName = "Healer",
            Family = ClassFamily.Healer,
            Tier = ClassTier.Tier1,
            StrengthMultiplier = 0.5f,
            DexterityMultiplier = 0.7f,
            IntelligenceMultiplier = 1.3f,
            BraveryMultiplier = 1.0f,
            BaseHp = 80f,
            AttackDamage = 6f,
            AttackSpeed = 1.0f,
            MoveSpeed = 175f,
            AttackRange = 200f,
            AttackKnockback = 30f,
            AttackStunDuration = 0.1f,
            AttackShape = AttackShape.Line,
            ClassColor = new Godot.Color(0.9f, 0.9f, 0.3f),
            SkillPool = new Godot.Collections.Array<string> { "healer_mend", "healer_group_heal", "healer_barrier" }
        };

        // Highest AttackDamage (26), highest AttackSpeed value (1.8) and the top
        // DexterityMultiplier (1.5), with a Line attack of range 110.
        Tier1Classes[ClassFamily.Ranger] = new ClassDefinition
        {
            ClassName = "Ranger",
            Family = ClassFamily.Ranger,
            Tier = ClassTier.Tier1,
            StrengthMultiplier = 0.7f,
            DexterityMultiplier = 1.5f,
            IntelligenceMultiplier = 0.8f,
            BraveryMultiplier = 0.9f,
            BaseHp = 85f,
            AttackDamage = 26f,
            AttackSpeed = 1.8f,
            MoveSpeed = 195f,
            AttackRange = 110f,
            AttackKnockback = 50f,
            AttackStunDuration = 0.1f,
            AttackShape = AttackShape.Line,
            ClassColor = new Godot.Color(0.3f, 0.8f, 0.3f),
            SkillPool = new Godot.Collections.Array<string> { "ranger_volley", "ranger_trap", "ranger_quickshot" }
        };

        // The only class that sets DetectionRangeMultiplier, while the other four keep the
        // ClassDefinition default. It also has the shortest AttackRange of the five (32).
        Tier1Classes[ClassFamily.Rogue] = new ClassDefinition
        {
            ClassName = "Rogue",
            Family = ClassFamily.Rogue,
            Tier = ClassTier.Tier1,
            StrengthMultiplier = 0.9f,
            DexterityMultiplier = 1.4f,
            IntelligenceMultiplier = 0.7f,
            BraveryMultiplier = 1.1f,
            BaseHp = 75f,
            AttackDamage = 16f,
            AttackSpeed = 1.6f,
            MoveSpeed = 210f,
            AttackRange = 32f,
            AttackKnockback = 100f,
            AttackStunDuration = 0.15f,
            AttackShape = AttackShape.Arc,
            DetectionRangeMultiplier = 3.125f,
            ClassColor = new Godot.Color(0.9f, 0.3f, 0.5f),
            SkillPool = new Godot.Collections.Array<string> { "rogue_backstab", "rogue_smoke_bomb", "rogue_flurry" }
        };
    }

    /// <summary>
    /// Every entry repeats its dictionary key in SkillId, and the two must stay identical so that
    /// GetSkill(def.SkillId) finds the same definition. Entries that omit Trigger, Value, Range or
    /// Duration keep the SkillDefinition defaults. All fifteen entries named in class SkillPools
    /// omit Trigger.
    /// </summary>
    private static void BuildSkills()
    {
        // ---------- Soldier (procedural / charge-gated) ----------

        Skills["soldier_arc_swing"] = new SkillDefinition
        {
            SkillId = "soldier_arc_swing",
            SkillName = "Sweeping Strike",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Soldier },
            Trigger = SkillTriggerType.OnAttack,
            Targeting = SkillTargeting.AllEnemiesInRange,
            Effect = SkillEffect.AoeBurst,
            AttacksToCharge = 4,
            Value = 8f,
            Range = 40f,
            Duration = 220f,
            EffectColor = new Godot.Color(0.85f, 0.85f, 1.0f),
        };

        // Sets no Value, Range or Duration, so only AttacksToCharge (3) configures it here, one
        // attack sooner than Sweeping Strike's 4.
        Skills["soldier_stacking_barrier"] = new SkillDefinition
        {
            SkillId = "soldier_stacking_barrier",
            SkillName = "Bulwark",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Soldier },
            Trigger = SkillTriggerType.OnAttack,
            Targeting = SkillTargeting.Self,
            Effect = SkillEffect.StackBarrier,
            AttacksToCharge = 3,
            EffectColor = new Godot.Color(0.7f, 0.85f, 1.0f),
        };

        // Value 80 and Duration 6 are the only numbers handed to SpawnShieldWall, and at 5 attacks
        // it charges slowest of the three Soldier OnAttack passives.
        Skills["soldier_shield_wall"] = new SkillDefinition
        {
            SkillId = "soldier_shield_wall",
            SkillName = "Shield Wall",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Soldier },
            Trigger = SkillTriggerType.OnAttack,
            Targeting = SkillTargeting.Self,
            Effect = SkillEffect.SpawnShieldWall,
            AttacksToCharge = 5,
            Value = 80f,
            Duration = 6f,
            EffectColor = new Godot.Color(0.6f, 0.75f, 1.0f),
        };

        // Triggers Always yet sets AttacksToCharge 1, while every other Always entry leaves
        // AttacksToCharge at its default. It is one of the Soldier kit's two starter passives.
        Skills["soldier_guardian"] = new SkillDefinition
        {
            SkillId = "soldier_guardian",
            SkillName = "Guardian",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Soldier },
            Trigger = SkillTriggerType.Always,
            Targeting = SkillTargeting.Self,
            Effect = SkillEffect.RegisterGuardian,
            AttacksToCharge = 1,
            EffectColor = new Godot.Color(0.9f, 0.7f, 0.3f),
        };

        // Soldier fixed Tier 1 slot tutorials.
        Skills["soldier_shield_bash"] = new SkillDefinition
        {
            SkillId = "soldier_shield_bash",
            SkillName = "Shield Bash",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Soldier },
            Targeting = SkillTargeting.NearestEnemy,
            Effect = SkillEffect.Damage,
            AttacksToCharge = 5,
            Value = 25f,
            Range = 40f,
            EffectColor = new Godot.Color(0.6f, 0.6f, 0.9f)
        };

        // Reaches all enemies within Range 80, twice Shield Bash's 40. How Value 5 is applied is
        // up to the Taunt effect.
        Skills["soldier_taunt"] = new SkillDefinition
        {
            SkillId = "soldier_taunt",
            SkillName = "Taunt",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Soldier },
            Targeting = SkillTargeting.AllEnemiesInRange,
            Effect = SkillEffect.Taunt,
            AttacksToCharge = 5,
            Value = 5f,
            Range = 80f,
            EffectColor = new Godot.Color(0.9f, 0.5f, 0.2f)
        };

        // Like Mana Shield and Smoke Bomb, it sets Range to 0 explicitly alongside Self targeting.
        // It gives Value 30 for Duration 5, against Mana Shield's 25 for 4.
        Skills["soldier_fortify"] = new SkillDefinition
        {
            SkillId = "soldier_fortify",
            SkillName = "Fortify",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Soldier },
            Targeting = SkillTargeting.Self,
            Effect = SkillEffect.Shield,
            AttacksToCharge = 5,
            Value = 30f,
            Range = 0f,
            Duration = 5f,
            EffectColor = new Godot.Color(0.8f, 0.8f, 0.4f)
        };

        // ---------- Apprentice (fixed Tier 1 slot tutorials only) ----------

        Skills["apprentice_fireball"] = new SkillDefinition
        {
            SkillId = "apprentice_fireball",
            SkillName = "Fireball",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Apprentice },
            Targeting = SkillTargeting.NearestEnemy,
            Effect = SkillEffect.Damage,
            AttacksToCharge = 5,
            Value = 35f,
            Range = 90f,
            EffectColor = new Godot.Color(1.0f, 0.4f, 0.1f)
        };

        // Uses the same Damage effect as Fireball but spreads it over all enemies within Range 60
        // for 20 each, whereas Fireball hits the single nearest target for 35 within 90.
        Skills["apprentice_arcane_burst"] = new SkillDefinition
        {
            SkillId = "apprentice_arcane_burst",
            SkillName = "Arcane Burst",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Apprentice },
            Targeting = SkillTargeting.AllEnemiesInRange,
            Effect = SkillEffect.Damage,
            AttacksToCharge = 5,
            Value = 20f,
            Range = 60f,
            EffectColor = new Godot.Color(0.5f, 0.2f, 1.0f)
        };

        // The only three skills restricted to Apprentice are its pool entries, none with a
        // Trigger, and its kit in BuildKits lists no starter passives.
        Skills["apprentice_mana_shield"] = new SkillDefinition
        {
            SkillId = "apprentice_mana_shield",
            SkillName = "Mana Shield",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Apprentice },
            Targeting = SkillTargeting.Self,
            Effect = SkillEffect.Shield,
            AttacksToCharge = 5,
            Value = 25f,
            Range = 0f,
            Duration = 4f,
            EffectColor = new Godot.Color(0.3f, 0.5f, 1.0f)
        };

        // ---------- Healer ----------

        Skills["healer_chain_mend"] = new SkillDefinition
        {
            SkillId = "healer_chain_mend",
            SkillName = "Chain Mend",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Healer },
            Trigger = SkillTriggerType.OnHeal,
            Targeting = SkillTargeting.AllAlliesInRange,
            Effect = SkillEffect.Heal,
            AttacksToCharge = 3,
            Value = 12f,
            Range = 250f,
            EffectColor = new Godot.Color(0.5f, 1.0f, 0.7f)
        };

        // Uses SpeedBuff like Smoke Bomb but fires on heals and reaches every ally within 250.
        // Value is a multiplier, so an ally with MoveSpeed 210 would move at 336 for Duration 2.5.
        Skills["healer_renewal_burst"] = new SkillDefinition
        {
            SkillId = "healer_renewal_burst",
            SkillName = "Renewal Burst",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Healer },
            Trigger = SkillTriggerType.OnHeal,
            Targeting = SkillTargeting.AllAlliesInRange,
            Effect = SkillEffect.SpeedBuff,
            AttacksToCharge = 5,
            Value = 1.6f,   // +60% move speed
            Duration = 2.5f,
            Range = 250f,
            EffectColor = new Godot.Color(0.6f, 1.0f, 0.9f)
        };

        // The only entry that sets ShieldKind. It gives no Value, so unlike Fortify or Barrier it
        // carries no shield amount, only the 8 expiry.
        Skills["healer_warding_grace"] = new SkillDefinition
        {
            SkillId = "healer_warding_grace",
            SkillName = "Warding Grace",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Healer },
            Trigger = SkillTriggerType.OnHeal,
            Targeting = SkillTargeting.AllAlliesInRange,
            Effect = SkillEffect.Shield,
            ShieldKind = ShieldKind.OneHit,
            AttacksToCharge = 5,
            Duration = 8f,               // shield expiry
            Range = 250f,
            EffectColor = new Godot.Color(1.0f, 0.95f, 0.4f)
        };

        // Has no AttacksToCharge, Value or Range, and it is one of the Healer kit's starter
        // passives.
        Skills["healer_revive"] = new SkillDefinition
        {
            SkillId = "healer_revive",
            SkillName = "Compassion",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Healer },
            Trigger = SkillTriggerType.Always,
            Targeting = SkillTargeting.Self,
            Effect = SkillEffect.EnableHealerRevive,
            EffectColor = new Godot.Color(1.0f, 0.85f, 0.6f)
        };

        // Healer fixed-slot tutorials.
        Skills["healer_mend"] = new SkillDefinition
        {
            SkillId = "healer_mend",
            SkillName = "Mend",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Healer },
            Targeting = SkillTargeting.LowestHpAlly,
            Effect = SkillEffect.Heal,
            AttacksToCharge = 5,
            Value = 30f,
            Range = 70f,
            EffectColor = new Godot.Color(0.3f, 1f, 0.5f)
        };

        // Heals all allies within 80 for 15 each, while Mend heals only the lowest-HP ally within
        // 70 for 30.
        Skills["healer_group_heal"] = new SkillDefinition
        {
            SkillId = "healer_group_heal",
            SkillName = "Group Heal",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Healer },
            Targeting = SkillTargeting.AllAlliesInRange,
            Effect = SkillEffect.Heal,
            AttacksToCharge = 5,
            Value = 15f,
            Range = 80f,
            EffectColor = new Godot.Color(0.9f, 1.0f, 0.5f)
        };

        // Places a shield on the lowest-HP ally within Range 60, giving Value 25 for Duration 5.
        Skills["healer_barrier"] = new SkillDefinition
        {
            SkillId = "healer_barrier",
            SkillName = "Barrier",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Healer },
            Targeting = SkillTargeting.LowestHpAlly,
            Effect = SkillEffect.Shield,
            AttacksToCharge = 5,
            Value = 25f,
            Range = 60f,
            Duration = 5f,
            EffectColor = new Godot.Color(1f, 0.9f, 0.3f)
        };

        // ---------- Universal passives ----------
        //
        // Class-agnostic (AllowedClasses empty).

        Skills["universal_stone_skin"] = new SkillDefinition
        {
            SkillId = "universal_stone_skin",
            SkillName = "Stone Skin",
            AllowedClasses = new Godot.Collections.Array<ClassFamily>(),
            Trigger = SkillTriggerType.Always,
            Targeting = SkillTargeting.Self,
            Effect = SkillEffect.EnableStoneSkin,
            EffectColor = new Godot.Color(0.65f, 0.6f, 0.55f)
        };

        // Like the other universal passives, it sets only Trigger Always, Self targeting and its
        // effect. No class kit starts with any of them.
        Skills["universal_fire_attacks"] = new SkillDefinition
        {
            SkillId = "universal_fire_attacks",
            SkillName = "Fire Attacks",
            AllowedClasses = new Godot.Collections.Array<ClassFamily>(),
            Trigger = SkillTriggerType.Always,
            Targeting = SkillTargeting.Self,
            Effect = SkillEffect.EnableFireAttacks,
            EffectColor = new Godot.Color(1f, 0.45f, 0.15f)
        };

        Skills["universal_ice_attacks"] = new SkillDefinition
        {
            SkillId = "universal_ice_attacks",
            SkillName = "Ice Attacks",
            AllowedClasses = new Godot.Collections.Array<ClassFamily>(),
            Trigger = SkillTriggerType.Always,
            Targeting = SkillTargeting.Self,
            Effect = SkillEffect.EnableIceAttacks,
            EffectColor = new Godot.Color(0.6f, 0.85f, 1f)
        };

        // No Value, Range or Duration is set, so this entry carries only its effect selector.
        Skills["universal_temporal_strikes"] = new SkillDefinition
        {
            SkillId = "universal_temporal_strikes",
            SkillName = "Temporal Strikes",
            AllowedClasses = new Godot.Collections.Array<ClassFamily>(),
            Trigger = SkillTriggerType.Always,
            Targeting = SkillTargeting.Self,
            Effect = SkillEffect.EnableBasicAttackCdr,
            EffectColor = new Godot.Color(0.85f, 0.7f, 1f)
        };

        // ---------- Ranger / Rogue ----------

        Skills["ranger_volley_passive"] = new SkillDefinition
        {
            SkillId = "ranger_volley_passive",
            SkillName = "Hailstorm",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Ranger },
            Trigger = SkillTriggerType.OnAttack,
            Targeting = SkillTargeting.NearestEnemy,
            Effect = SkillEffect.AoeBurst,
            AttacksToCharge = 5,
            Value = 18f,
            Range = 60f,
            Duration = 60f,
            EffectColor = new Godot.Color(0.4f, 0.95f, 0.5f)
        };

        // Always-on, with Value 2 handed to the pierce effect and no AttacksToCharge.
        Skills["ranger_pierce"] = new SkillDefinition
        {
            SkillId = "ranger_pierce",
            SkillName = "Piercing Shot",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Ranger },
            Trigger = SkillTriggerType.Always,
            Targeting = SkillTargeting.Self,
            Effect = SkillEffect.EnableBasicAttackPierce,
            Value = 2f,
            EffectColor = new Godot.Color(0.5f, 1.0f, 0.6f)
        };

        // Kite Hop: Value = speed multiplier, Duration = burst length.
        Skills["ranger_kite_hop"] = new SkillDefinition
        {
            SkillId = "ranger_kite_hop",
            SkillName = "Kite Hop",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Ranger },
            Trigger = SkillTriggerType.OnAttack,
            Targeting = SkillTargeting.Self,
            Effect = SkillEffect.KiteHop,
            AttacksToCharge = 5,
            Value = 3f,
            Duration = 2f,
            EffectColor = new Godot.Color(0.6f, 1.0f, 0.6f)
        };

        // Starter passive for the Rogue kit, and it carries only its effect selector.
        Skills["rogue_shadow_step"] = new SkillDefinition
        {
            SkillId = "rogue_shadow_step",
            SkillName = "Shadow Step",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Rogue },
            Trigger = SkillTriggerType.Always,
            Targeting = SkillTargeting.Self,
            Effect = SkillEffect.EnableShadowStep,
            EffectColor = new Godot.Color(0.6f, 0.4f, 0.8f)
        };

        // Lists both Ranger and Rogue in AllowedClasses, so IsAllowedFor decides membership for
        // each family. It charges over 3 attacks and is a Ranger starter passive.
        Skills["shared_critical_focus"] = new SkillDefinition
        {
            SkillId = "shared_critical_focus",
            SkillName = "Critical Focus",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Ranger, ClassFamily.Rogue },
            Trigger = SkillTriggerType.OnAttack,
            Targeting = SkillTargeting.Self,
            Effect = SkillEffect.BuffNextAttackCrit,
            AttacksToCharge = 3,
            EffectColor = new Godot.Color(1.0f, 0.85f, 0.3f)
        };

        // The only entry with Trigger OnTimer, and it sets AttacksToCharge 4 like the
        // attack-triggered entries.
        Skills["shared_jagged_blade"] = new SkillDefinition
        {
            SkillId = "shared_jagged_blade",
            SkillName = "Jagged Blade",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Ranger, ClassFamily.Rogue },
            Trigger = SkillTriggerType.OnTimer,
            Targeting = SkillTargeting.Self,
            Effect = SkillEffect.BuffNextAttackBleed,
            AttacksToCharge = 4,
            EffectColor = new Godot.Color(0.85f, 0.2f, 0.3f)
        };

        // Cripple -- always-on passive.
        Skills["shared_cripple"] = new SkillDefinition
        {
            SkillId = "shared_cripple",
            SkillName = "Cripple",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Ranger, ClassFamily.Rogue },
            Trigger = SkillTriggerType.Always,
            Targeting = SkillTargeting.Self,
            Effect = SkillEffect.EnableBasicAttackSlow,
            EffectColor = new Godot.Color(0.6f, 0.7f, 1f)
        };

        // Value 0.33 is passed to EnableDodgeChance. It is a Rogue starter passive, though Ranger
        // may also take it.
        Skills["shared_evasion"] = new SkillDefinition
        {
            SkillId = "shared_evasion",
            SkillName = "Evasion",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Ranger, ClassFamily.Rogue },
            Trigger = SkillTriggerType.Always,
            Targeting = SkillTargeting.Self,
            Effect = SkillEffect.EnableDodgeChance,
            Value = 0.33f,
            EffectColor = new Godot.Color(0.8f, 0.8f, 0.95f)
        };

        // Fixed Tier 1 slot tutorials for Ranger/Rogue.
        Skills["ranger_volley"] = new SkillDefinition
        {
            SkillId = "ranger_volley",
            SkillName = "Volley",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Ranger },
            Targeting = SkillTargeting.AllEnemiesInRange,
            Effect = SkillEffect.Damage,
            AttacksToCharge = 5,
            Value = 15f,
            Range = 100f,
            EffectColor = new Godot.Color(0.4f, 0.9f, 0.4f)
        };

        // Hits the nearest enemy within Range 50 for 28.
        Skills["ranger_trap"] = new SkillDefinition
        {
            SkillId = "ranger_trap",
            SkillName = "Trap",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Ranger },
            Targeting = SkillTargeting.NearestEnemy,
            Effect = SkillEffect.Damage,
            AttacksToCharge = 5,
            Value = 28f,
            Range = 50f,
            EffectColor = new Godot.Color(0.7f, 0.5f, 0.2f)
        };

        // Its Range of 110 matches the Ranger's AttackRange of 110.
        Skills["ranger_quickshot"] = new SkillDefinition
        {
            SkillId = "ranger_quickshot",
            SkillName = "Quick Shot",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Ranger },
            Targeting = SkillTargeting.NearestEnemy,
            Effect = SkillEffect.Damage,
            AttacksToCharge = 5,
            Value = 18f,
            Range = 110f,
            EffectColor = new Godot.Color(0.5f, 1.0f, 0.6f)
        };

        // Largest Damage Value of the fixed-slot skills (40) with the shortest Range (30), just
        // under the Rogue's AttackRange of 32.
        Skills["rogue_backstab"] = new SkillDefinition
        {
            SkillId = "rogue_backstab",
            SkillName = "Backstab",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Rogue },
            Targeting = SkillTargeting.NearestEnemy,
            Effect = SkillEffect.Damage,
            AttacksToCharge = 5,
            Value = 40f,
            Range = 30f,
            EffectColor = new Godot.Color(0.9f, 0.2f, 0.3f)
        };

        // Self SpeedBuff with Value 1.5; read the same way as Renewal Burst's 1.6, this is +50%
        // for Duration 3.
        Skills["rogue_smoke_bomb"] = new SkillDefinition
        {
            SkillId = "rogue_smoke_bomb",
            SkillName = "Smoke Bomb",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Rogue },
            Targeting = SkillTargeting.Self,
            Effect = SkillEffect.SpeedBuff,
            AttacksToCharge = 5,
            Value = 1.5f,
            Range = 0f,
            Duration = 3f,
            EffectColor = new Godot.Color(0.5f, 0.5f, 0.5f)
        };

        // Same Value as Volley (15) but single-target at Range 35.
        Skills["rogue_flurry"] = new SkillDefinition
        {
            SkillId = "rogue_flurry",
            SkillName = "Flurry",
            AllowedClasses = new Godot.Collections.Array<ClassFamily> { ClassFamily.Rogue },
            Targeting = SkillTargeting.NearestEnemy,
            Effect = SkillEffect.Damage,
            AttacksToCharge = 5,
            Value = 15f,
            Range = 35f,
            EffectColor = new Godot.Color(1.0f, 0.4f, 0.5f)
        };
    }

    /// <summary>
    /// Each assignment indexes an existing class entry and replaces any kit it already had, so this
    /// method depends on BuildClasses having registered all five families.
    /// </summary>
    private static void BuildKits()
    {
        // The nested initializers call Add on the StarterPassiveIds and StarterActiveIds
        // collections that CharacterKit itself creates, so those properties must be non-null on
        // construction. Passive IDs refer to keys in Skills, while actives use the ActiveAbilityId
        // enum.
        Tier1Classes[ClassFamily.Soldier].Kit = new CharacterKit
        {
            StarterPassiveIds = { "soldier_guardian", "soldier_arc_swing" },
            StarterActiveIds = { ActiveAbilityId.ShieldCharge, ActiveAbilityId.SoldierGreatSwing }
        };
        // The empty passive initializer adds nothing, so Apprentice starts with no passives and
        // only its two actives.
        Tier1Classes[ClassFamily.Apprentice].Kit = new CharacterKit
        {
            StarterPassiveIds = { },
            StarterActiveIds = { ActiveAbilityId.Fireball, ActiveAbilityId.ApprenticeIceBlast }
        };
        // Both Healer passives are the OnHeal Chain Mend and the Always Compassion entry, not any
        // SkillPool entry.
        Tier1Classes[ClassFamily.Healer].Kit = new CharacterKit
        {
            StarterPassiveIds = { "healer_chain_mend", "healer_revive" },
            StarterActiveIds = { ActiveAbilityId.HealerLifebloom, ActiveAbilityId.HealerChampionsBoon }
        };
        // Ranger starts with Critical Focus, which Rogue may also use, and the Ranger-only
        // Hailstorm passive.
        Tier1Classes[ClassFamily.Ranger].Kit = new CharacterKit
        {
            StarterPassiveIds = { "shared_critical_focus", "ranger_volley_passive" },
            StarterActiveIds = { ActiveAbilityId.RangerHeavyArrow, ActiveAbilityId.RangerConeOfArrows }
        };
        // Both Rogue starter passives have Trigger Always.
        Tier1Classes[ClassFamily.Rogue].Kit = new CharacterKit
        {
            StarterPassiveIds = { "rogue_shadow_step", "shared_evasion" },
            StarterActiveIds = { ActiveAbilityId.RogueDecoy, ActiveAbilityId.RogueChargeSlash }
        };
        // Checks every kit once all five are assigned, and deconstructing each KeyValuePair yields
        // the family and its definition.
        foreach (var (family, def) in Tier1Classes)
        {
            // Validate receives the class name and PassiveSlots. PassiveSlots is never set in
            // BuildClasses, so each kit is checked against the ClassDefinition default, and
            // anything Validate throws escapes the static constructor.
            def.Kit.Validate(def.ClassName, def.PassiveSlots);
        }
    }
}
