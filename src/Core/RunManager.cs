using Godot;
using System.Collections.Generic;

namespace AshesOfGrace.Core
{
    /// <summary>
    /// Manages the current roguelike run state.
    /// Handles gold, Act/floor progression, and run ending.
    /// </summary>
    public partial class RunManager : Node
    {
        public int Gold { get; private set; } = 0;
        public int CurrentAct { get; private set; } = 1;
        public int CurrentFloor { get; private set; } = 1;
        public int RoomsCleared { get; private set; } = 0;
        public bool RunComplete { get; private set; } = false;
        public bool RunFailed { get; private set; } = false;
        public bool NeedNewFloor { get; private set; } = false;

        // Signals
        [Signal] public delegate void GoldChangedEventHandler(int newAmount);
        /// <summary>
        /// Sent as the int value of the RoomType, so receivers cast it back; reordering the enum
        /// changes what listeners see.
        /// </summary>
        [Signal] public delegate void RoomClearedEventHandler(int roomType);
        [Signal] public delegate void FloorCompleteEventHandler(int floor);
        [Signal] public delegate void RunEndedEventHandler(bool success);

        // Room sequence for this floor
        private List<RoomType> _roomSequence = new();

        public override void _Ready()
        {
            GenerateFloorSequence();

            GD.Print($"[RunManager] Floor {CurrentFloor} — {_roomSequence.Count} rooms: " +
                     $"{string.Join(", ", _roomSequence)}");
        }

        /// <summary>
        /// Add gold from a source. Persists across the run.
        /// </summary>
        public void AddGold(int amount)
        {
            Gold += amount;
            EmitSignal(SignalName.GoldChanged, Gold);
        }

        /// <summary>
        /// Spend gold. Returns false if insufficient.
        /// </summary>
        public bool SpendGold(int amount)
        {
            // No check on negative amounts, so the caller must pass a non-negative cost.
            if (Gold < amount) return false;
            Gold -= amount;
            EmitSignal(SignalName.GoldChanged, Gold);
            return true;
        }

        /// <summary>
        /// Called when a room is cleared. Handles floor/run progression.
        /// </summary>
        public void CompleteRoom(RoomType clearedType)
        {
            RoomsCleared++;
            // Cleared on every room so the flag is only true right after a boss that advanced the
            // floor; whoever reloads the scene must read it before the next CompleteRoom.
            NeedNewFloor = false;
            EmitSignal(SignalName.RoomCleared, (int)clearedType);

            // Floor complete when boss is cleared
            if (clearedType == RoomType.Boss)
            {
                EmitSignal(SignalName.FloorComplete, CurrentFloor);

                // Floor 3 complete = Act 1 done
                if (CurrentFloor >= 3)
                {
                    RunComplete = true;
                    EmitSignal(SignalName.RunEnded, true);
                }
                else
                {
                    // Advance to next floor — signal to reload scene
                    CurrentFloor++;
                    // Must run after CurrentFloor is incremented, since the third room depends on
                    // the new floor's parity.
                    GenerateFloorSequence();
                    NeedNewFloor = true;
                    GD.Print($"[RunManager] Floor {CurrentFloor} ready — {_roomSequence.Count} rooms");
                }
            }
        }

        /// <summary>
        /// Get the current room sequence for the floor.
        /// </summary>
        public List<RoomType> GetRoomSequence() => new(_roomSequence);

        /// <summary>
        /// Player died. Run ends.
        /// </summary>
        public void FailRun()
        {
            RunFailed = true;
            EmitSignal(SignalName.RunEnded, false);
        }

        /// <summary>
        /// Calculate victory gem reward based on performance.
        /// </summary>
        public int CalculateGems()
        {
            // Example: 15 rooms cleared with 87 gold on a completed run gives 30 + 8 + 15 = 53
            // gems; integer division drops the remainder gold.
            int baseGems = RoomsCleared * 2;
            int goldBonus = Gold / 10;
            int completionBonus = RunComplete ? 15 : 0;
            return baseGems + goldBonus + completionBonus;
        }

        /// <summary>
        /// Generate the linear room sequence for the current floor.
        /// The third room alternates between odd and even floors.
        /// </summary>
        private void GenerateFloorSequence()
        {
            _roomSequence.Clear();
            _roomSequence.Add(RoomType.Combat);
            _roomSequence.Add(RoomType.Combat);
            // Odd floors get Treasure and even floors get Shop, so floors 1 and 3 have Treasure
            // and floor 2 has Shop.
            _roomSequence.Add(CurrentFloor % 2 == 1 ? RoomType.Treasure : RoomType.Shop);
            _roomSequence.Add(RoomType.Combat);
            _roomSequence.Add(RoomType.Boss);
        }
    }
}
