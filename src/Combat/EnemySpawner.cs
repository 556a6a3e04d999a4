/*
 * Spawns waves of EnemyScene instances at random angles on a circle of ArenaRadius around the
 * parent's origin, whenever a countdown timer runs out and the "enemies" group holds fewer than
 * MaxEnemies.
 */
using Godot;

namespace AshesOfGrace.Combat;

public partial class EnemySpawner : Node
{
	[Export] public PackedScene EnemyScene { get; set; }
	[Export] public float SpawnInterval { get; set; } = 3f;
	[Export] public int EnemiesPerWave { get; set; } = 2;
	[Export] public int MaxEnemies { get; set; } = 8;
	[Export] public float ArenaRadius { get; set; } = 280f;

	private float _timer;

	public override void _PhysicsProcess(double delta)
	{
		// _timer starts at 0, so the first wave spawns on the first physics frame.
		_timer -= (float)delta;
		if (_timer > 0f)
		{
			return;
		}

		int aliveCount = GetTree().GetNodesInGroup("enemies").Count;
		// The timer is not reset while capped, so spawning resumes on the first frame the count
		// drops below MaxEnemies.
		if (aliveCount >= MaxEnemies)
		{
			return;
		}

		_timer = SpawnInterval;
		SpawnWave();
	}

	private void SpawnWave()
	{
		for (int i = 0; i < EnemiesPerWave; i++)
		{
			Node2D enemy = EnemyScene.Instantiate<Node2D>();
			float angle = (float)GD.RandRange(0, Mathf.Tau);
			enemy.Position = new Vector2(
				Mathf.Cos(angle) * ArenaRadius,
				Mathf.Sin(angle) * ArenaRadius);

			GetParent().AddChild(enemy);
		}
	}
}
