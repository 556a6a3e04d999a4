// Stand-in for what Godot's source generators write for the game's scripts, and only what src/ reads:
// the SignalName and MethodName classes, and the C# events of the [Signal] delegates. EmitSignal
// raises an event through RaiseGodotClassSignalCallbacks, beside the handlers connected by name.
using Godot;

namespace AshesOfGrace.Combat
{
    partial class HealthComponent
    {
        public new class SignalName : Node.SignalName
        {
            public static readonly StringName Damaged = "Damaged";
            public static readonly StringName Died = "Died";
        }

        private DamagedEventHandler _damaged;
        private DiedEventHandler _died;

        public event DamagedEventHandler Damaged
        {
            add => _damaged += value;
            remove => _damaged -= value;
        }

        public event DiedEventHandler Died
        {
            add => _died += value;
            remove => _died -= value;
        }

        protected override void RaiseGodotClassSignalCallbacks(StringName signal, Variant[] args)
        {
            if (signal == SignalName.Damaged) _damaged?.Invoke(args[0].AsSingle());
            else if (signal == SignalName.Died) _died?.Invoke();
            else base.RaiseGodotClassSignalCallbacks(signal, args);
        }
    }

    partial class SwingAttack
    {
        public new class MethodName : Node2D.MethodName
        {
            public static readonly StringName ApplyDamage = "ApplyDamage";
        }
    }
}

namespace AshesOfGrace.World
{
    partial class Room
    {
        public new class SignalName : Node2D.SignalName
        {
            public static readonly StringName RoomCleared = "RoomCleared";
            public static readonly StringName RoomActivated = "RoomActivated";
        }

        private RoomClearedEventHandler _roomCleared;
        private RoomActivatedEventHandler _roomActivated;

        public event RoomClearedEventHandler RoomCleared
        {
            add => _roomCleared += value;
            remove => _roomCleared -= value;
        }

        public event RoomActivatedEventHandler RoomActivated
        {
            add => _roomActivated += value;
            remove => _roomActivated -= value;
        }

        protected override void RaiseGodotClassSignalCallbacks(StringName signal, Variant[] args)
        {
            if (signal == SignalName.RoomCleared) _roomCleared?.Invoke(args[0].AsInt32());
            else if (signal == SignalName.RoomActivated) _roomActivated?.Invoke(args[0].AsInt32());
            else base.RaiseGodotClassSignalCallbacks(signal, args);
        }
    }
}

namespace AshesOfGrace.Core
{
    partial class RunManager
    {
        public new class SignalName : Node.SignalName
        {
            public static readonly StringName GoldChanged = "GoldChanged";
            public static readonly StringName RoomCleared = "RoomCleared";
            public static readonly StringName FloorComplete = "FloorComplete";
            public static readonly StringName RunEnded = "RunEnded";
        }

        private RunEndedEventHandler _runEnded;

        public event RunEndedEventHandler RunEnded
        {
            add => _runEnded += value;
            remove => _runEnded -= value;
        }

        protected override void RaiseGodotClassSignalCallbacks(StringName signal, Variant[] args)
        {
            if (signal == SignalName.RunEnded) _runEnded?.Invoke(args[0].AsBool());
            else base.RaiseGodotClassSignalCallbacks(signal, args);
        }
    }
}
