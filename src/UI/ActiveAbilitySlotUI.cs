/*
 * Renders one active-ability slot as a box that fills from bottom to top with charge and pulses
 * once ready. _Process polls ActiveAbilityManager for the slot's charge fraction. While charging,
 * it redraws only on a change over 1%; once ready, it advances _glowTime and redraws every frame
 * so the halo, fill and border can animate. _Draw paints the halo, background, fill, border, key
 * label and ability name in that order, each layer over the last. AbilityManager must be set for
 * any charge to show; left null, the slot stays empty and idle.
 */
using Godot;
using AshesOfGrace.Combat;

namespace AshesOfGrace.UI
{
    public partial class ActiveAbilitySlotUI : Control
    {
        public ActiveAbilityManager AbilityManager { get; set; }
        public int SlotIndex { get; set; }
        public string KeyLabel { get; set; } = "?";
        public string AbilityName { get; set; } = "—";
        public Color Color { get; set; } = new Color(1f, 1f, 1f, 1f);
        /// <summary>
        /// Accumulates seconds only while ready, so the pulse phase carries over rather than
        /// resetting when the slot becomes ready again.
        /// </summary>
        private float _glowTime;

        /// <summary>
        /// Not updated while ready, because that branch returns early after redrawing every frame
        /// anyway.
        /// </summary>
        private float _lastChargePercent = -1f;

        public override void _Process(double delta)
        {
            float pct = AbilityManager?.GetChargePercent(SlotIndex) ?? 0f;
            if (pct >= 1.0f) { _glowTime += (float)delta; QueueRedraw(); return; }
            if (Mathf.Abs(pct - _lastChargePercent) > 0.01f) { _lastChargePercent = pct; QueueRedraw(); }
        }

        public override void _Draw()
        {
            Vector2 size = Size;
            float percent = AbilityManager?.GetChargePercent(SlotIndex) ?? 0f;
            bool ready = percent >= 1.0f;

            // Outer glow when ready - 6-pass halo
            if (ready)
            {
                // Maps the sine to 0..1 at 6 radians per second, a cycle of about 1.05 seconds.
                float glow = 0.5f + 0.5f * Mathf.Sin(_glowTime * 6f);
                // Rings go from outermost (g=6, 18 pixels out) to innermost (3 pixels out),
                // outside the control's own rect; alpha is glow*(1-g/6)*0.25, so the outermost
                // ring is fully transparent and the innermost peaks near 0.21.
                for (int g = 6; g >= 1; g--)
                {
                    float fade = g / 6f;
                    float haloOffset = g * 3f;
                    Rect2 haloRect = new Rect2(-haloOffset, -haloOffset, size.X + haloOffset * 2f, size.Y + haloOffset * 2f);
                    DrawRect(haloRect, new Color(Color.R, Color.G, Color.B, glow * (1f - fade) * 0.25f), false, 1.5f);
                }
            }

            // Background
            Rect2 bg = new Rect2(Vector2.Zero, size);
            // When ready, each background channel is lifted by 15% of the slot Color.
            Color bgColor = ready
                ? new Color(0.12f + Color.R * 0.15f, 0.12f + Color.G * 0.15f, 0.16f + Color.B * 0.15f, 0.95f)
                : new Color(0.08f, 0.08f, 0.12f, 0.85f);
            DrawRect(bg, bgColor, true);

            // Charge fill (bottom to top)
            if (percent > 0.01f)
            {
                // Fill grows upward from the bottom edge: with height 64 and percent 0.25 it
                // covers y 48 to 64.
                float fillHeight = size.Y * percent;
                Rect2 fill = new Rect2(0, size.Y - fillHeight, size.X, fillHeight);
                Color fillColor;
                if (ready)
                {
                    // Pulsing bright fill when fully charged
                    float pulse = 0.5f + 0.5f * Mathf.Sin(_glowTime * 6f);
                    // Alpha swings between 0.7 and 0.95 in step with the halo.
                    fillColor = new Color(Color.R, Color.G, Color.B, 0.7f + pulse * 0.25f);
                }
                else
                {
                    fillColor = new Color(Color.R * 0.6f, Color.G * 0.6f, Color.B * 0.6f, 0.6f);
                }
                DrawRect(fill, fillColor, true);
            }

            // Border
            Color borderColor;
            float borderWidth;
            if (ready)
            {
                // Pulsing bright border when fully charged
                float pulse = 0.5f + 0.5f * Mathf.Sin(_glowTime * 6f);
                // Each channel brightens by up to 0.3 and is capped at 1; width swings between 4
                // and 5.5 on the same cycle.
                borderColor = new Color(Mathf.Min(Color.R + pulse * 0.3f, 1f), Mathf.Min(Color.G + pulse * 0.3f, 1f), Mathf.Min(Color.B + pulse * 0.3f, 1f), 1.0f);
                borderWidth = 4f + pulse * 1.5f;
            }
            else
            {
                borderColor = new Color(0.4f, 0.4f, 0.5f, 0.7f);
                borderWidth = 2f;
            }
            DrawRect(bg, borderColor, false, borderWidth);

            // Key label
            Font font = ThemeDB.FallbackFont;
            // Size 28 must match the DrawString call for the centring to hold; the baseline sits
            // at a fixed y of 32.
            Vector2 keySize = font.GetStringSize(KeyLabel, HorizontalAlignment.Center, -1, 28, TextServer.JustificationFlag.Kashida,
                TextServer.Direction.Auto, TextServer.Orientation.Horizontal);
            DrawString(font, new Vector2(size.X / 2f - keySize.X / 2f, 32f), KeyLabel,
                       HorizontalAlignment.Left, -1, 28, new Color(1f, 1f, 1f, ready ? 1f : 0.7f));

            // Ability name (smaller, under the key)
            Vector2 nameSize = font.GetStringSize(AbilityName, HorizontalAlignment.Center, -1, 12, TextServer.JustificationFlag.Kashida,
                TextServer.Direction.Auto, TextServer.Orientation.Horizontal);
            // The name's baseline sits 8 pixels above the bottom edge; both texts drop to 70%
            // alpha until ready.
            DrawString(font, new Vector2(size.X / 2f - nameSize.X / 2f, size.Y - 8f), AbilityName,
                       HorizontalAlignment.Left, -1, 12, new Color(0.8f, 0.8f, 0.85f, ready ? 1f : 0.7f));
        }
    }
}
