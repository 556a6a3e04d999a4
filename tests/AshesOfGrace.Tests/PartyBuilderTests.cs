/*
 * Each test reaches the party builder from the boot screen by pressing Enter, then works it only
 * through UI input. It clicks quoted labels, drags cards onto drop slots named by type and index,
 * and right-clicks to clear a slot. Results are read back through the builder's GetPassive,
 * GetHotkey and TryAssignHotkey, the visible labels, and the static PartySetup written by Start
 * Run. Drop slot indices run over the whole screen: with Soldier and Rogue picked,
 * PassiveDropSlot#1 is Brand's second slot and #2 the Rogue's first.
 */
using System.Linq;
using AshesOfGrace.Characters;
using AshesOfGrace.Combat;
using AshesOfGrace.Core;
using AshesOfGrace.UI;
using AshesOfGrace.World;
using GodotHost;
using Xunit;

namespace AshesOfGrace.Tests;

public class PartyBuilderTests
{
    /// <summary>
    /// The cast fails if Enter does not lead to the builder. The caller owns the returned game and
    /// disposes it.
    /// </summary>
    private static Game OpenBuilder(out PartyBuilder builder)
    {
        var game = Game.Start();
        game.Key("Enter");
        builder = (PartyBuilder)game.Scene();
        return game;
    }

    [Fact]
    public void ClassTogglesAddAndRemoveMemberRowsAndStartNeedsAClass()
    {
        using var game = OpenBuilder(out _);

        game.Click("\"Soldier\"");
        game.Click("\"Healer\"");
        Assert.Contains("Brand — Soldier", game.Labels());
        Assert.Contains("Sera — Healer", game.Labels());
        // Two members with two passive slots each give 4 slots. Removing one member leaves 2.
        Assert.Equal(4, Play.All<PassiveDropSlot>(game.Scene()).Count());

        game.Click("\"Soldier\"");
        Assert.DoesNotContain("Brand — Soldier", game.Labels());
        Assert.Equal(2, Play.All<PassiveDropSlot>(game.Scene()).Count());

        game.Click("\"Healer\"");
        Assert.Empty(Play.All<PassiveDropSlot>(game.Scene()));
        Assert.Contains("No party yet — pick classes above.", game.Labels());

        game.Click("\"Start Run\"");
        // With no class picked, Start Run only shows the message, and the builder stays the
        // current scene.
        Assert.Contains("Pick at least one class.", game.Labels());
        Assert.IsType<PartyBuilder>(game.Scene());
    }

    [Fact]
    public void APassiveDropsOnlyOnAMemberWhoseClassMayUseItAndRightClickClearsIt()
    {
        using var game = OpenBuilder(out var builder);
        game.Click("\"Soldier\"");
        game.Click("\"Rogue\"");

        Assert.True(game.Drag("\"Fortify\"", "PassiveDropSlot#1"));
        Assert.Equal("soldier_fortify", builder.GetPassive(ClassFamily.Soldier, 1));
        Assert.Contains("drew \"Fortify\"", game.Describe());

        // Fortify is refused on the Rogue's slot and Drag returns false, leaving that slot empty.
        // The shared Evasion is accepted there.
        Assert.False(game.Drag("\"Fortify\"", "PassiveDropSlot#2"));
        Assert.Null(builder.GetPassive(ClassFamily.Rogue, 0));
        Assert.True(game.Drag("\"Evasion\"", "PassiveDropSlot#2"));
        Assert.Equal("shared_evasion", builder.GetPassive(ClassFamily.Rogue, 0));

        game.RightClick("PassiveDropSlot#1");
        Assert.Null(builder.GetPassive(ClassFamily.Soldier, 1));
        // Right-clicking Brand's slot clears only that slot, and the Rogue's passive stays.
        Assert.Equal("shared_evasion", builder.GetPassive(ClassFamily.Rogue, 0));
    }

    [Fact]
    public void AnActiveSitsOnOneHotkeyOfAClassThePartyHas()
    {
        using var game = OpenBuilder(out var builder);
        game.Click("\"Soldier\"");
        game.Click("\"Apprentice\"");

        // The "Charge Rush" card carries the ShieldCharge id, so labels and ids need not match.
        game.Drag("\"Charge Rush\"", "HotkeyDropSlot#0");
        game.Drag("\"Fireball\"#1", "HotkeyDropSlot#2");
        Assert.Equal(ActiveAbilityId.ShieldCharge, builder.GetHotkey(0));
        Assert.Equal(ActiveAbilityId.Fireball, builder.GetHotkey(2));

        game.Drag("\"Charge Rush\"", "HotkeyDropSlot#1");
        // Dropping the same active on hotkey 1 empties hotkey 0, so an active holds one hotkey at
        // most.
        Assert.Null(builder.GetHotkey(0));
        Assert.Equal(ActiveAbilityId.ShieldCharge, builder.GetHotkey(1));

        game.Click("\"Apprentice\"");
        // Removing Apprentice clears its Fireball from hotkey 2 and makes it unassignable. A
        // passive card is never accepted on a hotkey slot.
        Assert.Null(builder.GetHotkey(2));
        Assert.False(builder.TryAssignHotkey(3, ActiveAbilityId.Fireball));
        Assert.False(game.Drag("\"Fortify\"", "HotkeyDropSlot#3"));

        game.RightClick("HotkeyDropSlot#1");
        Assert.Null(builder.GetHotkey(1));
    }

    [Fact]
    public void StartRunOpensARunWithTheChosenPartyPassivesAndHotkeys()
    {
        using var game = OpenBuilder(out _);
        game.Click("\"Soldier\"");
        game.Click("\"Healer\"");
        game.Drag("\"Fortify\"", "PassiveDropSlot#1");
        game.Drag("\"Great Swing\"", "HotkeyDropSlot#0");
        game.Drag("\"Lifebloom\"", "HotkeyDropSlot#3");

        game.Click("\"Start Run\"");

        Assert.True(PartySetup.IsConfigured);
        Assert.Equal(new[] { ("Brand", ClassFamily.Soldier), ("Sera", ClassFamily.Healer) },
            PartySetup.Members.Select(m => (m.DisplayName, m.ClassFamily)));
        // Passive lists keep nulls for empty slots that come before a filled one, so Brand's is
        // [null, fortify]. Sera, with none filled, has an empty list.
        Assert.Equal(new[] { null, "soldier_fortify" }, PartySetup.Members[0].PassiveIds);
        Assert.Empty(PartySetup.Members[1].PassiveIds);
        Assert.Equal(new ActiveAbilityId?[] { ActiveAbilityId.SoldierGreatSwing, null, null, ActiveAbilityId.HealerLifebloom }, PartySetup.Hotkeys);

        Assert.IsType<RunScene>(game.Scene());
        var brand = game.Member(ClassFamily.Soldier);
        Assert.Equal(2, game.Members().Count);
        Assert.Equal(ClassFamily.Healer, game.Member(ClassFamily.Healer).AssignedClass.Family);
        // In the run, skills and ability slots match what was chosen, with empty slots giving
        // null.
        Assert.Null(brand.Skills.GetSkill(0));
        Assert.Equal("soldier_fortify", brand.Skills.GetSkill(1).SkillId);
        Assert.Null(game.Member(ClassFamily.Healer).Skills.GetSkill(0));
        var abilities = game.Abilities();
        Assert.Equal(new ActiveAbilityId?[] { ActiveAbilityId.SoldierGreatSwing, null, null, ActiveAbilityId.HealerLifebloom },
            Enumerable.Range(0, 4).Select(i => abilities.GetSlot(i)?.Id));
    }
}
