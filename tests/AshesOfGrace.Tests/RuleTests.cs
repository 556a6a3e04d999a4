/*
 * Checks run rules on parts created by hand. A bare RunManager covers floors, run end, gems and
 * gold. The commander's health covers shields and a Soldier guardian's share of damage. A bare
 * StatusEffectComponent covers refresh and freeze rules.
 */
using AshesOfGrace.Characters;
using AshesOfGrace.Combat;
using AshesOfGrace.Core;
using Godot;
using GodotHost;
using Xunit;

namespace AshesOfGrace.Tests;

public class RuleTests
{
    [Fact]
    public void TheThirdRoomFollowsTheFloorsParityAndGemsAndGoldAddUp()
    {
        using var game = Game.Start();
        var run = new RunManager();
        game.Tree.Root.AddChild(run);
        bool? success = null;
        // success stays null unless RunEnded fires, so the final Assert.True also fails when the
        // event never comes.
        run.RunEnded += ended => success = ended;

        Assert.Equal(RoomType.Treasure, run.GetRoomSequence()[2]);
        run.CompleteRoom(RoomType.Combat);
        Assert.Equal(1, run.CurrentFloor);
        // A boss completion sets NeedNewFloor, and floor 2 then has a Shop where floors 1 and 3
        // have a Treasure room.
        run.CompleteRoom(RoomType.Boss);
        Assert.True(run.NeedNewFloor);
        Assert.Equal(new[] { RoomType.Combat, RoomType.Combat, RoomType.Shop, RoomType.Combat, RoomType.Boss }, run.GetRoomSequence());
        run.CompleteRoom(RoomType.Boss);
        Assert.Equal(3, run.CurrentFloor);
        Assert.Equal(RoomType.Treasure, run.GetRoomSequence()[2]);
        run.CompleteRoom(RoomType.Boss);
        Assert.True(run.RunComplete);
        Assert.False(run.NeedNewFloor);
        Assert.Equal(3, run.CurrentFloor);
        Assert.True(success);

        run.AddGold(87);
        Assert.Equal(4 * 2 + 8 + 15, run.CalculateGems());
        // Asking for one more than the balance fails and leaves the gold untouched.
        Assert.False(run.SpendGold(88));
        Assert.Equal(87, run.Gold);
        Assert.True(run.SpendGold(87));
        Assert.Equal(0, run.Gold);
    }

    [Fact]
    public void ShieldsAbsorbFirstAndANearbyGuardianTakesAThirdOfTheCommandersDamage()
    {
        using var game = Play.StartRun(ClassFamily.Soldier);
        var commander = game.Commander();
        var health = commander.Health();
        var guardian = game.Member(ClassFamily.Soldier);

        commander.Status.Apply(StatusEffectKind.OneHitShield, 5f);
        health.TakeDamage(50f);
        Assert.Equal(100f, health.CurrentHp);

        // 60 damage minus the 30-point shield leaves 30: a third of that, 10, goes to the
        // guardian's composure (100 to 90) and the other 20 to HP (100 to 80).
        commander.Status.Apply(StatusEffectKind.DamageShield, 5f, 30f);
        health.TakeDamage(60f);
        Assert.Equal(80f, health.CurrentHp, 0.01f);
        Assert.Equal(90f, guardian.CurrentComposure, 0.01f);

        // At 300 units away the guardian takes no share, so all 30 reaches HP: 80 to 50.
        guardian.GlobalPosition = commander.GlobalPosition + new Vector2(300f, 0f);
        health.TakeDamage(30f);
        Assert.Equal(50f, health.CurrentHp, 0.01f);
    }

    [Fact]
    public void EffectsRefreshToTheLongerAndStrongerAndFreezeWaitsOutItsCooldown()
    {
        using var game = Game.Start();
        var status = new StatusEffectComponent();
        game.Tree.Root.AddChild(status);

        // The weaker, shorter second Slow is ignored, so the first one's 0.5 multiplier and 2
        // seconds remain; it ends only after 1.5 + 0.6 = 2.1 seconds.
        status.Apply(StatusEffectKind.Slow, 2f, 0.5f);
        status.Apply(StatusEffectKind.Slow, 1f, 0.7f);
        Assert.Equal(0.5f, status.MoveSpeedMultiplier);
        status.Tick(1.5f, null);
        Assert.Equal(0.5f, status.MoveSpeedMultiplier);
        status.Tick(0.6f, null);
        Assert.Equal(1f, status.MoveSpeedMultiplier);

        status.Apply(StatusEffectKind.Freeze, 1f);
        Assert.False(status.CanAct);
        status.Tick(1.1f, null);
        Assert.True(status.CanAct);
        // Freeze reapplied right after it wore off is refused; after 3 more seconds it takes hold
        // again.
        status.Apply(StatusEffectKind.Freeze, 1f);
        Assert.True(status.CanAct);
        status.Tick(3f, null);
        status.Apply(StatusEffectKind.Freeze, 1f);
        Assert.False(status.CanAct);
    }
}
