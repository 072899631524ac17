using System.Collections.Generic;
using Godot;
using PelleVik.Launcher.Look;

namespace PelleVik.Launcher.App.Kit;

public static class LauncherTheme
{
    private static readonly Dictionary<int, FontVariation> Weights = new();
    private static Theme? theme;
    private static FontFile? font;

    /// <summary>Rgb's unit floats as Godot's Color.</summary>
    public static Color ToColor(this Rgb c)
    {
        var (r, g, b, a) = c.Unit;
        return new Color(r, g, b, a);
    }

    /// <summary>A cached <see cref="FontVariation" /> of Oxanium at a weight and tracking.</summary>
    public static Font Font(int weight = 400, double tracking = 0, int size = Look.Type.Xs)
    {
        font ??= GD.Load<FontFile>("res://fonts/Oxanium.ttf");
        // Tracking is a fraction of the size, rounded to whole pixels: 0.08 at 13 px is 1.04,
        // which rounds to 1.
        var spacing = (int)Math.Round(tracking * size);
        // Size is folded into spacing, so calls that round to the same spacing share one
        // variation. Weight 600 with spacing 1 gives key 600001. A spacing of 1000 or more would
        // collide with the next weight's keys.
        var key = weight * 1000 + spacing;
        if (Weights.TryGetValue(key, out var found))
            return found;
        var variation = new FontVariation
        {
            BaseFont = font,
            VariationOpentype = new Godot.Collections.Dictionary { ["wght"] = weight },
            SpacingGlyph = spacing
        };
        Weights[key] = variation;
        return variation;
    }

    /// <summary>One theme for every window: styles the stock controls the scenes put on screen.</summary>
    public static Theme Theme => theme ??= Build();

    private static Theme Build()
    {
        var theme = new Theme();
        // Font() with its defaults gives weight 400, no tracking.
        theme.DefaultFont = Font();
        theme.DefaultFontSize = Look.Type.Xs;

        // Named roles (Look/Type.cs): a role is a Label type variation.
        foreach (var role in Look.Type.Roles)
        {
            // Each role becomes a Label variation, so scenes select it through
            // theme_type_variation by the role's name.
            theme.SetTypeVariation(role.Name, "Label");
            // The role's size is passed in both places: here it only sets the tracking in pixels,
            // and the next line sets the actual font size.
            theme.SetFont("font", role.Name, Font(role.Weight, role.Tracking, role.Size));
            theme.SetFontSize("font_size", role.Name, role.Size);
        }

        // These Label settings are what the role variations fall back to, since each role sets
        // only font and size.
        theme.SetColor("font_color", "Label", Palette.Text.ToColor());
        // A dark outlined shadow keeps small text legible on the starfield.
        theme.SetColor("font_shadow_color", "Label", Palette.Void.WithAlpha(0.8).ToColor());
        theme.SetConstant("shadow_offset_x", "Label", 0);
        theme.SetConstant("shadow_offset_y", "Label", 1);
        theme.SetConstant("shadow_outline_size", "Label", 3);

        var button = Palette.Button;
        // Every box comes from Box, so all states share the same margins; text does not shift when
        // the state changes.
        theme.SetStylebox("normal", "Button", Box(button, Palette.GlassEdge));
        theme.SetStylebox("hover", "Button", Box(button, Palette.Shield.WithAlpha(0.6)));
        theme.SetStylebox("pressed", "Button", Box(Palette.ChipOn, Palette.Friendly.WithAlpha(0.8)));
        theme.SetStylebox("hover_pressed", "Button", Box(Palette.ChipOn, Palette.Friendly));
        theme.SetStylebox("disabled", "Button", Box(button.WithAlpha(0.5), Palette.GlassEdge.WithAlpha(0.1)));
        // An empty focus box means no focus outline is drawn over the other states.
        theme.SetStylebox("focus", "Button", new StyleBoxEmpty());
        theme.SetColor("font_color", "Button", Palette.Text.ToColor());
        theme.SetColor("font_hover_color", "Button", Palette.ShieldHot.ToColor());
        theme.SetColor("font_pressed_color", "Button", Palette.Friendly.ToColor());
        theme.SetColor("font_disabled_color", "Button", Palette.Dim.WithAlpha(0.6).ToColor());
        // Button icons are tinted per state, like the text.
        theme.SetColor("icon_normal_color", "Button", Palette.Text.ToColor());
        theme.SetColor("icon_hover_color", "Button", Palette.ShieldHot.ToColor());
        theme.SetColor("icon_pressed_color", "Button", Palette.Friendly.ToColor());
        theme.SetColor("icon_hover_pressed_color", "Button", Palette.Friendly.ToColor());
        theme.SetColor("icon_disabled_color", "Button", Palette.Dim.WithAlpha(0.45).ToColor());
        // Buttons use 13px semibold with a little tracking.
        theme.SetFont("font", "Button", Font(600, 0.08, Look.Type.Sm));
        // This must match the size given to Font above, or the tracking in pixels will not match the
        // size.
        theme.SetFontSize("font_size", "Button", Look.Type.Sm);

        theme.SetStylebox("normal", "LineEdit", Box(Palette.Field, Palette.GlassEdge));
        theme.SetStylebox("focus", "LineEdit", Box(Palette.Field, Palette.Shield.WithAlpha(0.55)));
        theme.SetColor("font_color", "LineEdit", Palette.Text.ToColor());
        theme.SetColor("font_placeholder_color", "LineEdit", Palette.Dim.ToColor());
        theme.SetColor("caret_color", "LineEdit", Palette.ShieldHot.ToColor());
        theme.SetColor("selection_color", "LineEdit", Palette.Shield.WithAlpha(0.35).ToColor());
        theme.SetFontSize("font_size", "LineEdit", Look.Type.Sm);

        // The checkbox icons carry their own box, so the checkbox styles are empty.
        foreach (var state in new[] { "normal", "hover", "pressed", "hover_pressed", "focus", "disabled" })
            theme.SetStylebox(state, "CheckBox", new StyleBoxEmpty());
        // Built at theme build time, so missing "checkbox" glyphs throw when Theme is first read.
        theme.SetIcon("unchecked", "CheckBox", Icons.Named("checkbox", 18));
        theme.SetIcon("checked", "CheckBox", Icons.Named("checkboxTicked", 18));
        theme.SetColor("font_color", "CheckBox", Palette.Text.ToColor());
        theme.SetColor("font_hover_color", "CheckBox", Palette.ShieldHot.ToColor());
        theme.SetFontSize("font_size", "CheckBox", Look.Type.Sm);
        theme.SetStylebox("panel", "TooltipPanel",
            Box(Palette.Panel.WithAlpha(0.94), Palette.GlassEdge));
        theme.SetColor("font_color", "TooltipLabel", Palette.Text.ToColor());
        theme.SetFontSize("font_size", "TooltipLabel", Look.Type.Sm);

        return theme;
    }

    /// <summary>
    /// Corner radius is fixed at 5 and margins at 8 by 4 for every box. Border sets all four sides
    /// to the same width.
    /// </summary>
    internal static StyleBoxFlat Box(Rgb fill, Rgb edge, int border = 1)
    {
        return new StyleBoxFlat
        {
            BgColor = fill.ToColor(), BorderColor = edge.ToColor(),
            BorderWidthLeft = border, BorderWidthTop = border, BorderWidthRight = border, BorderWidthBottom = border,
            CornerRadiusTopLeft = 5, CornerRadiusTopRight = 5, CornerRadiusBottomLeft = 5,
            CornerRadiusBottomRight = 5,
            ContentMarginLeft = 8, ContentMarginRight = 8, ContentMarginTop = 4, ContentMarginBottom = 4
        };
    }
}
