/*
 * Plays whole runs through the host and reads the results as a player would meet them. It covers
 * the default party, the floor layout, the HUD, room activation, gold and gates, and progress from
 * floor to floor up to the end screen. It also covers the failure screen, HUD updates and fog
 * visibility. Most tests reset PartySetup first, so an earlier test's party choices do not carry
 * over.
 */
using System.Linq;
using AshesOfGrace.Characters;
using AshesOfGrace.Combat;
using AshesOfGrace.Core;
using AshesOfGrace.UI;
using AshesOfGrace.World;
using Godot;
using GodotHost;
using Xunit;

namespace AshesOfGrace.Tests;

public class RunTests
{
    [Fact]
    public void ARunWithNoPartyConfiguredHasTheDefaultsAFloorTheHudAndFog()
    {
        // PartySetup is static and would otherwise keep the previous test's party; the reset gives
        // the five default members checked below.
        PartySetup.Reset();
        using var game = Game.Start(Scenes.RunScene);
        game.Step();

        Assert.Equal(new[] { ("Brand", ClassFamily.Soldier), ("Kael", ClassFamily.Rogue), ("Lyra", ClassFamily.Ranger), ("Iris", ClassFamily.Apprentice), ("Sera", ClassFamily.Healer) },
            game.Members().Select(m => (m.DisplayName, m.AssignedClass.Family)));
        Assert.Equal(new[] { ActiveAbilityId.SoldierGreatSwing, ActiveAbilityId.Fireball, ActiveAbilityId.RogueDecoy, ActiveAbilityId.HealerLifebloom },
            Enumerable.Range(0, 4).Select(i => game.Abilities().GetSlot(i).Id));
        Assert.Equal(new[] { RoomType.Combat, RoomType.Combat, RoomType.Treasure, RoomType.Combat, RoomType.Boss }, game.RunManager().GetRoomSequence());
        Assert.Equal(game.RunManager().GetRoomSequence(), game.Floor().Rooms.Select(r => r.RoomType));
        Assert.Single(Play.All<CombatHUD>(game.Scene()));
        Assert.IsType<FogOfWar>(game.Scene().GetNode<Node>("FogOfWar"));
    }

    [Fact]
    public void EnteringRoomsActivatesThemAndClearingOnePaysGoldAndOpensTheNextGate()
    {
        using var game = Play.StartDefaultRun();
        var rooms = game.Floor().Rooms;
        Assert.True(rooms[0].Activated);

        // Only the commander enters the treasure room. One frame activates and clears it, since it
        // holds no enemies, and it counts as the first cleared room.
        game.Place(game.RoomCentre(RoomType.Treasure), withParty: false);
        game.Step();
        var treasure = rooms.First(r => r.RoomType == RoomType.Treasure);
        Assert.True(treasure.Activated);
        Assert.True(treasure.Cleared);
        Assert.Equal(1, game.RunManager().RoomsCleared);

        // The gate with RoomIndex 1 blocks on collision layer 2 until room 0 clears, then drops to
        // layer 0.
        var gate = Play.All<Gate>(game.Floor()).Single(g => g.RoomIndex == 1);
        Assert.Equal(2u, gate.CollisionLayer);
        int kills = 0;
        // Enemies can reach room 0 over several frames, so each frame kills whichever ones are
        // alive there and adds them to kills until the room clears.
        Assert.True(game.StepUntil(() =>
        {
            var alive = Play.All<Enemy>(rooms[0]).Where(e => !e.Health().IsDead).ToList();
            kills += alive.Count;
            game.KillEnemies(alive.Contains);
            return rooms[0].Cleared;
        }));
        // Gold is 8 per kill, with nothing added by the treasure room: for example, 5 kills give
        // 40.
        Assert.Equal(8 * kills, game.RunManager().Gold);
        Assert.Equal(2, game.RunManager().RoomsCleared);
        Assert.Equal(0u, gate.CollisionLayer);
        // Every enemy of the room came and died before it cleared: no replacement follows.
        game.Step(180);
        Assert.DoesNotContain(Play.All<Enemy>(rooms[0]), e => !e.Health().IsDead);
    }

    [Fact]
    public void ClearedBossRoomsBuildTheNextFloorsUntilTheRunCompletesAndAKeyReturnsToBoot()
    {
        using var game = Play.StartDefaultRun();
        var run = game.RunManager();

        for (int floor = 1; floor <= 3; floor++)
        {
            // Each floor is a new FloorGenerator, so the boss room is looked up again on every
            // pass.
            var floorNode = game.Floor();
            var boss = floorNode.Rooms.Single(r => r.RoomType == RoomType.Boss);
            Assert.True(game.StepUntil(() =>
            {
                game.KillEnemies();
                return boss.Cleared;
            }));
            if (floor < 3)
            {
                // The next floor appears within 300 frames as a different node, numbered one
                // higher and laid out by the new room sequence.
                Assert.True(game.StepUntil(() => game.Floor() != floorNode, 300));
                Assert.Equal(floor + 1, run.CurrentFloor);
                Assert.Equal(run.GetRoomSequence(), game.Floor().Rooms.Select(r => r.RoomType));
            }
        }

        Assert.True(run.RunComplete);
        // One frame lets the end screen show its labels.
        game.Step();
        var labels = game.Labels();
        Assert.Contains("RUN COMPLETE", labels);
        Assert.Contains("Floor Reached: 3", labels);
        Assert.Contains($"Gems Earned: {run.CalculateGems()}", labels);

        game.Key("Enter");
        Assert.IsType<Boot>(game.Scene());
    }

    [Fact]
    public void TheCommandersDeathFailsTheRunAndAKeyReturnsToBoot()
    {
        using var game = Play.StartDefaultRun();

        // 1000 damage kills the commander, and the run shows as failed one frame later.
        game.Commander().Health().TakeDamage(1000f);
        game.Step();

        Assert.True(game.RunManager().RunFailed);
        Assert.Contains("RUN FAILED", game.Labels());
        game.Key("Space");
        Assert.IsType<Boot>(game.Scene());
    }

    [Fact]
    public void TheHudFollowsHpComposureDodgeAbilitiesGoldAndFloor()
    {
        using var game = Play.StartDefaultRun();
        // All walks the HUD depth first, so bar 0 is the commander's HP and bar 3 is the Ranger's
        // composure, as the asserts below expect.
        var bars = Play.All<ProgressBar>(Play.All<CombatHUD>(game.Scene()).Single()).ToList();
        var lyra = game.Member(ClassFamily.Ranger);

        game.Commander().Health().TakeDamage(30f);
        lyra.Health.TakeDamage(30f);
        float composure = lyra.ComposurePercent * 100f;
        game.Step();
        Assert.InRange(bars[0].Value, 1, 99);
        Assert.Equal(game.Commander().Health().HpPercent * 100f, bars[0].Value, 0.01);
        Assert.Equal(composure, bars[3].Value, 0.01);

        Assert.Contains("Dodge: Ready", game.Labels());
        // Space with D held starts a dodge; the label shows the cooldown and turns back to Ready
        // within 200 frames.
        game.Hold("D");
        game.Key("Space");
        game.Release("D");
        Assert.Contains("Dodge: ...", game.Labels());
        Assert.True(game.StepUntil(() => game.Labels().Contains("Dodge: Ready"), 200));

        Assert.Contains("drew \"Q\" \"Great Swing\"", game.Describe());
        Assert.Contains("drew \"F\" \"Lifebloom\"", game.Describe());

        Assert.Contains("Floor 1", game.Labels());
        game.KillEnemies(e => e.GetParent() == game.Floor().Rooms[0]);
        game.Step();
        Assert.Contains($"Gold: {game.RunManager().Gold}", game.Labels());
        Assert.NotEqual(0, game.RunManager().Gold);
    }

    [Fact]
    public void FogRevealsTilesAroundThePartyAndHidesEnemiesOutOfSight()
    {
        using var game = Play.StartDefaultRun();
        var fog = game.Scene().GetNode<FogOfWar>("FogOfWar");
        var start = game.Commander().GlobalPosition;
        // The Ranger is 300 up, the near enemy 150 right and the far one 900 up. Points 250 right
        // and 550 up (250 past the Ranger) are revealed, while 400 down is not. The far enemy, 600
        // from the Ranger, stays hidden.
        game.Member(ClassFamily.Ranger).GlobalPosition = start + new Vector2(0, -300);
        var near = game.Spawn(EnemyType.Charger, start + new Vector2(150, 0));
        var far = game.Spawn(EnemyType.Charger, start + new Vector2(0, -900));
        game.Step();

        Assert.True(fog.IsWorldPositionVisible(start + new Vector2(250, 0)));
        Assert.True(fog.IsWorldPositionVisible(start + new Vector2(0, -550)));
        Assert.False(fog.IsWorldPositionVisible(start + new Vector2(0, 400)));
        Assert.True(near.Visible);
        Assert.False(far.Visible);
    }
}
