// Stand-in for the Godot engine's player: the project settings that project.godot would hold, the
// autoloads, the input map and the main scene.
using System;
using AshesOfGrace.Autoload;
using Godot;

namespace GodotHost;

public static class ProjectSettings
{
    public const string MainScene = "res://scenes/Core/Boot.tscn";

    /// <summary>Added under /root in this order, before the main scene.</summary>
    public static readonly (string Name, Func<Node> Create)[] Autoloads =
    {
        ("GameManager", () => new GameManager()),
        ("InputManager", () => new InputManager()),
        ("EventBus", () => new EventBus()),
    };

    /// <summary>The keys and buttons the HUD and the party builder name.</summary>
    public static void FillInputMap()
    {
        AddKey("move_left", Key.A);
        AddKey("move_right", Key.D);
        AddKey("move_up", Key.W);
        AddKey("move_down", Key.S);
        AddKey("dodge", Key.Space);
        InputMap.AddAction("basic_attack");
        InputMap.ActionAddEvent("basic_attack", new InputEventMouseButton { ButtonIndex = MouseButton.Left });
        AddKey("ability_1", Key.Q);
        AddKey("ability_2", Key.E);
        AddKey("ability_3", Key.R);
        AddKey("ability_4", Key.F);
    }

    private static void AddKey(string action, Key key)
    {
        InputMap.AddAction(action);
        InputMap.ActionAddEvent(action, new InputEventKey { Keycode = key });
    }
}
