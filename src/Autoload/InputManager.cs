/*
 * Reads the movement vector from the four move actions every frame. It also records whether the
 * latest input came from a gamepad or from keyboard and mouse. Aim direction is only stored here,
 * for other code to set.
 */
using Godot;

namespace AshesOfGrace.Autoload;

public partial class InputManager : Node
{
    public Vector2 MoveDirection { get; private set; }
    public Vector2 AimDirection { get; set; } = Vector2.Right;
    public bool UsingGamepad { get; private set; }

    public override void _Process(double delta)
    {
        MoveDirection = Input.GetVector("move_left", "move_right", "move_up", "move_down");
    }

    public override void _Input(InputEvent @event)
    {
        // Other event types, such as touch, leave the flag as it was.
        if (@event is InputEventJoypadButton or InputEventJoypadMotion)
            UsingGamepad = true;
        else if (@event is InputEventKey or InputEventMouseMotion or InputEventMouseButton)
            UsingGamepad = false;
    }
}
