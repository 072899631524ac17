using System.Collections.Generic;
using Godot;
using PelleVik.Launcher.Look;

namespace PelleVik.Launcher.App.Kit;

/// <summary>
///     The launcher's one icon set (PelleVik.Launcher/src/Look/Glyphs.cs): each 24-square path data string is
///     framed as an svg document Godot renders, white paths on transparency, so a control's icon colour
///     tints it.
/// </summary>
public static class Icons
{
    /// <summary>
    /// Keyed by the raw path string rather than the icon name, so Named and Texture share entries
    /// for the same paths. Textures are never evicted.
    /// </summary>
    private static readonly Dictionary<(string Name, int Px), Texture2D> Cache = new();

    public static Texture2D Named(string name, int px)
    {
        // An unknown name throws instead of returning an empty texture, so a misspelt Glyph fails
        // loudly.
        if (!Glyphs.Set.TryGetValue(name, out var paths))
            throw new KeyNotFoundException(
                $"No icon \"{name}\" in the launcher's set (PelleVik.Launcher/src/Look/Glyphs.cs)");
        return Texture(paths, px);
    }

    /// <summary>Renders path data, possibly with `class="solid"` groups, at the given pixel size.</summary>
    public static Texture2D Texture(string paths, int px)
    {
        // Sizes of zero or below are clamped to one pixel, so the render scale is never zero; 0
        // and 1 share a cache entry.
        px = Mathf.Max(1, px);
        if (Cache.TryGetValue((paths, px), out var tex)) return tex;
        // `class="solid"` groups are filled white rather than stroked.
        var body = paths.Replace("class=\"solid\"", "fill=\"#ffffff\" stroke=\"none\"");
        var svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\" " +
                  "width=\"24\" height=\"24\" fill=\"none\" stroke=\"#ffffff\" " +
                  $"stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\">{body}</svg>";
        var img = new Image();
        // The document is 24 units square, so the scale is px / 24; for example 18 px gives 0.75.
        img.LoadSvgFromString(svg, px / 24f);
        return Cache[(paths, px)] = ImageTexture.CreateFromImage(img);
    }
}

/// <summary>
///     Square icon button: its <see cref="Button" /> icon is the one named here.
/// </summary>
[Tool]
public partial class IconButton : Button
{
    /// <summary>
    /// Empty means no icon; Apply then clears Icon instead of looking up a name.
    /// </summary>
    private string glyph = "";
    private int px = 20;

    /// <summary>An icon's name in PelleVik.Launcher/src/Look/Glyphs.cs.</summary>
    [Export]
    public string Glyph
    {
        get => glyph;
        set
        {
            glyph = value;
            Apply();
        }
    }

    [Export]
    public int GlyphPx
    {
        get => px;
        set
        {
            px = value;
            Apply();
        }
    }

    private void Apply()
    {
        // An empty name sets Icon to a nil Variant, which clears it. A name missing from the set
        // throws from Icons.Named.
        Variant icon = glyph.Length > 0 ? Variant.From(Icons.Named(glyph, px)) : default;
        EditorOnly.Set(this, this, PropertyName.Icon, icon);
    }

    public override void _Notification(int what)
    {
        EditorOnly.Notify(what);
    }
}
