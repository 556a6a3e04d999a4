/*
 * Draws per-skill charge bars and builds hover tooltip text for passive skills and active
 * abilities. AbilityChargeBar polls its SkillSlots each frame for the slot's charge fraction and
 * queues a redraw only on a meaningful change. Its _Draw then paints the background, the fill,
 * dividers with a current/max count, and a border that thickens once the charge reaches 1.
 * AbilityTooltip holds no state: BuildPassive or BuildActive turns a definition into multi-line
 * text, and BuildPassive falls back to AutoSummary when the skill has no description. MakeTooltip
 * wraps any such string in a styled panel that the caller positions. Slots and SlotIndex must be
 * set before the bar shows anything, and with Slots null it draws an empty bar.
 */
using Godot;
using AshesOfGrace.Characters;

namespace AshesOfGrace.UI
{
    public partial class AbilityChargeBar : Control
    {
        /// <summary>
        /// Source of every charge value; left null, each read falls back to 0 charge and no skill,
        /// so only the background and idle border are drawn.
        /// </summary>
        public SkillSlots Slots { get; set; }
        /// <summary>
        /// Passed unchanged to every SkillSlots call; the bar does no range check of its own.
        /// </summary>
        public int SlotIndex { get; set; }
        /// <summary>
        /// Tints the fill and, once charged, the border; while charging, the fill uses 70% of each
        /// channel at 0.85 alpha.
        /// </summary>
        public Color BarColor { get; set; } = new Color(1f, 1f, 1f, 1f);

        /// <summary>
        /// Starts at -1 so the first _Process differs from any real charge by more than the
        /// threshold and forces an initial redraw.
        /// </summary>
        private float _lastChargePercent = -1f;

        public override void _Ready()
        {
            // Minimum size only; the layout may stretch the bar, and every drawn element is placed
            // from Size.
            CustomMinimumSize = new Vector2(80f, 18f);
        }

        public override void _Process(double delta)
        {
            float pct = Slots?.GetChargePercent(SlotIndex) ?? 0f;
            // Redraws only when the charge moves by more than 1% or reaches or leaves full, so a
            // bar that isn't changing costs no draw calls; smaller steps show up once they
            // accumulate past the threshold, and the ready look shows as soon as it is due.
            if (Mathf.Abs(pct - _lastChargePercent) > 0.01f || (pct >= 1f) != (_lastChargePercent >= 1f))
            {
                _lastChargePercent = pct;
                QueueRedraw();
            }
        }

        public override void _Draw()
        {
            Rect2 bg = new Rect2(Vector2.Zero, Size);
            DrawRect(bg, new Color(0.12f, 0.12f, 0.18f, 0.95f), true);

            // Re-read here rather than taken from _lastChargePercent, so any redraw shows the
            // current charge.
            float pct = Slots?.GetChargePercent(SlotIndex) ?? 0f;
            bool isReady = pct >= 1.0f;

            // Charge at or below 1% draws no fill, so an empty slot shows no sliver.
            if (pct > 0.01f)
            {
                // Fill width is linear in the fraction: with Size.X 80 and pct 0.5 the fill is 40
                // pixels wide.
                float width = Size.X * pct;
                Rect2 barRect = new Rect2(0, 0, width, Size.Y);
                Color c = isReady
                    ? new Color(BarColor.R, BarColor.G, BarColor.B, 1.0f)
                    : new Color(BarColor.R * 0.7f, BarColor.G * 0.7f, BarColor.B * 0.7f, 0.85f);
                DrawRect(barRect, c, true);
            }

            SkillDefinition skill = Slots?.GetSkill(SlotIndex);
            // A skill needing a single attack gets no dividers or counter, since there is nothing
            // to subdivide.
            if (skill != null && skill.AttacksToCharge > 1)
            {
                int attacksMax = skill.AttacksToCharge;
                // Draws AttacksToCharge - 1 dividers at equal fractions; for 4 attacks on an
                // 80-wide bar they sit at x 20, 40 and 60, leaving the ends to the border.
                for (int i = 1; i < attacksMax; i++)
                {
                    float x = Size.X * (i / (float)attacksMax);
                    DrawLine(new Vector2(x, 1), new Vector2(x, Size.Y - 1), new Color(0, 0, 0, 0.6f), 1.0f);
                }

                // Slots is non-null here because skill was read from it.
                int currentCharges = Slots.GetCurrentCharges(SlotIndex);
                string chargeText = $"{currentCharges}/{attacksMax}";
                Font font = ThemeDB.FallbackFont;
                int fontSize = 11;
                // Measured at the same size used for drawing so the text can be right-aligned by
                // hand.
                Vector2 textSize = font.GetStringSize(chargeText,
                    HorizontalAlignment.Right, -1, fontSize,
                    TextServer.JustificationFlag.Kashida,
                    TextServer.Direction.Auto, TextServer.Orientation.Horizontal);
                // Right-aligns with a 4-pixel margin; DrawString takes a baseline, so half the
                // text height is added to centre it vertically, then it is nudged 2 pixels up.
                Vector2 textPos = new Vector2(Size.X - textSize.X - 4, Size.Y / 2f + (textSize.Y / 2f) - 2);
                DrawString(font, textPos, chargeText,
                    HorizontalAlignment.Left, -1, fontSize,
                    new Color(1f, 1f, 1f, 0.95f));
            }

            // The border is drawn last so it sits over the fill and dividers; when ready it takes
            // the full BarColor and doubles in width to 2.
            Color borderColor = isReady
                ? new Color(BarColor.R, BarColor.G, BarColor.B, 1.0f)
                : new Color(0.4f, 0.4f, 0.5f, 0.7f);
            DrawRect(bg, borderColor, false, isReady ? 2f : 1f);
        }
    }

    /// <summary>
    /// Static helper that builds a styled tooltip Label for skill/ active ability hover.
    /// </summary>
    public static class AbilityTooltip
    {
        public const int TitleFontSize = 36;
        /// <summary>
        /// Applied to the tooltip label in MakeTooltip.
        /// </summary>
        public const int BodyFontSize = 28;

        /// <summary>
        /// Builds a PanelContainer holding a label with the supplied text. Caller is
        /// responsible for setting position next to the trigger.
        /// </summary>
        public static Control MakeTooltip(string forText)
        {
            PanelContainer panel = new PanelContainer();
            // A dark, nearly opaque background with a 2-pixel border on all four sides and
            // 16/12-pixel inner margins.
            StyleBoxFlat style = new StyleBoxFlat
            {
                BgColor = new Color(0.08f, 0.08f, 0.14f, 0.97f),
                BorderColor = new Color(0.55f, 0.6f, 0.75f, 1.0f),
                BorderWidthLeft = 2, BorderWidthTop = 2, BorderWidthRight = 2, BorderWidthBottom = 2,
            };
            style.ContentMarginLeft = 16f; style.ContentMarginRight = 16f;
            style.ContentMarginTop = 12f; style.ContentMarginBottom = 12f;
            // Overriding the "panel" stylebox restyles this one panel without touching the shared
            // theme.
            panel.AddThemeStyleboxOverride("panel", style);
            // Word autowrap with a 620-pixel minimum width makes long descriptions wrap onto lines
            // at least that wide.
            Label lbl = new Label
            {
                Text = forText,
                AutowrapMode = TextServer.AutowrapMode.Word,
                CustomMinimumSize = new Vector2(620f, 0f)
            };
            lbl.AddThemeFontSizeOverride("font_size", BodyFontSize);
            lbl.AddThemeColorOverride("font_color", new Color(0.95f, 0.95f, 1.0f, 1.0f));
            panel.AddChild(lbl);
            return panel;
        }

        /// <summary>
        /// Builds lines for name, class restriction, trigger, a blank line, then the description or
        /// an AutoSummary; a null skill yields an empty string.
        /// </summary>
        public static string BuildPassive(SkillDefinition skill)
        {
            if (skill == null) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(skill.SkillName).Append('\n');
            // A null or empty class list means no restriction and prints "Universal"; otherwise
            // names are joined with " / ", so two classes give "Class: A / B".
            if (skill.AllowedClasses == null || skill.AllowedClasses.Count == 0) sb.Append("Universal\n");
            else
            {
                sb.Append("Class: ");
                for (int i = 0; i < skill.AllowedClasses.Count; i++)
                {
                    if (i > 0) sb.Append(" / ");
                    sb.Append(skill.AllowedClasses[i].ToString());
                }
                sb.Append('\n');
            }
            sb.Append("Trigger: ");
            // AttacksToCharge serves as the count of attacks, heals or seconds depending on
            // Trigger; a trigger type not listed adds nothing after "Trigger: ".
            switch (skill.Trigger)
            {
                case SkillTriggerType.OnAttack: sb.Append($"every {skill.AttacksToCharge} attacks"); break;
                case SkillTriggerType.OnHeal: sb.Append($"every {skill.AttacksToCharge} heals"); break;
                case SkillTriggerType.OnTimer: sb.Append($"every {skill.AttacksToCharge}s"); break;
                case SkillTriggerType.Always: sb.Append("always on"); break;
            }
            sb.Append('\n');
            // An authored Description takes precedence; only a null or empty one falls back to the
            // generated summary.
            if (!string.IsNullOrEmpty(skill.Description)) sb.Append('\n').Append(skill.Description);
            else sb.Append('\n').Append(AutoSummary(skill));
            return sb.ToString();
        }

        /// <summary>
        /// Same layout as BuildPassive, with a timing line in place of the trigger; no summary is
        /// generated when the description is empty.
        /// </summary>
        public static string BuildActive(AshesOfGrace.Combat.ActiveAbilityDefinition def)
        {
            if (def == null) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(def.Name).Append('\n');
            if (def.AllowedClasses == null || def.AllowedClasses.Count == 0) sb.Append("Universal\n");
            else
            {
                sb.Append("Class: ");
                bool first = true;
                foreach (ClassFamily f in def.AllowedClasses) { if (!first) sb.Append(" / "); sb.Append(f.ToString()); first = false; }
                sb.Append('\n');
            }
            // Cooldown shows at most one decimal, so 2.0 prints "2" and 1.5 prints "1.5"; windup
            // and channel appear only when positive, with up to two decimals.
            sb.Append($"Cooldown: {def.Cooldown:0.#}s");
            if (def.WindupDuration > 0f) sb.Append($"   Windup: {def.WindupDuration:0.##}s");
            if (def.ChannelDuration > 0f) sb.Append($"   Channel: {def.ChannelDuration:0.##}s");
            sb.Append('\n');
            if (!string.IsNullOrEmpty(def.Description)) sb.Append('\n').Append(def.Description);
            return sb.ToString();
        }

        /// <summary>
        /// Generates fallback text from Effect, formatting Value, Range and Duration per effect; an
        /// effect with no case prints its enum name.
        /// </summary>
        private static string AutoSummary(SkillDefinition sk)
        {
            switch (sk.Effect)
            {
                case SkillEffect.Damage: return $"Deals {sk.Value:0} damage to a target in range {sk.Range:0}.";
                case SkillEffect.Heal: return $"Heals {sk.Value:0} to an ally in range {sk.Range:0}.";
                case SkillEffect.Shield: return $"Grants a shield absorbing {sk.Value:0} damage for {sk.Duration:0.#}s.";
                case SkillEffect.SpeedBuff: return $"Grants a {sk.Value:0.##}× move speed buff for {sk.Duration:0.#}s.";
                case SkillEffect.DamageBuff: return $"Grants a {sk.Value:0.##}× damage buff for {sk.Duration:0.#}s.";
                case SkillEffect.AoeBurst: return $"Spawns a {sk.Range:0}-radius burst dealing {sk.Value:0} damage.";
                case SkillEffect.SpawnShieldWall: return $"Spawns a directional shield wall with {sk.Value:0} HP for {sk.Duration:0.#}s.";
                case SkillEffect.StackBarrier: return "Adds one stack to a barrier that absorbs the next hit.";
                case SkillEffect.RegisterGuardian: return "Nearby allies redirect 1/3 of incoming damage to this member.";
                case SkillEffect.BuffNextAttackCrit: return "Your next basic attack deals double damage.";
                case SkillEffect.BuffNextAttackBleed: return "Your next basic attack applies a damage-over-time bleed.";
                case SkillEffect.KiteHop: return $"Hop away from the nearest enemy and gain a {sk.Value:0.##}× attack speed buff for {sk.Duration:0.#}s.";
                case SkillEffect.EnableBasicAttackPierce: return $"Basic attacks pierce up to {sk.Value:0} enemies.";
                case SkillEffect.EnableBasicAttackSlow: return "Basic attacks slow enemies by 25%.";
                case SkillEffect.EnableShadowStep: return "After every basic attack, become intangible briefly with a speed boost.";
                // Value is read as a fraction here: 0.15 prints "15% chance".
                case SkillEffect.EnableDodgeChance: return $"{sk.Value * 100f:0}% chance to fully dodge incoming damage.";
                case SkillEffect.EnableStoneSkin: return "Take half damage, half knockback, and half stun duration.";
                case SkillEffect.EnableFireAttacks: return "Basic attacks apply a burning damage-over-time effect.";
                case SkillEffect.EnableIceAttacks: return "Basic attacks apply a brief freeze.";
                case SkillEffect.EnableBasicAttackCdr: return "Basic attacks reduce your active ability cooldowns by 0.5s.";
                case SkillEffect.EnableHealerRevive: return "Can revive downed allies (channels for 3 seconds at half move speed).";
                default: return sk.Effect.ToString();
            }
        }
    }
}
