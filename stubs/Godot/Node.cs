// Stand-in for the Godot engine: the Node of the scene tree, with names, paths, groups, _Ready and
// _ExitTree as Godot calls them, and QueueFree at the end of the frame.
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public class Node : GodotObject
{
    public class SignalName { }

    public enum InternalMode
    {
        Disabled,
        Front,
        Back
    }

    private static int _autoNameCounter;

    private StringName _name = "";
    private Node? _parent;
    private readonly List<Node> _children = new();
    private readonly List<string> _groups = new();
    private SceneTree? _tree;
    private bool _readyCalled;

    internal bool PhysicsProcessing { get; private set; } = true;
    internal IReadOnlyList<string> Groups => _groups;
    internal IReadOnlyList<Node> Children => _children;
    internal bool IsInsideTree => _tree != null;

    public StringName Name
    {
        get => _name;
        set
        {
            _name = value;
            _parent?.ValidateChildName(this);
        }
    }

    public virtual void _Ready() { }
    public virtual void _ExitTree() { }
    public virtual void _Process(double delta) { }
    public virtual void _PhysicsProcess(double delta) { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _UnhandledInput(InputEvent @event) { }

    /// <summary>A node that already has a parent is refused with an error, as in Godot.</summary>
    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        // The forceReadableName and internal arguments are ignored in this stub, so every child is
        // an ordinary one and keeps the name it has or the one ValidateChildName gives it. Godot
        // uses them to pick the form of generated names and to keep internal children out of
        // GetChild, GetChildCount and GetChildren unless includeInternal is set.
        if (node._parent != null)
        {
            GD.PushError($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'.");
            return;
        }
        node._parent = this;
        _children.Add(node);
        ValidateChildName(node);
        if (_tree != null)
        {
            node.EnterTree(_tree);
            node.PropagateReady();
        }
    }

    public void RemoveChild(Node node)
    {
        if (node._parent != this)
        {
            GD.PushError($"Cannot remove child '{node.Name}' as it is not a child of '{Name}'.");
            return;
        }
        _children.Remove(node);
        node._parent = null;
        if (node._tree != null) node.ExitTree();
    }

    public void MoveChild(Node childNode, int toIndex)
    {
        if (childNode._parent != this) return;
        _children.Remove(childNode);
        if (toIndex < 0) toIndex += _children.Count + 1;
        _children.Insert(System.Math.Clamp(toIndex, 0, _children.Count), childNode);
        _tree?.MarkDirty();
    }

    public Node GetChild(int idx, bool includeInternal = false) => _children[idx < 0 ? idx + _children.Count : idx];

    public int GetChildCount(bool includeInternal = false) => _children.Count;

    public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(_children);

    public Node? GetParent() => _parent;

    public SceneTree GetTree() => _tree!;

    public Viewport GetViewport() => _tree!.Root;

    /// <summary>
    /// This is the frame's scaled delta, which SceneTree.Iterate sets, or 0 outside the tree, where
    /// Godot gives its fixed physics tick.
    /// </summary>
    public double GetPhysicsProcessDeltaTime() => _tree?.PhysicsDelta ?? 0.0;

    public void SetPhysicsProcess(bool enable) => PhysicsProcessing = enable;

    public void AddToGroup(StringName group, bool persistent = false)
    {
        if (_groups.Contains(group)) return;
        _groups.Add(group);
        _tree?.MarkDirty();
    }

    public bool IsInGroup(StringName group) => _groups.Contains(group);

    public void QueueFree() => SceneTree.Current?.QueueDelete(this);

    public T GetNode<T>(NodePath path) where T : class
    {
        var node = FindNode(path.ToString());
        if (node == null) GD.PushError($"Node not found: \"{path}\" (relative to \"{Name}\").");
        return (T)(object)node!;
    }

    public T? GetNodeOrNull<T>(NodePath path) where T : class => FindNode(path.ToString()) as T;

    /// <summary>Relative ("A/B"), parent ("..") and absolute ("/root/A") paths.</summary>
    private Node? FindNode(string path)
    {
        // This stub has no unique-name (%Name) parts and no ":" property subpaths, which Godot's
        // NodePath supports.
        var parts = path.Split('/', System.StringSplitOptions.RemoveEmptyEntries);
        Node? current = this;
        int first = 0;
        if (path.StartsWith('/'))
        {
            if (_tree == null || parts.Length == 0 || parts[0] != _tree.Root.Name) return null;
            current = _tree.Root;
            first = 1;
        }
        for (int i = first; i < parts.Length && current != null; i++)
        {
            if (parts[i] == ".") continue;
            current = parts[i] == ".." ? current._parent : current._children.FirstOrDefault(c => c.Name == parts[i]);
        }
        return current;
    }

    /// <summary>A child without a name, or with a sibling's name, gets a unique one.</summary>
    private void ValidateChildName(Node child)
    {
        string name = child._name;
        if (name.Length == 0 || _children.Any(c => c != child && c._name == child._name))
            child._name = $"@{child.GetType().Name}@{++_autoNameCounter}";
    }

    internal void EnterTree(SceneTree tree)
    {
        _tree = tree;
        tree.MarkDirty();
        if (this is CanvasItem item) item.QueueRedraw();
        foreach (var child in _children.ToArray())
            child.EnterTree(tree);
    }

    /// <summary>Children are readied before their parent, and each node only once.</summary>
    internal void PropagateReady()
    {
        foreach (var child in _children.ToArray())
        {
            if (child._parent == this) child.PropagateReady();
        }
        if (_readyCalled || _tree == null) return;
        _readyCalled = true;
        _Ready();
    }

    private void ExitTree()
    {
        for (int i = _children.Count - 1; i >= 0; i--)
        {
            if (i < _children.Count && _children[i]._tree != null) _children[i].ExitTree();
        }
        _ExitTree();
        _tree?.MarkDirty();
        _tree = null;
    }

    /// <summary>Takes the node out of its parent and frees it with every descendant.</summary>
    internal void Free()
    {
        if (IsFreed) return;
        _parent?.RemoveChild(this);
        MarkFreed();
    }

    private void MarkFreed()
    {
        // Unlike Godot, which deletes the objects, this only flags the node and its descendants as
        // freed, and the descendants stay attached to it.
        IsFreed = true;
        foreach (var child in _children)
            child.MarkFreed();
    }

    internal void CollectInTreeOrder(List<Node> into)
    {
        into.Add(this);
        foreach (var child in _children)
            child.CollectInTreeOrder(into);
    }
}
