// Stand-in for the Godot engine: GUI controls. They keep their properties and theme overrides;
// containers don't lay out, and nothing is rendered.
using System;
using System.Collections.Generic;

namespace Godot;

public class Control : CanvasItem
{
    public enum LayoutPreset
    {
        TopLeft = 0,
        Center = 8,
        FullRect = 15
    }

    public enum LayoutPresetMode
    {
        MinSize,
        KeepWidth,
        KeepHeight,
        KeepSize
    }

    public enum MouseFilterEnum
    {
        Stop,
        Pass,
        Ignore
    }

    [Flags]
    public enum SizeFlags
    {
        ShrinkBegin = 0,
        Fill = 1,
        Expand = 2,
        ExpandFill = 3,
        ShrinkCenter = 4,
        ShrinkEnd = 8
    }

    public delegate void GuiInputEventHandler(InputEvent @event);

    private Vector2 _size;

    internal Dictionary<string, object> ThemeOverrides { get; } = new();

    public float AnchorLeft { get; set; }
    public float AnchorTop { get; set; }
    public float AnchorRight { get; set; }
    public float AnchorBottom { get; set; }
    public int AnchorsPreset { get; set; }
    public float OffsetLeft { get; set; }
    public float OffsetTop { get; set; }
    public float OffsetRight { get; set; }
    public float OffsetBottom { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 CustomMinimumSize { get; set; }
    public MouseFilterEnum MouseFilter { get; set; }
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    public string TooltipText { get; set; } = "";

    /// <summary>Never smaller than the custom minimum size, as in Godot.</summary>
    public Vector2 Size
    {
        get => new(Math.Max(_size.X, CustomMinimumSize.X), Math.Max(_size.Y, CustomMinimumSize.Y));
        set => _size = value;
    }

    public event GuiInputEventHandler GuiInput
    {
        add => Connect("gui_input", new Callable(value));
        remove => Disconnect("gui_input", new Callable(value));
    }

    public void AddThemeColorOverride(StringName name, Color color) => ThemeOverrides[name] = color;
    public void AddThemeConstantOverride(StringName name, int constant) => ThemeOverrides[name] = constant;
    public void AddThemeFontSizeOverride(StringName name, int fontSize) => ThemeOverrides[name] = fontSize;
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => ThemeOverrides[name] = stylebox;

    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.MinSize, int margin = 0) =>
        AnchorsPreset = (int)preset;

    /// <summary>Nothing is drawn, so the preview is not kept.</summary>
    public void SetDragPreview(Control control) { }

    public virtual Variant _GetDragData(Vector2 atPosition) => default;
    public virtual bool _CanDropData(Vector2 atPosition, Variant data) => false;
    public virtual void _DropData(Vector2 atPosition, Variant data) { }
    public virtual GodotObject? _MakeCustomTooltip(string forText) => null;
}

public class BaseButton : Control
{
    public delegate void ToggledEventHandler(bool toggledOn);

    private bool _buttonPressed;

    public bool ToggleMode { get; set; }

    /// <summary>Changing it in toggle mode emits toggled, as in Godot.</summary>
    public bool ButtonPressed
    {
        get => _buttonPressed;
        set
        {
            if (_buttonPressed == value) return;
            _buttonPressed = value;
            if (ToggleMode) EmitSignal("toggled", value);
        }
    }

    public event Action Pressed
    {
        add => Connect("pressed", Callable.From(value));
        remove => Disconnect("pressed", Callable.From(value));
    }

    public event ToggledEventHandler Toggled
    {
        add => Connect("toggled", new Callable(value));
        remove => Disconnect("toggled", new Callable(value));
    }
}

public class Button : BaseButton
{
    public string Text { get; set; } = "";
}

public class CheckButton : Button
{
    public CheckButton()
    {
        ToggleMode = true;
    }
}

public class Label : Control
{
    public string Text { get; set; } = "";
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; }
}

public class ColorRect : Control
{
    public Color Color { get; set; } = Colors.White;
}

public class Container : Control { }
public class BoxContainer : Container { }
public class VBoxContainer : BoxContainer { }
public class HBoxContainer : BoxContainer { }
public class MarginContainer : Container { }
public class PanelContainer : Container { }
public class ScrollContainer : Container { }

public class GridContainer : Container
{
    public int Columns { get; set; } = 1;
}

public class Panel : Control { }
public class Separator : Control { }
public class HSeparator : Separator { }

public class Range : Control
{
    public double MaxValue { get; set; } = 100.0;
    public double Value { get; set; }
}

public class ProgressBar : Range
{
    public bool ShowPercentage { get; set; } = true;
}

public class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; } = -1f;
    public float ContentMarginTop { get; set; } = -1f;
    public float ContentMarginRight { get; set; } = -1f;
    public float ContentMarginBottom { get; set; } = -1f;
}

public class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
    public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);
    public int BorderWidthLeft { get; set; }
    public int BorderWidthTop { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthBottom { get; set; }
}

public class Font : Resource
{
    /// <summary>An estimate from the text's length and the font size; there is no font rasteriser.</summary>
    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) =>
        new(text.Length * fontSize * 0.6f, fontSize * 1.2f);
}

public static class ThemeDB
{
    public static Font FallbackFont { get; } = new();
}

public class TextServer : GodotObject
{
    public enum AutowrapMode
    {
        Off,
        Arbitrary,
        Word,
        WordSmart
    }

    public enum Direction
    {
        Auto,
        Ltr,
        Rtl,
        Inherited
    }

    [Flags]
    public enum JustificationFlag
    {
        None = 0,
        Kashida = 1,
        WordBound = 2
    }

    public enum Orientation
    {
        Horizontal,
        Vertical
    }
}
