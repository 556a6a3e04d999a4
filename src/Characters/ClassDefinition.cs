/*
 * A Godot resource holding one character class's editor-tunable data: stat multipliers, combat and
 * movement values, detection tuning, skills, color and a kit. Passive slot counts are computed
 * from a tier, not stored.
 */
using Godot;
using AshesOfGrace.Combat;

namespace AshesOfGrace.Characters;

[GlobalClass]
public partial class ClassDefinition : Resource
{
    /// <summary>
    /// Every tier starts from these slots, and its enum value is added on top.
    /// </summary>
    public const int BasePassiveSlots = 2;

    [Export] public string ClassName { get; set; } = "Unknown";
    [Export] public ClassTier Tier { get; set; }
    [Export] public ClassFamily Family { get; set; }

    [Export] public float StrengthMultiplier { get; set; } = 1.0f;
    [Export] public float DexterityMultiplier { get; set; } = 1.0f;
    [Export] public float IntelligenceMultiplier { get; set; } = 1.0f;
    [Export] public float BraveryMultiplier { get; set; } = 1.0f;

    [Export] public float BaseHp { get; set; } = 100.0f;
    [Export] public float AttackDamage { get; set; } = 10.0f;
    [Export] public float AttackSpeed { get; set; } = 1.0f;
    [Export] public float MoveSpeed { get; set; } = 180.0f;
    [Export] public float AttackRange { get; set; } = 40.0f;
    [Export] public float AttackKnockback { get; set; } = 100.0f;
    [Export] public float AttackStunDuration { get; set; } = 0.2f;
    [Export] public AttackShape AttackShape { get; set; } = AttackShape.Arc;

    [Export] public float ThreatReactivity { get; set; } = -1.0f;
    [Export] public float DetectionRangeMultiplier { get; set; } = 1.0f;

    [Export] public Godot.Collections.Array<string> SkillPool { get; set; } = new();

    [Export] public Color ClassColor { get; set; } = new(0.2f, 0.9f, 0.4f);

    /// <summary>
    /// Not exported, so unlike the other members it is neither shown in the inspector nor saved
    /// with the resource.
    /// </summary>
    public CharacterKit Kit { get; set; } = new();

    /// <summary>
    /// A tier whose enum value is 1 gives 2 + 1 = 3 slots. Any tier can be passed, not only this
    /// class's own.
    /// </summary>
    public int PassiveSlotsForTier(ClassTier tier) => BasePassiveSlots + (int)tier;

    /// <summary>
    /// Recomputed on each read, so it follows changes to Tier.
    /// </summary>
    public int PassiveSlots => PassiveSlotsForTier(Tier);
}
