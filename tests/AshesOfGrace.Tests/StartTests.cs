/*
 * Checks start-up and the first scene: the autoloads in order before Boot, the time scale, and
 * Boot's two labels. It also checks that only a key press leaves Boot and that GameManager logs a
 * state change just once.
 */
using System;
using System.IO;
using System.Linq;
using AshesOfGrace.Autoload;
using AshesOfGrace.Core;
using AshesOfGrace.UI;
using Godot;
using GodotHost;
using Xunit;

namespace AshesOfGrace.Tests;

public class StartTests
{
    [Fact]
    public void StartEntersTheGameLoadsTheAutoloadsAndShowsBoot()
    {
        using var game = Game.Start();

        Assert.True(Game.EntryAnsweredTrue);
        var root = game.Tree.Root;
        // The three autoloads sit under the root before Boot, in this order.
        Assert.Equal(new[] { "GameManager", "InputManager", "EventBus", "Boot" }, root.GetChildren().Select(n => (string)n.Name));
        Assert.IsType<GameManager>(root.GetNode<Node>("/root/GameManager"));
        Assert.IsType<InputManager>(root.GetNode<Node>("/root/InputManager"));
        Assert.IsType<EventBus>(root.GetNode<Node>("/root/EventBus"));
        Assert.Equal(0.5, Engine.TimeScale);
        Assert.IsType<Boot>(game.Scene());
        Assert.Equal(new[] { "Ashes of Grace", "Press any key to start" }, game.Labels());
    }

    [Fact]
    public void BootOpensThePartyBuilderOnAKeyButNotOnMouseMotion()
    {
        using var game = Game.Start();

        game.Mouse(300, 200);
        Assert.IsType<Boot>(game.Scene());

        game.Key("Space");
        Assert.IsType<PartyBuilder>(game.Scene());
    }

    [Fact]
    public void ChangeStateChangesAndLogsTheStateAndIgnoresARepeat()
    {
        using var game = Game.Start();
        var manager = game.Tree.Root.GetNode<GameManager>("GameManager");
        var output = new StringWriter();
        var console = Console.Out;
        // Console output is captured so the log line can be compared; the finally block restores
        // it even when ChangeState throws.
        Console.SetOut(output);
        try
        {
            manager.ChangeState(GameState.Run);
            // The repeated call writes nothing, so exactly one line, starting from MainMenu, is
            // expected.
            manager.ChangeState(GameState.Run);
        }
        finally
        {
            Console.SetOut(console);
        }

        Assert.Equal(GameState.Run, manager.CurrentState);
        Assert.Equal("[GameManager] State: MainMenu → Run" + Environment.NewLine, output.ToString());
    }
}
