using System;
using System.Collections.Generic;
using Godot;
using AshesOfGrace.Characters;
using AshesOfGrace.Combat;
using AshesOfGrace.Core;

namespace AshesOfGrace.UI;

/// <summary>
/// Standalone scene. The player picks classes (toggles), drags any
/// allowed passive onto a member's slots, and assigns up to 4 actives
/// to QERF hotkeys via a dedicated row of drop targets.
/// </summary>
public partial class PartyBuilder : Control
{
    // Class picker — one toggle per ClassFamily.
    private VBoxContainer _classRow = null!;
    // Members column (each member: name header + passive slots).
    private VBoxContainer _membersColumn = null!;
    // Source banks — passives to drag onto a member, actives to drag onto a hotkey slot.
    private GridContainer _passiveBank = null!;
    private GridContainer _activeBank = null!;
    // 4-slot hotkey bar showing the assigned active per key.
    private HBoxContainer _hotkeyRow = null!;
    private Button _startButton = null!;
    private Label _warningLabel = null!;

    // Names shown on the header for toggled-on members.
    private static readonly Dictionary<ClassFamily, string> DefaultNames = new()
    {
        { ClassFamily.Soldier, "Brand" },
        { ClassFamily.Apprentice, "Iris" },
        { ClassFamily.Healer, "Sera" },
        { ClassFamily.Ranger, "Lyra" },
        { ClassFamily.Rogue, "Kael" },
    };

    // Per-class toggle: when true, ClassFamily is in the active party.
    private readonly Dictionary<ClassFamily, bool> _classOn = new();
    // Per-class assigned passives (snapshot at any time).
    private readonly Dictionary<ClassFamily, List<string>> _chosenPassives = new();
    // 4-slot hotkey snapshot.
    private readonly ActiveAbilityId?[] _hotkeys = new ActiveAbilityId?[4];

    /// <summary>
    /// Every family gets an entry before the first Refresh, because IsAbilityAllowedByCurrentParty
    /// and the refresh loops index _classOn and _chosenPassives directly and would throw
    /// KeyNotFoundException on a missing family.
    /// </summary>
    public override void _Ready()
    {
        foreach (ClassFamily fam in Enum.GetValues(typeof(ClassFamily)))
        {
            _classOn[fam] = false;
            _chosenPassives[fam] = new List<string>();
        }

        BuildLayout();
        Refresh();
    }

    private void BuildLayout()
    {
        var margin = new MarginContainer();
        AddChild(margin);
        margin.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        margin.AddThemeConstantOverride("margin_left", 32);
        margin.AddThemeConstantOverride("margin_right", 32);
        margin.AddThemeConstantOverride("margin_top", 24);
        margin.AddThemeConstantOverride("margin_bottom", 24);

        var root = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        root.AddThemeConstantOverride("separation", 14);
        margin.AddChild(root);

        root.AddChild(new Label { Text = "Build Your Party" });
        ((Label)root.GetChild(0)).AddThemeFontSizeOverride("font_size", 84);

        // Top hint — tells the player how the screen works end-to-end.
        var hint = new Label
        {
            Text = "1) Toggle classes to add party members.   2) Drag passives onto each member's slots.   3) Drag actives onto Q / E / R / F.",
        };
        hint.AddThemeFontSizeOverride("font_size", 39);
        hint.AddThemeColorOverride("font_color", new Color(0.75f, 0.75f, 0.85f));
        root.AddChild(hint);

        // 1. Class toggles row.
        var classLabel = new Label { Text = "Classes" };
        classLabel.AddThemeFontSizeOverride("font_size", 54);
        root.AddChild(classLabel);

        _classRow = new VBoxContainer();
        var classHBox = new HBoxContainer();
        classHBox.AddThemeConstantOverride("separation", 16);
        foreach (ClassFamily fam in Enum.GetValues(typeof(ClassFamily)))
        {
            var def = ClassDatabase.GetClass(fam);
            // The enum name is the fallback label when a family has no class definition.
            string label = def?.ClassName ?? fam.ToString();
            var btn = new CheckButton
            {
                Text = label,
            };
            btn.AddThemeFontSizeOverride("font_size", 36);
            // The foreach variable is a fresh copy on each iteration, so each button's lambda
            // keeps its own family.
            btn.Toggled += (bool on) => OnClassToggled(fam, on);
            classHBox.AddChild(btn);
        }
        _classRow.AddChild(classHBox);
        root.AddChild(_classRow);

        // 2. Two-pane row: party roster + abilities bank.
        var split = new HBoxContainer();
        split.AddThemeConstantOverride("separation", 24);
        split.SizeFlagsVertical = SizeFlags.ExpandFill;
        split.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        root.AddChild(split);

        // 2a. Left: party members column.
        var leftCol = new VBoxContainer();
        leftCol.AddThemeConstantOverride("separation", 12);
        // The 700-pixel minimum keeps the member headers readable. The note below explains why.
        leftCol.CustomMinimumSize = new Vector2(700f, 0);
        // Sized wide enough that each member's "Name — Class" header doesn't
        // wrap into a per-letter sliver (HBoxContainer children with
        // SizeFlagsHorizontal=ExpandFill can collapse below their text
        // width if the parent doesn't have set minimums).
        leftCol.SizeFlagsVertical = SizeFlags.ExpandFill;
        split.AddChild(leftCol);

        var membersLabel = new Label { Text = "Party" };
        membersLabel.AddThemeFontSizeOverride("font_size", 54);
        leftCol.AddChild(membersLabel);

        _membersColumn = new VBoxContainer();
        _membersColumn.AddThemeConstantOverride("separation", 8);
        leftCol.AddChild(_membersColumn);

        // 2b. Right: ability banks.
        var rightCol = new VBoxContainer();
        rightCol.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        rightCol.SizeFlagsVertical = SizeFlags.ExpandFill;
        rightCol.AddThemeConstantOverride("separation", 6);
        split.AddChild(rightCol);

        // Two banks: passives on top, actives below, each in its own
        // scroll area.
        var bankLabel = new Label { Text = "Available Abilities" };
        bankLabel.AddThemeFontSizeOverride("font_size", 54);
        rightCol.AddChild(bankLabel);

        var passLabel = new Label { Text = "Passives — drag to a member" };
        passLabel.AddThemeFontSizeOverride("font_size", 39);
        passLabel.AddThemeColorOverride("font_color", new Color(0.7f, 0.85f, 1f));
        rightCol.AddChild(passLabel);

        var passiveScroll = new ScrollContainer();
        passiveScroll.CustomMinimumSize = new Vector2(0, 320);
        passiveScroll.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        passiveScroll.SizeFlagsVertical = SizeFlags.ExpandFill;
        rightCol.AddChild(passiveScroll);
        _passiveBank = new GridContainer
        {
            Columns = 3,
        };
        _passiveBank.AddThemeConstantOverride("h_separation", 12);
        _passiveBank.AddThemeConstantOverride("v_separation", 12);
        passiveScroll.AddChild(_passiveBank);

        var activeLabel = new Label { Text = "Actives — drag to Q / E / R / F" };
        activeLabel.AddThemeFontSizeOverride("font_size", 39);
        activeLabel.AddThemeColorOverride("font_color", new Color(1f, 0.85f, 0.55f));
        rightCol.AddChild(activeLabel);

        var activeScroll = new ScrollContainer();
        activeScroll.CustomMinimumSize = new Vector2(0, 320);
        activeScroll.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        activeScroll.SizeFlagsVertical = SizeFlags.ExpandFill;
        rightCol.AddChild(activeScroll);
        _activeBank = new GridContainer
        {
            Columns = 3,
        };
        _activeBank.AddThemeConstantOverride("h_separation", 12);
        _activeBank.AddThemeConstantOverride("v_separation", 12);
        activeScroll.AddChild(_activeBank);

        // 3. Hotkey bar.
        var hotkeyLabel = new Label { Text = "Hotkeys" };
        hotkeyLabel.AddThemeFontSizeOverride("font_size", 54);
        root.AddChild(hotkeyLabel);

        _hotkeyRow = new HBoxContainer();
        _hotkeyRow.AddThemeConstantOverride("separation", 24);
        root.AddChild(_hotkeyRow);
        string[] keyNames = { "Q", "E", "R", "F" };
        for (int i = 0; i < 4; i++)
        {
            var hk = new HotkeyDropSlot
            {
                Label = keyNames[i],
                SlotIndex = i,
                Builder = this,
            };
            hk.CustomMinimumSize = new Vector2(280, 140);
            _hotkeyRow.AddChild(hk);
        }

        // 4. Warning + Start.
        var warnRow = new HBoxContainer();
        warnRow.AddThemeConstantOverride("separation", 24);
        root.AddChild(warnRow);

        _warningLabel = new Label { Text = "" };
        _warningLabel.AddThemeFontSizeOverride("font_size", 39);
        _warningLabel.AddThemeColorOverride("font_color", new Color(1f, 0.6f, 0.5f));
        _warningLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        warnRow.AddChild(_warningLabel);

        _startButton = new Button { Text = "Start Run" };
        _startButton.AddThemeFontSizeOverride("font_size", 54);
        _startButton.CustomMinimumSize = new Vector2(320, 100);
        _startButton.Pressed += OnStart;
        warnRow.AddChild(_startButton);
    }

    // ---- Class toggles ------------------------------------------------
    private void OnClassToggled(ClassFamily fam, bool on)
    {
        // The flag is written before the hotkey sweep below, because
        // IsAbilityAllowedByCurrentParty reads _classOn. Checking first would still count the
        // class being switched off.
        _classOn[fam] = on;
        // Switching a class on never clears anything. Only switching one off can leave passives or
        // hotkeys that the party no longer allows.
        if (!on)
        {
            // Drop any passives this class was holding.
            _chosenPassives[fam].Clear();
            // Auto-clear hotkey slots that no longer have any allowed
            // class on the party.
            for (int i = 0; i < _hotkeys.Length; i++)
            {
                if (!_hotkeys[i].HasValue) continue;
                // A hotkey whose id no longer resolves to a definition is left in place instead of
                // being cleared.
                var def = ActiveAbilityDatabase.Get(_hotkeys[i]!.Value);
                if (def == null) continue;
                if (!IsAbilityAllowedByCurrentParty(def.AllowedClasses))
                    _hotkeys[i] = null;
            }
        }
        Refresh();
    }

    /// <summary>
    /// Returns true when at least one currently-toggled-on class is on
    /// the ability's whitelist. Empty allowed-set means "any class" — the
    /// ability is always permitted.
    /// </summary>
    private bool IsAbilityAllowedByCurrentParty(ICollection<ClassFamily>? allowed)
    {
        // A null or empty whitelist allows the ability for any party, including one with no
        // classes on at all. Such abilities therefore stay in the banks and on hotkeys even when
        // the party is empty.
        if (allowed == null || allowed.Count == 0) return true;
        foreach (var fam in allowed)
            if (_classOn[fam]) return true;
        // A non-empty whitelist with none of its classes toggled on means the ability is not
        // allowed.
        return false;
    }

    private void OnStart()
    {
        // Validate
        if (!ValidateAndWarn()) return;

        // Push selections into PartySetup so RunScene can read them.
        PartySetup.Reset();
        // Reset runs before anything is added, so members and hotkeys from an earlier selection
        // don't carry over into this run.
        PartySetup.IsConfigured = true;
        // Members are added in enum order, not in the order the player toggled them, so party
        // order is fixed by ClassFamily.
        foreach (ClassFamily fam in Enum.GetValues(typeof(ClassFamily)))
        {
            if (!_classOn[fam]) continue;
            PartySetup.Members.Add(new PartySetup.MemberSetup
            {
                DisplayName = DefaultNames.TryGetValue(fam, out var n) ? n : fam.ToString(),
                ClassFamily = fam,
                PassiveIds = new List<string>(_chosenPassives[fam]),
            });
        }
        // Unassigned hotkeys are written as null, so every key slot is overwritten, not just the
        // filled ones.
        for (int i = 0; i < _hotkeys.Length; i++)
        {
            PartySetup.Hotkeys[i] = _hotkeys[i];
        }

        // Proceed to the actual game.
        GetTree().ChangeSceneToFile("res://scenes/World/RunScene.tscn");
    }

    /// <summary>
    /// Validate the player has at least one class toggled. No hotkeys
    /// are required.
    /// </summary>
    private bool ValidateAndWarn()
    {
        bool anyClass = false;
        // Only an enabled class counts toward a valid party. Having passives or hotkeys chosen is
        // not enough on its own.
        foreach (var kv in _classOn) if (kv.Value) { anyClass = true; break; }
        if (!anyClass)
        {
            _warningLabel.Text = "Pick at least one class.";
            return false;
        }
        // A successful check clears any earlier warning text.
        _warningLabel.Text = "";
        return true;
    }

    // ---- Refresh helpers ----------------------------------------------
    private void Refresh()
    {
        RefreshMembersColumn();
        RefreshAbilityBank();
        RefreshHotkeyRow();
    }

    /// Build a column of party-member roster rows: name header + passives.
    private void RefreshMembersColumn()
    {
        // Rows are rebuilt from scratch on every refresh, not patched, so the roster always
        // matches _classOn and _chosenPassives. The old rows leave the column before they are
        // freed, so the empty check below doesn't count them.
        foreach (Node child in _membersColumn.GetChildren())
        {
            _membersColumn.RemoveChild(child);
            child.QueueFree();
        }

        foreach (ClassFamily fam in Enum.GetValues(typeof(ClassFamily)))
        {
            if (!_classOn[fam]) continue;
            var def = ClassDatabase.GetClass(fam);
            // A family with no class definition gets no row, even when it is toggled on.
            if (def == null) continue;

            var row = new PanelContainer();
            var panel = new StyleBoxFlat
            {
                BgColor = new Color(0.15f, 0.15f, 0.22f, 1f),
                BorderColor = def.ClassColor,
                BorderWidthLeft = 3,
            };
            row.AddThemeStyleboxOverride("panel", panel);
            _membersColumn.AddChild(row);

            var vbox = new VBoxContainer();
            vbox.AddThemeConstantOverride("separation", 8);
            vbox.CustomMinimumSize = new Vector2(0, 140);
            row.AddChild(vbox);

            var name = new Label
            {
                Text = $"{(DefaultNames.TryGetValue(fam, out var n) ? n : fam.ToString())} — {def.ClassName}",
            };
            name.AddThemeFontSizeOverride("font_size", 42);
            name.AddThemeColorOverride("font_color", def.ClassColor);
            // Margin shim so the text line doesn't touch the row's edges.
            var nameMargin = new MarginContainer();
            nameMargin.AddThemeConstantOverride("margin_left", 20);
            nameMargin.AddThemeConstantOverride("margin_right", 20);
            nameMargin.AddThemeConstantOverride("margin_top", 12);
            nameMargin.AddThemeConstantOverride("margin_bottom", 12);
            nameMargin.AddChild(vbox);
            row.RemoveChild(vbox);
            row.AddChild(nameMargin);
            vbox.GetParent()?.RemoveChild(vbox);
            nameMargin.AddChild(vbox);
            vbox.AddChild(name);

            var passiveRow = new HBoxContainer();
            passiveRow.AddThemeConstantOverride("separation", 12);
            vbox.AddChild(passiveRow);
            // Each row gets one drop slot per def.PassiveSlots. That count can be smaller than a
            // list that was padded earlier, and those extra entries are never shown as slots.
            for (int i = 0; i < def.PassiveSlots; i++)
            {
                var ds = new PassiveDropSlot
                {
                    OwnerFamily = fam,
                    SlotIndex = i,
                    Builder = this,
                };
                ds.CustomMinimumSize = new Vector2(320, 70);
                passiveRow.AddChild(ds);
            }
        }

        if (_membersColumn.GetChildCount() == 0)
        {
            var placeholder = new Label { Text = "No party yet — pick classes above." };
            placeholder.AddThemeFontSizeOverride("font_size", 39);
            placeholder.AddThemeColorOverride("font_color", new Color(0.6f, 0.6f, 0.7f));
            _membersColumn.AddChild(placeholder);
        }
    }

    /// Re-populate the two ability banks with every skill and active
    /// ability the current party is allowed to use.
    private void RefreshAbilityBank()
    {
        // Both banks are rebuilt in full, so cards for abilities the party just lost disappear and
        // newly allowed ones appear.
        foreach (Node child in _passiveBank.GetChildren()) child.QueueFree();
        foreach (Node child in _activeBank.GetChildren()) child.QueueFree();

        foreach (var sk in ClassDatabase.GetAllSkills())
        {
            // Filter passives by the current party. Empty AllowedClasses =
            // "everyone can drag this".
            if (!IsAbilityAllowedByCurrentParty(sk.AllowedClasses)) continue;
            var card = new SkillDragCard
            {
                Skill = sk,
                CardLabel = sk.SkillName,
                CardColor = sk.EffectColor,
            };
            _passiveBank.AddChild(card);
        }

        foreach (var a in ActiveAbilityDatabase.GetAll())
        {
            // Same filter for actives.
            if (!IsAbilityAllowedByCurrentParty(a.AllowedClasses)) continue;
            var card = new ActiveDragCard
            {
                Ability = a,
                CardLabel = a.Name,
                CardColor = a.Color,
            };
            _activeBank.AddChild(card);
        }
    }

    /// Redraw the 4 hotkey slots so they show the current assignments.
    private void RefreshHotkeyRow()
    {
        for (int i = 0; i < _hotkeyRow.GetChildCount(); i++)
        {
            // Only HotkeyDropSlot children are redrawn. The slots read their assignment back
            // through GetHotkey when they draw.
            if (_hotkeyRow.GetChild(i) is not HotkeyDropSlot hk) continue;
            hk.QueueRedraw();
        }
    }

    // ---- Drag/drop entrypoints (called by drop-target controls) -------
    public bool TryAssignPassive(ClassFamily fam, int slotIndex, string skillId)
    {
        // An unknown skill id is rejected without changing any state.
        var sk = ClassDatabase.GetSkill(skillId);
        if (sk == null) return false;

        // Class-restriction gate: skills with a non-empty AllowedClasses
        // list can only be dragged onto a member of an allowed class.
        if (!sk.IsAllowedFor(fam))
            return false;

        // Slots fill lazily. The list is padded with nulls up to slotIndex, so dropping onto slot
        // 2 of an empty member gives [null, null, id]. Null means an empty slot, and GetPassive
        // returns null for it.
        var list = _chosenPassives[fam];
        while (list.Count <= slotIndex) list.Add(null!);
        // No duplicates within a member — clear any other slot holding the same id.
        for (int i = 0; i < list.Count; i++)
            if (i != slotIndex && list[i] == skillId) list[i] = null!;
        list[slotIndex] = skillId;
        // The full Refresh rebuilds the member rows, so every PassiveDropSlot redraws from
        // _chosenPassives. That includes the slot that lost a duplicate.
        Refresh();
        return true;
    }

    public string? GetPassive(ClassFamily fam, int slotIndex)
    {
        var list = _chosenPassives[fam];
        // Slots past the end of the list were never filled and read as empty.
        if (slotIndex < 0 || slotIndex >= list.Count) return null;
        return list[slotIndex];
    }

    public void ClearPassive(ClassFamily fam, int slotIndex)
    {
        var list = _chosenPassives[fam];
        // An out-of-range index changes nothing, but the screen still refreshes.
        if (slotIndex >= 0 && slotIndex < list.Count) list[slotIndex] = null!;
        Refresh();
    }

    public bool TryAssignHotkey(int slotIndex, ActiveAbilityId id)
    {
        // Hotkey indices run from 0 to 3, matching Q, E, R and F in that order.
        if (slotIndex < 0 || slotIndex >= _hotkeys.Length) return false;
        var def = ActiveAbilityDatabase.Get(id);
        if (def == null) return false;
        // Actives are checked against the whole party, not a single member, since hotkeys are not
        // tied to one character.
        if (!IsAbilityAllowedByCurrentParty(def.AllowedClasses))
            return false;
        // An active sits on one hotkey only — clear any other slot holding it.
        for (int i = 0; i < _hotkeys.Length; i++)
            if (i != slotIndex && _hotkeys[i] == id) _hotkeys[i] = null;
        // The hotkey row is the only thing redrawn here. The banks depend only on which classes
        // are on, and assigning a hotkey does not change that.
        _hotkeys[slotIndex] = id;
        RefreshHotkeyRow();
        return true;
    }

    public ActiveAbilityId? GetHotkey(int slotIndex)
    {
        // Out-of-range indices read as unassigned instead of throwing.
        if (slotIndex < 0 || slotIndex >= _hotkeys.Length) return null;
        return _hotkeys[slotIndex];
    }

    public void ClearHotkey(int slotIndex)
    {
        // Clearing an out-of-range index does nothing.
        if (slotIndex >= 0 && slotIndex < _hotkeys.Length) _hotkeys[slotIndex] = null;
        RefreshHotkeyRow();
    }
}
