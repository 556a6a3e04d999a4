using System;
using System.Collections.Generic;
using System.Linq;
using AshesOfGrace.Characters;
using AshesOfGrace.Combat;
using AshesOfGrace.Core;
using AshesOfGrace.World;
using Godot;
using GodotHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AshesOfGrace.Tests;

/// <summary>Starts the game through the host and finds its parts as a player would meet them.</summary>
public static class Play
{
    /// <summary>
    /// A run opened from the scene the party builder opens, with whatever PartySetup holds, after its
    /// first frame.
    /// </summary>
    public static Game StartRun()
    {
        var game = Game.Start();
        game.Tree.ChangeSceneToFile(Scenes.RunScene);
        game.Step(2);
        return game;
    }

    /// <summary>A run with the default party, after PartySetup.Reset.</summary>
    public static Game StartDefaultRun()
    {
        PartySetup.Reset();
        return StartRun();
    }

    /// <summary>A run with a party of these classes, their starter passives and no hotkeys.</summary>
    public static Game StartRun(params ClassFamily[] classes)
    {
        PartySetup.Reset();
        PartySetup.IsConfigured = true;
        foreach (var family in classes)
        {
            PartySetup.Members.Add(new PartySetup.MemberSetup
            {
                DisplayName = family.ToString(),
                ClassFamily = family,
                PassiveIds = ClassDatabase.GetClass(family).Kit.StarterPassiveIds.ToList(),
            });
        }
        return StartRun();
    }

    public static IEnumerable<T> All<T>(Node root) where T : Node =>
        root.GetChildren().SelectMany(child => All<T>(child).Prepend(child as T)).Where(n => n != null);

    public static Node Scene(this Game game) => game.Tree.CurrentScene;
    public static RunManager RunManager(this Game game) => game.Scene().GetNode<RunManager>("RunManager");
    public static Commander Commander(this Game game) => (Commander)game.Tree.GetFirstNodeInGroup("commander");
    public static HealthComponent Health(this Node node) => node.GetNode<HealthComponent>("HealthComponent");
    public static FloorGenerator Floor(this Game game) => All<FloorGenerator>(game.Scene()).Single();
    public static ActiveAbilityManager Abilities(this Game game) => game.Scene().GetNode<ActiveAbilityManager>("ActiveAbilityManager");
    public static List<PartyMember> Members(this Game game) => All<PartyMember>(game.Scene()).ToList();
    public static PartyMember Member(this Game game, ClassFamily family) => game.Members().Single(m => m.AssignedClass.Family == family);
    public static List<string> Labels(this Game game) => All<Label>(game.Scene()).Select(l => l.Text).ToList();

    /// <summary>An enemy from the host's enemy scene, placed as the rooms place theirs.</summary>
    public static Enemy Spawn(this Game game, EnemyType type, Vector2 at)
    {
        var enemy = GD.Load<PackedScene>(Scenes.Enemy).Instantiate<Enemy>();
        enemy.Type = type;
        enemy.Position = at;
        game.Scene().AddChild(enemy);
        return enemy;
    }

    /// <summary>Puts the commander, and the party around it, at a spot of the floor.</summary>
    public static void Place(this Game game, Vector2 at, bool withParty = true)
    {
        game.Commander().GlobalPosition = at;
        if (!withParty) return;
        var members = game.Members();
        for (int i = 0; i < members.Count; i++)
            members[i].GlobalPosition = at + new Vector2(Mathf.Cos(i * Mathf.Tau / members.Count), Mathf.Sin(i * Mathf.Tau / members.Count)) * 30f;
    }

    /// <summary>The middle of the floor's first room of the type: the treasure room has no enemies.</summary>
    public static Vector2 RoomCentre(this Game game, RoomType type) => game.Floor().Rooms.First(r => r.RoomType == type).GlobalPosition;

    public static void KillEnemies(this Game game, Func<Enemy, bool> which = null)
    {
        foreach (var enemy in All<Enemy>(game.Tree.Root).Where(e => which == null || which(e)).ToList())
            enemy.Health().TakeDamage(100000f);
    }

    /// <summary>Runs frames until the condition holds; false when it never did.</summary>
    public static bool StepUntil(this Game game, Func<bool> condition, int maxFrames = 1200)
    {
        for (int i = 0; i < maxFrames; i++)
        {
            if (condition()) return true;
            game.Step();
        }
        return condition();
    }
}
