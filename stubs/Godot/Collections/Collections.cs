// Part of the GodotSharp stand-in (see ../Node.cs): Godot's own collections, as plain ones.
using System.Collections;

namespace Godot.Collections;

public sealed class Dictionary
{
	private readonly System.Collections.Generic.Dictionary<Variant, Variant> items = [];

	public Variant this[Variant key]
	{
		get => items[key];
		set => items[key] = value;
	}
}

public sealed class Array<T>(IEnumerable<T> items) : IEnumerable<T>
{
	private readonly List<T> list = [.. items];

	public IEnumerator<T> GetEnumerator() => list.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
