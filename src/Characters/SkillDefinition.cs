using Godot;

namespace AshesOfGrace.Characters
{
    /// <summary>
    /// A skill outside the basic-attack rotation. Skills trigger in battle (on attack, on heal,
    /// on a timer, or always) and produce effects on the soldier, an enemy, or allies.
    /// </summary>
    [GlobalClass]
    public partial class SkillDefinition : Resource
    {
        [Export] public string SkillId { get; set; } = "";
        [Export] public string SkillName { get; set; } = "Unknown Skill";
        /// <summary>
        /// An empty list means every class may use the skill, as IsAllowedFor shows.
        /// </summary>
        [Export] public Godot.Collections.Array<ClassFamily> AllowedClasses { get; set; } = new();

        /// <summary>Lowest tier a player must have reached to learn this skill.</summary>
        [Export] public ClassTier MinimumTier { get; set; } = ClassTier.Tier1;

        [Export] public SkillTargeting Targeting { get; set; } = SkillTargeting.NearestEnemy;
        [Export] public SkillEffect Effect { get; set; } = SkillEffect.Damage;
        [Export] public SkillTriggerType Trigger { get; set; } = SkillTriggerType.OnAttack;

        /// <summary>
        /// Which resource the Shield effect emits. One-hit shields fully absorb one qualifying
        /// hit; Damage shields absorb amounts. Ignored when Effect != Shield.
        /// </summary>
        [Export] public ShieldKind ShieldKind { get; set; } = ShieldKind.Damage;

        /// <summary>
        /// Number of attacks needed before this skill emits a shield. Ignored when Effect != Shield.
        /// </summary>
        [Export] public int AttacksToCharge { get; set; } = 5;

        /// <summary>Effect magnitude — damage amount, heal amount, buff multiplier, etc.</summary>
        [Export] public float Value { get; set; } = 20f;
        /// <summary>
        /// Value, Range and Duration are read by the systems that execute the skill; Duration 0 is
        /// the default.
        /// </summary>
        [Export] public float Range { get; set; } = 60f;
        [Export] public float Duration { get; set; } = 0f;

        /// <summary>Tint for visual feedback when the skill fires.</summary>
        [Export] public Color EffectColor { get; set; } = Colors.White;

        /// <summary>
        /// Shown as a multiline editor field in the Godot inspector.
        /// </summary>
        [Export(PropertyHint.MultilineText)]
        public string Description { get; set; } = "";

        /// <summary>
        /// Returns true for any family when AllowedClasses is null or empty; otherwise the family
        /// must be listed.
        /// </summary>
        public bool IsAllowedFor(ClassFamily family)
        {
            if (AllowedClasses == null || AllowedClasses.Count == 0) return true;
            foreach (var f in AllowedClasses)
                if (f == family) return true;
            return false;
        }
    }
}
