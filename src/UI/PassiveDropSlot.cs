/*
 * Shows and edits one passive slot, identified by OwnerFamily and SlotIndex, in a PartyBuilder. A
 * drop is accepted only for a dictionary tagged "passive" whose skillId resolves in ClassDatabase
 * and is allowed for the family. Accepted drops are then passed to the builder for assignment. A
 * right-click asks the builder to clear the slot. The slot keeps no state of its own: each frame
 * it redraws from the builder's current assignment, so a null Builder always shows the empty
 * placeholder.
 */
using Godot;
using AshesOfGrace.Characters;

namespace AshesOfGrace.UI
{
    /// <summary>
    /// A passive-skill drop slot. Drag-and-drop uses Godot's native
    /// system (_CanDropData/_DropData). Right-click clears the slot.
    /// </summary>
    public partial class PassiveDropSlot : Control
    {
        public ClassFamily OwnerFamily { get; set; }
        public int SlotIndex { get; set; }
        public PartyBuilder Builder { get; set; }

        public override void _Ready()
        {
            // Stop lets this control receive the mouse events that GuiInput and drag-and-drop rely
            // on.
            MouseFilter = MouseFilterEnum.Stop;
            GuiInput += OnGuiInput;
        }

        private void OnGuiInput(InputEvent ev)
        {
            if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Right)
            {
                Builder?.ClearPassive(OwnerFamily, SlotIndex);
                QueueRedraw();
            }
        }

        public override bool _CanDropData(Vector2 atPosition, Variant data)
        {
            if (data.VariantType != Variant.Type.Dictionary) return false;
            var dict = data.AsGodotDictionary();
            if (!dict.TryGetValue("kind", out Variant kind)) return false;
            // Each early return rejects a malformed or foreign payload; for example, an
            // ActiveDragCard payload fails here on its "active" kind.
            if (kind.AsString() != "passive") return false;
            if (!dict.TryGetValue("skillId", out Variant id)) return false;
            var skill = ClassDatabase.GetSkill(id.AsString());
            return skill != null && skill.IsAllowedFor(OwnerFamily);
        }

        public override void _DropData(Vector2 atPosition, Variant data)
        {
            // No checks are repeated here because _CanDropData already passed; whether assignment
            // succeeds is up to the builder, and the redraw shows its result.
            var skillId = data.AsGodotDictionary()["skillId"].AsString();
            Builder?.TryAssignPassive(OwnerFamily, SlotIndex, skillId);
            QueueRedraw();
        }

        public override void _Process(double delta)
        {
            QueueRedraw(); // keeps the slot in step with the builder's current assignment
        }

        public override void _Draw()
        {
            var rect = new Rect2(Vector2.Zero, Size);
            DrawRect(rect, new Color(0.1f, 0.1f, 0.15f, 1.0f));

            string currentSkillId = Builder?.GetPassive(OwnerFamily, SlotIndex);
            // An empty slot draws an outline and a one-based label, so SlotIndex 0 reads "Passive
            // 1".
            if (string.IsNullOrEmpty(currentSkillId))
            {
                DrawRect(rect, new Color(0.5f, 0.5f, 0.55f, 0.8f), false, 1.0f);
                DrawString(ThemeDB.FallbackFont, new Vector2(16, Size.Y / 2 + 12),
                    $"Passive {SlotIndex + 1}", HorizontalAlignment.Left, -1, 33,
                    new Color(0.55f, 0.55f, 0.65f, 1.0f));
                return;
            }

            var skill = ClassDatabase.GetSkill(currentSkillId);
            // An id the database cannot resolve leaves only the dark background.
            if (skill == null) return;
            var c = skill.EffectColor;
            // The fill is the skill's colour at 35% brightness, under a 2-pixel border in the full
            // colour.
            DrawRect(rect, new Color(c.R * 0.35f, c.G * 0.35f, c.B * 0.35f, 1.0f));
            DrawRect(rect, c, false, 2.0f);
            DrawString(ThemeDB.FallbackFont, new Vector2(16, Size.Y / 2 + 12), skill.SkillName,
                HorizontalAlignment.Left, -1, 33, Colors.White);
        }
    }
}
