/*
 * Each test drives the game in-process, from a run's start through Play's helpers, and advances
 * time only with Step or StepUntil. Assertions about timing are therefore counts of frames. Spawn,
 * Place, Hold, Key and Mouse set up or act, and the checks read health, position, status and
 * composure afterwards. EventBus and PartySetup are static and outlive a single game, so a test
 * that changes them either undoes the change in a finally block or resets them first.
 */
using System.Collections.Generic;
using System.Linq;
using AshesOfGrace.Autoload;
using AshesOfGrace.Characters;
using AshesOfGrace.Combat;
using AshesOfGrace.Core;
using Godot;
using GodotHost;
using Xunit;

namespace AshesOfGrace.Tests;

public class CombatTests
{
    [Fact]
    public void TheCommanderMovesDodgesAndHitsWhatItAimsAt()
    {
        using var game = Play.StartRun(ClassFamily.Healer);
        var commander = game.Commander();
        game.Place(game.RoomCentre(RoomType.Treasure), withParty: false);
        var start = commander.GlobalPosition;

        game.Hold("A");
        game.Step(10);
        game.Release("A");
        // Holding A moves the commander toward negative X, so start.X minus the new X is positive.
        // After 10 frames it must fall between 10 and 25.
        float walked = start.X - commander.GlobalPosition.X;
        Assert.InRange(walked, 10f, 25f);

        int dodges = 0;
        EventBus.DodgeSuccessHandler counter = () => dodges++;
        // DodgeSuccess is a static event, so the handler comes off in finally. A failed assertion
        // would otherwise leave it attached and counting dodges in later tests.
        EventBus.DodgeSuccess += counter;
        try
        {
            var before = commander.GlobalPosition;
            game.Hold("W");
            game.Key("Space");
            // W is released before the 40 frames run. The upward distance, which must exceed twice
            // the 10-frame walk, therefore has to come from the dodge rather than from walking.
            game.Release("W");
            game.Step(40);
            Assert.Equal(1, dodges);
            Assert.True(before.Y - commander.GlobalPosition.Y > 2 * walked);
        }
        finally
        {
            EventBus.DodgeSuccess -= counter;
        }

        var enemy = game.Spawn(EnemyType.Charger, commander.GlobalPosition + new Vector2(50, 0));
        game.Mouse(enemy.GlobalPosition.X, enemy.GlobalPosition.Y);
        // No frame is stepped between the click and the check, so the basic attack's hit must land
        // on the click itself. The charger must be on exactly 80 HP.
        game.Key("Left");
        Assert.Equal(80f, enemy.Health().CurrentHp);
    }

    [Fact]
    public void EachEnemyTypeHurtsInItsOwnWayAndAnEnemyPathsAroundAWall()
    {
        using var game = Play.StartRun(ClassFamily.Healer);
        var commander = game.Commander();
        var centre = game.RoomCentre(RoomType.Treasure);
        game.Place(centre, withParty: false);
        var hits = new List<float>();
        commander.Health().Damaged += hits.Add;

        // Each type's own hit: contact, a bolt, a bomb blast (stood in), a lunge.
        var signatures = new Dictionary<EnemyType, float>
        {
            [EnemyType.Charger] = 10f, [EnemyType.Shooter] = 22f, [EnemyType.Bomber] = 25f, [EnemyType.Lunger] = 35f,
        };
        foreach (var (type, damage) in signatures)
        {
            // Each type starts from full health, the same spot and an empty hit list. A leftover
            // hit from the previous enemy therefore cannot satisfy this type's check.
            commander.Health().ResetHp();
            commander.GlobalPosition = centre;
            hits.Clear();
            var enemy = game.Spawn(type, centre + new Vector2(120, 0));
            Assert.True(game.StepUntil(() =>
            {
                // The blast is recognised as a dangerous zone of radius 45. The commander is moved
                // into it, so the bomber's check depends on the blast's damage and not on whether
                // the commander happened to stand in it.
                var blast = Play.All<AoeZone>(game.Tree.Root).FirstOrDefault(z => z.Radius == 45f && z.IsDangerous);
                if (blast != null && type == EnemyType.Bomber) commander.GlobalPosition = blast.GlobalPosition;
                // Contains matches the exact amount, so hits of other sizes from the same enemy do
                // not end the wait. A timeout fails with the type and the damage named.
                return hits.Contains(damage);
            }), $"{type} never dealt {damage}");
            game.KillEnemies(e => e == enemy);
        }

        // A wall between the two: the charger can only reach the commander round its ends.
        var wall = new StaticBody2D { CollisionLayer = 2 };
        wall.AddChild(new CollisionShape2D { Shape = new RectangleShape2D { Size = new Vector2(200, 25) }, Position = centre });
        game.Floor().AddChild(wall);
        // The wall is on collision layer 2 and is also marked on the floor's PathGrid, so it
        // blocks both movement and planning. The 200-wide wall lies across the straight line
        // between the commander and the charger, which stand 80 below and 80 above its centre.
        game.Floor().PathGrid.MarkRect(centre, new Vector2(200, 25));
        commander.GlobalPosition = centre + new Vector2(0, 80);
        var charger = game.Spawn(EnemyType.Charger, centre - new Vector2(0, 80));
        // Only this charger is given the grid, so its route around the wall depends on this
        // assignment.
        charger.PathGrid = game.Floor().PathGrid;
        Assert.True(game.StepUntil(() => charger.GlobalPosition.DistanceTo(commander.GlobalPosition) < 30f));
    }

    [Fact]
    public void ThePartyTakesItsRolePlacesFightsAndTheCommanderRevivesADownedMember()
    {
        using var game = Play.StartDefaultRun();
        var commander = game.Commander();
        var centre = game.RoomCentre(RoomType.Treasure);
        game.Place(centre);
        // 240 frames let the party settle into formation before positions are checked.
        game.Step(240);

        // No threat: the guard stands 60 ahead of the commander, who faces down, the skirmisher 30
        // ahead, the support back from it, and the backline on it. Members sway up to 14 on each
        // axis, so the skirmisher's and the backline's places are averaged over six seconds.
        Assert.InRange(game.Member(ClassFamily.Soldier).GlobalPosition.DistanceTo(centre + new Vector2(0, 60)), 0f, 30f);
        Assert.InRange(game.Member(ClassFamily.Healer).GlobalPosition.DistanceTo(centre), 60f, 100f);
        var followers = game.Members().Where(m => m.AssignedRole is Role.Skirmish or Role.Backline).ToList();
        var sums = new Vector2[followers.Count];
        // The loop's increment clause steps one frame per pass, so 720 samples of each follower's
        // offset from centre are summed. Dividing by 720 averages out the sway before comparing
        // with (0, 30) or the centre, within 15.
        for (int frame = 0; frame < 720; frame++, game.Step())
            for (int i = 0; i < followers.Count; i++)
                sums[i] += followers[i].GlobalPosition - centre;
        for (int i = 0; i < followers.Count; i++)
            Assert.InRange((sums[i] / 720f).DistanceTo(followers[i].AssignedRole == Role.Skirmish ? new Vector2(0, 30) : Vector2.Zero), 0f, 15f);

        var enemy = game.Spawn(EnemyType.Charger, centre + new Vector2(90, 0));
        // The commander takes no action here, so the party alone has to kill the charger within
        // 1800 frames.
        Assert.True(game.StepUntil(() => enemy.Health().IsDead, 1800));

        var ranger = game.Member(ClassFamily.Ranger);
        // The commander is moved back to centre without the party, and the ranger is placed 20 to
        // its right. 300 damage downs the ranger, who must be revived within 600 frames and come
        // back with composure within 5 of 50.
        game.Place(centre, withParty: false);
        ranger.GlobalPosition = centre + new Vector2(20, 0);
        ranger.Health.TakeDamage(300f);
        Assert.True(ranger.IsDowned);
        Assert.True(game.StepUntil(() => !ranger.IsDowned, 600));
        Assert.Equal(50f, ranger.CurrentComposure, 5f);
    }

    [Fact]
    public void AChargedFortifyShieldsItsOwnerBurnTicksAndFreezeHoldsAnEnemy()
    {
        // PartySetup is cleared first so that no earlier test's party carries over. Brand is the
        // only member, with fortify in his first passive slot.
        PartySetup.Reset();
        PartySetup.IsConfigured = true;
        PartySetup.Members.Add(new PartySetup.MemberSetup { DisplayName = "Brand", ClassFamily = ClassFamily.Soldier, PassiveIds = { "soldier_fortify" } });
        using var game = Play.StartRun();
        var commander = game.Commander();
        var centre = game.RoomCentre(RoomType.Treasure);
        game.Place(centre);
        var brand = game.Member(ClassFamily.Soldier);
        var foe = game.Spawn(EnemyType.Charger, brand.GlobalPosition + new Vector2(30, 0));

        // Fortify charges on Brand's attacks and fires once his composure is under 70 %.
        Assert.True(game.StepUntil(() =>
        {
            // Whenever slot 0 is charged while composure is still at 70 % or more, a 40 hit is
            // dealt to push it under. The wait ends when the damage shield status appears, up to
            // 2400 frames.
            if (brand.Skills.IsCharged(0) && brand.ComposurePercent >= 0.7f) brand.Health.TakeDamage(40f);
            return brand.Status.Has(StatusEffectKind.DamageShield);
        }, 2400));
        float composure = brand.CurrentComposure;
        brand.Health.TakeDamage(10f);
        // With the shield up, a 10 hit leaves composure exactly unchanged.
        Assert.Equal(composure, brand.CurrentComposure);
        game.KillEnemies(e => e == foe);

        // Spawned 3000 away on each axis, the charger is out of everyone's reach, so only the burn
        // changes its health.
        var burning = game.Spawn(EnemyType.Charger, centre + new Vector2(3000, 3000));
        burning.Status.Apply(StatusEffectKind.Burn, 3f, 5f);
        game.Step(65);
        // 65 frames give one tick (95) and 125 frames give two (90). By 425 frames the burn has
        // ended, and after that health holds still.
        Assert.Equal(95f, burning.Health().CurrentHp);
        game.Step(60);
        Assert.Equal(90f, burning.Health().CurrentHp);
        game.Step(300);
        Assert.False(burning.Status.Has(StatusEffectKind.Burn));
        float burnt = burning.Health().CurrentHp;
        game.Step(60);
        Assert.Equal(burnt, burning.Health().CurrentHp);

        var frozen = game.Spawn(EnemyType.Charger, commander.GlobalPosition + new Vector2(170, 0));
        // Five frames let the charger start closing in before the freeze. It may then drift no
        // closer than 0.5 over 200 frames, and afterwards it must close at least 20 within 600
        // frames.
        game.Step(5);
        frozen.Status.Apply(StatusEffectKind.Freeze, 2f);
        float distance = frozen.GlobalPosition.DistanceTo(commander.GlobalPosition);
        game.Step(200);
        Assert.True(frozen.GlobalPosition.DistanceTo(commander.GlobalPosition) >= distance - 0.5f);
        Assert.True(game.StepUntil(() => frozen.GlobalPosition.DistanceTo(commander.GlobalPosition) < distance - 20f, 600));
    }

    [Fact]
    public void AHotkeyPressAndReleaseFiresItsAbilityAndStartsItsCooldown()
    {
        using var game = Play.StartDefaultRun();
        var abilities = game.Abilities();
        var commander = game.Commander();
        game.Place(game.RoomCentre(RoomType.Treasure));

        // E: Iris's fireball, whose blast deals 38 where it lands.
        var enemy = game.Spawn(EnemyType.Charger, commander.GlobalPosition + new Vector2(120, 0));
        var hits = new List<float>();
        enemy.Health().Damaged += hits.Add;
        game.Mouse(enemy.GlobalPosition.X, enemy.GlobalPosition.Y);
        game.Key("E");
        Assert.True(game.StepUntil(() => hits.Contains(38f), 300));
        // Hotkeys E, R and F map to ability slots 1, 2 and 3. Each use must leave its slot
        // uncharged at once.
        Assert.False(abilities.IsCharged(1));
        game.KillEnemies(e => e == enemy);
        // The 120 frames between abilities give the fireball's results time to clear before R is
        // pressed.
        game.Step(120);

        // R: Kael vanishes behind three decoys.
        game.Key("R");
        // The decoys and the rogue's hiding are checked with no frame stepped after the key.
        Assert.Equal(3, Play.All<DecoyClone>(game.Scene()).Count());
        Assert.False(game.Member(ClassFamily.Rogue).Visible);
        Assert.False(abilities.IsCharged(2));

        // F: Sera's lifebloom heals the commander while she channels it.
        commander.Health().TakeDamage(30f);
        float hp = commander.Health().CurrentHp;
        game.Key("F");
        Assert.False(abilities.IsCharged(3));
        // Health must rise within 130 frames of the press, over the value read just after the 30
        // damage.
        game.Step(130);
        Assert.True(commander.Health().CurrentHp > hp);
    }

    [Fact]
    public void AnEnemySpawnerSpawnsWavesUpToItsCap()
    {
        using var game = Game.Start();
        var arena = new Node2D { Position = new Vector2(500, 500) };
        game.Tree.Root.AddChild(arena);
        arena.AddChild(new EnemySpawner { EnemyScene = GD.Load<PackedScene>(Scenes.Enemy) });

        // A single frame brings in the first wave of two. By 2400 frames the count has stopped at
        // the cap of 8.
        game.Step();
        Assert.Equal(2, game.Tree.GetNodesInGroup("enemies").Count);
        game.Step(2400);
        var enemies = game.Tree.GetNodesInGroup("enemies").Cast<Enemy>().ToList();
        Assert.Equal(8, enemies.Count);
        // The arena is a direct child of the root, so its Position is also its global position.
        // Every enemy must stand 280 from it, within 0.01.
        Assert.All(enemies, e => Assert.Equal(280f, e.GlobalPosition.DistanceTo(arena.Position), 0.01f));
    }
}
