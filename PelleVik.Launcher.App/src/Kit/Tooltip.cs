/*
 * Anchors register through Tooltip.Attach, and hovering one stores it with its tip factory in the
 * shared static Active. Each frame TooltipLayer reads Active, calls the factory and, when it gets
 * a tip, fills the TooltipView and places it above the anchor, or below it when there is no room.
 * The BackBufferCopy is shown and hidden together with the view. Tooltip.Shown reads the visible
 * tip back from the current layer.
 */
using System;
using Godot;
using PelleVik.Launcher.Look;

namespace PelleVik.Launcher.App.Kit;

/// <summary>
/// Glass reference card: quiet label/status on top, blunt sentence below.
/// </summary>
public sealed record Tip(string Name, string? Sentence)
{
	public static Tip Plain(string name, string? sentence = null) => new(name, sentence);
}

/// <summary>Pointer state only.</summary>
public static class Tooltip
{
	/// <summary>
	/// Only the same anchor's exit clears it, so a late exit from the previous anchor cannot hide
	/// the new anchor's tip.
	/// </summary>
	internal static (Control Anchor, Func<Tip?> Tip)? Active;

	public static void Attach(Control anchor, Func<Tip?> tip)
	{
		// An empty TooltipText keeps Godot's built-in tooltip from appearing as well.
		anchor.TooltipText = "";
		// Ignore would stop MouseEntered and MouseExited from firing, while Pass still lets events
		// reach parents.
		if (anchor.MouseFilter == Control.MouseFilterEnum.Ignore)
			anchor.MouseFilter = Control.MouseFilterEnum.Pass;
		anchor.MouseEntered += () => Active = (anchor, tip);
		anchor.MouseExited += () => { if (Active?.Anchor == anchor) Active = null; };
		anchor.TreeExiting += () => { if (Active?.Anchor == anchor) Active = null; };
	}

	public static Tip? Shown => TooltipLayer.Current is { View: { Visible: true } view }
		? view.Tip : null;
}

/// <summary>Pointer-only tooltips above a top BackBufferCopy for refraction.</summary>
public partial class TooltipLayer : CanvasLayer
{
	const float Margin = 8f, Gap = 10f;

	public static TooltipLayer? Current { get; private set; }
	public TooltipView View { get; } = new();
	readonly BackBufferCopy copy = new()
	{ CopyMode = BackBufferCopy.CopyModeEnum.Viewport, Visible = false };

	public override void _EnterTree() => Current = this;
	/// <summary>
	/// Clears Current only if no other layer has taken its place.
	/// </summary>
	public override void _ExitTree() { if (Current == this) Current = null; }

	public override void _Ready()
	{
		Layer = 40;
		var root = new Control { Theme = LauncherTheme.Theme, MouseFilter = Control.MouseFilterEnum.Ignore };
		AddChild(root);
		root.AddChild(copy);
		root.AddChild(View);
	}

	public override void _Process(double delta)
	{
		var active = Tooltip.Active;
		// Clears an anchor that has been freed or hidden.
		if (active is { Anchor: { } anchor } &&
			(!GodotObject.IsInstanceValid(anchor) || !anchor.IsVisibleInTree()))
			active = Tooltip.Active = null;
		// Tips show only while the pointer is visible, and Active itself is kept.
		if (Input.MouseMode != Input.MouseModeEnum.Visible) active = null;
		// The factory runs every frame, so it can change the text live or return null to hide the
		// card.
		Tip? tip = active?.Tip();
		if (tip is null)
		{
			View.Visible = copy.Visible = false;
			return;
		}
		bool changed = View.Show(tip);
		View.Visible = copy.Visible = true;
		// A changed tip stays transparent for one frame while its new size settles. The next frame
		// finds it unchanged and shows it in White.
		View.Modulate = changed ? Colors.Transparent : Colors.White;
		var size = View.GetCombinedMinimumSize();
		View.Size = size;
		var transform = active.Value.Anchor.GetGlobalTransformWithCanvas();
		var target = new Rect2(transform.Origin, active.Value.Anchor.Size * transform.Scale);
		var bounds = GetViewport().GetVisibleRect().Size;
		// Centres the tip on the anchor, then clamps it to Margin from each edge. For example, an
		// anchor centre at x 20 with a 260-wide tip gives -110, which becomes 8.
		float x = Mathf.Min(Mathf.Max(target.Position.X + target.Size.X / 2 - size.X / 2, Margin),
			bounds.X - size.X - Margin);
		float y = target.Position.Y - Gap - size.Y;
		// With no room above, the tip flips below the anchor, kept inside the bottom margin.
		if (y < Margin) y = Mathf.Min(target.End.Y + Gap, bounds.Y - size.Y - Margin);
		View.Position = new Vector2(x, y).Round();
	}
}

public partial class TooltipView : GlassPanel
{
	const float Width = 260f;

	public Tip? Tip { get; private set; }
	readonly Label name = Text(Look.Type.Subheading), sentence = Text(Look.Type.Body);

	public TooltipView()
	{
		MouseFilter = Control.MouseFilterEnum.Ignore;
		Visible = false;
		foreach (var property in new[] { "margin_left", "margin_right", "margin_top", "margin_bottom" })
			AddThemeConstantOverride(property, 9);
		var content = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		content.AddThemeConstantOverride("separation", 5);
		sentence.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		sentence.CustomMinimumSize = new Vector2(Width, 0);
		content.AddChild(name);
		content.AddChild(sentence);
		AddChild(content);
	}

	static Label Text(TypeRole role) => new()
	{
		ThemeTypeVariation = role.Name, Uppercase = role.Upper,
		MouseFilter = Control.MouseFilterEnum.Ignore,
		SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
	};

	public bool Show(Tip tip)
	{
		// Tip is a record, so an equal new Tip counts as unchanged. Being hidden also counts as
		// changed, so a reappearing tip is measured again.
		bool changed = tip != Tip || !Visible;
		Tip = tip;
		name.Text = tip.Name;
		sentence.Text = tip.Sentence ?? "";
		sentence.Visible = sentence.Text.Length > 0;
		// A zero size lets the panel shrink to fit new content instead of keeping an older, larger
		// size.
		if (changed) Size = Vector2.Zero;
		return changed;
	}
}
