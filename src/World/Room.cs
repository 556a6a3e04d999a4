/*
 * Spawns and tracks a room's enemies, and reports when the room is activated and when it is
 * cleared. On ready, combat and boss rooms build a type mix for the whole room, spawn up to
 * MaxConcurrent enemies at once and queue the rest. Each death pays gold to the nearest RunManager
 * found up the tree and, while types are still queued, schedules one delayed replacement through a
 * spawn telegraph. The room clears once the queue is empty and _enemiesAlive reaches zero; other
 * room types clear as soon as a body in the "commander" group enters the EntryTrigger area.
 */
using System.Collections.Generic;
using System.Linq;
using AshesOfGrace.Combat;
using AshesOfGrace.Core;
using Godot;

namespace AshesOfGrace.World
{
    public partial class Room : Node2D
    {
        /// <summary>
        /// Instantiated as an Enemy for every initial spawn and handed to each telegraph; when
        /// null, SpawnEnemies returns before queuing anything.
        /// </summary>
        [Export] public PackedScene EnemyScene { get; set; }

        [Export] public RoomType RoomType { get; set; } = RoomType.Combat;

        /// <summary>
        /// Used as the total only when EnemySpawnPoints is empty; boss rooms add 3, so the default
        /// of 4 gives 7.
        /// </summary>
        [Export] public int EnemyCount { get; set; } = 4;

        /// <summary>
        /// Without spawn points, enemies are placed on a circle of radius ArenaSize * 0.6, which is
        /// 138 for the default 230.
        /// </summary>
        [Export] public float ArenaSize { get; set; } = 230f;

        /// <summary>
        /// Caps how many enemies spawn on ready; the rest wait in _pendingTypes and enter one per
        /// death.
        /// </summary>
        [Export] public int MaxConcurrent { get; set; } = 3;

        /// <summary>
        /// Seconds between a death and the replacement's telegraph being added.
        /// </summary>
        [Export] public float SpawnDelay { get; set; } = 0.35f;

        public bool Activated { get; private set; }
        public bool Cleared { get; private set; }
        public int RoomIndex { get; set; }
        public PathGrid PathGrid { get; set; }
        /// <summary>
        /// When non-empty, its count replaces EnemyCount as the total, and its entries become the
        /// room-local positions of the spawned enemies.
        /// </summary>
        public List<Vector2> EnemySpawnPoints { get; } = new();

        [Signal] public delegate void RoomClearedEventHandler(int roomIndex);
        [Signal] public delegate void RoomActivatedEventHandler(int roomIndex);

        /// <summary>
        /// Counts live enemies plus replacements already scheduled; reaching zero with nothing
        /// queued clears the room.
        /// </summary>
        private int _enemiesAlive;
        /// <summary>
        /// Types not yet spawned, kept in the order GetEnemyMix produced them.
        /// </summary>
        private readonly Queue<EnemyType> _pendingTypes = new();
        private readonly RandomNumberGenerator _rng = new();

        public override void _Ready()
        {
            var trigger = GetNodeOrNull<Area2D>("EntryTrigger");
            if (trigger != null)
                trigger.BodyEntered += OnTriggerEntered;

            // Enemies are spawned at ready, before the entry trigger activates the room.
            if (RoomType == RoomType.Combat || RoomType == RoomType.Boss)
                SpawnEnemies();
        }

        private void OnTriggerEntered(Node2D body)
        {
            // A room activates only once, so later entries are ignored.
            if (Activated) return;
            if (!body.IsInGroup("commander")) return;

            Activated = true;
            EmitSignal(SignalName.RoomActivated, RoomIndex);
            // Rooms without enemies clear on activation, so RoomActivated and RoomCleared are
            // emitted back to back.
            if (RoomType != RoomType.Combat && RoomType != RoomType.Boss)
                ClearRoom();
        }

        private void SpawnEnemies()
        {
            if (EnemyScene == null) return;
            _rng.Randomize();

            // Example: a boss room with no spawn points and EnemyCount 4 spawns 7 in total, while
            // any room with 5 spawn points spawns 5.
            int totalToSpawn = EnemySpawnPoints.Count > 0
                ? EnemySpawnPoints.Count
                : (RoomType == RoomType.Boss ? EnemyCount + 3 : EnemyCount);

            var enemyMix = GetEnemyMix(totalToSpawn);
            foreach (var t in enemyMix)
                _pendingTypes.Enqueue(t);

            // Example: a total of 7 with MaxConcurrent 3 spawns 3 now and leaves 4 queued.
            int initialCount = Mathf.Min(MaxConcurrent, totalToSpawn);
            for (int i = 0; i < initialCount; i++)
            {
                var pos = PickSpawnPosition(i);
                // Only the first enemy of a boss room gets the boss health and scale.
                SpawnEnemyAt(pos, _pendingTypes.Dequeue(), i == 0 && RoomType == RoomType.Boss);
            }

            GD.Print($"[Room {RoomIndex}] {initialCount} initial enemies, {_pendingTypes.Count} pending ({RoomType})");
        }

        private Vector2 PickSpawnPosition(int index)
        {
            if (EnemySpawnPoints.Count > 0)
                return EnemySpawnPoints[index % EnemySpawnPoints.Count];

            // Eight slots 45 degrees apart, so index 8 lands back on index 0's position.
            float angle = index * Mathf.Tau / 8f;
            float radius = ArenaSize * 0.6f;
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
        }

        private Enemy SpawnEnemyAt(Vector2 localPos, EnemyType type, bool isBossEnemy)
        {
            Enemy enemy = EnemyScene.Instantiate<Enemy>();
            enemy.Position = localPos;
            enemy.Type = type;
            enemy.PathGrid = PathGrid;

            // Health and scale are set before AddChild, so they are already in place when the
            // enemy enters the tree.
            if (isBossEnemy)
            {
                var bossHealth = enemy.GetNodeOrNull<HealthComponent>("HealthComponent");
                if (bossHealth != null) bossHealth.MaxHp = 150f;
                enemy.Scale = Vector2.One * 1.8f;
            }

            AddChild(enemy);

            var health = enemy.GetNodeOrNull<HealthComponent>("HealthComponent");
            if (health != null)
                health.Died += OnEnemyDied;

            _enemiesAlive++;
            return enemy;
        }

        private void QueueReplacementSpawn()
        {
            if (_pendingTypes.Count == 0) return;

            var type = _pendingTypes.Dequeue();
            // The replacement counts as alive from here, so the room can't clear while it is on
            // its way.
            _enemiesAlive++;
            // A replacement takes a random spawn point rather than one chosen by index; without
            // points it takes one of the eight circle slots.
            var localPos = EnemySpawnPoints.Count > 0
                ? EnemySpawnPoints[(int)(_rng.Randi() % EnemySpawnPoints.Count)]
                : PickSpawnPosition((int)_rng.Randi() % 8);

            // The delay timer and the telegraph both come before the replacement appears.
            GetTree().CreateTimer(SpawnDelay, processAlways: true, processInPhysics: false, ignoreTimeScale: false)
                .Timeout += () =>
                {
                    // The timer belongs to the scene tree and can fire after this room has been
                    // freed; in that case the spawn is skipped.
                    if (!IsInstanceValid(this)) return;

                    var telegraph = new SpawnTelegraph
                    {
                        EnemyScene = EnemyScene,
                        EnemyType = type,
                        Position = localPos,
                        Color = TypeColor(type),
                        Duration = 0.7f,
                        OnSpawn = enemy =>
                        {
                            enemy.PathGrid = PathGrid;
                            // Replacement deaths feed the same OnEnemyDied bookkeeping as the
                            // initial spawns.
                            enemy.GetNodeOrNull<HealthComponent>("HealthComponent")?.Connect(
                                HealthComponent.SignalName.Died, Callable.From(() => OnEnemyDied()));
                        }
                    };

                    AddChild(telegraph);
                };
        }

        /// <summary>
        /// Sets the telegraph tint for each type; unlisted types get the fallback red.
        /// </summary>
        private static Color TypeColor(EnemyType type)
        {
            return type switch
            {
                EnemyType.Charger => new Color(0.9f, 0.2f, 0.2f),
                EnemyType.Shooter => new Color(0.9f, 0.6f, 0.1f),
                EnemyType.Bomber => new Color(0.7f, 0.2f, 0.7f),
                EnemyType.Lunger => new Color(0.2f, 0.8f, 0.8f),
                _ => new Color(1.0f, 0.3f, 0.3f),
            };
        }

        private EnemyType[] GetEnemyMix(int count)
        {
            var mix = new EnemyType[count];

            // The first room only ever has chargers, whatever its type.
            if (RoomIndex == 0)
            {
                for (int i = 0; i < count; i++) mix[i] = EnemyType.Charger;
                return mix;
            }

            // Charger is listed twice, so each random pick is a charger 2 times in 5 and each
            // other type 1 time in 5.
            var types = new[]
            {
                EnemyType.Charger, EnemyType.Charger,
                EnemyType.Shooter, EnemyType.Bomber, EnemyType.Lunger
            };

            // Boss rooms put a charger, a shooter and a bomber in the first three slots, and
            // mix[0] becomes the enlarged boss enemy.
            if (RoomType == RoomType.Boss)
            {
                mix[0] = EnemyType.Charger;
                if (count > 1) mix[1] = EnemyType.Shooter;
                if (count > 2) mix[2] = EnemyType.Bomber;
                for (int i = 3; i < count; i++)
                    mix[i] = types[(int)(GD.Randi() % types.Length)];
                return mix;
            }

            for (int i = 0; i < count; i++)
                mix[i] = types[(int)(GD.Randi() % types.Length)];

            // From the third room on, an all-charger roll of two or more has slot 1 replaced by
            // types[2], [3] or [4]: a shooter, a bomber or a lunger.
            if (RoomIndex >= 2)
            {
                bool hasSpecial = false;
                for (int i = 0; i < count; i++)
                    if (mix[i] != EnemyType.Charger) { hasSpecial = true; break; }

                if (!hasSpecial && count > 1)
                    mix[1] = types[2 + (int)(GD.Randi() % 3)];
            }

            return mix;
        }

        private void OnEnemyDied()
        {
            _enemiesAlive--;

            var runManager = FindRunManager();
            if (runManager != null)
            {
                // Gold is paid for each death: 15 in boss rooms, 8 otherwise, and nothing when no
                // RunManager is found.
                int goldReward = RoomType == RoomType.Boss ? 15 : 8;
                runManager.AddGold(goldReward);
            }

            // While types are queued, the replacement already counted in _enemiesAlive keeps the
            // room from clearing, so the clear check is skipped here.
            if (_pendingTypes.Count > 0)
            {
                QueueReplacementSpawn();
                return;
            }

            if (_enemiesAlive <= 0)
                ClearRoom();
        }

        private void ClearRoom()
        {
            // This guard makes RoomCleared emit at most once.
            if (Cleared) return;
            Cleared = true;
            EmitSignal(SignalName.RoomCleared, RoomIndex);
            GD.Print($"[Room {RoomIndex}] Cleared ({RoomType})");
        }

        private RunManager FindRunManager()
        {
            // Starts at the parent and checks each ancestor for a direct child named RunManager,
            // so the nearest one up the tree is used.
            var node = GetParent();
            while (node != null)
            {
                var rm = node.GetNodeOrNull<RunManager>("RunManager");
                if (rm != null) return rm;
                node = node.GetParent();
            }
            return null;
        }
    }
}
