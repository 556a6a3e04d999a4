/*
 * Builds a fixed, static catalogue of active abilities keyed by ActiveAbilityId and hands out the
 * definitions on request. The static constructor runs once before the class is first used and
 * fills the dictionary through Add, one entry per ability. After that nothing in the class changes
 * it, and Get and GetAll only read. Each entry ties one ability to exactly one class family and
 * sets its cooldown, windup, aiming, cast type, color and description text. Fields an entry leaves
 * out keep the defaults from ActiveAbilityDefinition.
 */
using System.Collections.Generic;
using AshesOfGrace.Characters;
using Godot;

namespace AshesOfGrace.Combat;

public static class ActiveAbilityDatabase
{
    /// <summary>
    /// Holds the one shared instance of every definition; Get and GetAll hand out these same
    /// objects, so a field changed on a returned definition is seen by every later caller.
    /// </summary>
    private static readonly Dictionary<ActiveAbilityId, ActiveAbilityDefinition> _abilities = new();

    /// <summary>
    /// Eighteen definitions are registered here: two for Soldier, four each for Healer and
    /// Apprentice, three for Rogue and five for Ranger.
    /// </summary>
    static ActiveAbilityDatabase()
    {
        // AllowedClasses = { ... } is a collection initializer that calls Add on the HashSet the
        // field initializer already created rather than replacing it. LocksCaster is not set here,
        // so this entry keeps the default of true, as does every entry that leaves it out;
        // ChannelDuration stays 0.
        Add(new ActiveAbilityDefinition
        {
            Id = ActiveAbilityId.ShieldCharge,
            Name = "Charge Rush",
            AllowedClasses = { ClassFamily.Soldier },
            Cooldown = 8f,
            WindupDuration = 0.25f,
            HoldToAim = true,
            Color = new Color(0.6f, 0.6f, 0.9f, 1f),
            CastType = AbilityCastType.Melee,
            Description = "Soldier braces, then charges forward in a straight line, knocking back enemies and dealing double basic-attack damage."
        });

        Add(new ActiveAbilityDefinition
        {
            Id = ActiveAbilityId.SoldierGreatSwing,
            Name = "Great Swing",
            AllowedClasses = { ClassFamily.Soldier },
            Cooldown = 6f,
            WindupDuration = 0.25f,
            HoldToAim = true,
            Color = new Color(0.85f, 0.85f, 1f, 1f),
            CastType = AbilityCastType.Melee,
            Description = "Soldier winds up a sweeping arc that deals double basic damage, knocking back and stunning enemies in front of them."
        });

        // WindupDuration 0 is written out here and in several other entries, but it equals the
        // field's default, so leaving it out would give the same value.
        Add(new ActiveAbilityDefinition
        {
            Id = ActiveAbilityId.Sanctuary,
            Name = "Sanctuary",
            AllowedClasses = { ClassFamily.Healer },
            Cooldown = 8f,
            WindupDuration = 0f,
            Color = new Color(0.95f, 0.85f, 0.3f, 1f),
            CastType = AbilityCastType.Ranged,
            HoldToAim = true,
            Description = "Sera drops a healing zone at the cursor that restores composure for several seconds."
        });

        Add(new ActiveAbilityDefinition
        {
            Id = ActiveAbilityId.ShadowStrike,
            Name = "Shadow Strike",
            AllowedClasses = { ClassFamily.Rogue },
            Cooldown = 6f,
            WindupDuration = 0.2f,
            Color = new Color(0.9f, 0.3f, 0.5f, 1f),
            CastType = AbilityCastType.Melee,
            HoldToAim = true,
            Description = "Kael blinks to the cursor and unleashes a circular slash, damaging everything around him."
        });
        
        // Volley and Cone of Arrows are separate entries both described as cones of arrows; each
        // has its own Id, cooldown and windup (8 and 0 versus 6 and 0.25).
        Add(new ActiveAbilityDefinition
        {
            Id = ActiveAbilityId.Volley,
            Name = "Volley",
            AllowedClasses = { ClassFamily.Ranger },
            Cooldown = 8f,
            WindupDuration = 0f,
            Color = new Color(0.3f, 0.85f, 0.4f, 1f),
            CastType = AbilityCastType.Ranged,
            HoldToAim = true,
            Description = "Lyra fires a wide fan of arrows in a cone toward the cursor."
        });

        // Fireball, Ice Blast, Lightning Strike and Tornado share a 0.5 windup but differ in
        // cooldown: 6, 8, 5 and 12.
        Add(new ActiveAbilityDefinition
        {
            Id = ActiveAbilityId.Fireball,
            Name = "Fireball",
            AllowedClasses = { ClassFamily.Apprentice },
            Cooldown = 6f,
            WindupDuration = 0.5f,
            HoldToAim = true,
            Color = new Color(1f, 0.5f, 0.15f, 1f),
            CastType = AbilityCastType.Ranged,
            Description = "Apprentice hurls a fireball that travels toward the cursor, exploding on impact and lighting enemies on fire."
        });

        Add(new ActiveAbilityDefinition
        {
            Id = ActiveAbilityId.ApprenticeIceBlast,
            Name = "Ice Blast",
            AllowedClasses = { ClassFamily.Apprentice },
            Cooldown = 8f,
            WindupDuration = 0.5f,
            Color = new Color(0.6f, 0.85f, 1f, 1f),
            CastType = AbilityCastType.Ranged,
            HoldToAim = true,
            Description = "A blast of ice radiates outward from the apprentice, freezing every enemy it touches for 2 seconds."
        });

        Add(new ActiveAbilityDefinition
        {
            Id = ActiveAbilityId.ApprenticeLightning,
            Name = "Lightning Strike",
            AllowedClasses = { ClassFamily.Apprentice },
            Cooldown = 5f,
            WindupDuration = 0.5f,
            HoldToAim = true,
            Color = new Color(1f, 1f, 0.4f, 1f),
            CastType = AbilityCastType.Ranged,
            Description = "Apprentice marks a circle at the cursor; one second later, lightning crashes down for heavy damage."
        });

        Add(new ActiveAbilityDefinition
        {
            Id = ActiveAbilityId.ApprenticeTornado,
            Name = "Tornado",
            AllowedClasses = { ClassFamily.Apprentice },
            Cooldown = 12f,
            WindupDuration = 0.5f,
            HoldToAim = true,
            Color = new Color(0.7f, 0.9f, 1f, 1f),
            CastType = AbilityCastType.Ranged,
            Description = "Apprentice summons a slow-moving tornado that travels to the target, pulling enemies in and shredding them with damage over time."
        });

        // One of three channelled entries, with Hailfire and Lifebloom, and each sets
        // ChannelDuration and LocksCaster together. The "one second" in the description is plain
        // text and will not follow ChannelDuration if the number changes.
        Add(new ActiveAbilityDefinition
        {
            Id = ActiveAbilityId.RangerLineVolley,
            Name = "Rapid Volley",
            AllowedClasses = { ClassFamily.Ranger },
            Cooldown = 8f,
            WindupDuration = 0f,
            ChannelDuration = 1f,
            LocksCaster = true,
            HoldToAim = true,
            Color = new Color(0.45f, 0.95f, 0.5f, 1f),
            CastType = AbilityCastType.Ranged,
            Description = "Ranger plants their feet for one second, rapidly firing arrows in a straight line toward the cursor."
        });

        // ChannelDuration 2 against a cooldown of 12; the description's "two seconds" has to be
        // edited by hand to stay in step.
        Add(new ActiveAbilityDefinition
        {
            Id = ActiveAbilityId.RangerTargetVolley,
            Name = "Hailfire",
            AllowedClasses = { ClassFamily.Ranger },
            Cooldown = 12f,
            WindupDuration = 0f,
            ChannelDuration = 2f,
            LocksCaster = true,
            HoldToAim = true,
            Color = new Color(0.55f, 1f, 0.6f, 1f),
            CastType = AbilityCastType.Ranged,
            Description = "Ranger holds position for two seconds, raining arrows down on the target circle."
        });

        Add(new ActiveAbilityDefinition
        {
            Id = ActiveAbilityId.RangerConeOfArrows,
            Name = "Cone of Arrows",
            AllowedClasses = { ClassFamily.Ranger },
            Cooldown = 6f,
            WindupDuration = 0.25f,
            HoldToAim = true,
            Color = new Color(0.4f, 0.9f, 0.5f, 1f),
            CastType = AbilityCastType.Ranged,
            Description = "Ranger braces, then fires a wide cone of arrows in front of themselves."
        });

        // The longest windup in the catalogue at 0.75; Charge Slash follows at 0.6.
        Add(new ActiveAbilityDefinition
        {
            Id = ActiveAbilityId.RangerHeavyArrow,
            Name = "Heavy Arrow",
            AllowedClasses = { ClassFamily.Ranger },
            Cooldown = 10f,
            WindupDuration = 0.75f,
            HoldToAim = true,
            Color = new Color(0.3f, 0.85f, 0.4f, 1f),
            CastType = AbilityCastType.Ranged,
            Description = "Ranger draws back, then looses a single massive arrow in a line for five times basic damage."
        });

        // HoldToAim false is written out here, as in the three Healer entries after Charge Slash,
        // though it equals the field default.
        Add(new ActiveAbilityDefinition
        {
            Id = ActiveAbilityId.RogueDecoy,
            Name = "Decoy",
            AllowedClasses = { ClassFamily.Rogue },
            Cooldown = 12f,
            WindupDuration = 0f,
            HoldToAim = false,
            Color = new Color(0.7f, 0.4f, 0.85f, 1f),
            CastType = AbilityCastType.Melee,
            Description = "Rogue vanishes and spawns three clones that scatter; clones detonate when destroyed or after two seconds."
        });

        Add(new ActiveAbilityDefinition
        {
            Id = ActiveAbilityId.RogueChargeSlash,
            Name = "Charge Slash",
            AllowedClasses = { ClassFamily.Rogue },
            Cooldown = 8f,
            WindupDuration = 0.6f,
            HoldToAim = true,
            Color = new Color(0.95f, 0.3f, 0.55f, 1f),
            CastType = AbilityCastType.Melee,
            Description = "Rogue holds for a beat-and-a-half, then dashes forward in a thin line, slashing everything in their path."
        });

        // The longest cooldown in the catalogue at 18; the shortest is Lightning Strike at 5.
        Add(new ActiveAbilityDefinition
        {
            Id = ActiveAbilityId.HealerBenediction,
            Name = "Benediction",
            AllowedClasses = { ClassFamily.Healer },
            Cooldown = 18f,
            WindupDuration = 0.4f,
            HoldToAim = false,
            Color = new Color(0.95f, 0.95f, 0.45f, 1f),
            CastType = AbilityCastType.Ranged,
            Description = "Heals every party member, grants a strong speed buff, and gives each a one-hit shield."
        });

        Add(new ActiveAbilityDefinition
        {
            Id = ActiveAbilityId.HealerLifebloom,
            Name = "Lifebloom",
            AllowedClasses = { ClassFamily.Healer },
            Cooldown = 16f,
            WindupDuration = 0f,
            ChannelDuration = 3f,
            LocksCaster = true,
            HoldToAim = false,
            Color = new Color(0.6f, 1f, 0.7f, 1f),
            CastType = AbilityCastType.Ranged,
            Description = "Healer holds position for three seconds, channeling rolling heals to every party member."
        });

        Add(new ActiveAbilityDefinition
        {
            Id = ActiveAbilityId.HealerChampionsBoon,
            Name = "Champion's Boon",
            AllowedClasses = { ClassFamily.Healer },
            Cooldown = 14f,
            WindupDuration = 0.5f,
            HoldToAim = false,
            Color = new Color(1f, 0.85f, 0.3f, 1f),
            CastType = AbilityCastType.Ranged,
            Description = "Pours fury into the ally nearest the cursor: a huge damage shield, 250% move and attack speed for six seconds."
        });
    }

    /// <summary>
    /// Writes through the indexer, so a second definition with an Id already present silently
    /// replaces the first instead of throwing as Dictionary.Add would; the last call wins.
    /// </summary>
    private static void Add(ActiveAbilityDefinition def)
    {
        _abilities[def.Id] = def;
    }

    public static ActiveAbilityDefinition Get(ActiveAbilityId id)
    {
        // Returns null for any id with no registered definition instead of throwing, so callers
        // must check the result before reading its fields.
        return _abilities.TryGetValue(id, out var def) ? def : null;
    }

    public static IEnumerable<ActiveAbilityDefinition> GetAll()
    {
        // Returns the dictionary's live Values view, not a copy; its order is whatever the
        // Dictionary enumerates, which the type does not promise to match the order of the Add
        // calls.
        return _abilities.Values;
    }
}
