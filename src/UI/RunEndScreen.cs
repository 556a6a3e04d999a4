/*
 * Builds a results overlay in code. Show creates a full-screen dark panel holding a centred column
 * with a success or failure title in its own colour, four stat lines and a continue prompt. Input
 * is ignored until Show has created the panel, and after that any key or button press returns to
 * the boot scene.
 */
using AshesOfGrace.Core;
using Godot;

namespace AshesOfGrace.UI
{
    public partial class RunEndScreen : CanvasLayer
    {
        private Panel _panel;

        public void Show(bool success, int gold, int gems, int roomsCleared, int floorReached)
        {
            _panel = new Panel();
            StyleBoxFlat style = new StyleBoxFlat();
            style.BgColor = new Color(0.05f, 0.05f, 0.08f, 0.92f);
            _panel.AddThemeStyleboxOverride("panel", style);
            // FullRect anchors stretch the panel over the whole viewport, so its background at
            // 0.92 alpha dims everything behind it.
            _panel.AnchorsPreset = (int)Control.LayoutPreset.FullRect;
            AddChild(_panel);

            VBoxContainer vbox = new VBoxContainer();
            // With all anchors at the centre, a position of minus half the 300 by 240 minimum
            // size, which is (-150, -120), puts the middle of the box at the centre of the screen.
            vbox.AnchorsPreset = (int)Control.LayoutPreset.Center;
            vbox.Position = new Vector2(-150, -120);
            vbox.CustomMinimumSize = new Vector2(300, 240);
            _panel.AddChild(vbox);

            Label title = new Label();
            title.Text = success ? "RUN COMPLETE" : "RUN FAILED";
            title.HorizontalAlignment = HorizontalAlignment.Center;
            title.AddThemeFontSizeOverride("font_size", 28);
            title.AddThemeColorOverride("font_color", success
                ? new Color(0.3f, 1f, 0.5f, 1f)
                : new Color(1f, 0.3f, 0.3f, 1f));
            vbox.AddChild(title);

            vbox.AddChild(new HSeparator());

            AddLine(vbox, $"Floor Reached: {floorReached}");
            AddLine(vbox, $"Rooms Cleared: {roomsCleared}");
            AddLine(vbox, $"Gold Remaining: {gold}");
            // Only the gems line passes a colour to AddLine, so it is light blue, and the other
            // lines keep the theme's font colour.
            AddLine(vbox, $"Gems Earned: {gems}", new Color(0.5f, 0.8f, 1f, 1f));

            vbox.AddChild(new HSeparator());

            Label prompt = new Label();
            prompt.Text = "Press any key to continue";
            prompt.HorizontalAlignment = HorizontalAlignment.Center;
            prompt.AddThemeFontSizeOverride("font_size", 14);
            prompt.AddThemeColorOverride("font_color", new Color(0.6f, 0.6f, 0.6f, 1f));
            vbox.AddChild(prompt);
        }

        public override void _UnhandledInput(InputEvent @event)
        {
            // _panel stays null until Show runs, so presses made before the results appear cannot
            // skip them.
            if (_panel == null) return;
            if (@event.IsPressed() && @event is not InputEventMouseMotion)
            {
                GetTree().ChangeSceneToFile("res://scenes/Core/Boot.tscn");
            }
        }

        private void AddLine(VBoxContainer parent, string text, Color? color = null)
        {
            Label label = new Label();
            label.Text = text;
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.AddThemeFontSizeOverride("font_size", 16);
            if (color.HasValue)
                label.AddThemeColorOverride("font_color", color.Value);
            parent.AddChild(label);
        }
    }
}
