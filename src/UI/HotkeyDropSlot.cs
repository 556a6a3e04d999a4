/*
 * A drawn hotkey slot in the loadout UI that reads and writes its assignment through Builder
 * rather than storing it. A dropped dictionary tagged as an active ability calls TryAssignHotkey,
 * a right-click calls ClearHotkey, and every frame _Draw asks GetHotkey which ability to show.
 * When Builder is null, input does nothing and the slot draws as empty.
 */
using AshesOfGrace.Combat;
using Godot;

namespace AshesOfGrace.UI
{
    /// <summary>
    /// Fixed-slot drop target for the loadout UI. Accepts drops tagged
    /// {"kind": "active", "abilityId": N}. Right-click clears the slot.
    /// Label is for display only.
    /// </summary>
    public partial class HotkeyDropSlot : Control
    {
        public string Label { get; set; } = "";
        public int    SlotIndex { get; set; }
        public PartyBuilder? Builder { get; set; }

        public override void _Ready()
        {
            // Stop makes the control take mouse events itself, so GuiInput receives the
            // right-click and the control can act as a drop target.
            MouseFilter = MouseFilterEnum.Stop;
            GuiInput += OnGuiInput;
        }

        private void OnGuiInput(InputEvent ev)
        {
            if (ev is InputEventMouseButton mb
                && mb.Pressed
                && mb.ButtonIndex == MouseButton.Right)
            {
                Builder?.ClearHotkey(SlotIndex);
                QueueRedraw();
            }
        }

        public override bool _CanDropData(Vector2 atPosition, Variant data)
        {
            // Payloads that are not dictionaries are rejected before AsGodotDictionary is called,
            // and any kind other than "active" is refused, so other drag sources cannot land here.
            if (data.VariantType != Variant.Type.Dictionary) return false;
            Godot.Collections.Dictionary dict = data.AsGodotDictionary();
            if (!dict.TryGetValue("kind", out Variant kindV)) return false;
            return kindV.AsString() == "active";
        }

        public override void _DropData(Vector2 atPosition, Variant data)
        {
            Godot.Collections.Dictionary dict = data.AsGodotDictionary();
            // The integer is cast straight to the enum, and whether the assignment is accepted is
            // left to TryAssignHotkey.
            ActiveAbilityId id = (ActiveAbilityId)dict["abilityId"].AsInt32();
            Builder?.TryAssignHotkey(SlotIndex, id);
            QueueRedraw();
        }

        /// <summary>
        /// Redrawing every frame keeps the display in step with hotkey changes made elsewhere
        /// through Builder.
        /// </summary>
        public override void _Process(double delta) => QueueRedraw();

        public override void _Draw()
        {
            Rect2 r = new Rect2(Vector2.Zero, Size);
            DrawRect(r, new Color(0.10f, 0.10f, 0.18f, 1f));
            DrawRect(r, new Color(0.5f, 0.5f, 0.6f, 0.9f), false, 2f);
            DrawString(
                ThemeDB.FallbackFont,
                new Vector2(16, 54),
                Label,
                HorizontalAlignment.Left,
                -1,
                48,
                new Color(1, 1, 1, 0.9f));

            // A null Builder makes id null, so the slot shows "(empty)".
            ActiveAbilityId? id = Builder?.GetHotkey(SlotIndex);
            if (id.HasValue == false)
            {
                DrawString(
                    ThemeDB.FallbackFont,
                    new Vector2(16, Size.Y - 16),
                    "(empty)",
                    HorizontalAlignment.Left,
                    -1,
                    33,
                    new Color(0.55f, 0.55f, 0.65f, 1f));
            }
            else
            {
                ActiveAbilityDefinition? def = ActiveAbilityDatabase.Get(id.Value);
                // When the database has no definition, drawing stops after the label, and the slot
                // shows no ability name.
                if (def == null) return;
                DrawRect(r, def.Color, false, 2f);
                DrawString(
                    ThemeDB.FallbackFont,
                    new Vector2(16, Size.Y - 16),
                    def.Name,
                    HorizontalAlignment.Left,
                    -1,
                    36,
                    def.Color);
            }
        }
    }
}
