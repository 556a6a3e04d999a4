/*
 * Shows the title screen. _Ready fills in two child labels found by node path, and the first key
 * or button press that reaches unhandled input switches to the party builder scene.
 */
using Godot;

namespace AshesOfGrace.Core
{
    /// <summary>
    /// Entry point scene script. Displays a welcome message, then transitions to the
    /// party builder on any input.
    /// </summary>
    public partial class Boot : Control
    {
        private Label _titleLabel;
        private Label _promptLabel;

        public override void _Ready()
        {
            _titleLabel  = GetNode<Label>("TitleLabel");
            _promptLabel = GetNode<Label>("PromptLabel");

            _titleLabel.Text  = "Ashes of Grace";
            _promptLabel.Text = "Press any key to start";

            GD.Print("[Boot] Game loaded. Autoloads active.");
        }

        public override void _UnhandledInput(InputEvent @event)
        {
            // Mouse motion is excluded so that moving the pointer does not start the game, and
            // IsPressed is false for releases, so only a press triggers the change.
            if (@event.IsPressed() && @event is not InputEventMouseMotion)
            {
                GD.Print("[Boot] Opening party builder...");
                _promptLabel.Text = "Loading...";
                GetTree().ChangeSceneToFile("res://scenes/Core/PartyBuilder.tscn");
            }
        }
    }
}
