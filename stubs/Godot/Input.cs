// Stand-in for the Godot engine: input events, the input map (action to keys and mouse buttons) that
// the host fills, and the Input singleton's action state.
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public enum Key
{
    None = 0,
    Space = 32,
    Key0 = 48, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9,
    A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Escape = 4194305,
    Tab = 4194306,
    Enter = 4194309
}

public enum MouseButton
{
    None,
    Left,
    Right
}

public class InputEvent : Resource
{
    public virtual bool IsPressed() => false;

    public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) =>
        IsPressed() && InputMap.EventIsAction(this, action);

    public bool IsActionReleased(StringName action, bool exactMatch = false) =>
        !IsPressed() && InputMap.EventIsAction(this, action);

    /// <summary>Whether the two events name the same key or button.</summary>
    internal virtual bool Matches(InputEvent other) => false;
}

public class InputEventKey : InputEvent
{
    public Key Keycode { get; set; }
    public bool Pressed { get; set; }

    public override bool IsPressed() => Pressed;

    internal override bool Matches(InputEvent other) => other is InputEventKey key && key.Keycode == Keycode;
}

public class InputEventMouse : InputEvent
{
    public Vector2 Position { get; set; }
}

public class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }

    public override bool IsPressed() => Pressed;

    internal override bool Matches(InputEvent other) => other is InputEventMouseButton button && button.ButtonIndex == ButtonIndex;
}

public class InputEventMouseMotion : InputEventMouse { }

public class InputEventJoypadButton : InputEvent { }

public class InputEventJoypadMotion : InputEvent { }

public static class InputMap
{
    private static readonly Dictionary<string, List<InputEvent>> Actions = new();

    public static void AddAction(StringName action, float deadzone = 0.5f) => Actions[action] = new List<InputEvent>();

    public static void ActionAddEvent(StringName action, InputEvent @event) => Actions[action].Add(@event);

    public static bool EventIsAction(InputEvent @event, StringName action, bool exactMatch = false) =>
        Actions.TryGetValue(action, out var events) && events.Any(e => e.Matches(@event));

    internal static IEnumerable<string> ActionsOf(InputEvent @event) =>
        Actions.Where(a => a.Value.Any(e => e.Matches(@event))).Select(a => a.Key);
}

public static class Input
{
    private static readonly List<InputEvent> Queue = new();
    private static readonly HashSet<string> Pressed = new();
    private static readonly Dictionary<string, ulong> PressedFrame = new();
    private static ulong _frame;

    /// <summary>Feeds an event as if it came from a device; it is handled on the next frame.</summary>
    public static void ParseInputEvent(InputEvent @event) => Queue.Add(@event);

    /// <summary>True in the frame the action was pressed, even when it was released in that frame too.</summary>
    public static bool IsActionJustPressed(StringName action, bool exactMatch = false) =>
        PressedFrame.TryGetValue(action, out var frame) && frame == _frame;

    /// <summary>Key strengths are 0 or 1; a diagonal is clamped to length one.</summary>
    public static Vector2 GetVector(StringName negativeX, StringName positiveX, StringName negativeY, StringName positiveY, float deadzone = -1f)
    {
        var vector = new Vector2(Strength(positiveX) - Strength(negativeX), Strength(positiveY) - Strength(negativeY));
        return vector.Length() > 1f ? vector.Normalized() : vector;
    }

    private static float Strength(StringName action) => Pressed.Contains(action) ? 1f : 0f;

    internal static void Reset()
    {
        Queue.Clear();
        Pressed.Clear();
        PressedFrame.Clear();
    }

    internal static void BeginFrame() => _frame++;

    /// <summary>Hands out the queued events, updating the action state before each is dispatched.</summary>
    internal static IEnumerable<InputEvent> TakeQueuedEvents()
    {
        var events = Queue.ToArray();
        Queue.Clear();
        foreach (var @event in events)
        {
            foreach (var action in InputMap.ActionsOf(@event))
            {
                if (@event.IsPressed())
                {
                    if (Pressed.Add(action)) PressedFrame[action] = _frame;
                }
                else
                {
                    Pressed.Remove(action);
                }
            }
            yield return @event;
        }
    }
}
