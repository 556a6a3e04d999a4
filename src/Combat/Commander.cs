/*
 * Runs the player body's physics frame in a fixed order. It first lowers the cooldowns and ticks
 * status effects. It then either continues an active dodge or reads movement, dodge and attack
 * input. Next it scales velocity by the status speed multiplier and finally moves the body. An
 * attack spawns a SwingAttack aimed at the mouse. _Ready must set up the input manager and status
 * component before any physics frame uses them.
 */
using Godot;
using AshesOfGrace.Autoload;

namespace AshesOfGrace.Combat;

/// <summary>
/// Player-controlled character with 360° movement, basic melee attack, and dodge dash.
/// Dodge has a cooldown and fires event feedback.
/// </summary>
public partial class Commander : CharacterBody2D
{
    [Export] public float MoveSpeed { get; set; } = 200f;

    // Dodge
    [Export] public float DodgeSpeed { get; set; } = 600f;
    [Export] public float DodgeDuration { get; set; } = 0.15f;
    [Export] public float DodgeCooldown { get; set; } = 0.8f;

    // Attack
    [Export] public float AttackDamage { get; set; } = 20f;
    [Export] public float AttackRange { get; set; } = 75f;
    [Export] public float AttackCooldown { get; set; } = 0.4f;
    [Export] public float AttackKnockback { get; set; } = 120f;
    [Export] public float AttackStunDuration { get; set; } = 0.2f;

    public Vector2 FacingDirection { get; private set; } = Vector2.Down;

    private bool _isDodging;
    private float _dodgeTimer;
    private float _cooldownTimer;
    private float _attackTimer;
    private Vector2 _dodgeDirection;

    private InputManager _inputManager = null!;
    private StatusEffectComponent _status = null!;

    /// <summary>
    /// Timers only count down while positive, so they can end slightly below zero; both checks use
    /// &lt;= 0 for that reason.
    /// </summary>
    public bool CanDodge => _cooldownTimer <= 0f;
    public bool CanAttack => _attackTimer <= 0f;
    public StatusEffectComponent Status => _status;

    public override void _Ready()
    {
        _inputManager = GetNode<InputManager>("/root/InputManager");

        // Create StatusEffectComponent in code
        _status = new StatusEffectComponent { Name = "StatusEffectComponent" };
        AddChild(_status);
    }

    public override void _PhysicsProcess(double delta)
    {
        float dt = (float)delta;
        UpdateCooldown(dt);

        // Process active status effects
        HealthComponent? health = GetNodeOrNull<HealthComponent>("HealthComponent");
        _status?.Tick(dt, health);

        // While a dodge is active, input is ignored, so a new dodge or attack cannot start
        // mid-dash.
        if (_isDodging)
        {
            ProcessDodge(dt);
        }
        else
        {
            ProcessMovement();
            CheckDodgeInput();
            CheckAttackInput();
        }

        // Apply status speed modifier on top of movement
        if (_status != null && _status.MoveSpeedMultiplier != 1f)
        {
            Velocity *= _status.MoveSpeedMultiplier;
        }

        MoveAndSlide();
    }

    private void CheckAttackInput()
    {
        if (!Input.IsActionJustPressed("basic_attack")) return;
        if (_attackTimer > 0f) return;

        Vector2 attackDir = (GetGlobalMousePosition() - GlobalPosition).Normalized();

        var swing = new SwingAttack
        {
            GlobalPosition = GlobalPosition,
            Direction = attackDir,
            Damage = AttackDamage,
            Range = AttackRange,
            Knockback = AttackKnockback,
            StunDuration = AttackStunDuration
        };
        // The swing is added to the parent rather than to this body, so it does not follow the
        // commander after it spawns.
        GetParent().AddChild(swing);

        _attackTimer = AttackCooldown;
    }

    private void ProcessMovement()
    {
        Vector2 inputDir = _inputManager.MoveDirection;
        Velocity = inputDir * MoveSpeed;
        
        // 0.04 is 0.2 squared, so stick input shorter than 0.2 moves the body but keeps the last
        // facing direction.
        if (inputDir.LengthSquared() > 0.04f)
        {
            FacingDirection = inputDir.Normalized();
        }
    }

    private void CheckDodgeInput()
    {
        if (!Input.IsActionJustPressed("dodge")) return;
        if (_cooldownTimer > 0f) return;

        Vector2 inputDir = _inputManager.MoveDirection;
        // Without a direction of at least length 0.1 the dodge is refused before the cooldown is
        // spent.
        if (inputDir.LengthSquared() < 0.01f) return;

        _dodgeDirection = inputDir.Normalized();
        _isDodging = true;
        _dodgeTimer = DodgeDuration;
        // The cooldown starts at the beginning of the dash, so the 0.8 s wait includes the 0.15 s
        // dash itself.
        _cooldownTimer = DodgeCooldown;

        EventBus.FireDodgeSuccess();
    }

    private void ProcessDodge(float dt)
    {
        _dodgeTimer -= dt;

        // On the frame the dash ends, velocity is zeroed and input is not read, so the body stands
        // still for one frame.
        if (_dodgeTimer <= 0f)
        {
            _isDodging = false;
            Velocity = Vector2.Zero;
            return;
        }

        Velocity = _dodgeDirection * DodgeSpeed;
    }

    private void UpdateCooldown(float dt)
    {
        if (_cooldownTimer > 0f)
        {
            _cooldownTimer -= dt;
        }
        if (_attackTimer > 0f)
        {
            _attackTimer -= dt;
        }
    }
}
