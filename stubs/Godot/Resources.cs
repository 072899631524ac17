// Part of the GodotSharp stand-in (see Node.cs): resources hold their values and show nothing;
// res:// is the folder of the start, where the app's resources are copied as an export packs them.
using Godot.Collections;

namespace Godot;

public class Resource : GodotObject
{
	public string ResourcePath { get; set; } = "";
}

public class Shader : Resource
{
	public string Code { get; set; } = "";
}

public class Material : Resource;

public class ShaderMaterial : Material
{
	public Shader? Shader { get; set; }
	public void SetShaderParameter(StringName param, Variant value) => Set("shader_parameter/" + param, value);
}

public class Texture2D : Resource
{
	/// <summary>
	/// Always zero here; Godot gives the texture's size in pixels.
	/// </summary>
	public Vector2 GetSize() => Vector2.Zero;
}

public class Image : Resource
{
	/// <summary>
	/// Reads nothing and always succeeds in this stub, unlike Godot, which parses the SVG.
	/// </summary>
	public Error LoadSvgFromString(string svgStr, float scale = 1) => Error.Ok;
}

public class ImageTexture : Texture2D
{
	/// <summary>
	/// Ignores the image here.
	/// </summary>
	public static ImageTexture CreateFromImage(Image image) => new();
}

public class Font : Resource;
public class FontFile : Font;

public class FontVariation : Font
{
	public Font? BaseFont { get; set; }
	public Dictionary VariationOpentype { get; set; } = new();
	public int SpacingGlyph { get; set; }
}

public class StyleBox : Resource;
public class StyleBoxEmpty : StyleBox;

public class StyleBoxFlat : StyleBox
{
	public Color BgColor { get; set; }
	public Color BorderColor { get; set; }
	public int BorderWidthLeft { get; set; }
	public int BorderWidthTop { get; set; }
	public int BorderWidthRight { get; set; }
	public int BorderWidthBottom { get; set; }
	public int CornerRadiusTopLeft { get; set; }
	public int CornerRadiusTopRight { get; set; }
	public int CornerRadiusBottomLeft { get; set; }
	public int CornerRadiusBottomRight { get; set; }
	public float ContentMarginLeft { get; set; }
	public float ContentMarginRight { get; set; }
	public float ContentMarginTop { get; set; }
	public float ContentMarginBottom { get; set; }
}

/// <summary>Kept by item kind, name and theme type, as Godot keys them.</summary>
public class Theme : Resource
{
	public Font? DefaultFont { get; set; }
	public int DefaultFontSize { get; set; }

	public void SetTypeVariation(StringName themeType, StringName baseType) => Set($"type_variation/{themeType}", baseType);
	public void SetFont(StringName name, StringName themeType, Font font) => Set($"{themeType}/fonts/{name}", font);
	public void SetFontSize(StringName name, StringName themeType, int fontSize) => Set($"{themeType}/font_sizes/{name}", fontSize);
	public void SetColor(StringName name, StringName themeType, Color color) => Set($"{themeType}/colors/{name}", color);
	public void SetConstant(StringName name, StringName themeType, int constant) => Set($"{themeType}/constants/{name}", constant);
	public void SetStylebox(StringName name, StringName themeType, StyleBox texture) => Set($"{themeType}/styles/{name}", texture);
	public void SetIcon(StringName name, StringName themeType, Texture2D texture) => Set($"{themeType}/icons/{name}", texture);
}

public static class GD
{
	/// <summary>The resource at a res:// path, or null when there is no such file, as in Godot.</summary>
	public static T Load<T>(string path) where T : class
	{
		// Unlike Godot, which parses the file and caches the resource, each call makes a fresh
		// empty T and fills in only a shader's code.
		var file = FileAccess.Local(path);
		if (!File.Exists(file)) return null!;
		var resource = (T)Activator.CreateInstance(typeof(T))!;
		if (resource is Resource loaded) loaded.ResourcePath = path;
		if (resource is Shader shader) shader.Code = File.ReadAllText(file);
		return resource;
	}
}

public class FileAccess
{
	public static byte[] GetFileAsBytes(string path)
	{
		try { return File.ReadAllBytes(Local(path)); }
		catch (IOException) { return []; }
	}

	internal static string Local(string path) =>
		path.StartsWith("res://") ? Path.Combine(AppContext.BaseDirectory, path["res://".Length..]) : path;
}
