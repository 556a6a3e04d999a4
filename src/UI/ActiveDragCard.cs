/*
 * A button card for one active ability that the player can drag. In _Ready it sizes itself, builds
 * a style from CardColor and fills its tooltip from Ability, so both must be set before the node
 * enters the tree. Starting a drag shows a label preview in the card colour. It also hands Godot a
 * dictionary payload tagged "active" that carries the ability id.
 */
using Godot;
using AshesOfGrace.Combat;

namespace AshesOfGrace.UI
{
    public partial class ActiveDragCard : Button
    {
        public ActiveAbilityDefinition Ability { get; set; }
        public Color CardColor { get; set; } = new Color(1, 1, 1, 1);

        public string CardLabel
        {
            get => Text;
            set => Text = value;
        }

        public override void _Ready()
        {
            CustomMinimumSize = new Vector2(300, 70);
            AddThemeFontSizeOverride("font_size", 36);
            // The fill is CardColor at 40% brightness with full alpha; for example (1, 0.5, 0)
            // gives (0.4, 0.2, 0). Changing CardColor later does not restyle the card.
            var normal = new StyleBoxFlat
            {
                BgColor = new Color(CardColor.R * 0.4f, CardColor.G * 0.4f, CardColor.B * 0.4f, 1.0f),
                BorderColor = CardColor,
                BorderWidthLeft = 2, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1
            };
            AddThemeStyleboxOverride("normal", normal);
            TooltipText = AbilityTooltip.BuildActive(Ability);
        }

        public override Variant _GetDragData(Vector2 atPosition)
        {
            var preview = new Label { Text = Text };
            preview.AddThemeFontSizeOverride("font_size", 36);
            preview.AddThemeColorOverride("font_color", CardColor);
            SetDragPreview(preview);
            // The enum id is stored as an int so it fits the Variant dictionary; the "active" kind
            // makes PassiveDropSlot reject this payload.
            return new Godot.Collections.Dictionary
            {
                { "kind", "active" },
                { "abilityId", (int)Ability.Id },
            };
        }

        public override Control _MakeCustomTooltip(string forText)
        {
            return AbilityTooltip.MakeTooltip(forText);
        }
    }
}
