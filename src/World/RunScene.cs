/*
 * Builds and runs one dungeon run as a Godot scene. On ready it finds the child RunManager, spawns
 * the commander and party, wires one shared ability manager, fog of war and HUD to them, and
 * generates the first floor. Room-cleared signals report progress to RunManager, and when it asks
 * for a new floor, the old floor is replaced after a one-second timer. Ability hotkeys start a
 * windup on press, follow the mouse each frame, and fire on release. The commander's death calls
 * FailRun, and RunManager's RunEnded event shows an end screen with gold and gems.
 */
using System.Collections.Generic;
using Godot;
using AshesOfGrace.Characters;
using AshesOfGrace.Combat;
using AshesOfGrace.Core;
using AshesOfGrace.UI;

namespace AshesOfGrace.World
{
    public partial class RunScene : Node2D
    {
        /// <summary>
        /// Instantiated once per party member, so a null value makes SpawnParty throw.
        /// </summary>
        [Export] public PackedScene PartyMemberScene { get; set; }
        /// <summary>
        /// Passed unchanged to FloorGenerator.Generate on every new floor.
        /// </summary>
        [Export] public PackedScene EnemyScene { get; set; }

        private RunManager _runManager;
        private Commander _commander;
        private readonly List<PartyMember> _members = new();
        private CombatHUD _hud;
        private FloorGenerator _currentFloor;
        private ActiveAbilityManager _abilityManager;
        private FogOfWar _fogOfWar;

        public override void _Ready()
        {
            // Must be resolved first, because SpawnParty hooks commander death to it and
            // GenerateFloor reads its room sequence and floor number.
            _runManager = GetNode<RunManager>("RunManager");
            _runManager.RunEnded += OnRunEnded;

            // The party must exist before the floor, because GenerateFloor positions the commander
            // and members and gives them the floor's path grid.
            SpawnParty();
            GenerateFloor();

            GD.Print("[RunScene] Run started.");
        }

        private void SpawnParty()
        {
            // Commander (from scene)
            var cmdScene = GD.Load<PackedScene>("res://scenes/Combat/Commander.tscn");
            _commander = cmdScene.Instantiate<Commander>();
            AddChild(_commander);

            // If IsConfigured is true but the list is empty, the code falls through to the five
            // defaults, yet the hotkey block below still uses the configured hotkeys.
            if (PartySetup.IsConfigured && PartySetup.Members.Count > 0)
            {
                // Player-chosen party
                foreach (var setup in PartySetup.Members)
                {
                    var m = PartyMemberScene.Instantiate<PartyMember>();
                    m.DisplayName = setup.DisplayName;
                    AddChild(m);
                    m.AssignClass(setup.ClassFamily);
                    // Runs after AssignClass and clears every skill slot, so a member keeps only
                    // the passives chosen in setup.
                    ApplyChosenPassives(m, setup.PassiveIds);
                    _members.Add(m);
                }
            }
            else
            {
                // Fallback: default party
                var classes = new (string name, ClassFamily cls)[]
                {
                    ("Brand", ClassFamily.Soldier), ("Kael", ClassFamily.Rogue),
                    ("Lyra", ClassFamily.Ranger), ("Iris", ClassFamily.Apprentice),
                    ("Sera", ClassFamily.Healer),
                };
                // The fixed count matches the five entries in the table above.
                for (int i = 0; i < 5; i++)
                {
                    var m = PartyMemberScene.Instantiate<PartyMember>();
                    m.DisplayName = classes[i].name;
                    AddChild(m);
                    m.AssignClass(classes[i].cls);
                    _members.Add(m);
                }
            }

            // Active ability manager
            _abilityManager = new ActiveAbilityManager
            {
                Name = "ActiveAbilityManager"
            };
            AddChild(_abilityManager); // will show up as child node

            // Initialize comes before any AssignSlot call, so slots are assigned on a manager that
            // already knows the members.
            _abilityManager.Initialize(_members);
            if (PartySetup.IsConfigured)
            {
                // Copies at most SlotCount hotkeys, and a null entry leaves its slot as Initialize
                // left it.
                for (int i = 0; i < PartySetup.Hotkeys.Length && i < ActiveAbilityManager.SlotCount; i++)
                {
                    if (PartySetup.Hotkeys[i].HasValue)
                        _abilityManager.AssignSlot(i, PartySetup.Hotkeys[i]!.Value);
                }
            }
            else
            {
                // Default slots 0 to 3 match the four ability_ actions read in _UnhandledInput.
                _abilityManager.AssignSlot(0, ActiveAbilityId.SoldierGreatSwing);
                _abilityManager.AssignSlot(1, ActiveAbilityId.Fireball);
                _abilityManager.AssignSlot(2, ActiveAbilityId.RogueDecoy);
                _abilityManager.AssignSlot(3, ActiveAbilityId.HealerLifebloom);
            }

            // All members share the same manager instance.
            foreach (var m in _members)
                m.ActiveAbilityManager = _abilityManager;

            // Fog of war
            _fogOfWar = new FogOfWar { Name = "FogOfWar" };
            AddChild(_fogOfWar);
            // The commander and every member each count as a sight source.
            _fogOfWar.RegisterSightSource(_commander);
            foreach (var m in _members)
                _fogOfWar.RegisterSightSource(m);

            // HUD
            _hud = new CombatHUD();
            AddChild(_hud);
            _hud.Initialize(_commander, _members);
            _hud.SetAbilityManager(_abilityManager);

            // Losing the commander fails the run even if party members are still alive.
            _commander.GetNode<HealthComponent>("HealthComponent").Died += () =>
                _runManager.FailRun();
        }

        /// <summary>
        /// Slot positions follow list positions. With MaxSlots 3 and ids ["a", "", "b", "c"], slot
        /// 0 gets a, slot 1 stays empty, slot 2 gets b, and "c" is ignored. An id that
        /// ClassDatabase does not know also leaves its slot empty.
        /// </summary>
        private void ApplyChosenPassives(PartyMember member, List<string> passiveIds)
        {
            if (member?.Skills == null || passiveIds == null) return;
            int max = member.Skills.MaxSlots;
            // Clear inherited defaults before applying the chosen set
            for (int i = 0; i < max; i++)
                member.Skills.SetSkill(i, null);
            for (int i = 0; i < passiveIds.Count && i < max; i++)
            {
                if (string.IsNullOrEmpty(passiveIds[i])) continue;
                var s = ClassDatabase.GetSkill(passiveIds[i]);
                if (s != null) member.Skills.SetSkill(i, s);
            }
        }

        public override void _UnhandledInput(InputEvent @event)
        {
            if (_abilityManager == null || _commander == null) return;

            // A press is checked first and returns, so a single event never both starts and
            // releases a windup.
            int slot = -1;
            if (@event.IsActionPressed("ability_1")) slot = 0;
            else if (@event.IsActionPressed("ability_2")) slot = 1;
            else if (@event.IsActionPressed("ability_3")) slot = 2;
            else if (@event.IsActionPressed("ability_4")) slot = 3;
            if (slot >= 0)
            {
                // The windup is aimed at the mouse position in world space at the moment of the
                // press.
                Vector2 mousePos = _commander.GetGlobalMousePosition();
                _abilityManager.StartWindup(slot, mousePos);
                GetViewport().SetInputAsHandled();
                return;
            }

            int releaseSlot = -1;
            if (@event.IsActionReleased("ability_1")) releaseSlot = 0;
            else if (@event.IsActionReleased("ability_2")) releaseSlot = 1;
            else if (@event.IsActionReleased("ability_3")) releaseSlot = 2;
            else if (@event.IsActionReleased("ability_4")) releaseSlot = 3;
            if (releaseSlot >= 0)
            {
                _abilityManager.ReleaseWindup(releaseSlot);
                GetViewport().SetInputAsHandled();
            }
        }

        public override void _Process(double delta)
        {
            // Keeps the aim point following the mouse every frame until the release ends the
            // windup.
            if (_abilityManager != null && _abilityManager.IsWindingUp && _commander != null)
            {
                Vector2 mousePos = _commander.GetGlobalMousePosition();
                _abilityManager.UpdateWindup(mousePos);
            }
        }

        private void GenerateFloor()
        {
            if (_currentFloor != null)
            {
                // RemoveChild takes the old floor out of the tree right away, and QueueFree only
                // deletes it at the end of the frame.
                RemoveChild(_currentFloor);
                _currentFloor.QueueFree();
                _currentFloor = null;
            }

            _currentFloor = new FloorGenerator();
            _currentFloor.ZIndex = -1; // Below all gameplay entities
            AddChild(_currentFloor);
            // ZIndex and child index 0 together keep the floor drawn behind every entity added
            // earlier.
            MoveChild(_currentFloor, 0); // First child = drawn first = behind
            var sequence = _runManager.GetRoomSequence();
            Vector2 startPos = _currentFloor.Generate(sequence, EnemyScene, _runManager.CurrentFloor);

            // Connect room signals
            foreach (var room in _currentFloor.Rooms)
            {
                // Each new floor's rooms are subscribed here, and the old rooms go away with the
                // freed floor.
                room.RoomCleared += OnRoomCleared;
                room.RoomActivated += OnRoomActivated;
            }

            // Position commander and party at start
            _commander.GlobalPosition = startPos;
            for (int i = 0; i < _members.Count; i++)
            {
                // Members are spread evenly on a circle of radius 30 around the start. With 5
                // members the step is 72 degrees, so member 0 sits at startPos+(30,0) and member 1
                // at about startPos+(9.3,28.5).
                float angle = i * Mathf.Tau / _members.Count;
                _members[i].GlobalPosition = startPos + new Vector2(
                    Mathf.Cos(angle), Mathf.Sin(angle)) * 30f;
            }

            foreach (var m in _members)
                m.PathGrid = _currentFloor.PathGrid;

            // SpawnParty has already created the HUD on the first call, so the null check only
            // matters if floor generation ever runs before it.
            _hud?.SetFloor(_currentFloor);

            GD.Print($"[RunScene] Floor {_runManager.CurrentFloor} generated — {_currentFloor.Rooms.Count} rooms");
        }

        private void OnRoomActivated(int roomIndex)
        {
            GD.Print($"[RunScene] Entered room {roomIndex}");
        }

        private void OnRoomCleared(int roomIndex)
        {
            // roomIndex indexes Rooms directly, so it must match the room's position in the list.
            var room = _currentFloor.Rooms[roomIndex];
            _runManager.CompleteRoom(room.RoomType);
            // Clearing room n opens the gates of room n+1. For example, clearing room 2 opens room
            // 3.
            _currentFloor.OpenGatesForRoom(roomIndex + 1);

            // Generate next floor if this floor is done
            if (_runManager.NeedNewFloor)
            {
                // A finished run generates no further floor.
                if (_runManager.RunComplete)
                {
                    return;
                }
                // Wait a second then generate next floor
                GetTree().CreateTimer(1.0, true).Timeout += 
                    GenerateFloor;
            }
        }

        private void OnRunEnded(bool success)
        {
            int gems = _runManager.CalculateGems();
            GD.Print($"[RunScene] Run {(success ? "COMPLETE" : "FAILED")}! Gems: {gems}");

            var endScreen = new RunEndScreen();
            AddChild(endScreen);
            endScreen.Show(success, _runManager.Gold, gems,
                _runManager.RoomsCleared, _runManager.CurrentFloor);
        }
    }
}
