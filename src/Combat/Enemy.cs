/*
 * Runs a 2D enemy through one decision pass per physics frame. Each pass ticks status effects,
 * then handles incapacitation, stun and attack windup, then picks a target, then runs the routine
 * for the current `Type`, which sets `Velocity`. Status slow, knockback and a one-frame external
 * pull are then layered on before `MoveAndSlide`. Attacks are `AoeZone` or `Projectile` nodes
 * added under the scene root, and `_windupTimer` freezes the enemy while their telegraphs play.
 * `_Process` asks for a redraw only when HP, aggro or the lunge telegraph changes, and `_Draw`
 * paints the health bar, range ring and lunge line.
 */
using Godot;
using System;
using System.Collections.Generic;
using AshesOfGrace.Characters;
using AshesOfGrace.World;

namespace AshesOfGrace.Combat;

/// <summary>
/// Basic enemy AI. Aggros on detection, chases, attacks.
/// </summary>
public partial class Enemy : CharacterBody2D
{
    /// <summary>
    /// These are inspector defaults, but `_Ready` overwrites speed, ranges and HP for `Shooter`,
    /// `Bomber` and `Lunger`. Only `Charger` keeps every exported value, and `Lunger` keeps
    /// `DeaggroRange`.
    /// </summary>
    [Export] public float MoveSpeed { get; set; } = 140f;
    [Export] public float AggroRange { get; set; } = 180f;
    [Export] public float DeaggroRange { get; set; } = 280f;
    [Export] public bool ShowDebugRange { get; set; } = true;
    [Export] public bool KnockbackImmune { get; set; } = false;
    /// <summary>
    /// This is not exported and is read only in `_Ready` and `_PhysicsProcess`, so it must be set
    /// before the node enters the tree for the per-type stats to match.
    /// </summary>
    public EnemyType Type { get; set; } = EnemyType.Charger;
    public bool IsAggrod => _aggrod;
    public Node2D? CurrentTarget => _target;
    public StatusEffectComponent? Status => _status;
    /// <summary>
    /// `_Ready` sets this per type: 22 for `Charger`, 0 for `Shooter` and `Bomber`, 30 for
    /// `Lunger`. It stays 20 only for a type that no case covers.
    /// </summary>
    public float MeleeThreatRadius { get; private set; } = 20f;

    private Node2D? _target;
    private Node2D? _cachedCommander;
    private HitboxComponent? _hitbox;
    private HealthComponent? _health;
    private StatusEffectComponent? _status;
    private bool _aggrod = false;
    /// <summary>
    /// These are snapshots that `_Process` compares against so it can skip redraws when nothing
    /// visible changed.
    /// </summary>
    private float _lastHpPercent = 1f;
    private bool _lastAggro;
    public PathGrid? PathGrid { get; set; }
    private List<Vector2I>? _path;
    private int _pathIndex;
    /// <summary>
    /// This counts down inside `ResolvePathTarget` only on frames where line of sight is blocked.
    /// </summary>
    private float _pathRecomputeTimer;
    private Vector2 _pathGoalCache;
    private const float PathRecomputeInterval = 0.3f;
    /// <summary>
    /// Impulses add up here and decay by `Lerp` toward zero with weight `dt * KnockbackDecay`. At
    /// 60 fps that weight is about 7/60 ≈ 0.117, so roughly 12% is removed per frame.
    /// </summary>
    private Vector2 _knockbackVelocity;
    private float _stunTimer;
    private bool IsStunned => _stunTimer > 0;
    private const float KnockbackDecay = 7f;
    /// <summary>
    /// While this is positive, `_PhysicsProcess` skips targeting and all type behaviour. Attacks
    /// set it to their telegraph duration.
    /// </summary>
    private float _windupTimer;
    private Vector2 _externalPullVelocity;

    private float _shootCooldown;
    private float _beamCooldown;
    private const float ShootInterval = 1.4f;
    private const float BeamInterval = 5f;
    /// <summary>
    /// `Shooter` keeps a band of 112–208 units around this (0.7× and 1.3×), while `Bomber` uses it
    /// only as its upper hold distance.
    /// </summary>
    private const float PreferredDistance = 160f;

    private float _bombCooldown;
    private const float BombInterval = 2.5f;

    private float _slamCooldown;
    private const float SlamInterval = 4f;

    // Lunger-specific state
    private float _lungeCooldown;
    /// <summary>
    /// A lunge holds still for 0.6 s, then moves at 500 for 0.2 s, covering about 100 units. That
    /// matches the `range` of 100 used for its warning zone.
    /// </summary>
    private const float LungeInterval = 3f;
    private const float LungeTelegraph = 0.6f;
    private const float LungeSpeed = 500f;
    private const float LungeDuration = 0.2f;
    private bool _lunging;
    private bool _telegraphing;
    private float _lungeTimer;
    private Vector2 _lungeDirection;

    /// <summary>
    /// Forces accumulate rather than replace, and the stun takes the larger value, so a short stun
    /// never cuts a longer one already running.
    /// </summary>
    public void ApplyKnockback(Vector2 force, float stunDuration)
    {
        if (KnockbackImmune) return;
        _knockbackVelocity += force;
        _stunTimer = Mathf.Max(_stunTimer, stunDuration);
    }

    /// <summary>Applies external pull (e.g. from a black hole) for this frame.</summary>
    public void ApplyExternalPull(Vector2 velocity)
    {
        // This overwrites rather than adds, so only the last call counts. It is added and cleared
        // only on frames that reach the end of `_PhysicsProcess`, so it is held through stun,
        // windup and idle frames.
        _externalPullVelocity = velocity;
    }

    /// <summary>
    /// Aggro is set without any range check. `UpdateTarget` will still drop the target later once
    /// it is beyond `DeaggroRange`, dead or downed.
    /// </summary>
    public void ForceTarget(Node2D newTarget)
    {
        if (newTarget is null || !GodotObject.IsInstanceValid(newTarget)) return;
        _target = newTarget;
        _aggrod = true;
    }

    /// <summary>
    /// The damage amount is ignored. An enemy that is already aggroed keeps its current target, and
    /// if no valid commander was cached at `_Ready`, taking a hit changes nothing.
    /// </summary>
    private void OnDamaged(float amount)
    {
        // Even passive mobs defend themselves if hit — aggro on the commander
        // so allied foot soldiers start supporting.
        if (_aggrod) return;
        if (_cachedCommander is not null && GodotObject.IsInstanceValid(_cachedCommander))
        {
            _target = _cachedCommander;
            _aggrod = true;
        }
    }

    public override void _Ready()
    {
        // Both children must exist under these exact names, because every later method reads
        // `_health` and most read `_hitbox` without checking.
        _hitbox = GetNode<HitboxComponent>("HitboxComponent");
        _health = GetNode<HealthComponent>("HealthComponent");

        // The status component is created in code, so enemy scenes don't need to include one.
        _status = new StatusEffectComponent { Name = "StatusEffectComponent" };
        AddChild(_status);

        _health.Died += OnDied;
        _health.Damaged += OnDamaged;

        // The commander is looked up once here. If none is in the group at this moment,
        // `OnDamaged` and the commander preference in `UpdateTarget` never fire, although
        // `ProcessBomber` queries the group again each time.
        _cachedCommander = GetTree().GetFirstNodeInGroup("commander") as Node2D;

        // Mobs see both layer 1 (world) and layer 3 (allies/commander).
        CollisionMask |= 4;

        switch (Type)
        {
            case EnemyType.Charger:
                MeleeThreatRadius = 22f;
                break;
            case EnemyType.Shooter:
                MoveSpeed = 100;
                AggroRange = 230;
                DeaggroRange = 320;
                _health.MaxHp = 240;
                // `MaxHp` is raised first and HP is reset after it, so the enemy starts at full
                // health for its type instead of at the scene's old value.
                _health.ResetHp();
                MeleeThreatRadius = 0f;
                GetNode<Polygon2D>("Polygon2D").Color = new Color(0.9f, 0.6f, 0.1f, 1f);
                break;
            case EnemyType.Bomber:
                MoveSpeed = 90;
                AggroRange = 200;
                DeaggroRange = 290;
                _health.MaxHp = 280;
                _health.ResetHp();
                MeleeThreatRadius = 0f;
                GetNode<Polygon2D>("Polygon2D").Color = new Color(0.7f, 0.2f, 0.7f, 1f);
                GetNode<Polygon2D>("Polygon2D").Polygon = new Vector2[]
                    { new(0, -10), new(10, 0), new(0, 10), new(-10, 0) };
                break;
            case EnemyType.Lunger:
                MoveSpeed = 80;
                AggroRange = 180;
                _health.MaxHp = 200;
                _health.ResetHp();
                MeleeThreatRadius = 30f;
                GetNode<Polygon2D>("Polygon2D").Color = new Color(0.2f, 0.8f, 0.8f, 1f);
                GetNode<Polygon2D>("Polygon2D").Polygon = new Vector2[]
                    { new(0, -10), new(8, 8), new(-8, 8) };
                break;
        }
    }

    public override void _PhysicsProcess(double delta)
    {
        // Dead enemies stop here. `OnDied` has already queued the node to be freed.
        if (_health.IsDead) return;

        float dt = (float)delta;

        // Tick down burns/poisons; halt action if incapacitated.
        _status?.Tick(dt, _health!);
        // While incapacitated, only knockback drift runs. `_stunTimer`, `_windupTimer` and every
        // attack cooldown are not decremented, so they resume where they left off.
        if (_status != null && !_status.CanAct)
        {
            Velocity = _knockbackVelocity;
            _knockbackVelocity = _knockbackVelocity.Lerp(Vector2.Zero, dt * KnockbackDecay);
            MoveAndSlide();
            return;
        }

        // Stun from special attacks
        if (IsStunned)
        {
            // Stun counts down only here. Knockback keeps moving the body, but no targeting or
            // attacks happen.
            _stunTimer -= dt;
            Velocity = _knockbackVelocity;
            _knockbackVelocity = _knockbackVelocity.Lerp(Vector2.Zero, dt * KnockbackDecay);
            MoveAndSlide();
            return;
        }

        // Decay knockback
        if (_knockbackVelocity.LengthSquared() > 1f)
            _knockbackVelocity = _knockbackVelocity.Lerp(Vector2.Zero, dt * KnockbackDecay);

        // Windup: hold position during AoE telegraph
        if (_windupTimer > 0)
        {
            // The drift here uses knockback that was already decayed above, and behaviour-routine
            // cooldowns pause during the windup.
            _windupTimer -= dt;
            // Still apply knockback drift while in windup
            Velocity = _knockbackVelocity;
            MoveAndSlide();
            return;
        }

        // This may clear `_target` and `_aggrod`, which sends the enemy into the idle branch
        // below.
        UpdateTarget();

        if (_target is null || !_aggrod)
        {
            Velocity = _knockbackVelocity;
            MoveAndSlide();
            return;
        }

        // The distance is computed once per frame and handed to the behaviour routine, so all of
        // its range checks use the same value.
        float distance = GlobalPosition.DistanceTo(_target.GlobalPosition);

        switch (Type)
        {
            case EnemyType.Charger:
                ProcessCharger(dt, distance);
                break;
            case EnemyType.Shooter:
                ProcessShooter(dt, distance);
                break;
            case EnemyType.Bomber:
                ProcessBomber(dt, distance);
                break;
            case EnemyType.Lunger:
                ProcessLunger(dt, distance);
                break;
        }

        // The slow scales only the velocity set by the behaviour routine. Knockback and pull are
        // added afterwards at full strength. For example, with a multiplier of 0.5, a `Charger`
        // moves at 70 instead of 140.
        if (_status != null && _status.MoveSpeedMultiplier != 1f)
            Velocity *= _status.MoveSpeedMultiplier;
        Velocity += _knockbackVelocity;
        if (_externalPullVelocity != Vector2.Zero)
        {
            Velocity += _externalPullVelocity;
            _externalPullVelocity = Vector2.Zero;
        }
        MoveAndSlide();
    }

    private void ProcessCharger(float dt, float distance)
    {
        _slamCooldown -= dt;

        // The `Charger` stops moving once within 18 units and relies on the hitbox to deal damage.
        if (distance > 18f)
        {
            Vector2 waypoint = ResolvePathTarget(_target!.GlobalPosition);
            Vector2 dir = (waypoint - GlobalPosition).Normalized();
            Velocity = dir * MoveSpeed;
        }
        else
        {
            Velocity = Vector2.Zero;
        }

        // This is attempted every frame. `CanAttack` on the hitbox gates how often a hit actually
        // goes out.
        if (_hitbox!.CanAttack) _hitbox.TryAttack();

        // Ground slam AoE
        if (_slamCooldown <= 0f && distance < 140f)
        {
            // A slam fires at most every 4 s when within 140 units. The cooldown ticks only while
            // this routine runs, so windups, stuns and idle time delay the next slam.
            _slamCooldown = SlamInterval;
            float facing = (_target!.GlobalPosition - GlobalPosition).Angle();

            var zone = new AoeZone
            {
                GlobalPosition = GlobalPosition,
                Facing = facing,
                TelegraphDuration = 0.7f,
                LingerDuration = 0.3f,
                Damage = 30f,
            };

            // A coin flip picks either a wide cone or a forward rectangle.
            if (GD.Randf() < 0.5f)
            {
                zone.Shape = AoeShape.Cone;
                zone.Radius = 85f;
                // An arc of 0.9π is about 162°.
                zone.ArcWidth = Mathf.Pi * 0.9f;
            }
            else
            {
                zone.Shape = AoeShape.Rectangle;
                zone.Length = 110f;
                zone.Width = 70f;
            }

            // The zone is added under the root rather than as a child, so it stays where it was
            // placed and survives this enemy being freed.
            GetTree().Root.AddChild(zone);
            // The `Charger` then freezes for the 0.7 s telegraph, which lets the player see the
            // zone before it hits.
            _windupTimer = zone.TelegraphDuration;
        }
    }

    /// <summary>
    /// With `PreferredDistance` at 160, the `Shooter` retreats inside 112, approaches at half speed
    /// beyond 208, and strafes in between.
    /// </summary>
    private void ProcessShooter(float dt, float distance)
    {
        _shootCooldown -= dt;
        _beamCooldown -= dt;

        Vector2 toTarget = _target!.GlobalPosition - GlobalPosition;

        // Prefer to maintain a band around PreferredDistance.
        if (distance < PreferredDistance * 0.7f)
        {
            // Too close — retreat.
            Velocity = (-toTarget.Normalized()) * MoveSpeed;
        }
        else if (distance > PreferredDistance * 1.3f)
        {
            // Too far — close in but stay alert.
            Velocity = toTarget.Normalized() * MoveSpeed * 0.5f;
        }
        else
        {
            // Just right — strafe.
            Vector2 strafe = new Vector2(-toTarget.Y, toTarget.X).Normalized();
            // `(-y, x)` is `toTarget` rotated 90°. The strafe is always to the same side of the
            // target, at 40% speed.
            Velocity = strafe * MoveSpeed * 0.4f;
        }

        // Beam takes priority over single shots when cooldown is ready.
        if (_beamCooldown <= 0f && distance < AggroRange)
        {
            // The beam also resets the shot cooldown, so a single shot cannot fire right after the
            // 1 s beam windup ends.
            _beamCooldown = BeamInterval;
            var zone = new AoeZone
            {
                GlobalPosition = GlobalPosition,
                Shape = AoeShape.Rectangle,
                Facing = toTarget.Angle(),
                Length = 350f,
                Width = 28f,
                Damage = 38f,
                TelegraphDuration = 1.0f,
                LingerDuration = 0.0f,
            };
            GetTree().Root.AddChild(zone);
            _windupTimer = zone.TelegraphDuration;
            _shootCooldown = ShootInterval;
        }
        else if (_shootCooldown <= 0f && distance < AggroRange)
        {
            _shootCooldown = ShootInterval;
            FireProjectile(toTarget.Normalized());
        }
    }

    /// <summary>
    /// The projectile starts at the enemy's position and is added under the root, so it flies on
    /// its own after it is spawned.
    /// </summary>
    private void FireProjectile(Vector2 direction)
    {
        var proj = new Projectile();
        proj.GlobalPosition = GlobalPosition;
        proj.Direction = direction;
        proj.Speed = 260f;
        proj.Damage = 22f;
        GetTree().Root.AddChild(proj);
    }

    /// <summary>
    /// The `Bomber` retreats inside 100 units, drifts in at 40% speed beyond 160, and stands still
    /// from 100 to 160.
    /// </summary>
    private void ProcessBomber(float dt, float distance)
    {
        _bombCooldown -= dt;

        Vector2 toTarget = _target!.GlobalPosition - GlobalPosition;

        if (distance < 100f)
        {
            // Retreat — bombers prefer to throw from range.
            Velocity = (-toTarget.Normalized()) * MoveSpeed;
        }
        else if (distance > PreferredDistance)
        {
            Velocity = toTarget.Normalized() * MoveSpeed * 0.4f;
        }
        else
        {
            Velocity = Vector2.Zero;
        }

        // Bombs ignore `distance` and the current target. They are aimed at the commander group's
        // first node whenever the cooldown is ready.
        if (_bombCooldown <= 0f)
        {
            _bombCooldown = BombInterval;

            // 3 small AoE blips scattered around the commander.
            var commander = GetTree().GetFirstNodeInGroup("commander") as Node2D;
            if (commander != null)
            {
                Vector2 center = commander.GlobalPosition;
                float scatter = 60f;
                for (int i = 0; i < 3; i++)
                {
                    // The three angles are 0°, 120° and 240°, each jittered by up to ±0.2 rad,
                    // with each blip placed 60 units from the commander's centre.
                    float angle = Mathf.Tau * i / 3f + (float)GD.RandRange(-0.2, 0.2);
                    Vector2 offset = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * scatter;

                    var zone = new AoeZone
                    {
                        GlobalPosition = center + offset,
                        Radius = 45f,
                        Damage = 25f,
                        TelegraphDuration = 0.85f + i * 0.1f,  // staggered
                        LingerDuration = 1.2f,                  // long fire patch
                    };
                    GetTree().Root.AddChild(zone);
                }
                // The windup matches only the first blip. If no commander is found, the cooldown
                // has still been reset, so the next try comes 2.5 s later.
                _windupTimer = 0.85f;
            }
        }
    }

    /// <summary>
    /// The `Lunger` state machine goes from approach to telegraph to lunge. Each active state
    /// returns early, so the later code runs only when both flags are false.
    /// </summary>
    private void ProcessLunger(float dt, float distance)
    {
        _lungeCooldown -= dt;

        if (_lunging)
        {
            _lungeTimer -= dt;
            // The direction was fixed when the telegraph started, so a target that moves during
            // the warning can sidestep the lunge.
            Velocity = _lungeDirection * LungeSpeed;
            if (_lungeTimer <= 0f) _lunging = false;
            return;
        }

        if (_telegraphing)
        {
            _lungeTimer -= dt;
            Velocity = Vector2.Zero;
            if (_lungeTimer <= 0f)
            {
                _telegraphing = false;
                _lunging = true;
                _lungeTimer = LungeDuration;
            }
            return;
        }

        // Approach to charge range.
        if (distance > 60f)
            Velocity = (_target!.GlobalPosition - GlobalPosition).Normalized() * MoveSpeed * 0.5f;
        else
            Velocity = Vector2.Zero;

        // Trigger lunge.
        if (_lungeCooldown <= 0f && distance < AggroRange && distance > 30f)
        {
            // A lunge triggers only when the target is between 30 and `AggroRange` (180) units
            // away, at most every 3 s.
            _lungeCooldown = LungeInterval;
            _telegraphing = true;
            _lungeTimer = LungeTelegraph;
            _lungeDirection = (_target!.GlobalPosition - GlobalPosition).Normalized();

            float range = 100f;
            float width = 50f;

            // The warning rectangle is 130 long and 50 wide, and it lasts exactly as long as the
            // telegraph before the lunge starts.
            var zone = new AoeZone
            {
                GlobalPosition = GlobalPosition,
                Shape = AoeShape.Rectangle,
                Facing = _lungeDirection.Angle(),
                Length = range + 30f,
                Width = width,
                Damage = 35f,
                TelegraphDuration = LungeTelegraph,
                LingerDuration = 0f,
            };
            GetTree().Root.AddChild(zone);
        }
    }

    /// <summary>
    /// Priority runs in this order: keep a valid current target, otherwise take the commander if it
    /// is in `AggroRange`, otherwise take the nearest eligible party member.
    /// </summary>
    private void UpdateTarget()
    {
        // A live target is kept until it is freed, dead, downed or beyond DeaggroRange.
        if (_aggrod && _target != null)
        {
            bool invalid = !GodotObject.IsInstanceValid(_target);
            if (!invalid)
            {
                // A target without a `HealthComponent` can only be dropped by distance, by being
                // freed, or by being a downed `PartyMember`.
                if (GlobalPosition.DistanceTo(_target.GlobalPosition) > DeaggroRange) invalid = true;
                var hc = _target.GetNodeOrNull<HealthComponent>("HealthComponent");
                if (hc != null && hc.IsDead) invalid = true;
                if (_target is PartyMember pm && pm.IsDowned) invalid = true;
            }
            if (invalid)
            {
                _aggrod = false;
                _target = null;
            }
            else return;
        }

        // Prefer the commander if they're within aggro range.
        if (_cachedCommander is not null && GodotObject.IsInstanceValid(_cachedCommander))
        {
            // The commander is preferred even when a party member is closer, as long as the
            // commander is alive and within range.
            var hc = _cachedCommander.GetNodeOrNull<HealthComponent>("HealthComponent");
            if (hc != null && !hc.IsDead)
            {
                if (GlobalPosition.DistanceTo(_cachedCommander.GlobalPosition) <= AggroRange)
                {
                    _target = _cachedCommander;
                    _aggrod = true;
                    return;
                }
            }
        }

        Node2D? closest = null;
        // The search starts at `AggroRange` and compares with `<`, so a member must be strictly
        // inside range. On a tie, the first member found wins.
        float closestDist = AggroRange;
        foreach (var node in GetTree().GetNodesInGroup("party"))
        {
            if (node is not PartyMember member) continue;
            if (member.IsDowned) continue;
            if (member.Health is not null && member.Health.IsDead) continue;
            float d = GlobalPosition.DistanceTo(member.GlobalPosition);
            if (d < closestDist)
            {
                closestDist = d;
                closest = member;
            }
        }

        if (closest is not null)
        {
            _target = closest;
            _aggrod = true;
        }
    }

    // ---- Drawing -----------------------------------------------------------

    public override void _Draw()
    {
        // The bar is drawn in local space, 16×2.5 and 14 units above the origin, as a grey
        // background with a fill on top.
        if (_health.IsDead) return;

        float barWidth = 16f;
        float barHeight = 2.5f;
        Vector2 barPos = new Vector2(-barWidth / 2, -14);
        DrawRect(new Rect2(barPos, new Vector2(barWidth, barHeight)),
                 new Color(0.2f, 0.2f, 0.2f, 0.6f));

        float pct = _health.HpPercent;
        float fillW = barWidth * pct;
        // The fill is skipped when it would be narrower than 0.1, which avoids drawing a sliver at
        // near-zero HP.
        if (fillW > 0.1f)
        {
            // The fill is red above 50% HP and orange at or below 50%.
            Color fillColor = pct > 0.5f
                ? new Color(0.8f, 0.2f, 0.2f, 0.8f)
                : new Color(1f, 0.3f, 0.1f, 0.9f);
            DrawRect(new Rect2(barPos, new Vector2(fillW, barHeight)), fillColor);
        }

        if (ShowDebugRange)
        {
            Color rangeColor = _aggrod
                ? new Color(1f, 0.3f, 0.2f, 0.08f)
                : new Color(0.8f, 0.8f, 0.3f, 0.04f);
            // The aggro ring is a 24-point arc drawn with a very low alpha. It is brighter and red
            // while aggroed, and yellow while idle.
            DrawArc(Vector2.Zero, AggroRange, 0, Mathf.Tau, 24, rangeColor, 1f);
        }

        if (_telegraphing && _target != null)
        {
            Vector2 dirToTarget = (_target.GlobalPosition - GlobalPosition).Normalized();
            // `sin(_lungeTimer * 20)` swings the line's alpha between 0 and 1 as the telegraph
            // timer runs down.
            float pulse = 0.5f + 0.5f * Mathf.Sin(_lungeTimer * 20f);
            DrawLine(Vector2.Zero, dirToTarget * 60f,
                     new Color(0.2f, 1f, 1f, pulse), 2f);
        }
    }

    /// <summary>
    /// The health events are unsubscribed so that a freed enemy is no longer referenced by its
    /// component's handlers.
    /// </summary>
    public override void _ExitTree()
    {
        if (_health != null)
        {
            _health.Died -= OnDied;
            _health.Damaged -= OnDamaged;
        }
    }

    public override void _Process(double delta)
    {
        if (_health.IsDead) return;
        float pct = _health.HpPercent;
        bool stateChanged = _aggrod != _lastAggro;
        // A redraw happens only after a change of more than 1% HP or an aggro flip. During a
        // telegraph it happens every frame so the pulse animates.
        if (Mathf.Abs(pct - _lastHpPercent) > 0.01f || stateChanged || _telegraphing)
        {
            _lastHpPercent = pct;
            _lastAggro = _aggrod;
            QueueRedraw();
        }
    }

    private void OnDied()
    {
        // The node is freed, which also removes the status component created in `_Ready`.
        QueueFree();
    }

    /// <summary>Returns the world-space waypoint to steer toward this physics frame.</summary>
    private Vector2 ResolvePathTarget(Vector2 target)
    {
        // Without a grid, the enemy steers straight at the target.
        if (PathGrid is null) return target;

        float directDist = GlobalPosition.DistanceTo(target);
        // Inside 1.5 tiles, the enemy steers directly at the target instead of pathing.
        if (directDist < PathGrid.TileSize * 1.5f) return target;

        // With a clear line of sight, the path is dropped, so the next blocked frame always
        // computes a fresh one.
        if (PathGrid.HasLineOfSight(GlobalPosition, target))
        {
            _path = null;
            _pathIndex = 0;
            return target;
        }

        // LOS blocked — use A*. Recompute path periodically or on goal change.
        float dt = (float)GetPhysicsProcessDeltaTime();
        _pathRecomputeTimer -= dt;
        // A goal that has moved more than 1.5 tiles since the last search forces a new path, even
        // before the 0.3 s timer expires.
        bool goalMoved = _pathGoalCache.DistanceTo(target) > PathGrid.TileSize * 1.5f;
        bool pathConsumed = _path == null || _pathIndex >= _path.Count;

        if (_pathRecomputeTimer <= 0f || goalMoved || pathConsumed)
        {
            Vector2I fromTile = PathGrid.WorldToTile(GlobalPosition);
            Vector2I toTile = PathGrid.WorldToTile(target);
            _path = Pathfinder.FindPath(PathGrid, fromTile, toTile);
            _pathIndex = 0;
            _pathRecomputeTimer = PathRecomputeInterval;
            _pathGoalCache = target;
        }

        // If the search returns no path, the enemy falls back to steering straight at the target.
        if (_path == null || _path.Count == 0) return target;

        Vector2 waypoint = PathGrid.TileCenterToWorld(_path[_pathIndex]);
        // A waypoint counts as reached within 0.6 of a tile. At most one waypoint is advanced per
        // frame, and the final one hands off to the real target.
        if (GlobalPosition.DistanceTo(waypoint) < PathGrid.TileSize * 0.6f)
        {
            _pathIndex++;
            if (_pathIndex >= _path.Count) return target;
            waypoint = PathGrid.TileCenterToWorld(_path[_pathIndex]);
        }

        return waypoint;
    }
}
