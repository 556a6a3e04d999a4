using System;
using System.Collections.Generic;
using Godot;
using AshesOfGrace.Autoload;
using AshesOfGrace.Combat;
using AshesOfGrace.World;

namespace AshesOfGrace.Characters;

/// <summary>
/// AI-controlled party member with class-based stats and role logic.
/// </summary>
public partial class PartyMember : CharacterBody2D
{
    [Export] public string DisplayName { get; set; } = "Adventurer";
    [Export] public bool ShowDebugRange { get; set; } = false;
    public AttackShape AttackShape { get; private set; }

    // Set by AssignClass()
    public ClassDefinition AssignedClass { get; private set; }
    public Role AssignedRole { get; private set; }
    public SkillSlots Skills => _skillSlots;

    // Base stats (overridden per class)
    public float MoveSpeed { get; private set; } = 180.0f;
    public float AttackRange { get; private set; } = 40.0f;
    public float AttackDamage { get; private set; } = 12.0f;
    public float AttackCooldown { get; private set; } = 0.8f;
    public float AttackKnockback { get; private set; } = 100f;
    public float AttackStunDuration { get; private set; } = 0.2f;
    public HealthComponent Health => _health;
    public float AttackCooldownPercent
    {
        get
        {
            if (AttackCooldown <= 0f) return 0f;
            return Mathf.Clamp(_attackTimer / AttackCooldown, 0f, 1f);
        }
    }

    /// <summary>
    /// Two and a half times the attack range, scaled by the class's detection multiplier.
    /// </summary>
    public float DetectionRange => AttackRange * 2.5f
        * (AssignedClass?.DetectionRangeMultiplier ?? 1.0f);

    // ----- Composure (life bar + downed state) -----

    // No defensive stats yet — fixed pool.
    public float MaxComposure { get; private set; } = 100f;

    public float CurrentComposure { get; private set; } = 100f;

    public float ComposurePercent =>
        MaxComposure <= 0 ? 0f : CurrentComposure / MaxComposure;

    public bool IsDowned { get; private set; } = false;

    private const float OutOfCombatRegenPerSec = 50f;
    private const float InCombatRegenPerSec = 5f;

    /// <summary>
    /// Can exceed 1 for one frame before Revive resets it, which is why drawing clamps it.
    /// </summary>
    public float ReviveProgress => _reviveTimer / ReviveDuration;
    private float _reviveTimer = 0f;
    private const float ReviveRange = 50f;
    private const float ReviveDuration = 1f;
    private const float ReviveComposureRestore = 50f;
    public void HealComposure(float amount)
    {
        if (IsDowned) return;
        CurrentComposure = Mathf.Min(CurrentComposure + amount, MaxComposure);
    }
    public int PendingCritStacks { get; set; } = 0;
    public int PendingBleedStacks { get; set; } = 0;
    public int BasicAttackPierces { get; set; } = 99;
    public bool BasicAttackAppliesSlow { get; set; } = false;
    public bool ShadowStepOnAttack { get; set; } = false;
    public float DodgeChance { get; set; } = 0f;

    // On-hit status tuning
    private const float BleedDamagePerTick = 4f;
    private const float BleedDuration = 3f;
    private const float SlowMagnitude = 0.75f;
    private const float SlowDuration = 1.5f;
    private const float BurnDamagePerTick = 5f;
    private const float BurnDuration = 3f;
    private const float FreezeDuration = 0.5f;

    private const float HealerBasicHealAmount = 12f;

    private Vector2 _decoyHidePosition;
    private readonly List<DecoyClone> _activeDecoys = new();
    public bool IsDecoyHiding => _activeDecoys.Count > 0;

    public void EnterDecoyHide(List<DecoyClone> clones, Vector2 hidePosition)
    {
        _activeDecoys.Clear();
        _activeDecoys.AddRange(clones);
        _decoyHidePosition = hidePosition;
        GlobalPosition = hidePosition;
        Visible = false;
    }

    private void UpdateDecoyHide()
    {
        // Clean expired/freed refs
        for (int i = _activeDecoys.Count - 1; i >= 0; i--)
        {
            var d = _activeDecoys[i];
            if (d == null || !GodotObject.IsInstanceValid(d))
                _activeDecoys.RemoveAt(i);
        }
        // All decoys gone → reveal
        if (_activeDecoys.Count == 0)
            Visible = true;
    }
    public float IncomingDamageMultiplier { get; set; } = 1f;
    public float IncomingKnockbackMultiplier { get; set; } = 1f;
    public float IncomingStunMultiplier { get; set; } = 1f;
    private readonly List<Node2D> _cachedEnemies = new();

    public bool BasicAttackAppliesBurn { get; set; } = false;
    public bool BasicAttackAppliesFreeze { get; set; } = false;
    public bool BasicAttackReducesCooldowns { get; set; } = false;
    public bool CanReviveAllies { get; set; } = false;

    public bool HasActiveShieldWall { get; set; } = false;

    public void AddBarrierStack()
    {
        // The barrier is created on demand as a sibling, so it lives beside the member and is
        // recreated if freed.
        if (_stackingBarrier == null || !GodotObject.IsInstanceValid(_stackingBarrier))
        {
            _stackingBarrier = new StackingBarrier
            {
                OwnerMember = this,
                Name = "StackingBarrier",
                GlobalPosition = GlobalPosition
            };
            GetParent().AddChild(_stackingBarrier);
        }
        _stackingBarrier.AddStack();
    }

    public void AbsorbGuardianDamage(float amount)
    {
        if (IsDowned || _health == null || _health.IsDead) return;
        // Guardian damage bypasses dodge, barrier and stun, and can down the guardian.
        CurrentComposure = Mathf.Max(CurrentComposure - amount, 0f);
        if (CurrentComposure <= 0f)
            EnterDowned();
    }

    private readonly List<Node2D> _cachedAllies = new();
    private HealthComponent _health;
    private SkillSlots _skillSlots;
    private StatusEffectComponent _status;
    private StackingBarrier _stackingBarrier;
    private Polygon2D _polygon;

    private float _attackTimer = 0f;
    private Node2D _currentTarget;
    private Node2D _commander;
    private float _stunTimer = 0f;
    private Vector2 _knockbackVelocity = Vector2.Zero;
    private float _impulseTimer = 0f;
    private Vector2 _impulseVelocity = Vector2.Zero;
    private bool HasImpulse => _impulseTimer > 0f;
    private const float KnockbackForce = 250f;
    private const float KnockbackDecay = 8f;
    private const float MinStunDuration = 0.0625f;
    private const float MaxStunDuration = 0.3f;

    public bool IsStunned => _stunTimer > 0f;
    public StatusEffectComponent Status => _status;

    public void ApplyImpulse(Vector2 velocity, float duration)
    {
        _impulseVelocity = velocity;
        _impulseTimer = duration;
    }

    public ActiveAbilityManager ActiveAbilityManager { get; set; }
    public PathGrid PathGrid { get; set; }
    private List<Vector2I> _path;
    private int _pathIndex;
    private float _pathRecomputeTimer;
    private Vector2 _pathGoalCache;
    private const float PathRecomputeInterval = 0.3f;
    private bool _isAbilityCasting;
    public bool IsAbilityCasting
    {
        get => _isAbilityCasting;
        set
        {
            if (_isAbilityCasting == value) return;
            _isAbilityCasting = value;
            // Walls only while casting; enemies collide again at end
            if (value)
                CollisionMask = (1u << 1);          // walls only
            else
                CollisionMask = (1u << 1) | (1u << 2);  // walls + enemies
        }
    }

    public Vector2? AbilityHoldPosition { get; set; }

    private float _dodgeBoostTimer = 0f;
    private const float DodgeBoostDuration = 0.4f;
    private const float DodgeBoostMultiplier = 2.5f;

    // Living-entity movement: per-member positional drift.
    private float _driftPhaseX;
    private float _driftPhaseY;
    private float _driftFreqX;
    private float _driftFreqY;
    private float _driftTime;
    private const float DriftAmount = 14f;
    private const float DriftComfortRadius = 160f;
    private const float DriftStrength = 0.3f;

    private float _threatReactivity = 1.0f;

    // Danger awareness: project projectiles reactively + ground hazards.
    private const float ProjectileAwarenessRadius = 100f;
    private const float DangerMargin = 15f;
    private const float EffectiveSpeedFactor = 0.35f;
    private bool _isEvadingDanger;
    private string _lastDangerSource;

    /// Log danger events to a file for debugging (Godot stdout is unreliable during headless runs).
    private static readonly string _dangerLogPath = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
        "Documents/Projects/ashes-of-grace/danger_debug.log");
    private static bool _logCleared = false;

    private static void LogDanger(string msg)
    {
        try
        {
            if (!_logCleared)
            {
                System.IO.File.WriteAllText(_dangerLogPath, "");
                _logCleared = true;
            }
            System.IO.File.AppendAllText(_dangerLogPath, msg + "\n");
        }
        catch (System.IO.IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public override void _Ready()
    {
        _health = GetNode<HealthComponent>("HealthComponent");
        // HP never drops the member. The HealthComponent stays invincible and Damaged drives
        // composure, so OnDied is reached only through other paths.
        _health.Invincible = true; // Composure handles downing instead of HP
        _health.Died += OnDied;
        _health.Damaged += OnDamaged;

        _skillSlots = GetNode<SkillSlots>("SkillSlots");
        _skillSlots.OwnerMember = this;

        _status = new StatusEffectComponent { Name = "StatusEffectComponent" };
        AddChild(_status);
        _polygon = GetNode<Polygon2D>("Polygon2D");
        _commander = GetTree().GetFirstNodeInGroup("commander") as Node2D;

        _driftPhaseX = (float)GD.RandRange(0, Mathf.Tau);
        _driftPhaseY = (float)GD.RandRange(0, Mathf.Tau);
        _driftFreqX = (float)GD.RandRange(0.6, 1.2);
        _driftFreqY = (float)GD.RandRange(0.6, 1.2);

        EventBus.DodgeSuccess += OnCommanderDodge;
    }

    public override void _ExitTree()
    {
        EventBus.DodgeSuccess -= OnCommanderDodge;
        if (_health != null)
        {
            _health.Died -= OnDied;
            _health.Damaged -= OnDamaged;
        }
    }

    public void AssignClass(ClassFamily family)
    {
        ClassDefinition def = ClassDatabase.GetClass(family);
        if (def == null) return;

        AssignedClass = def;
        AssignedRole = RoleMapping.GetRole(family);

        // Apply stats
        MoveSpeed = def.MoveSpeed;
        AttackRange = def.AttackRange;
        AttackDamage = def.AttackDamage;

        // Cooldown is the reciprocal of attacks per second, so AttackSpeed 1.25 gives 0.8s. An
        // AttackSpeed of zero makes this infinite.
        AttackCooldown = 1.0f / def.AttackSpeed;
        AttackKnockback = def.AttackKnockback;
        AttackStunDuration = def.AttackStunDuration;
        AttackShape = def.AttackShape;

        _health.MaxHp = def.BaseHp;
        _health.ResetHp();

        _polygon.Color = def.ClassColor;

        // Read reactivity from the def (supports runtime overrides).
        float reactivity = def.ThreatReactivity >= 0f
            ? def.ThreatReactivity
            : Mathf.Clamp(def.DexterityMultiplier * 0.5f, 0f, 1f);
        _threatReactivity = reactivity;
        // This overwrite means the computed value above never takes effect, and danger avoidance
        // always runs.
        _threatReactivity = 1.0f; // Adventurers always respond to threats

        // Configure skill slots and auto-assign starter passives
        _skillSlots.Configure(def.PassiveSlots);
        var kit = def.Kit;
        if (kit != null)
        {
            // Starter passives fill slots from 0 upward and stop at whichever runs out first, the
            // kit's list or the class's passive slot count. Unknown ids leave their slot empty.
            for (int i = 0; i < kit.StarterPassiveIds.Count && i < def.PassiveSlots; i++)
            {
                var skill = ClassDatabase.GetSkill(kit.StarterPassiveIds[i]);
                if (skill != null)
                    _skillSlots.SetSkill(i, skill);
            }
        }
    }

    public bool LearnSkill(SkillDefinition skill)
    {
        // Slot 0 is the basic attack (locked). Dynamic skills go into slots 1+.
        for (int i = 1; i < _skillSlots.MaxSlots; i++)
        {
            if (_skillSlots.GetSkill(i) == null)
            {
                _skillSlots.SetSkill(i, skill);
                return true;
            }
        }
        return false;
    }

    public override void _PhysicsProcess(double delta)
    {
        if (_health.IsDead) return;
        float dt = (float)delta;

        // Invisible decoy fake-out — skip all behavior until decoys expire
        if (IsDecoyHiding)
        {
            UpdateDecoyHide();
            if (IsDecoyHiding)
            {
                Velocity = Vector2.Zero;
                // Position is re-pinned every frame so nothing can push the hidden member off its
                // spot.
                GlobalPosition = _decoyHidePosition; // Stay invisible & unmovable
                MoveAndSlide();
                return;
            }
        }

        // Statuses and skill timers tick even while downed. Regen and attack, stun and impulse
        // timers below do not.
        _status?.Tick(dt, _health);
        _skillSlots?.OnTimerTick(dt);
        if (IsDowned)
        {
            ProcessDowned(dt);
            Velocity = Vector2.Zero;
            MoveAndSlide();
            return;
        }

        // Status effects that prevent acting
        if (_status != null && !_status.CanAct)
        {
            Velocity = Vector2.Zero;
            MoveAndSlide();
            return;
        }

        UpdateComposureRegen(dt);
        _attackTimer -= dt;
        _dodgeBoostTimer -= dt;
        _stunTimer -= dt;
        _impulseTimer -= dt;

        // Stunned: push backward and skip normal movement
        if (IsStunned)
        {
            Velocity = _knockbackVelocity;
            // Knockback decays exponentially. At 60 fps each frame keeps about 87% of the
            // velocity.
            _knockbackVelocity = _knockbackVelocity.Lerp(Vector2.Zero, dt * KnockbackDecay);
            MoveAndSlide();
            return;
        }

        // Impulse: dash forward, overrides normal movement
        if (HasImpulse)
        {
            Velocity = _impulseVelocity;
            MoveAndSlide();
            return;
        }

        // Ability casting: hold position
        if (IsAbilityCasting && AbilityHoldPosition.HasValue)
        {
            Vector2 toHold = AbilityHoldPosition.Value - GlobalPosition;
            float dist = toHold.Length();
            if (dist > 4f)
            {
                // Push into the hold position instead of snapping — prevents overshoot
                Velocity = toHold.Normalized() * Mathf.Min(dist * 42f, 1800f);
            }
            else
            {
                Velocity = Vector2.Zero;
            }
            MoveAndSlide();
            return;
        }

        _driftTime += dt;

        // Find enemy target (any enemy within detection range)
        List<Node2D> enemies = GetEnemiesInRange();
        List<Node2D> allies = GetAllies();

        RoleBehavior.RoleAction action = RoleBehavior.Evaluate(
            AssignedRole, this, _commander, enemies, allies);
        _currentTarget = action.Target;

        // --- Living entity: positional drift ---
        Vector2 drift = new Vector2(
            Mathf.Sin(_driftTime * _driftFreqX + _driftPhaseX),
            Mathf.Cos(_driftTime * _driftFreqY + _driftPhaseY)) * DriftAmount;
        action.DesiredPosition += drift;

        // Comfort radius: don't drift too far from the commander.
        if (_commander != null)
        {
            Vector2 anchorToCommander = _commander.GlobalPosition - action.DesiredPosition;
            float anchorDist = anchorToCommander.Length();
            if (anchorDist > DriftComfortRadius)
            {
                // Only the excess beyond 160px is pulled back, at 30%. A goal 260px from the
                // commander moves 30px closer.
                float pull = anchorDist - DriftComfortRadius;
                action.DesiredPosition += anchorToCommander.Normalized() * pull * DriftStrength;
            }
        }

        _isEvadingDanger = false;

        // Always check danger (reactive pull away, predictive reroute).
        // Using DesiredPosition directly from RoleBehavior — formations handle role-based positioning.
        // Danger avoidance only overrides for proactive escape from AOE zones.
        if (_threatReactivity > 0f)
        {
            Vector2 before = action.DesiredPosition;
            action.DesiredPosition = AdjustForDanger(action.DesiredPosition, enemies);
            if (before.DistanceTo(action.DesiredPosition) > 2f)
                LogDanger($"[DANGER] {DisplayName} adjusted by {before.DistanceTo(action.DesiredPosition):F0}px evading={_isEvadingDanger} src={_lastDangerSource}");
        }

        // Skill check before attack
        if (_currentTarget != null || NeedsHealing())
            _skillSlots.TryUseSkill(this, _currentTarget, allies);

        // Attack target if in range and role allows
        if (action.ShouldAttack)
            AttackTarget();

        // Only slow down while stopped on an actual attack position.
        // Backline members keep moving toward their desired position.
        if (action.ShouldAttack && !_isEvadingDanger && AssignedRole != Role.Backline)
            Velocity = Velocity.Lerp(Vector2.Zero, 0.3f);
        else
            MoveTowardPosition(action.DesiredPosition);

        // Reset revive flag; the downed ally sets it again next frame
        if (IsActivelyReviving)
            IsActivelyReviving = false;

        MoveAndSlide();
    }

    /// <summary>
    /// Danger layers run in order (AOE, then melee, then projectiles). Each works on the result of
    /// the one before, so later checks can move the goal back toward an earlier hazard. The source
    /// string records only the last one that acted.
    /// </summary>
    private Vector2 AdjustForDanger(Vector2 desiredPos, IList<Node2D> enemies)
    {
        Vector2 result = desiredPos;
        _lastDangerSource = "none";

        // 1. Hostile AOE zones (with anticipation)
        foreach (Node zone in GetTree().GetNodesInGroup("hostile_aoe"))
        {
            if (zone is not AoeZone aoe || !aoe.IsDangerous) continue;
            float timeLeft = aoe.TimeUntilDetonation;
            bool destInside = aoe.IsPointInside(result);
            bool selfInside = aoe.IsPointInside(GlobalPosition);

            if (selfInside)
                LogDanger($"[AOE] {DisplayName} INSIDE zone, timeLeft={timeLeft:F2}s, shape={aoe.Shape}, pos={GlobalPosition}, zonePos={aoe.GlobalPosition}");

            // Standing inside a zone overrides the goal outright and marks evasion, which makes
            // movement unsmoothed and stops the attack-stop slowdown.
            if (selfInside)
            {
                result = aoe.GetNearestSafePosition(GlobalPosition, DangerMargin);
                _isEvadingDanger = true;
                _lastDangerSource = $"aoe_escape({aoe.Shape})";
                continue;
            }
            if (!destInside) continue;
            // Reroute only when we cannot reach the goal before detonation. At MoveSpeed 180 a
            // goal 90px away takes 0.5s, so a zone with 0.3s left moves the goal out. The Max with
            // 1 guards against zero speed.
            float timeToReach = GlobalPosition.DistanceTo(result) / Mathf.Max(MoveSpeed, 1f);
            if (timeToReach > timeLeft)
            {
                result = aoe.GetNearestSafePosition(result, DangerMargin);
                _lastDangerSource = $"aoe_reroute({aoe.Shape})";
            }
        }

        // 2. Enemy melee threat radii
        foreach (Node2D enemy in enemies)
        {
            if (enemy is not Enemy e) continue;
            float threatRadius = e.MeleeThreatRadius;
            if (threatRadius <= 0f) continue;
            // Only members whose attack range is at least twice the enemy's melee radius keep out
            // of melee reach. Shorter-ranged members must close in to hit, so they ignore it.
            if (AttackRange < threatRadius * 2f) continue;
            if (result.DistanceTo(e.GlobalPosition) >= threatRadius + DangerMargin) continue;

            Vector2 away = result - e.GlobalPosition;
            // Fall back to our own offset, then to a fixed direction, so Normalized never runs on
            // a near-zero vector.
            if (away.LengthSquared() < 1f) away = GlobalPosition - e.GlobalPosition;
            if (away.LengthSquared() < 1f) away = Vector2.Right;
            away = away.Normalized();
            float escDist = threatRadius + DangerMargin;
            // The goal is placed exactly on the edge of the threat radius plus margin, not merely
            // pushed by some amount.
            result = e.GlobalPosition + away * escDist;
            _lastDangerSource = $"melee_threat({e.Type})";
        }

        // 3. Incoming projectiles
        foreach (Node n in GetTree().GetNodesInGroup("hostile_projectiles"))
        {
            if (n is not Projectile proj) continue;
            Vector2 toUs = GlobalPosition - proj.GlobalPosition;
            float projDist = toUs.Length();
            // Projectiles closer than 4px are skipped because the direction to them is unstable at
            // that range.
            if (projDist > ProjectileAwarenessRadius || projDist < 4f) continue;
            Vector2 projDir = proj.Direction.Normalized();
            // Projectile check: only projectiles heading roughly at us count, where the dot of
            // direction-to-us and projectile heading is at least 0.4, that is within about 66
            // degrees of dead-on.
            if (toUs.Normalized().Dot(projDir) < 0.4f) continue;
            // Perpendicular miss distance is the 2D cross product of toUs with the unit heading. A
            // projectile passing 10px off-line gives perpDist 10.
            float perpDist = Mathf.Abs(toUs.X * projDir.Y - toUs.Y * projDir.X);
            if (perpDist > 25f) continue;
            Vector2 dodge = new Vector2(-projDir.Y, projDir.X);
            // Dodge to whichever perpendicular side we already sit on, so the step widens the gap
            // rather than crossing the projectile's path.
            if (toUs.Dot(dodge) < 0f) dodge = -dodge;
            // Sidestep grows as the line gets closer: 25 - perpDist, so a dead-on shot pushes the
            // goal 25px sideways, one 20px off pushes only 5px.
            result += dodge * (25f - perpDist);
            _lastDangerSource = "projectile";
        }

        return result;
    }

    private void MoveTowardPosition(Vector2 target)
    {
        Vector2 resolved = ResolvePathTarget(target);
        Vector2 toTarget = resolved - GlobalPosition;
        float dist = toTarget.Length();

        if (dist < 8f)
        {
            Velocity = Velocity.Lerp(Vector2.Zero, 0.3f);
            return;
        }

        // Arrive steering: slow down near the target so members settle in
        // formation instead of oscillating. Distance / 60 → speed factor,
        // clamped between 0.3 and 1.5.
        float arriveFactor = Mathf.Clamp(dist / 60f, 0.3f, 1.5f);

        Vector2 desired = toTarget.Normalized() * MoveSpeed * arriveFactor;
        if (_dodgeBoostTimer > 0f)
            desired *= DodgeBoostMultiplier;

        // Status effect speed modifier
        float speedMod = _status?.MoveSpeedMultiplier ?? 1f;

        // Revive slow: reviver is 50% slower while actively reviving
        if (IsActivelyReviving)
            speedMod *= 0.5f;

        if (speedMod != 1f)
            desired *= speedMod;

        // If danger-evading, move directly toward the safe target (no smoothing)
        if (_isEvadingDanger)
        {
            Velocity = desired;
            return;
        }

        Velocity = Velocity.Lerp(desired, 0.2f);
    }

    // Returns a location along a path toward the given goal, advancing across tiles.
    // Falls back to the direct target when the path is unavailable or line-of-sight is clear.
    private Vector2 ResolvePathTarget(Vector2 target)
    {
        if (PathGrid == null)
            return target;

        // Close enough already — keep plain steering at short range.
        float distToGoal = GlobalPosition.DistanceTo(target);
        // 37.5 is used both as the skip-pathing distance and as the goal-moved threshold below.
        if (distToGoal < 37.5f)
            return target;

        // If the target is visible, no path needed.
        if (PathGrid.HasLineOfSight(GlobalPosition, target))
        {
            _path = null;
            _pathIndex = 0;
            return target;
        }

        // Recompute the path periodically, when the goal moves, or when the current one is spent.
        _pathRecomputeTimer -= (float)GetPhysicsProcessDeltaTime();
        bool goalMoved = _pathGoalCache.DistanceTo(target) > 37.5f;
        bool needsPath = _path == null || _pathIndex >= _path.Count;

        if (_pathRecomputeTimer <= 0f || goalMoved || needsPath)
        {
            Vector2I start = PathGrid.WorldToTile(GlobalPosition);
            Vector2I goal = PathGrid.WorldToTile(target);
            _path = Pathfinder.FindPath(PathGrid, start, goal);
            _pathIndex = 0;
            _pathRecomputeTimer = PathRecomputeInterval;
            _pathGoalCache = target;
        }

        // No path or an empty result falls back to straight steering. Walls then rely on
        // MoveAndSlide.
        if (_path == null || _path.Count == 0)
            return target; // fall back to direct steering

        // Advance to the next tile center once close to the current one
        Vector2 next = PathGrid.TileCenterToWorld(_path[_pathIndex]);
        if (GlobalPosition.DistanceTo(next) < 15f)
        {
            _pathIndex++;
            if (_pathIndex >= _path.Count)
                return target; // path exhausted — close enough to the true goal
            next = PathGrid.TileCenterToWorld(_path[_pathIndex]);
        }

        return next;
    }

    private List<Node2D> GetEnemiesInRange()
    {
        _cachedEnemies.Clear();
        float detectionRange = DetectionRange;

        foreach (Node node in GetTree().GetNodesInGroup("enemies"))
        {
            if (node is not Node2D enemy) continue;

            // Skip dead enemies
            var enemyHealth = enemy.GetNodeOrNull<HealthComponent>("HealthComponent");
            if (enemyHealth != null && enemyHealth.IsDead) continue;

            float dist = GlobalPosition.DistanceTo(enemy.GlobalPosition);
            // Enemies are gathered out to 1.5 × DetectionRange, wider than FindNearestEnemy's
            // plain range. DetectionRange is already 2.5 × AttackRange × class multiplier.
            if (dist > detectionRange * 1.5f) continue; // Only consider enemies within broader range
            _cachedEnemies.Add(enemy);
        }

        return _cachedEnemies;
    }

    private void OnDamaged(float amount)
    {
        if (IsDecoyHiding) return; // Invisible — decoys take the hit, not us
        if (_status != null && _status.IsIntangible) return; // Shadow Step immunity

        // Damage response multiplier (for shield walls, class traits, etc.)
        if (IncomingDamageMultiplier != 1f)
            amount *= IncomingDamageMultiplier;

        // Downed adventurers take no composure damage — only revivable
        if (!IsDowned)
        {
            // Dodge chance (thief passive)
            if (DodgeChance > 0f && GD.Randf() < DodgeChance)
                return;

            // Stacking barrier absorbs hits before composure (Warrior Leader skill)
            if (_stackingBarrier != null && GodotObject.IsInstanceValid(_stackingBarrier) && _stackingBarrier.TryConsumeStack())
                return;

            // Guardian interception — if a Guardian is protecting this member,
            // they soak 1/3 of the incoming damage to their own composure.
            PartyMember guardian = GuardianRegistry.FindGuardianFor(this);
            float composureDamage = amount;
            if (guardian != null)
            {
                // A guardian takes one third of the damage on its own composure and this member
                // takes two thirds. A 30 hit becomes 20 here and 10 on the guardian, and the
                // guardian's share can down it.
                composureDamage = amount * GuardianRegistry.OriginalShare;
                guardian.AbsorbGuardianDamage(amount * GuardianRegistry.SoldierShare);
            }

            CurrentComposure = Mathf.Max(CurrentComposure - composureDamage, 0f);
            if (CurrentComposure <= 0f)
            {
                // Returning here skips stun and knockback on the downing hit. EnterDowned has
                // already cleared those.
                EnterDowned();
                return;
            }
        }
        // A downed member takes no stun or knockback either, so none is waiting at its revival.
        if (IsDowned) return;

        // Stun scales with the hit after the damage multiplier: 0.0625 + amount × 0.0125, clamped
        // to 0.0625 to 0.3. A 12 hit gives 0.2125s, and any hit of about 19 or more caps at 0.3s.
        float stunDuration = Mathf.Clamp(
            MinStunDuration + (amount * 0.0125f),
            MinStunDuration, MaxStunDuration);

        // Damage response stun multiplier
        stunDuration *= IncomingStunMultiplier;

        // Max keeps a longer running stun from being shortened by a weaker follow-up hit.
        _stunTimer = Mathf.Max(_stunTimer, stunDuration);

        // Knockback away from nearest enemy, or in a random direction
        Node2D nearest = FindNearestEnemy();
        Vector2 awayDir;
        if (nearest != null)
            awayDir = (GlobalPosition - nearest.GlobalPosition).Normalized();
        else
        {
            float randAngle = (float)GD.RandRange(0, Mathf.Tau);
            awayDir = new Vector2(Mathf.Cos(randAngle), Mathf.Sin(randAngle));
        }

        // Knockback strength is 250 × clamp(amount/15, 0.5, 2). A 15 hit gives 250, a 5 hit 125,
        // and 30 or more gives 500, before the incoming multiplier.
        _knockbackVelocity = awayDir * KnockbackForce
            * Mathf.Clamp(amount / 15f, 0.5f, 2.0f)
            * IncomingKnockbackMultiplier;

        // Reset attack timer so they don't immediately fire back after getting stunned
        _attackTimer = AttackCooldown;
    }

    private bool NeedsHealing()
    {
        // Only the healer has a heal skill — don't go healing for other classes
        if (AssignedClass?.Family != ClassFamily.Healer) return false;

        foreach (Node n in GetTree().GetNodesInGroup("party"))
        {
            if (n is PartyMember p && !p.IsDowned && p.ComposurePercent < 0.85f)
                return true;
        }
        if (_commander != null)
        {
            var ch = _commander.GetNodeOrNull<HealthComponent>("HealthComponent");
            if (ch != null && !ch.IsDead && ch.HpPercent < 0.8f)
                return true;
        }
        return false;
    }

    private void EnterDowned()
    {
        IsDowned = true;
        _reviveTimer = 0f;
        _stunTimer = 0f;
        _knockbackVelocity = Vector2.Zero;
        // Leaving cast mode also restores enemy collision.
        IsAbilityCasting = false;
        AbilityHoldPosition = null;
        QueueRedraw();
    }

    private void ProcessDowned(float dt)
    {
        bool inRange = false;

        // Commander proximity
        if (_commander != null && GlobalPosition.DistanceTo(_commander.GlobalPosition) <= ReviveRange)
            inRange = true;

        // Reviver proximity — scan CanReviveAllies members
        if (!inRange)
        {
            foreach (Node n in GetTree().GetNodesInGroup("party"))
            {
                if (n is not PartyMember p || p == this || p.IsDowned) continue;
                if (!p.CanReviveAllies) continue;
                // Only the first reviver found is flagged as reviving.
                if (GlobalPosition.DistanceTo(p.GlobalPosition) <= ReviveRange)
                {
                    inRange = true;
                    p.IsActivelyReviving = true;
                    break;
                }
            }
        }

        // Out of range, revive progress drains at half speed instead of resetting. A 0.6s partial
        // needs 1.2s away to fully lose.
        if (inRange)
        {
            _reviveTimer += dt;
            if (_reviveTimer >= ReviveDuration)
                Revive();
        }
        else if (_reviveTimer > 0f)
        {
            _reviveTimer = Mathf.Max(0f, _reviveTimer - dt * 0.5f);
        }

        QueueRedraw();
    }

    /// True when this member is actively reviving an adventurer.
    public bool IsActivelyReviving { get; set; } = false;

    private void Revive()
    {
        IsDowned = false;
        _reviveTimer = 0f;
        // Revive sets composure to a flat 50, whatever the maximum.
        CurrentComposure = ReviveComposureRestore;
        QueueRedraw();
    }

    private void UpdateComposureRegen(float dt)
    {
        // Regen runs only while not downed. In combat means any living aggro'd enemy anywhere, not
        // just nearby ones.
        if (CurrentComposure >= MaxComposure) return;

        bool inCombat = IsAnyEnemyAggrod();
        float regenRate = inCombat ? InCombatRegenPerSec : OutOfCombatRegenPerSec;

        CurrentComposure = Mathf.Min(
            CurrentComposure + regenRate * dt,
            MaxComposure);
    }

    private bool IsAnyEnemyAggrod()
    {
        // True if any living enemy is in combat (fighting the player or attacking party)
        foreach (Node n in GetTree().GetNodesInGroup("enemies"))
        {
            if (n is Enemy e)
            {
                var h = e.GetNodeOrNull<HealthComponent>("HealthComponent");
                if (h != null && h.IsDead) continue;
                if (e.IsAggrod) return true;
            }
        }
        return false;
    }

    private PartyMember FindAllyNeedingComposure(float range, float threshold = 0.999f)
    {
        PartyMember closest = null;
        float closestPercent = float.MaxValue;

        foreach (Node n in GetTree().GetNodesInGroup("party"))
        {
            if (n is not PartyMember p || p == this) continue;
            if (p.IsDowned) continue;
            if (p.ComposurePercent >= threshold) continue;
            if (GlobalPosition.DistanceTo(p.GlobalPosition) > range) continue;

            if (p.ComposurePercent < closestPercent)
            {
                closestPercent = p.ComposurePercent;
                closest = p;
            }
        }

        return closest;
    }

    private List<Node2D> GetAllies()
    {
        _cachedAllies.Clear();
        foreach (Node n in GetTree().GetNodesInGroup("party"))
            if (n is Node2D a) _cachedAllies.Add(a);
        if (_commander != null) _cachedAllies.Add(_commander);
        return _cachedAllies;
    }

    private void AttackTarget()
    {
        if (_attackTimer > 0f) return;

        // Healer special: seek an adventurer and heal them
        if (AssignedClass?.Family == ClassFamily.Healer)
        {
            // A party-member target is healed directly; otherwise the most depleted living ally in
            // range is chosen. The commander is never healed here.
            PartyMember healTarget = _currentTarget as PartyMember
                ?? FindAllyNeedingComposure(AttackRange);
            if (healTarget == null) return;
            // Out of range leaves the timer unchanged, so the heal retries next frame.
            if (GlobalPosition.DistanceTo(healTarget.GlobalPosition) > AttackRange) return;

            healTarget.HealComposure(HealerBasicHealAmount);
            SpawnHealBeam(healTarget);

            float healSpeed = _status != null && _status.AttackSpeedMultiplier > 0f ? _status.AttackSpeedMultiplier : 1f;
            // An attack-speed multiplier of zero or less is ignored, which avoids dividing by
            // zero.
            _attackTimer = AttackCooldown / healSpeed;
            _skillSlots?.OnAttackLanded();
            _skillSlots?.OnHealCast();

            // Healer regen burst — faster ability cooldown recovery
            ActiveAbilityManager?.OnPartyAttackLanded(this);

            if (BasicAttackReducesCooldowns)
                ActiveAbilityManager?.ReduceOwnedSlotCooldowns(this, 0.5f);
            return;
        }

        if (_currentTarget == null) return;

        Vector2 attackDir = (_currentTarget.GlobalPosition - GlobalPosition).Normalized();

        // Crit stack (Rogue Marked for Stealth): next attack hits 2x
        Color attackColor = AssignedClass?.ClassColor ?? new Color(1, 1, 0.7f);
        float damage = AttackDamage;
        bool isCrit = false;
        // Each crit stack doubles exactly one swing.
        if (PendingCritStacks > 0)
        {
            damage *= 2f;
            PendingCritStacks--;
            isCrit = true;
        }

        SwingAttack swing = new SwingAttack
        {
            Damage = damage,
            Range = AttackRange,
            Direction = attackDir,
            Knockback = AttackKnockback,
            StunDuration = AttackStunDuration,
            VisualColor = isCrit ? new Color(1f, 0.9f, 0.4f) : attackColor,
            Shape = AttackShape,
            MaxPierces = BasicAttackPierces,
            IsCrit = isCrit
        };
        swing.GlobalPosition = GlobalPosition;
        GetParent().AddChild(swing);

        // On-hit status: slow, bleed stack, burn and freeze from skills
        bool applyBleed = PendingBleedStacks > 0;
        if (BasicAttackAppliesSlow || applyBleed || BasicAttackAppliesBurn || BasicAttackAppliesFreeze)
        {
            ApplyOnHitStatuses(attackDir, applyBleed);
            // A bleed stack is spent per swing even if no enemy was in the cone.
            if (applyBleed) PendingBleedStacks--;
        }

        // Shadow Step (Thief Master): basic attack grants a burst of speed + brief intangibility
        if (ShadowStepOnAttack && _status != null)
        {
            const float ShadowStepIntangibleDuration = 0.25f;
            const float ShadowStepSpeedDuration = 1.0f;
            const float ShadowStepSpeedMultiplier = 3.0f;
            _status.Apply(StatusEffectKind.Intangible, ShadowStepIntangibleDuration);
            _status.Apply(StatusEffectKind.SpeedBuff, ShadowStepSpeedDuration, ShadowStepSpeedMultiplier);
        }

        float attackSpeed = _status != null && _status.AttackSpeedMultiplier > 0f ? _status.AttackSpeedMultiplier : 1f;
        _attackTimer = AttackCooldown / attackSpeed;
        _skillSlots?.OnAttackLanded();

        // Thief regen burst — attacking reduces ability cooldowns
        ActiveAbilityManager?.OnPartyAttackLanded(this);

        // Ranger Focus: basic attacks reduce ability cooldowns
        if (BasicAttackReducesCooldowns)
            ActiveAbilityManager?.ReduceOwnedSlotCooldowns(this, 0.5f);
    }

    private void ApplyOnHitStatuses(Vector2 attackDir, bool applyBleed)
    {
        // Tighter cone for on-hit effects — only target enemies directly in attack direction
        const float OnHitConeDot = 0.3f; // ~72 degree half-angle cone
        foreach (Node n in GetTree().GetNodesInGroup("enemies"))
        {
            if (n is not Enemy e) continue;
            HealthComponent h = e.GetNodeOrNull<HealthComponent>("HealthComponent");
            if (h == null || h.IsDead) continue;
            Vector2 toE = e.GlobalPosition - GlobalPosition;
            float d = toE.Length();
            // On-hit statuses use a separate cone scan with 4px of slack, independent of what the
            // swing actually hits.
            if (d > AttackRange + 4f) continue;
            // Cone check — must be in attack direction
            if (d > 0.01f && (toE / d).Dot(attackDir) < OnHitConeDot) continue;
            if (BasicAttackAppliesSlow)
                e.Status?.Apply(StatusEffectKind.Slow, SlowDuration, SlowMagnitude);
            if (applyBleed)
                e.Status?.Apply(StatusEffectKind.Bleed, BleedDuration, BleedDamagePerTick);
            if (BasicAttackAppliesBurn)
                e.Status?.Apply(StatusEffectKind.Burn, BurnDuration, BurnDamagePerTick);
            if (BasicAttackAppliesFreeze)
                e.Status?.Apply(StatusEffectKind.Freeze, FreezeDuration, 1f);
        }
    }

    private void SpawnHealBeam(Node2D target)
    {
        var beam = new Line2D();
        beam.AddPoint(Vector2.Zero, -1);
        beam.AddPoint(target.GlobalPosition - GlobalPosition, -1);
        beam.Width = 2.5f;
        beam.DefaultColor = new Color(0.5f, 1f, 0.6f, 0.8f);
        AddChild(beam);
        // The validity check covers the case where the member, and the beam with it, was freed
        // before the timer fires.
        GetTree().CreateTimer(0.18).Timeout += () => { if (GodotObject.IsInstanceValid(beam)) beam.QueueFree(); };
    }

    private Node2D FindNearestEnemy()
    {
        float closest = float.MaxValue;
        Node2D nearest = null;

        float detectionRange = DetectionRange;

        foreach (Node node in GetTree().GetNodesInGroup("enemies"))
        {
            if (node is Node2D enemy)
            {
                // Skip dead enemies
                var enemyHealth = enemy.GetNodeOrNull<HealthComponent>("HealthComponent");
                if (enemyHealth != null && enemyHealth.IsDead) continue;

                float dist = GlobalPosition.DistanceTo(enemy.GlobalPosition);
                if (dist <= detectionRange && dist < closest)
                {
                    closest = dist;
                    nearest = enemy;
                }
            }
        }

        return nearest;
    }

    private void OnCommanderDodge()
    {
        _dodgeBoostTimer = DodgeBoostDuration;
    }

    private void OnDied()
    {
        Visible = false;
        SetPhysicsProcess(false);
    }

    // Cache the last-drawn state so we only QueueRedraw when something changed.
    private float _lastHpPercent = 1.0f;
    private float _lastAttackCd = 0f;
    private bool _wasStunned = false;

    public override void _Process(double delta)
    {
        bool dirty = false;
        float hp = _health?.HpPercent ?? 1f;
        if (Mathf.Abs(hp - _lastHpPercent) > 0.01f) { _lastHpPercent = hp; dirty = true; }
        if (Mathf.Abs(AttackCooldownPercent - _lastAttackCd) > 0.01f) { _lastAttackCd = AttackCooldownPercent; dirty = true; }
        // Transient visual states need per-frame drawing
        if (ShowDebugRange || IsStunned || IsDowned) dirty = true;
        // One extra redraw when stun ends erases the stun effect.
        if (_wasStunned && !IsStunned) dirty = true;
        _wasStunned = IsStunned;
        if (dirty) QueueRedraw();
    }

    public override void _Draw()
    {
        if (_health.IsDead) return;

        Color rangeBaseColor = AssignedClass?.ClassColor ?? new Color(0.2f, 0.9f, 0.4f);

        if (IsDowned)
        {
            // Composure-0 state: red halo + revive progress ring
            DrawArc(Vector2.Zero, 16f, 0f, Mathf.Tau, 24,
                new Color(0.8f, 0.2f, 0.2f, 0.7f), 2f);

            if (_reviveTimer > 0f)
            {
                float reviveProgress = Mathf.Clamp(ReviveProgress, 0f, 1f);
                DrawArc(Vector2.Zero, 20f, -Mathf.Pi / 2f,
                    -Mathf.Pi / 2f + Mathf.Tau * reviveProgress, 24,
                    new Color(0.5f, 1f, 0.6f, 0.9f), 3f);
            }
            return;
        }

        if (ShowDebugRange)
        {
            DrawArc(Vector2.Zero, AttackRange, 0, Mathf.Tau, 24,
                new Color(rangeBaseColor.R, rangeBaseColor.G, rangeBaseColor.B, 0.15f), 1f);
            DrawArc(Vector2.Zero, DetectionRange, 0, Mathf.Tau, 32,
                new Color(rangeBaseColor.R, rangeBaseColor.G, rangeBaseColor.B, 0.08f), 1f);
        }

        if (IsStunned)
        {
            float flash = 0.5f + 0.5f * Mathf.Sin(_stunTimer * 25f);
            DrawArc(Vector2.Zero, 14f, 0, Mathf.Tau, 16,
                new Color(1f, 0.9f, 0.2f, flash * 0.9f), 2f);

            float orbitAngle = _stunTimer * 4f;
            for (int i = 0; i < 3; i++)
            {
                float a = orbitAngle + i * Mathf.Tau / 3f;
                Vector2 p = new Vector2(Mathf.Cos(a), Mathf.Sin(a) * 0.4f) * 12f + new Vector2(0, -22f);
                DrawCircle(p, 2f, new Color(1f, 0.9f, 0.2f, 0.9f));
            }
        }
    }
}
