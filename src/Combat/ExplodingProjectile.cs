using Godot;

namespace AshesOfGrace.Combat;

/// <summary>
/// Hunter's Infernal Squeeze secondary fire. Flies in a straight line to
/// TargetPosition (locked on launch as a snapshot of the target position).
/// On reaching the target, on running out of lifetime, OR on any enemy contact,
/// spawns an AoeZone (hostile=false) at that exact spot and frees itself.
///
/// Deliberately does NOT track live cursor movement after launch.
/// </summary>
public partial class ExplodingProjectile : Area2D
{
	public float Speed { get; set; } = 380f;

	public float Lifetime { get; set; } = 4f;

	public Vector2 TargetPosition { get; set; }

	public float ExplosionRadius { get; set; } = 60f;
	public float ExplosionDamage { get; set; } = 40f;
	public float ExplosionTelegraphDuration { get; set; } = 0.05f;

	public float ExplosionKnockback { get; set; }
	public float ExplosionStunDuration { get; set; }

	public Color VisualColor { get; set; } = new(1f, 0.5f, 0.15f, 1f);

	/// <summary>
	/// Invoked synchronously when the projectile detonates, with the freshly-spawned
	/// hostile=false AoeZone.
	/// </summary>
	public System.Action<AoeZone> OnDetonate { get; set; }

	private float _age;
	private Vector2 _direction;
	private bool _detonated;

	public override void _Ready()
	{
		CollisionLayer = 1 << 0;
		// Layer 1 and mask bit 2 (value 4). Only bodies on that layer raise BodyEntered, and the
		// group check below still applies.
		CollisionMask = 1 << 2;
		BodyEntered += OnBodyEntered;

		Polygon2D visual = new()
		{
			Polygon = new[]
			{
				new Vector2(-4, -4),
				new Vector2(4, -4),
				new Vector2(4, 4),
				new Vector2(-4, 4),
			},
			Color = VisualColor,
		};
		AddChild(visual);

		CollisionShape2D collision = new();
		CircleShape2D circle = new() { Radius = 5f };
		collision.Shape = circle;
		AddChild(collision);

		// Snapshot direction at spawn. Fire-and-forget: subsequent mouse movement
		// does not change this trajectory.
		Vector2 toTarget = TargetPosition - GlobalPosition;
		// A target within 0.1 units of the spawn point has no usable direction, so it falls back
		// to Vector2.Right. It then travels right until arrival or lifetime ends.
		_direction = toTarget.LengthSquared() > 0.01f ? toTarget.Normalized() : Vector2.Right;
	}

	public override void _PhysicsProcess(double delta)
	{
		// Detonate queues the free, so this guard stops further movement or a second detonation in
		// the same frame.
		if (_detonated)
		{
			return;
		}

		float dt = (float)delta;
		_age += dt;
		// Lifetime expiry detonates in place, so a shot always explodes within Lifetime seconds.
		if (_age >= Lifetime)
		{
			Detonate(GlobalPosition);
			return;
		}

		Vector2 step = _direction * Speed * dt;
		// Arrives when the remaining distance fits inside one step. At 380 speed and 1/60 s, any
		// distance within about 6.3 units counts as arrival.
		if (GlobalPosition.DistanceTo(TargetPosition) <= step.Length())
		{
			// Snap to target exactly to avoid overshooting the lock point.
			GlobalPosition = TargetPosition;
			Detonate(TargetPosition);
			return;
		}

		Position += step;
	}

	private void OnBodyEntered(Node2D body)
	{
		if (_detonated)
		{
			return;
		}

		// Only detonate on actual enemy contact.
		if (!body.IsInGroup("enemies"))
		{
			return;
		}

		Detonate(GlobalPosition);
	}

	private void Detonate(Vector2 at)
	{
		if (_detonated)
		{
			return;
		}

		// Set before any side effect, so a BodyEntered fired during AddChild or the callback
		// cannot spawn a second zone.
		_detonated = true;

		// The AoE is added to the current scene (not attached to this projectile) so it outlives queue_free.
		AoeZone aoe = new()
		{
			Hostile = false,
			Shape = AoeShape.Circle,
			Radius = ExplosionRadius,
			Damage = ExplosionDamage,
			TelegraphDuration = ExplosionTelegraphDuration,
			KnockbackForce = ExplosionKnockback,
			StunDuration = ExplosionStunDuration,
			LingerDuration = 0f,
			GlobalPosition = at,
		};
		GetTree().CurrentScene.AddChild(aoe);

		// Invoked after the zone is in the tree, so handlers see it with its position applied.
		OnDetonate?.Invoke(aoe);

		QueueFree();
	}
}
