/*
 * Spawns a short-lived decoy on the party side that moves forward on a wobbling heading and bursts
 * into a friendly area blast when its lifetime runs out or its health runs out. _Ready builds its
 * body, collider, health and random drift values, _PhysicsProcess ages and steers it, and both
 * ending paths meet in Detonate.
 */
using AshesOfGrace.Characters;
using Godot;

namespace AshesOfGrace.Combat;

public partial class DecoyClone : CharacterBody2D
{
    /// <summary>
    /// Changed each physics frame only by rotation, so its length stays as set; a unit vector moves
    /// the decoy at exactly MoveSpeed.
    /// </summary>
    public Vector2 MoveDirection { get; set; } = Vector2.Right;
    /// <summary>
    /// Read once in _Ready, so it must be set before the decoy enters the tree; the body replaces
    /// its alpha with 0.65.
    /// </summary>
    public Color ColorTint { get; set; } = new Color(0.7f, 0.4f, 0.85f, 1f);

    public const float Lifetime = 2.0f;
    public const float MoveSpeed = 130f;
    public const float DetonationRadius = 60f;
    public const float DetonationDamage = 30f;
    public const float MaxHp = 35f;

    private float _age;
    private HealthComponent _hp = null!;
    private bool _detonated;

    /// <summary>
    /// Random values per instance for the turn rate, so decoys spawned together spread apart.
    /// </summary>
    private float _driftFreq;
    private float _driftPhase;
    private float _driftStrength;

    public override void _Ready()
    {
        // Joins the "party" group so group lookups count the decoy with the party.
        AddToGroup("party");
        CollisionLayer = 1u;
        CollisionMask = 2u;

        var bodyShape = new Polygon2D
        {
            Polygon = new[]
            {
                new Vector2(0f, -10f),
                new Vector2(8f, 0f),
                new Vector2(0f, 10f),
                new Vector2(-8f, 0f),
            },
            Color = new Color(ColorTint.R, ColorTint.G, ColorTint.B, 0.65f),
        };
        AddChild(bodyShape);

        var collision = new CollisionShape2D();
        var circle = new CircleShape2D { Radius = 6f };
        collision.Shape = circle;
        AddChild(collision);

        _hp = new HealthComponent
        {
            Name = "HealthComponent",
            MaxHp = MaxHp,
        };
        AddChild(_hp);
        // Death by damage and the lifetime timeout both lead to Detonate.
        _hp.Died += Detonate;

        _driftFreq = (float)GD.RandRange(2.5, 4.5);
        _driftPhase = (float)GD.RandRange(0, Mathf.Tau);
        _driftStrength = (float)GD.RandRange(1.6, 2.4);
    }

    public override void _PhysicsProcess(double delta)
    {
        float deltaF = (float)delta;
        _age += deltaF;

        if (_age >= Lifetime)
        {
            Detonate();
            return;
        }

        // The turn rate swings between minus and plus _driftStrength radians per second; with
        // strength 2 and a 1/60 s frame, the heading turns at most about 0.033 rad.
        float drift = Mathf.Sin(_age * _driftFreq + _driftPhase) * _driftStrength;
        float rotatedBy = drift * deltaF;
        MoveDirection = MoveDirection.Rotated(rotatedBy);

        Velocity = MoveDirection * MoveSpeed;
        MoveAndSlide();
    }

    private void Detonate()
    {
        // Prevents a second blast, because the Died signal and the lifetime check can both reach
        // here before QueueFree takes effect.
        if (_detonated)
        {
            return;
        }

        _detonated = true;

        // Detonation belongs to World — never parent under the (freeing) decoy, or the
        // telegraph and damage pulse would be freed by QueueFree a frame later.
        var fx = new AoeZone
        {
            Hostile = false,
            Shape = AoeShape.Circle,
            Radius = DetonationRadius,
            Damage = DetonationDamage,
            KnockbackForce = 80f,
            StunDuration = 0.2f,
            TelegraphDuration = 0.05f,
            LingerDuration = 0f,
            GlobalPosition = GlobalPosition,
        };
        GetTree().CurrentScene.AddChild(fx);

        QueueFree();
    }
}
