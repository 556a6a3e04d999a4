/*
 * Shows a pulsing, growing ring for Duration seconds. It then instantiates the enemy scene at its
 * own position under the same parent, sets the enemy's type, passes it to OnSpawn and frees
 * itself.
 */
using AshesOfGrace.Characters;
using Godot;

namespace AshesOfGrace.Combat;

public partial class SpawnTelegraph : Node2D
{
    public PackedScene? EnemyScene { get; set; }
    public EnemyType EnemyType { get; set; }
    public float Duration { get; set; } = 0.8f;
    public Color Color { get; set; } = new Color(1f, 0.3f, 0.3f, 1f);

    private float _age;
    /// <summary>
    /// Keeps SpawnEnemy to a single run, since QueueFree only takes effect later.
    /// </summary>
    private bool _spawned;

    public System.Action<Enemy>? OnSpawn { get; set; }

    public override void _PhysicsProcess(double delta)
    {
        _age += (float)delta;
        if (!_spawned && _age >= Duration)
        {
            SpawnEnemy();
        }
        QueueRedraw();
    }

    private void SpawnEnemy()
    {
        _spawned = true;
        // Without a scene or a parent, the telegraph still frees itself and spawns nothing.
        if (EnemyScene != null && GetParent() != null)
        {
            var enemy = EnemyScene.Instantiate<Enemy>();
            enemy.Position = Position;
            enemy.Type = EnemyType;
            GetParent().AddChild(enemy);
            OnSpawn?.Invoke(enemy);
        }
        QueueFree();
    }

    public override void _Draw()
    {
        // t rises from 0 to 1 over Duration, so the inner disc grows from 40% to the full radius.
        // The pulse swings between 0 and 1 about three times a second.
        float t = Mathf.Clamp(_age / Duration, 0f, 1f);
        float radius = 28f;
        float pulse = 0.5f + 0.5f * Mathf.Sin(_age * 18f);

        DrawCircle(Vector2.Zero, radius * (0.4f + t * 0.6f),
            new Color(Color.R, Color.G, Color.B, 0.15f + pulse * 0.15f));
        DrawArc(Vector2.Zero, radius, 0, Mathf.Tau, 24,
            new Color(Color.R, Color.G, Color.B, 0.6f + pulse * 0.3f), 2.5f);

        // Draws four ticks 90° apart, spinning at 3 rad/s.
        for (int i = 0; i < 4; i++)
        {
            float ang = i * Mathf.Pi / 2f + _age * 3f;
            Vector2 dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
            DrawLine(dir * (radius * 0.6f), dir * (radius * 0.95f),
                new Color(Color.R, Color.G, Color.B, 0.9f), 2f);
        }
    }
}
