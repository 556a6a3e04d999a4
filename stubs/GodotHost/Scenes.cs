// Stand-in for the Godot engine's player: the game's scenes, registered by their res:// paths as the
// node trees the scripts expect. The art is placeholder: a plain square where a Polygon2D is needed.
using AshesOfGrace.Characters;
using AshesOfGrace.Combat;
using AshesOfGrace.Core;
using AshesOfGrace.UI;
using AshesOfGrace.World;
using Godot;

namespace GodotHost;

public static class Scenes
{
    public const string Boot = "res://scenes/Core/Boot.tscn";
    public const string PartyBuilder = "res://scenes/Core/PartyBuilder.tscn";
    public const string RunScene = "res://scenes/World/RunScene.tscn";
    public const string Commander = "res://scenes/Combat/Commander.tscn";
    public const string PartyMember = "res://scenes/Characters/PartyMember.tscn";
    public const string Enemy = "res://scenes/Combat/Enemy.tscn";

    public static void Register()
    {
        ResourceLoader.Register(Boot, BuildBoot);
        ResourceLoader.Register(PartyBuilder, () => new PartyBuilder { Name = "PartyBuilder" });
        ResourceLoader.Register(RunScene, BuildRunScene);
        ResourceLoader.Register(Commander, BuildCommander);
        ResourceLoader.Register(PartyMember, BuildPartyMember);
        ResourceLoader.Register(Enemy, BuildEnemy);
    }

    private static Node BuildBoot()
    {
        var boot = new Boot { Name = "Boot" };
        boot.AddChild(new Label { Name = "TitleLabel" });
        boot.AddChild(new Label { Name = "PromptLabel" });
        return boot;
    }

    private static Node BuildRunScene()
    {
        var run = new RunScene
        {
            Name = "RunScene",
            PartyMemberScene = GD.Load<PackedScene>(PartyMember),
            EnemyScene = GD.Load<PackedScene>(Enemy),
        };
        run.AddChild(new RunManager { Name = "RunManager" });
        return run;
    }

    private static Node BuildCommander()
    {
        var commander = new Commander { Name = "Commander", CollisionLayer = 1, CollisionMask = 2 };
        commander.AddToGroup("commander");
        commander.AddChild(new HealthComponent { Name = "HealthComponent" });
        commander.AddChild(Circle(10f));
        commander.AddChild(new Camera2D { Name = "Camera2D" });
        return commander;
    }

    private static Node BuildPartyMember()
    {
        var member = new PartyMember { Name = "PartyMember", CollisionLayer = 1, CollisionMask = 6 };
        member.AddToGroup("party");
        member.AddChild(new HealthComponent { Name = "HealthComponent" });
        member.AddChild(new SkillSlots { Name = "SkillSlots" });
        member.AddChild(Square(7f));
        member.AddChild(Circle(8f));
        return member;
    }

    private static Node BuildEnemy()
    {
        var enemy = new Enemy { Name = "Enemy", CollisionLayer = 4, CollisionMask = 2 };
        enemy.AddToGroup("enemies");
        // The hitbox reaches a little past the body, so a charger stopped beside its target touches it.
        var hitbox = new HitboxComponent { Name = "HitboxComponent", CollisionLayer = 0, CollisionMask = 1 };
        hitbox.AddChild(Circle(14f));
        enemy.AddChild(hitbox);
        enemy.AddChild(new HealthComponent { Name = "HealthComponent" });
        enemy.AddChild(Square(8f));
        enemy.AddChild(Circle(10f));
        return enemy;
    }

    private static CollisionShape2D Circle(float radius) =>
        new() { Name = "CollisionShape2D", Shape = new CircleShape2D { Radius = radius } };

    private static Polygon2D Square(float half) => new()
    {
        Name = "Polygon2D",
        Polygon = new[] { new Vector2(-half, -half), new Vector2(half, -half), new Vector2(half, half), new Vector2(-half, half) },
    };
}
