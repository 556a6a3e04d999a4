/*
 * Static events carry dodge successes to any subscribers; firing one with no subscriber attached
 * does nothing.
 */
using Godot;

namespace AshesOfGrace.Autoload;

public partial class EventBus : Node
{
    public delegate void DodgeSuccessHandler();

    public static event DodgeSuccessHandler? DodgeSuccess;

    public static void FireDodgeSuccess() => DodgeSuccess?.Invoke();
}
