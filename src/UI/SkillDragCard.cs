using Godot;
using AshesOfGrace.Characters;

namespace AshesOfGrace.UI
{
    /// <summary>
    /// A passive skill in the builder palette. Uses Godot's built-in drag-and-drop:
    /// _GetDragData() returns a payload dictionary, Godot shows the preview, and the
    /// receiving PassiveDropSlot's _CanDropData/_DropData handles assignment.
    /// </summary>
    public partial class SkillDragCard : Button
    {
        public SkillDefinition Skill { get; set; }
        public Color CardColor { get; set; } = new Color(1, 1, 1, 1);

        public string CardLabel
        {
            get => Text;
            set => Text = value;
        }

        public override void _Ready()
        {
            // CardColor is read only in _Ready and _GetDragData, so it must be set before the card
            // is added to the tree to style the background.
            CustomMinimumSize = new Vector2(300, 70);
            AddThemeFontSizeOverride("font_size", 36);
            // Card-colored background and border.
            var normal = new StyleBoxFlat
            {
                BgColor = new Color(CardColor.R * 0.4f, CardColor.G * 0.4f, CardColor.B * 0.4f, 1.0f),
                BorderColor = CardColor,
                BorderWidthLeft = 2, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1
            };
            AddThemeStyleboxOverride("normal", normal);
            // The tooltip text is built once here, so a Skill assigned after the card enters the
            // tree is not reflected.
            TooltipText = AbilityTooltip.BuildPassive(Skill);
        }

        public override Variant _GetDragData(Vector2 atPosition)
        {
            // Godot calls this when the player drags this control more than the
            // drag threshold. Returning a payload here is what makes the drag start.
            var preview = new Label { Text = Text };
            preview.AddThemeFontSizeOverride("font_size", 36);
            preview.AddThemeColorOverride("font_color", CardColor);
            SetDragPreview(preview);
            // PassiveDropSlot accepts only payloads whose "kind" is "passive" and reads "skillId"
            // as a string, so both keys must keep these names.
            return new Godot.Collections.Dictionary
            {
                { "kind", "passive" },
                { "skillId", Skill.SkillId },
            };
        }

        /// <summary>
        /// Returning a custom control replaces Godot's default tooltip; forText is the TooltipText
        /// set in _Ready.
        /// </summary>
        public override Control _MakeCustomTooltip(string forText)
        {
            return AbilityTooltip.MakeTooltip(forText);
        }
    }
}
