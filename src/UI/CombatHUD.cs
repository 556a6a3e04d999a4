/*
 * Builds and refreshes a combat overlay on a canvas layer: a commander health bar, a composure bar
 * per party member with downed and revive status plus skill charge bars, a dodge readiness label,
 * floor and gold labels, a full-screen minimap, and a bottom-centre ability bar. Initialize must
 * run first; it copies the member list and builds these controls. SetFloor only reaches the
 * minimap after that. Each frame _Process polls the commander, the members and a run manager found
 * by scene path. It writes bar values every frame, but rewrites the dodge, gold and floor labels
 * only when their watched value changes.
 */
using System.Collections.Generic;
using Godot;
using AshesOfGrace.Characters;
using AshesOfGrace.Combat;
using AshesOfGrace.Core;
using AshesOfGrace.World;

namespace AshesOfGrace.UI;

public partial class CombatHUD : CanvasLayer
{
    /// <summary>
    /// _members, _composureBars and _composureStatusLabels run in parallel: BuildUI adds one bar
    /// and one status label per member in list order, so index i in each list refers to the same
    /// party member, and _Process relies on that.
    /// </summary>
    private readonly List<PartyMember> _members = new List<PartyMember>();
    private readonly List<ProgressBar> _composureBars = new List<ProgressBar>();
    private readonly List<Label> _composureStatusLabels = new List<Label>();
    private VBoxContainer _partyBars;
    private readonly List<ActiveAbilitySlotUI> _abilitySlots = new List<ActiveAbilitySlotUI>();
    private HBoxContainer _abilityBar;
    private ProgressBar _commanderHpBar;
    private Label _dodgeLabel;
    private Label _goldLabel;
    private Label _floorLabel;
    private Minimap _minimap;
    /// <summary>
    /// Starting at -1 means the first frame with a run manager always differs from the stored
    /// value, so the labels get written even when gold is 0.
    /// </summary>
    private int _lastGold = -1;
    private int _lastFloor = -1;

    /// <summary>
    /// Each call replaces the ability bar with a new one, so the bar reflects the slots the manager
    /// holds at that moment.
    /// </summary>
    public void SetAbilityManager(ActiveAbilityManager mgr) { _abilityManager = mgr; BuildAbilityBar(); }

    /// <summary>
    /// Returns early without a manager. Otherwise it queues the previous bar for freeing and clears
    /// _abilitySlots, so the list holds only the new slots. The anchors pin both sides to the
    /// bottom centre, and the offsets make the bar 720 wide and 90 tall, ending 20 px above the
    /// bottom edge.
    /// </summary>
    private void BuildAbilityBar()
    {
        if (_abilityManager == null) return;
        _abilityBar?.QueueFree();
        _abilitySlots.Clear();
        var bar = _abilityBar = new HBoxContainer();
        bar.AnchorLeft = 0.5f; bar.AnchorRight = 0.5f; bar.AnchorTop = 1f; bar.AnchorBottom = 1f;
        bar.OffsetLeft = -360; bar.OffsetRight = 360; bar.OffsetTop = -110; bar.OffsetBottom = -20;
        bar.AddThemeConstantOverride("separation", 12);
        bar.MouseFilter = Control.MouseFilterEnum.Ignore;
        AddChild(bar);
        // Keys are picked by slot index, so this assumes SlotCount is at most four; a larger count
        // would index past this array.
        string[] keys = { "Q", "E", "R", "F" };
        for (int i = 0; i < ActiveAbilityManager.SlotCount; i++)
        {
            var def = _abilityManager.GetSlot(i);
            // An empty slot, where GetSlot returns null, shows a dash and a dim blue-grey colour.
            var slot = new ActiveAbilitySlotUI { AbilityManager = _abilityManager, SlotIndex = i, KeyLabel = keys[i], AbilityName = def?.Name ?? "—", Color = def?.Color ?? new Color(0.3f, 0.3f, 0.4f, 1f) };
            slot.CustomMinimumSize = new Vector2(130, 80);
            bar.AddChild(slot);
            _abilitySlots.Add(slot);
        }
    }
    private ActiveAbilityManager _abilityManager;
    private Commander _commander;
    /// <summary>
    /// The health component and run manager are looked up once, on the first _Process. _cacheBuilt
    /// is set even when a lookup returns null, so a missing node is not searched for again.
    /// </summary>
    private HealthComponent _cachedCmdHealth;
    private RunManager _cachedRunMgr;
    private bool _cacheBuilt;
    /// <summary>
    /// This starts false, so the first frame where CanDodge is true rewrites the label and applies
    /// the green colour.
    /// </summary>
    private bool _lastCanDodge;

    /// <summary>
    /// The members are copied into the HUD's own list, so later changes to the caller's list do not
    /// reach the bars. List order sets row order on screen.
    /// </summary>
    public void Initialize(Commander commander, List<PartyMember> members)
    {
        _commander = commander;
        _members.Clear();
        _members.AddRange(members);
        BuildUI();
    }

    public void SetFloor(FloorGenerator floor)
    {
        // Before Initialize has built the minimap this field is null, and the call does nothing.
        _minimap?.SetFloor(floor);
    }

    private void BuildUI()
    {
        // Top-left: Party panel
        var panel = new MarginContainer();
        // A full-rect margin container with 12 px sides and 8 px top and bottom holds the top-left
        // party column.
        panel.AnchorsPreset = (int)Control.LayoutPreset.FullRect;
        panel.AddThemeConstantOverride("margin_left", 12);
        panel.AddThemeConstantOverride("margin_top", 8);
        panel.AddThemeConstantOverride("margin_right", 12);
        panel.AddThemeConstantOverride("margin_bottom", 8);
        AddChild(panel);

        var vbox = new VBoxContainer();
        vbox.AnchorsPreset = (int)Control.LayoutPreset.TopLeft;
        panel.AddChild(vbox);

        // Commander row
        var cmdLabel = new Label { Text = "Commander" };
        cmdLabel.AddThemeColorOverride("font_color", new Color(0.85f, 0.85f, 0.95f));
        cmdLabel.AddThemeFontSizeOverride("font_size", 20);
        vbox.AddChild(cmdLabel);

        _commanderHpBar = CreateHpBar(new Color(0.4f, 0.75f, 1f));
        _commanderHpBar.CustomMinimumSize = new Vector2(280, 22);
        vbox.AddChild(_commanderHpBar);

        vbox.AddChild(new HSeparator());

        // Party rows
        _partyBars = new VBoxContainer();
        _partyBars.AddThemeConstantOverride("separation", 4);
        vbox.AddChild(_partyBars);

        // Each member gets a name row with a status label, then a composure bar, then one row per
        // filled skill slot, then a separator. A member with no assigned class falls back to green
        // and "???".
        for (int i = 0; i < _members.Count; i++)
        {
            var m = _members[i];
            var col = m.AssignedClass?.ClassColor ?? new Color(0.2f, 0.9f, 0.4f);
            var cls = m.AssignedClass?.ClassName ?? "???";

            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 6);
            _partyBars.AddChild(row);

            var nameLabel = new Label { Text = $"{m.DisplayName} — {cls}" };
            nameLabel.AddThemeColorOverride("font_color", col);
            nameLabel.AddThemeFontSizeOverride("font_size", 16);
            row.AddChild(nameLabel);

            var statusLabel = new Label { Text = "" };
            statusLabel.AddThemeFontSizeOverride("font_size", 12);
            statusLabel.AddThemeColorOverride("font_color", new Color(1f, 0.6f, 0.5f));
            row.AddChild(statusLabel);
            _composureStatusLabels.Add(statusLabel);

            var composureBar = CreateHpBar(col);
            composureBar.CustomMinimumSize = new Vector2(220, 12);
            _partyBars.AddChild(composureBar);
            _composureBars.Add(composureBar);

            // Skill charge pips.
            if (m.Skills != null)
            {
                // Empty skill slots are skipped, so only filled skills get a charge bar. Each bar
                // reads its member's skill slots through SlotIndex.
                for (int s = 0; s < m.Skills.MaxSlots; s++)
                {
                    var def = m.Skills.GetSkill(s);
                    if (def == null) continue;
                    var skillRow = new HBoxContainer();
                    skillRow.AddThemeConstantOverride("separation", 6);
                    _partyBars.AddChild(skillRow);

                    var bar = new AbilityChargeBar
                    {
                        Slots = m.Skills,
                        SlotIndex = s,
                        BarColor = def.EffectColor,
                        TooltipText = def.SkillName,
                    };
                    bar.CustomMinimumSize = new Vector2(140, 20);
                    skillRow.AddChild(bar);

                    var skillLabel = new Label { Text = def.SkillName };
                    skillLabel.AddThemeFontSizeOverride("font_size", 12);
                    skillLabel.AddThemeColorOverride("font_color", new Color(0.7f, 0.7f, 0.75f));
                    skillRow.AddChild(skillLabel);
                }
            }

            _partyBars.AddChild(new HSeparator());
        }

        // Bottom-left: Dodge charges
        var dodgePanel = new VBoxContainer();
        // Anchored to the bottom-left corner; the offsets make a box 238 wide and 62 tall, ending
        // 8 px above the bottom edge.
        dodgePanel.AnchorLeft = 0f; dodgePanel.AnchorTop = 1f;
        dodgePanel.AnchorRight = 0f; dodgePanel.AnchorBottom = 1f;
        dodgePanel.OffsetLeft = 12; dodgePanel.OffsetTop = -70;
        dodgePanel.OffsetRight = 250; dodgePanel.OffsetBottom = -8;
        AddChild(dodgePanel);

        _dodgeLabel = new Label { Text = "Dodge: Ready" };
        _dodgeLabel.AddThemeFontSizeOverride("font_size", 18);
        dodgePanel.AddChild(_dodgeLabel);

        // Top-right corner: Floor + Gold
        var topRightPanel = new VBoxContainer();
        // Anchored to the top-right corner; the offsets make a box 208 wide, spanning 8 to 60 px
        // from the top. The starting floor text is replaced as soon as a run manager reports a
        // floor.
        topRightPanel.AnchorLeft = 1f; topRightPanel.AnchorTop = 0f;
        topRightPanel.AnchorRight = 1f; topRightPanel.AnchorBottom = 0f;
        topRightPanel.OffsetLeft = -220; topRightPanel.OffsetTop = 8;
        topRightPanel.OffsetRight = -12; topRightPanel.OffsetBottom = 60;
        AddChild(topRightPanel);

        _floorLabel = new Label { Text = "Floor 1 — Room 1/5" };
        _floorLabel.HorizontalAlignment = HorizontalAlignment.Right;
        _floorLabel.AddThemeFontSizeOverride("font_size", 18);
        topRightPanel.AddChild(_floorLabel);

        _goldLabel = new Label { Text = "Gold: 0" };
        _goldLabel.HorizontalAlignment = HorizontalAlignment.Right;
        _goldLabel.AddThemeFontSizeOverride("font_size", 18);
        _goldLabel.AddThemeColorOverride("font_color", new Color(1f, 0.85f, 0.2f));
        topRightPanel.AddChild(_goldLabel);

        // Minimap (overlays entire screen)
        _minimap = new Minimap();
        // Zero offsets on full anchors stretch the minimap over the whole screen. Ignoring the
        // mouse lets clicks reach controls below it. It gets the same commander and member list as
        // the bars.
        _minimap.AnchorLeft = 0; _minimap.AnchorTop = 0;
        _minimap.AnchorRight = 1; _minimap.AnchorBottom = 1;
        _minimap.OffsetLeft = 0; _minimap.OffsetTop = 0;
        _minimap.OffsetRight = 0; _minimap.OffsetBottom = 0;
        _minimap.MouseFilter = Control.MouseFilterEnum.Ignore;
        _minimap.Initialize(_commander, _members);
        AddChild(_minimap);
    }

    private void BuildCache()
    {
        // When the node is missing this stays null, so the commander bar keeps the full value
        // CreateHpBar gave it.
        _cachedCmdHealth = _commander.GetNodeOrNull<HealthComponent>("HealthComponent");
        // The run manager is resolved by an absolute path from the scene tree root, so it is found
        // only when the scene is laid out that way.
        _cachedRunMgr = GetTree().Root.GetNodeOrNull<RunManager>("RunScene/RunManager");
        _cacheBuilt = true;
    }

    public override void _Process(double delta)
    {
        // Nothing updates until Initialize has set the commander. Commander HP is scaled by 100
        // onto the bar's 0 to 100 range.
        if (_commander == null) return;
        if (!_cacheBuilt) BuildCache();

        // Commander HP
        if (_cachedCmdHealth != null)
            _commanderHpBar.Value = _cachedCmdHealth.HpPercent * 100;

        // Composure bars
        for (int i = 0; i < _members.Count && i < _composureBars.Count; i++)
        {
            // The loop stops at the shorter of the member and bar lists, so a mismatch cannot
            // index past either one. For example, a composure of 0.42 fills the bar to 42.
            var m = _members[i];
            if (m == null) continue;
            _composureBars[i].Value = m.ComposurePercent * 100;

            var statusLabel = _composureStatusLabels[i];
            if (m.IsDowned)
            {
                // Revive progress is clamped to 0..1, scaled and rounded, for example 0.456 gives
                // 46 and "reviving 46%". The text is rewritten each frame while downed. The Length
                // check below clears it only once after recovery.
                int pct = Mathf.RoundToInt(Mathf.Clamp(m.ReviveProgress, 0f, 1f) * 100f);
                statusLabel.Text = $"DOWNED  reviving {pct}%";
            }
            else if (statusLabel.Text.Length > 0)
            {
                statusLabel.Text = "";
            }
        }

        // Dodge — only update label text when state changes
        bool canDodge = _commander.CanDodge;
        // Comparing against the last state means the text and colour override are set only on a
        // transition, not every frame.
        if (canDodge != _lastCanDodge)
        {
            _lastCanDodge = canDodge;
            _dodgeLabel.Text = canDodge ? "Dodge: Ready" : "Dodge: ...";
            _dodgeLabel.AddThemeColorOverride("font_color", canDodge
                ? new Color(0.5f, 1f, 0.5f)
                : new Color(0.6f, 0.6f, 0.6f));
        }

        // Gold + Floor — only update on change
        if (_cachedRunMgr != null)
        {
            // Gold is copied into _lastGold before formatting, so the label shows exactly the
            // value that the next comparison uses.
            if (_cachedRunMgr.Gold != _lastGold)
            {
                _lastGold = _cachedRunMgr.Gold;
                _goldLabel.Text = $"Gold: {_lastGold}";
            }
            if (_cachedRunMgr.CurrentFloor != _lastFloor)
            {
                _lastFloor = _cachedRunMgr.CurrentFloor;
                // This replaces the initial room text with the floor number alone.
                _floorLabel.Text = $"Floor {_lastFloor}";
            }
        }
    }

    /// <summary>
    /// Creates a bar with a 0 to 100 range that starts full, has no percentage text, a dark
    /// background, and a fill in the given colour. Callers override the 180 by 14 minimum size to
    /// suit each row.
    /// </summary>
    private static ProgressBar CreateHpBar(Color color)
    {
        var bar = new ProgressBar { CustomMinimumSize = new Vector2(180, 14) };
        bar.MaxValue = 100; bar.Value = 100;
        bar.ShowPercentage = false;

        var bgStyle = new StyleBoxFlat();
        bgStyle.BgColor = new Color(0.15f, 0.15f, 0.2f);
        bar.AddThemeStyleboxOverride("background", bgStyle);

        var fillStyle = new StyleBoxFlat();
        fillStyle.BgColor = color;
        bar.AddThemeStyleboxOverride("fill", fillStyle);

        return bar;
    }
}
