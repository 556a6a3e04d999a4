/*
 * Tracks the game's current state, which starts at the main menu. Once the node is ready, it runs
 * the whole engine at half speed by setting the global time scale.
 */
using Godot;

namespace AshesOfGrace.Autoload;

public enum GameState
{
    MainMenu,
    Town,
    Run,
    Pause,
    GameOver
}

public partial class GameManager : Node
{
    public const float GameSpeed = 0.5f;

    public GameState CurrentState { get; private set; } = GameState.MainMenu;

    public override void _Ready()
    {
        Engine.TimeScale = GameSpeed;
        GD.Print($"[GameManager] Initialized — state: MainMenu, time scale: {GameSpeed}");
    }

    public void ChangeState(GameState newState)
    {
        // Asking for the current state returns early, so nothing changes and no transition is
        // logged.
        if (newState == CurrentState) return;

        var oldState = CurrentState;
        CurrentState = newState;
        GD.Print($"[GameManager] State: {oldState} → {newState}");
    }
}
