using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace PelleVik.Launcher.App.Kit;

/// <summary>
/// Edits a tool script makes to the open scene in the editor must not end up
/// in the saved file.
///
/// Every change is written down as it is made and put back before the editor
/// saves (and applied again after), when its owner releases it, or when the
/// assembly unloads.
///
/// Game code is untouched: Set() writes straight through outside the editor.
/// </summary>
public static class EditorOnly
{
    private sealed class Change
    {
        public Change(Node owner, GodotObject target, StringName property, Variant was)
        {
            Owner = owner; Target = target;
            // The scene path is taken when the change is first recorded, so a rebuilt instance can
            // still find it after the node has moved or gone.
            Path = target is Node n ? ScenePath(n) : "";
            Property = property; Was = was;
        }
        public Node Owner { get; set; }
        public GodotObject Target { get; }
        public string Path { get; }
        public StringName Property { get; }
        public Variant Was { get; }
        public Variant Now { get; set; }
    }

    private static readonly List<Change> changes = new();
    private const string OldBuild = "made_by_an_old_build";
    private static bool putBack;

    static EditorOnly()
    {
        // An unload event, not _Notification: a static class is not a node,
        // so _Notification never reaches it and nothing would be put back.
        if (Engine.IsEditorHint())
            System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(typeof(EditorOnly).Assembly)!
                .Unloading += _ => PutBackAll();
    }

    private static void PutBackAll()
    {
        // Undone newest first, so when entries touch the same place the oldest value is written
        // last.
        for (int i = changes.Count - 1; i >= 0; i--)
            if (GodotObject.IsInstanceValid(changes[i].Target))
                changes[i].Target.Set(changes[i].Property, changes[i].Was);
        changes.Clear();
    }

    /// <summary>Set through here so editor changes can be undone.</summary>
    public static void Set(Node owner, GodotObject target, StringName property, Variant value)
    {
        if (!Engine.IsEditorHint()) { target.Set(property, value); return; }
        // One entry per target and property: the first value seen is kept as Was, and later calls
        // only update Now and the owner.
        var prior = changes.Find(c => ReferenceEquals(c.Target, target) && c.Property == property);
        if (prior is null)
            changes.Add(prior = new Change(owner, target, property,
                WasAt(target, property, target.Get(property))));
        prior.Owner = owner;
        prior.Now = value;
        target.Set(property, value);
    }

    /// <summary>Nodes below <paramref name="node"/>, whatever depth they were built at.</summary>
    private static IEnumerable<Node> Under(Node node)
    {
        foreach (Node child in node.GetChildren())
        {
            yield return child;
            foreach (Node descendant in Under(child)) yield return descendant;
        }
    }

    /// <summary>
    /// Puts the whole subtree back for the editor: its changes and the nodes it
    /// built.
    /// </summary>
    public static void Unbuild(Node root)
    {
        if (!Engine.IsEditorHint() || !GodotObject.IsInstanceValid(root)) return;
        Release(root);
        // Flagged rather than freed right away: the rebuild that follows frees
        // flagged nodes itself.
        foreach (Node child in Made(root)) child.SetMeta(OldBuild, true);
    }

    /// <summary>
    /// Frees what <see cref="Unbuild"/> flagged and calls <paramref name="ready"/>,
    /// the screen's own build. Deferred so this frame's changes are already in
    /// the objects.
    /// </summary>
    public static void Rebuild(Node node, Action ready)
    {
        if (!Engine.IsEditorHint() || !GodotObject.IsInstanceValid(node) || !node.IsInsideTree()) return;
        Callable.From(() =>
        {
            if (!GodotObject.IsInstanceValid(node)) return;
            // Collected into a list first so freeing nodes doesn't disturb the walk over the tree.
            foreach (var child in Under(node).Where(n => n.HasMeta(OldBuild)).ToList())
                if (GodotObject.IsInstanceValid(child)) child.Free();
            ready();
        }).CallDeferred();
    }

    /// <summary>Top-most nodes under <paramref name="root"/> that no scene owns: built by code.</summary>
    private static IEnumerable<Node> Made(Node root)
    {
        foreach (Node child in root.GetChildren())
            if (child.Owner is null) yield return child;
                else foreach (var c in Made(child)) yield return c;
    }

    private static Variant WasAt(GodotObject target, StringName property, Variant seen)
        => target is Node node && Earlier(node, property) is { } c ? c.Was : seen;

    /// <summary>
    /// A node freed and built again is a different instance, but the same control
    /// on screen. Matched by scene path, so whatever was in the file is what
    /// comes back.
    /// </summary>
    private static Change Earlier(Node node, StringName property)
    {
        string path = ScenePath(node);
        // The newest match wins, and the node's own entry is excluded so it never matches itself.
        return changes.FindLast(c => !ReferenceEquals(c.Target, node)
                                     && c.Property == property && c.Path == path);
    }

    private static string ScenePath(Node node)
    {
        var parts = new List<string>();
        for (Node n = node; n is not null; n = n.GetParent())
        {
            parts.Add(n.Name);
            // Stops at the first node with no owner, so the path is relative to that piece of the
            // scene and not to the whole tree.
            if (n.Owner is null) break;   // the root of this piece of the scene
        }
        parts.Reverse();
        return string.Join('/', parts);
    }

    /// <summary>Call from a node's _Notification around editor saves.</summary>
    public static void Notify(int what)
    {
        // putBack keeps the steps paired: a repeated pre-save doesn't overwrite a value with a
        // restored one, and a post-save without a pre-save does nothing.
        if (what == Node.NotificationEditorPreSave && !putBack)
        {
            putBack = true;
            for (int i = changes.Count - 1; i >= 0; i--)
                if (GodotObject.IsInstanceValid(changes[i].Target))
                    changes[i].Target.Set(changes[i].Property, changes[i].Was);
        }
        else if (what == Node.NotificationEditorPostSave && putBack)
        {
            putBack = false;
            foreach (var c in changes)
                if (GodotObject.IsInstanceValid(c.Target))
                    c.Target.Set(c.Property, c.Now);
            // Entries whose objects were freed are dropped only here and in the full put-back, so
            // until then they still serve as matches by path.
            changes.RemoveAll(c => !GodotObject.IsInstanceValid(c.Target));
        }
    }

    /// <summary>Restore what <paramref name="owner"/> changed and forget it.</summary>
    public static void Release(Node owner)
    {
        for (int i = changes.Count - 1; i >= 0; i--)
        {
            // Owner is whoever set the value last, so a change passed to another node is restored
            // only when that node releases it.
            if (!ReferenceEquals(changes[i].Owner, owner)) continue;
            if (GodotObject.IsInstanceValid(changes[i].Target))
                changes[i].Target.Set(changes[i].Property, changes[i].Was);
            changes.RemoveAt(i);
        }
    }
}
