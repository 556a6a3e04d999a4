// Stand-in for the Godot engine's player: enters the game through its entry point, sets up the
// project settings and the main scene, steps frames at 60 a second and carries out typed commands.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using AshesOfGrace.Combat;
using Godot;
using Godot.NativeInterop;

namespace GodotHost;

public sealed class Game : IDisposable
{
    public const double FrameTime = 1.0 / 60.0;

    /// <summary>The engine loads the game's scripts once a process, and so does the host.</summary>
    private static readonly Lazy<bool> EntryResult = new(CallEntryPoint);

    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private TimeSpan _nextFrame;

    public SceneTree Tree { get; }

    /// <summary>Paces frames to real time, as the console player does; tests run them at once.</summary>
    public bool RealTime { get; set; }

    /// <summary>What godotsharp_game_main_init answered.</summary>
    public static bool EntryAnsweredTrue => EntryResult.Value;

    private Game(SceneTree tree)
    {
        Tree = tree;
    }

    /// <summary>
    /// Calls the game's entry point, registers the scenes, fills the input map, adds the autoloads
    /// under /root and opens the main scene, or the scene given. Fails when the entry point doesn't
    /// answer True or no scene is registered under the path.
    /// </summary>
    public static Game Start(string scene = ProjectSettings.MainScene)
    {
        if (!EntryResult.Value)
            throw new InvalidOperationException("godotsharp_game_main_init answered False: the game's scripts did not load.");
        Scenes.Register();
        var packed = GD.Load<PackedScene>(scene) ?? throw new InvalidOperationException($"no scene is registered under {scene}");
        ProjectSettings.FillInputMap();
        var tree = new SceneTree();
        foreach (var (name, create) in ProjectSettings.Autoloads)
        {
            var node = create();
            node.Name = name;
            tree.Root.AddChild(node);
        }
        var main = packed.Instantiate<Node>();
        tree.CurrentScene = main;
        tree.Root.AddChild(main);
        return new Game(tree);
    }

    private static unsafe bool CallEntryPoint()
    {
        var entry = Assembly.Load("AshesOfGrace").GetTypes()
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .First(m => m.GetCustomAttribute<UnmanagedCallersOnlyAttribute>()?.EntryPoint == "godotsharp_game_main_init");
        var init = (delegate* unmanaged<IntPtr, IntPtr, IntPtr, int, godot_bool>)entry.MethodHandle.GetFunctionPointer();
        return init(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0) == godot_bool.True;
    }

    public void Step(int frames = 1)
    {
        for (int i = 0; i < frames; i++)
        {
            if (RealTime)
            {
                var wait = _nextFrame - _clock.Elapsed;
                if (wait > TimeSpan.Zero) System.Threading.Thread.Sleep(wait);
                else if (wait < -TimeSpan.FromSeconds(FrameTime)) _nextFrame = _clock.Elapsed;
                _nextFrame += TimeSpan.FromSeconds(FrameTime);
            }
            Tree.Iterate(FrameTime);
        }
    }

    /// <summary>Runs frames for that many real seconds.</summary>
    public void Wait(double seconds) => Step((int)Math.Round(seconds / FrameTime));

    /// <summary>Presses and releases a key or mouse button, a frame each.</summary>
    public void Key(string name)
    {
        Hold(name);
        Release(name);
    }

    public void Hold(string name) => Send(name, true);

    public void Release(string name) => Send(name, false);

    private void Send(string name, bool pressed)
    {
        Input.ParseInputEvent(ParseButton(name, pressed));
        Step();
    }

    /// <summary>Godot key names (A, Space, Enter, Q…); Left and Right are the mouse buttons.</summary>
    private InputEvent ParseButton(string name, bool pressed)
    {
        if (name is "Left" or "Right")
        {
            return new InputEventMouseButton
            {
                ButtonIndex = name == "Left" ? MouseButton.Left : MouseButton.Right,
                Pressed = pressed,
                Position = Tree.Root.MousePosition,
            };
        }
        if (Enum.TryParse<Godot.Key>(name, true, out var key) && !int.TryParse(name, out _))
            return new InputEventKey { Keycode = key, Pressed = pressed };
        throw new ArgumentException($"unknown key '{name}'");
    }

    /// <summary>Puts the mouse at a world position.</summary>
    public void Mouse(float x, float y)
    {
        Input.ParseInputEvent(new InputEventMouseMotion { Position = new Vector2(x, y) });
        Step();
    }

    /// <summary>A CheckButton toggles, which raises Toggled; every button raises Pressed.</summary>
    public void Click(string selector)
    {
        if (Find(selector) is not BaseButton button) throw new ArgumentException($"{selector} is not a button");
        if (button.ToggleMode) button.ButtonPressed = !button.ButtonPressed;
        button.EmitSignal("pressed");
        Step();
    }

    /// <summary>Sends a right-button press to the control's GuiInput.</summary>
    public void RightClick(string selector)
    {
        var control = FindControl(selector);
        control.EmitSignal("gui_input", new InputEventMouseButton { ButtonIndex = MouseButton.Right, Pressed = true });
        Step();
    }

    /// <summary>
    /// Drags as Godot's viewport does: _GetDragData on the first control, then _CanDropData on the
    /// second and, when it answers true, _DropData. Answers whether the drop was taken.
    /// </summary>
    public bool Drag(string from, string to)
    {
        var source = FindControl(from);
        var target = FindControl(to);
        var data = source._GetDragData(Vector2.Zero);
        bool dropped = data.VariantType != Variant.Type.Nil && target._CanDropData(Vector2.Zero, data);
        if (dropped) target._DropData(Vector2.Zero, data);
        Step();
        return dropped;
    }

    /// <summary>
    /// A button's text in quotes ("Start Run"), or a class name, each with an optional index in
    /// tree order (PassiveDropSlot#0).
    /// </summary>
    public Node Find(string selector)
    {
        var match = Regex.Match(selector, "^(?:\"(?<text>[^\"]*)\"|(?<type>[A-Za-z_][A-Za-z0-9_]*))(?:#(?<index>\\d+))?$");
        if (!match.Success) throw new ArgumentException($"bad selector {selector}");
        int index = match.Groups["index"].Success ? int.Parse(match.Groups["index"].Value) : 0;
        var candidates = Tree.NodesInTreeOrder().Where(n => match.Groups["text"].Success
            ? n is Button b && b.Text == match.Groups["text"].Value
            : n.GetType().Name == match.Groups["type"].Value).ToList();
        if (index >= candidates.Count) throw new ArgumentException($"no node matches {selector}");
        return candidates[index];
    }

    private Control FindControl(string selector) =>
        Find(selector) as Control ?? throw new ArgumentException($"{selector} is not a control");

    /// <summary>
    /// The current scene, one node a line: class and name, groups, and what a player would see of it.
    /// </summary>
    public string Describe()
    {
        var text = new StringBuilder();
        if (Tree.CurrentScene != null) Describe(Tree.CurrentScene, 0, text);
        return text.ToString();
    }

    private static void Describe(Node node, int depth, StringBuilder text)
    {
        text.Append(' ', depth * 2).Append(node.GetType().Name).Append(' ').Append(node.Name);
        if (node.Groups.Count > 0) text.Append(" [").Append(string.Join(", ", node.Groups)).Append(']');
        switch (node)
        {
            case Label label:
                text.Append(" \"").Append(label.Text).Append('"');
                break;
            case Button button:
                text.Append(" \"").Append(button.Text).Append('"');
                if (button.ToggleMode) text.Append(button.ButtonPressed ? " on" : " off");
                break;
            case Godot.Range range:
                text.Append(Invariant($" {range.Value:0}/{range.MaxValue:0}"));
                break;
            case HealthComponent health:
                text.Append(Invariant($" HP {health.CurrentHp:0.#}/{health.MaxHp:0.#}"));
                break;
        }
        if (node is Node2D node2D)
            text.Append($" at ({(int)MathF.Round(node2D.GlobalPosition.X)}, {(int)MathF.Round(node2D.GlobalPosition.Y)})");
        if (node is CanvasItem item)
        {
            if (item.DrawnTexts.Count > 0)
                text.Append(" drew ").Append(string.Join(" ", item.DrawnTexts.Select(t => $"\"{t}\"")));
            if (!item.Visible) text.Append(" hidden");
        }
        text.Append('\n');
        foreach (var child in node.Children)
            Describe(child, depth + 1, text);
    }

    private static string Invariant(FormattableString value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// One typed command. A line starting with # is a comment; an unknown command or selector prints
    /// an error and the host goes on. Answers false for quit.
    /// </summary>
    public bool Execute(string line)
    {
        var words = Regex.Matches(line.Trim(), "\"[^\"]*\"(?:#\\d+)?|\\S+").Select(m => m.Value).ToArray();
        if (words.Length == 0 || words[0].StartsWith('#')) return true;
        try
        {
            switch (words[0], words.Length)
            {
                case ("quit", 1): return false;
                case ("key", 2): Key(words[1]); break;
                case ("hold", 2): Hold(words[1]); break;
                case ("release", 2): Release(words[1]); break;
                case ("mouse", 3): Mouse(Number(words[1]), Number(words[2])); break;
                case ("click", 2): Click(words[1]); break;
                case ("rightclick", 2): RightClick(words[1]); break;
                case ("drag", 3):
                    if (!Drag(words[1], words[2])) Console.WriteLine($"drop refused: {words[1]} on {words[2]}");
                    break;
                case ("wait", 2): Wait(Number(words[1])); break;
                case ("tree", 1): Console.Write(Describe()); break;
                default: throw new ArgumentException($"unknown command: {line.Trim()}");
            }
        }
        catch (Exception e) when (e is ArgumentException or FormatException)
        {
            Console.Error.WriteLine($"error: {e.Message}");
        }
        return true;
    }

    private static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);

    /// <summary>Frees the whole tree, as quitting does.</summary>
    public void Dispose() => Tree.Quit();
}
