// Part of the GodotSharp stand-in (see Node.cs): the controls, windows and layers. They keep
// their values; the start (stubs/LauncherHost) reads them off as the screen and raises their
// signals for input.
namespace Godot;

/// <summary>
/// Holds the values of canvas items, controls, windows and layers without drawing or laying
/// anything out; Hover, Click, Submit and Choose raise their signals the way Godot input would.
/// </summary>
public class CanvasItem : Node
{
	public new class PropertyName : Node.PropertyName
	{
		public static readonly StringName Material = "material";
	}

	public bool Visible { get; set; } = true;
	public Color Modulate { get; set; } = Colors.White;
	public Material? Material { get; set; }

	public bool IsVisibleInTree() => Visible && IsInsideTree() && (GetParent() is not CanvasItem parent || parent.IsVisibleInTree());
	/// <summary>
	/// Always the identity here, unlike Godot, which gives the item's real transform to the canvas.
	/// </summary>
	public Transform2D GetGlobalTransformWithCanvas() => Transform2D.Identity;

	public virtual void _Draw() { }
	/// <summary>
	/// Schedules no _Draw here, and the Draw methods below draw nothing, unlike Godot.
	/// </summary>
	public void QueueRedraw() { }
	public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1, bool antialiased = false) { }
	public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
	public void DrawPolygon(Vector2[] points, Color[] colors, Vector2[]? uvs = null, Texture2D? texture = null) { }
	public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[]? uvs = null, Texture2D? texture = null) { }
	public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
	public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false) { }
}

public class Control : CanvasItem
{
	public const long NotificationResized = 40;

	public enum MouseFilterEnum { Stop, Pass, Ignore }

	[Flags]
	public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }

	public new class PropertyName : CanvasItem.PropertyName;

	private Vector2 size;

	public Vector2 Size
	{
		get => size;
		set
		{
			if (size == value) return;
			size = value;
			_Notification((int)NotificationResized);
		}
	}

	public Vector2 Position { get; set; }
	public MouseFilterEnum MouseFilter { get; set; }
	public string TooltipText { get; set; } = "";
	public Theme? Theme { get; set; }
	public StringName ThemeTypeVariation { get; set; } = "";
	public Vector2 CustomMinimumSize { get; set; }
	public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;

	public event Action? MouseEntered;
	public event Action? MouseExited;

	/// <summary>
	/// Only the custom minimum here; Godot also weighs in the control's own minimum size.
	/// </summary>
	public Vector2 GetCombinedMinimumSize() => CustomMinimumSize;
	public void AddThemeConstantOverride(StringName name, int constant) => Set("theme_override_constants/" + name, constant);
	public void AddThemeColorOverride(StringName name, Color color) => Set("theme_override_colors/" + name, color);

	internal void Hover(bool on) => (on ? MouseEntered : MouseExited)?.Invoke();
}

public class Label : Control
{
	public new class PropertyName : Control.PropertyName;

	public string Text { get; set; } = "";
	public TextServer.AutowrapMode AutowrapMode { get; set; }
	public bool Uppercase { get; set; }
}

public class BaseButton : Control
{
	public delegate void ToggledEventHandler(bool toggledOn);

	public new class PropertyName : Control.PropertyName;

	private bool pressed;

	public bool Disabled { get; set; }
	public bool ToggleMode { get; set; }

	/// <summary>Setting it on a toggle button emits Toggled, as in Godot.</summary>
	public bool ButtonPressed
	{
		get => pressed;
		set
		{
			if (pressed == value) return;
			pressed = value;
			if (ToggleMode) Toggled?.Invoke(value);
		}
	}

	public event Action? Pressed;
	public event ToggledEventHandler? Toggled;

	public void SetPressedNoSignal(bool pressed) => this.pressed = pressed;

	/// <summary>A click: nothing on a disabled button; a toggle button flips first.</summary>
	internal void Click()
	{
		if (Disabled) return;
		if (ToggleMode) ButtonPressed = !ButtonPressed;
		Pressed?.Invoke();
	}
}

public class Button : BaseButton
{
	public new class PropertyName : BaseButton.PropertyName
	{
		public static readonly StringName Icon = "icon";
	}

	public string Text { get; set; } = "";
	public Texture2D? Icon { get; set; }
}

public class CheckBox : Button
{
	public CheckBox() => ToggleMode = true;
}

public class LineEdit : Control
{
	public delegate void TextSubmittedEventHandler(string newText);

	public string Text { get; set; } = "";

	public event TextSubmittedEventHandler? TextSubmitted;

	internal void Submit() => TextSubmitted?.Invoke(Text);
}

public class Container : Control;
public class MarginContainer : Container;
public class BoxContainer : Container;
public class VBoxContainer : BoxContainer;

public class CanvasLayer : Node
{
	public int Layer { get; set; } = 1;
}

public class BackBufferCopy : CanvasItem
{
	public enum CopyModeEnum { Disabled, Rect, Viewport }

	public CopyModeEnum CopyMode { get; set; } = CopyModeEnum.Rect;
}

public class Viewport : Node
{
	/// <summary>
	/// A fixed rectangle whatever the window, unlike Godot, which reports the viewport's real
	/// visible area.
	/// </summary>
	public Rect2 GetVisibleRect() => new(Vector2.Zero, new Vector2(1152, 648));
}

public class Window : Viewport
{
	public string Title { get; set; } = "";
	public Vector2I MinSize { get; set; }
	public bool Visible { get; set; }

	public void PopupCentered(Vector2I? minsize = null) => Visible = true;
}

public class FileDialog : Window
{
	public delegate void DirSelectedEventHandler(string dir);

	public enum FileModeEnum { OpenFile, OpenFiles, OpenDir, OpenAny, SaveFile }
	public enum AccessEnum { Resources, Userdata, Filesystem }

	public FileModeEnum FileMode { get; set; }
	public AccessEnum Access { get; set; }
	public bool UseNativeDialog { get; set; }
	public string CurrentDir { get; set; } = "";

	public event DirSelectedEventHandler? DirSelected;

	/// <summary>The player picks a folder: the dialog closes and says which.</summary>
	internal void Choose(string dir)
	{
		Visible = false;
		DirSelected?.Invoke(dir);
	}
}

public static class TextServer
{
	public enum AutowrapMode { Off, Arbitrary, Word, WordSmart }
}
