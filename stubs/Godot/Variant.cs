// Stand-in for the Godot engine: Variant, StringName, NodePath, Callable and the Godot collections,
// held as plain managed values.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Godot
{
    public enum Error
    {
        Ok
    }

    public struct Variant : IEquatable<Variant>
    {
        /// <summary>
        /// Only these kinds exist in this stub, and Object and Dictionary carry other numbers than
        /// in Godot, where Object is 24 and Dictionary 27.
        /// </summary>
        public enum Type
        {
            Nil,
            Bool,
            Int,
            Float,
            String,
            Object,
            Dictionary
        }

        private readonly object? _value;

        public Type VariantType { get; }

        private Variant(Type type, object? value)
        {
            VariantType = type;
            _value = value;
        }

        /// <summary>The managed value the variant holds, for the engine's own calls.</summary>
        internal object? Obj => _value;

        public readonly bool AsBool() => _value is bool b ? b : Convert.ToBoolean(_value ?? false);
        public readonly int AsInt32() => Convert.ToInt32(_value ?? 0);
        public readonly float AsSingle() => Convert.ToSingle(_value ?? 0f);
        public readonly string AsString() => _value?.ToString() ?? "";
        public readonly Collections.Dictionary AsGodotDictionary() => _value as Collections.Dictionary ?? new Collections.Dictionary();

        public static implicit operator Variant(bool from) => new(Type.Bool, from);
        public static implicit operator Variant(int from) => new(Type.Int, (long)from);
        public static implicit operator Variant(float from) => new(Type.Float, (double)from);
        public static implicit operator Variant(string from) => new(Type.String, from);
        public static implicit operator Variant(GodotObject from) => new(from == null ? Type.Nil : Type.Object, from);
        public static implicit operator Variant(Collections.Dictionary from) => new(Type.Dictionary, from);

        /// <summary>Converts the held value to a handler's parameter type.</summary>
        internal readonly object? To(System.Type target)
        {
            if (_value == null || target.IsInstanceOfType(_value)) return _value;
            return Convert.ChangeType(_value, target);
        }

        public readonly bool Equals(Variant other) => VariantType == other.VariantType && Equals(_value, other._value);
        public override readonly bool Equals(object? obj) => obj is Variant other && Equals(other);
        public override readonly int GetHashCode() => HashCode.Combine(VariantType, _value);
        public override readonly string ToString() => AsString();
    }

    public sealed class StringName : IEquatable<StringName>
    {
        private readonly string _name;

        public StringName(string name)
        {
            _name = name;
        }

        public static implicit operator StringName(string from) => new(from);
        public static implicit operator string(StringName from) => from._name;

        public static bool operator ==(StringName? left, StringName? right) => Equals(left, right);
        public static bool operator !=(StringName? left, StringName? right) => !Equals(left, right);

        public bool Equals(StringName? other) => other is not null && other._name == _name;
        public override bool Equals(object? obj) => obj is StringName other && Equals(other);
        public override int GetHashCode() => _name.GetHashCode();
        public override string ToString() => _name;
    }

    public sealed class NodePath
    {
        private readonly string _path;

        public NodePath(string path)
        {
            _path = path;
        }

        public static implicit operator NodePath(string from) => new(from);

        public override string ToString() => _path;
    }

    public readonly struct Callable : IEquatable<Callable>
    {
        private readonly Delegate? _delegate;

        internal Callable(Delegate handler)
        {
            _delegate = handler;
        }

        public static Callable From(Action action) => new(action);

        /// <summary>Calls the handler, converting each argument to its parameter's type.</summary>
        public Variant Call(params Variant[] args)
        {
            if (_delegate == null) return default;
            var parameters = _delegate.Method.GetParameters();
            var converted = new object?[parameters.Length];
            // A handler that takes more parameters than it is given gets null for the rest, and
            // extra arguments are dropped, where Godot reports an argument-count error.
            for (int i = 0; i < parameters.Length && i < args.Length; i++)
                converted[i] = args[i].To(parameters[i].ParameterType);
            // The handler's own return value is discarded, and Call answers a Nil variant, unlike
            // Godot, which returns the result.
            _delegate.DynamicInvoke(converted);
            return default;
        }

        public bool Equals(Callable other) => Equals(_delegate, other._delegate);
        public override bool Equals(object? obj) => obj is Callable other && Equals(other);
        public override int GetHashCode() => _delegate?.GetHashCode() ?? 0;
    }
}

namespace Godot.Collections
{
    public sealed class Array<T> : IList<T>, IReadOnlyList<T>
    {
        private readonly List<T> _items = new();

        public Array() { }

        internal Array(IEnumerable<T> items)
        {
            _items.AddRange(items);
        }

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public int Count => _items.Count;
        public bool IsReadOnly => false;

        public void Add(T item) => _items.Add(item);
        public void Clear() => _items.Clear();
        public bool Contains(T item) => _items.Contains(item);
        public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
        public int IndexOf(T item) => _items.IndexOf(item);
        public void Insert(int index, T item) => _items.Insert(index, item);
        public bool Remove(T item) => _items.Remove(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Dictionary : IEnumerable<KeyValuePair<Variant, Variant>>
    {
        private readonly Dictionary<Variant, Variant> _entries = new();

        public Variant this[Variant key]
        {
            get => _entries[key];
            set => _entries[key] = value;
        }

        public void Add(Variant key, Variant value) => _entries.Add(key, value);
        public bool TryGetValue(Variant key, out Variant value) => _entries.TryGetValue(key, out value);
        public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
