/*
 * Moves a small self-built shot in a straight line each physics step until its lifetime ends. On
 * contact, a hostile shot is first soaked by a shield wall. Otherwise each side only harms bodies
 * in the opposing groups, and each body at most once. The shot frees itself once enough targets
 * have taken damage.
 */
using System.Collections.Generic;
using AshesOfGrace.Characters;
using Godot;

namespace AshesOfGrace.Combat;

public partial class Projectile : Area2D
{
    public float Speed { get; set; } = 200f;
    public float Damage { get; set; } = 10f;
    public float Lifetime { get; set; } = 3f;
    public Vector2 Direction { get; set; } = Vector2.Right;
    public int MaxPierces { get; set; } = 1;
    public bool Hostile { get; set; } = true; // true = damages party, false = damages enemies
    public float Knockback { get; set; } = 60f;
    public float StunDuration { get; set; } = 0.1f;

    private float _age;
    /// <summary>
    /// Records bodies already damaged, so a body that leaves and re-enters takes no second hit; its
    /// count also drives the pierce limit.
    /// </summary>
    private readonly HashSet<Node2D> _hitTargets = new();

    public override void _Ready()
    {
        // Hostile is read only here, so it must be set before the node enters the tree. The two
        // branches swap layer and mask, so each kind detects the other's layer.
        if (Hostile)
        {
            AddToGroup("hostile_projectiles");
            CollisionLayer = 4;
            CollisionMask = 1;
        }
        else
        {
            CollisionLayer = 1;
            CollisionMask = 4;
        }

        BodyEntered += OnBodyEntered;

        var sprite = new Polygon2D
        {
            Polygon = new Vector2[]
            {
                new(-3, -3), new(3, -3), new(3, 3), new(-3, 3)
            },
            Color = new Color(1f, 0.4f, 0.2f, 0.9f)
        };
        AddChild(sprite);

        var collision = new CollisionShape2D();
        var shape = new CircleShape2D();
        shape.Radius = 4f;
        collision.Shape = shape;
        AddChild(collision);
    }

    public override void _PhysicsProcess(double delta)
    {
        float dt = (float)delta;
        _age += dt;
        if (_age >= Lifetime)
        {
            QueueFree();
            return;
        }

        // Direction is not normalized, so its length scales the speed: a unit direction at 200
        // over the 3 s lifetime covers 600 units.
        Position += Direction * Speed * dt;
    }

    private void OnBodyEntered(Node2D body)
    {
        if (_hitTargets.Contains(body))
        {
            return;
        }

        // Shield walls soak hostile shots outright.
        if (Hostile && body is DirectionalShieldWall wall)
        {
            wall.Absorb(Damage);
            QueueFree();
            return;
        }

        if (Hostile)
        {
            if (!body.IsInGroup("party") && !body.IsInGroup("commander"))
            {
                return;
            }
        }
        else if (!body.IsInGroup("enemies"))
        {
            return;
        }

        var health = body.GetNodeOrNull<HealthComponent>("HealthComponent");
        if (health != null && !health.IsDead)
        {
            health.TakeDamage(Damage);
            _hitTargets.Add(body);
            if (!Hostile && Knockback > 0f &&
                body is Enemy enemy && !enemy.KnockbackImmune)
            {
                // Normalizing makes the push equal Knockback whatever Direction's length; only
                // friendly shots push.
                enemy.ApplyKnockback(Direction.Normalized() * Knockback, StunDuration);
            }
        }

        // Only damaged bodies count here, so dead or health-less bodies let the shot fly on. With
        // MaxPierces 1, the first damaging hit frees the shot; with 0, any body that passes the
        // group filter frees it.
        if (_hitTargets.Count >= MaxPierces)
        {
            QueueFree();
        }
    }
}
