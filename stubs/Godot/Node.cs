// A stand-in for GodotSharp, the Godot engine's C# API, which does nothing without the engine: the
// types and members that the launcher app calls, with GodotSharp 4.4.1's signatures, as plain
// objects. Nodes form a tree, signals are C# events, properties set by name are kept, and drawing
// shows nothing. stubs/LauncherHost does the engine's part: the main loop and the screen.
using System.Runtime.CompilerServices;
using Godot.Collections;

[assembly: InternalsVisibleTo("pellevik-launcher")]

namespace Godot;

public enum Error { Ok, Failed }

public enum PropertyHint { None, Range, Enum }

[AttributeUsage(AttributeTargets.Class)]
public sealed class ToolAttribute : Attribute;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") : Attribute
{
	public PropertyHint Hint { get; } = hint;
	public string HintString { get; } = hintString;
}

public interface ISerializationListener
{
	void OnBeforeSerialize();
	void OnAfterDeserialize();
}

public sealed record StringName(string Value)
{
	public static implicit operator StringName(string value) => new(value);
	public static implicit operator string(StringName name) => name.Value;
	public override string ToString() => Value;
}

public sealed class NodePath(string path)
{
	public string Path { get; } = path;
	public static implicit operator NodePath(string path) => new(path);
}

/// <summary>Any value a property or a parameter can hold; default is nil.</summary>
public readonly record struct Variant
{
	internal object? Value { get; init; }

	public static Variant From<T>(in T from) => new() { Value = from };
	public StringName AsStringName() => Value as StringName ?? new StringName(Value?.ToString() ?? "");

	public static implicit operator Variant(bool value) => From(value);
	public static implicit operator Variant(int value) => From(value);
	public static implicit operator Variant(float value) => From(value);
	public static implicit operator Variant(double value) => From(value);
	public static implicit operator Variant(string value) => From(value);
	public static implicit operator Variant(StringName value) => From(value);
	public static implicit operator Variant(GodotObject value) => From(value);
	public static implicit operator Variant(Color value) => From(value);
	public static implicit operator Variant(Vector2 value) => From(value);
}

public readonly struct Callable
{
	private readonly Action action;
	private Callable(Action action) => this.action = action;

	public static Callable From(Action action) => new(action);
	/// <summary>Runs at the end of the frame, after every node has processed.</summary>
	public void CallDeferred(params Variant[] args) { lock (SceneTree.Deferred) SceneTree.Deferred.Enqueue(action); }
}

public class GodotObject
{
	private readonly System.Collections.Generic.Dictionary<StringName, Variant> properties = [];
	private readonly System.Collections.Generic.Dictionary<StringName, Variant> meta = [];
	private bool freed;

	public class PropertyName;

	public void Set(StringName property, Variant value) => properties[property] = value;
	public Variant Get(StringName property) => properties.GetValueOrDefault(property);
	public void SetMeta(StringName name, Variant value) => meta[name] = value;
	public bool HasMeta(StringName name) => meta.ContainsKey(name);

	public static bool IsInstanceValid(GodotObject? instance) => instance is { freed: false };

	public void Free()
	{
		freed = true;
		(this as Node)?.Leave();
	}

	public virtual void _Notification(int what) { }
	public virtual void _ValidateProperty(Dictionary property) { }
}

/// <summary>A node of the tree: its children, its owner (the root of the scene it was saved in) and its name.</summary>
public class Node : GodotObject
{
	public const long NotificationEditorPreSave = 9001;
	public const long NotificationEditorPostSave = 9002;

	public enum InternalMode { Disabled, Front, Back }

	private readonly List<Node> children = [];
	private Node? parent;
	private bool inside;

	public new class PropertyName : GodotObject.PropertyName;

	public StringName Name { get; set; } = "";
	public Node? Owner { get; set; }

	public event Action? TreeExiting;

	public virtual void _EnterTree() { }
	public virtual void _ExitTree() { }
	public virtual void _Ready() { }
	public virtual void _Process(double delta) { }

	public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
	{
		node.parent = this;
		children.Add(node);
		if (inside) node.Enter();
	}

	public Array<Node> GetChildren(bool includeInternal = false) => new(children);
	public Node GetParent() => parent!;
	public bool IsInsideTree() => inside;
	public SceneTree GetTree() => SceneTree.Current;
	public Viewport GetViewport() => this as Viewport ?? parent!.GetViewport();
	public Window GetWindow() => this as Window ?? parent!.GetWindow();

	/// <summary>A child by name, or with %, the node of that name in this node's scene or the one this node is in.</summary>
	public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);

	public Node GetNode(NodePath path)
	{
		var name = path.Path.TrimStart('%');
		var found = path.Path.StartsWith('%')
			? OwnedBy(this).Concat(Owner is null ? [] : OwnedBy(Owner)).FirstOrDefault(n => (string)n.Name == name)
			: children.FirstOrDefault(n => (string)n.Name == name);
		return found ?? throw new InvalidOperationException($"Node not found: {path.Path}");
	}

	private static IEnumerable<Node> OwnedBy(Node owner) => Below(owner).Where(n => n.Owner == owner);

	internal static IEnumerable<Node> Below(Node node) => node.children.ToList().SelectMany(c => Below(c).Prepend(c));

	/// <summary>Enters the tree as Godot does: _EnterTree parents first, then _Ready children first.</summary>
	internal void Enter()
	{
		inside = true;
		_EnterTree();
		foreach (var child in children.ToList()) child.Enter();
		_Ready();
	}

	internal void Leave()
	{
		if (inside) TreeExiting?.Invoke();
		foreach (var child in children.ToList()) child.Leave();
		if (inside) _ExitTree();
		inside = false;
		parent?.children.Remove(this);
	}
}

public class SceneTree
{
	internal static readonly SceneTree Current = new();
	internal static readonly Queue<Action> Deferred = new();
	private int? exitCode;

	public Window Root { get; } = new();

	/// <summary>Ends the run with this exit code once the frame is over; from any thread.</summary>
	public void Quit(int exitCode = 0) { lock (this) this.exitCode ??= exitCode; }

	internal int? ExitCode { get { lock (this) return exitCode; } }

	/// <summary>One frame: every node processes, then the deferred calls run.</summary>
	internal void Frame(double delta)
	{
		foreach (var node in Node.Below(Root).ToList())
			if (node.IsInsideTree()) node._Process(delta);
		while (true)
		{
			Action? next;
			lock (Deferred) if (!Deferred.TryDequeue(out next)) break;
			next();
		}
	}
}
