// Stand-in for the Godot engine: the SceneTree main loop with its plain frame step, groups, timers,
// scene changes, and the root Window.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public class SceneTree : GodotObject
{
    /// <summary>The running main loop, as Godot has one per process.</summary>
    internal static SceneTree? Current { get; private set; }

    private readonly List<Action> _deferred = new();
    private readonly List<Node> _deleteQueue = new();
    private readonly List<SceneTreeTimer> _timers = new();
    private List<Node>? _treeOrder;
    private Dictionary<string, List<Node>>? _groups;
    private List<(StaticBody2D Body, Shape2D Shape, Vector2 Centre)>? _staticShapes;
    private string? _pendingScene;

    public Window Root { get; }
    public Node? CurrentScene { get; set; }

    internal double PhysicsDelta { get; private set; }

    public SceneTree()
    {
        Current = this;
        Input.Reset();
        Root = new Window { Name = "root" };
        Root.EnterTree(this);
        Root.PropagateReady();
    }

    /// <summary>Happens at the end of the frame.</summary>
    public Error ChangeSceneToFile(string path)
    {
        // Always answers Ok, unlike Godot, which loads the file at once and returns an error when
        // it can't. Here a path that loads no scene only shows at the end of the frame: Iterate
        // frees the current scene and adds nothing.
        _pendingScene = path;
        return Error.Ok;
    }

    public Collections.Array<Node> GetNodesInGroup(StringName group) => new(GroupMembers(group));

    public Node? GetFirstNodeInGroup(StringName group) => GroupMembers(group).FirstOrDefault();

    /// <summary>The group's nodes in tree order, kept until the tree changes.</summary>
    private List<Node> GroupMembers(string group)
    {
        if (_groups == null)
        {
            _groups = new Dictionary<string, List<Node>>();
            foreach (var node in NodesInTreeOrder())
            {
                foreach (var name in node.Groups)
                {
                    if (!_groups.TryGetValue(name, out var members)) _groups[name] = members = new List<Node>();
                    members.Add(node);
                }
            }
        }
        return _groups.TryGetValue(group, out var list) ? list : new List<Node>();
    }

    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        // processAlways and processInPhysics are ignored in this stub, so every timer counts down
        // once a frame, after physics. Godot lets a timer stop while the tree is paused or count
        // down in physics frames.
        var timer = new SceneTreeTimer { TimeLeft = timeSec, IgnoreTimeScale = ignoreTimeScale };
        _timers.Add(timer);
        return timer;
    }

    internal void MarkDirty()
    {
        _treeOrder = null;
        _groups = null;
        _staticShapes = null;
    }

    /// <summary>The static bodies' shapes, placed once a frame or when the tree changes.</summary>
    internal List<(StaticBody2D Body, Shape2D Shape, Vector2 Centre)> StaticShapes() =>
        _staticShapes ??= NodesInTreeOrder().OfType<StaticBody2D>().SelectMany(b => b.Shapes().Select(s => (b, s.Shape, s.Centre))).ToList();

    internal List<Node> NodesInTreeOrder()
    {
        if (_treeOrder == null)
        {
            _treeOrder = new List<Node>();
            Root.CollectInTreeOrder(_treeOrder);
        }
        return _treeOrder;
    }

    internal void Defer(Action call) => _deferred.Add(call);

    internal void QueueDelete(Node node)
    {
        if (!_deleteQueue.Contains(node)) _deleteQueue.Add(node);
    }

    /// <summary>
    /// One frame: queued input, _Process and _PhysicsProcess with scaled delta, physics, timers,
    /// _Draw for nodes that asked, deferred calls, frees, then a pending scene change.
    /// </summary>
    public void Iterate(double delta)
    {
        Input.BeginFrame();
        foreach (var @event in Input.TakeQueuedEvents())
            DispatchInput(@event);

        double scaled = delta * Engine.TimeScale;
        // _Process and _PhysicsProcess each run once a frame with the same scaled delta, where
        // Godot runs physics in fixed ticks, sometimes more than one a frame.
        PhysicsDelta = scaled;
        _staticShapes = null;
        foreach (var node in NodesInTreeOrder().ToArray())
        {
            if (node.IsInsideTree) node._Process(scaled);
        }
        foreach (var node in NodesInTreeOrder().ToArray())
        {
            if (node.IsInsideTree && node.PhysicsProcessing) node._PhysicsProcess(scaled);
        }
        Physics.DetectOverlaps(this);

        foreach (var timer in _timers.ToArray())
        {
            timer.TimeLeft -= timer.IgnoreTimeScale ? delta : scaled;
            if (timer.TimeLeft > 0) continue;
            _timers.Remove(timer);
            timer.EmitSignal("timeout");
        }

        foreach (var node in NodesInTreeOrder().ToArray())
        {
            if (node is CanvasItem item && item.IsInsideTree) item.DrawIfQueued();
        }

        while (_deferred.Count > 0)
        {
            var calls = _deferred.ToArray();
            _deferred.Clear();
            foreach (var call in calls) call();
        }
        while (_deleteQueue.Count > 0)
        {
            var nodes = _deleteQueue.ToArray();
            _deleteQueue.Clear();
            foreach (var node in nodes) node.Free();
        }

        if (_pendingScene != null)
        {
            var scene = GD.Load<PackedScene>(_pendingScene)?.Instantiate<Node>();
            _pendingScene = null;
            CurrentScene?.Free();
            CurrentScene = scene;
            if (scene != null) Root.AddChild(scene);
        }
    }

    /// <summary>_Input on every node, then _UnhandledInput from the last node back until handled.</summary>
    private void DispatchInput(InputEvent @event)
    {
        if (@event is InputEventMouse mouse) Root.MousePosition = mouse.Position;
        Root.InputHandled = false;
        var nodes = NodesInTreeOrder().ToArray();
        // Unlike Godot, _Input reaches every node even after one of them marks the event handled.
        // Only the _UnhandledInput pass below stops early.
        for (int i = nodes.Length - 1; i >= 0; i--)
        {
            if (nodes[i].IsInsideTree) nodes[i]._Input(@event);
        }
        for (int i = nodes.Length - 1; i >= 0 && !Root.InputHandled; i--)
        {
            if (nodes[i].IsInsideTree) nodes[i]._UnhandledInput(@event);
        }
    }

    /// <summary>Frees the whole tree, as quitting does.</summary>
    internal void Quit()
    {
        foreach (var child in Root.Children.ToArray())
            child.Free();
        if (Current == this) Current = null;
    }
}

public class SceneTreeTimer : GodotObject
{
    public double TimeLeft { get; set; }

    internal bool IgnoreTimeScale { get; init; }

    public event Action Timeout
    {
        add => Connect("timeout", new Callable(value));
        remove => Disconnect("timeout", new Callable(value));
    }
}

public class Viewport : Node
{
    /// <summary>The window's fixed size.</summary>
    internal static readonly Vector2 WindowSize = new(1152, 648);

    internal bool InputHandled { get; set; }

    /// <summary>The mouse's world position; there is no camera transform in the stand-in.</summary>
    internal Vector2 MousePosition { get; set; }

    public void SetInputAsHandled() => InputHandled = true;

    public Rect2 GetVisibleRect() => new(Vector2.Zero, WindowSize);

    /// <summary>
    /// This gives the first Camera2D anywhere in the tree, not the current camera of this viewport
    /// as in Godot.
    /// </summary>
    public Camera2D? GetCamera2D() => GetTree().NodesInTreeOrder().OfType<Camera2D>().FirstOrDefault();
}

public class Window : Viewport { }
