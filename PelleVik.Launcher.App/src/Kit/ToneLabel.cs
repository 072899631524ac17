/*
 * Colours a label's text with a Palette colour picked by field name, found by reflection. Setting
 * Tone or Alpha reapplies the font colour override, and the editor shows Tone as a dropdown of
 * Palette's Rgb fields.
 */
using System;
using System.Linq;
using System.Reflection;
using Godot;
using PelleVik.Launcher.Look;

namespace PelleVik.Launcher.App.Kit;

/// <summary>
/// Colour text by Palette name (eases editor use).
/// </summary>
[Tool]
public partial class ToneLabel : Label
{
	[Export] public string Tone { get => tone; set { tone = value; Apply(); } }
	[Export(PropertyHint.Range, "0,1,0.01")]
	public double Alpha { get => alpha; set { alpha = value; Apply(); } }
	string tone = ""; double alpha = 1;

	/// <summary>
	/// An empty or unknown name, or a field that is not an Rgb, gives null.
	/// </summary>
	public static Rgb? Named(string name) => name.Length > 0 &&
		typeof(Palette).GetField(name, BindingFlags.Public | BindingFlags.Static)?.GetValue(null) is Rgb colour
			? colour : null;

	public static IEnumerable<string> Names =>
		typeof(Palette).GetFields(BindingFlags.Public | BindingFlags.Static)
			.Where(f => f.FieldType == typeof(Rgb)).Select(f => f.Name);

	void Apply()
	{
		var c = Named(tone);
		// Alpha scales the colour's own alpha: with A 255 and Alpha 0.5, WithAlpha gets 0.5. At
		// Alpha 1 the palette colour is used unchanged.
		Color colour = c is not null
			? LauncherTheme.ToColor(alpha < 1 ? c.Value.WithAlpha(alpha * c.Value.A / 255.0) : c.Value)
			: default;
		EditorOnly.Set(this, this, "theme_override_colors/font_color", colour);
	}

	public override void _ValidateProperty(Godot.Collections.Dictionary property)
	{
		if (property["name"].AsStringName() != PropertyName.Tone) return;
		property["hint"] = (int)PropertyHint.Enum;
		// The leading empty entry lets the editor clear Tone.
		property["hint_string"] = string.Join(",", Names.Prepend(""));
	}

	public override void _Notification(int what) => EditorOnly.Notify(what);
}
