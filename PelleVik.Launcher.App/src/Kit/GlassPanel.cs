using Godot;
using PelleVik.Launcher.Look;

namespace PelleVik.Launcher.App.Kit;

/// <summary>
///     A frosted glass pane: its own glass shader material blurs what lies beneath it and lays the
///     holographic tint, rim and lines of the launcher's palette over it.
/// </summary>
[Tool]
public partial class GlassPanel : MarginContainer, ISerializationListener
{
    /// <summary>
    /// Loaded once and shared by every pane; only the material below is per instance.
    /// </summary>
    private static Shader? blurred;
    /// <summary>
    /// Each pane owns its material, so setting "size" or the menu colours on one never changes
    /// another.
    /// </summary>
    private readonly ShaderMaterial glass = new();

    // Painted panel for FloatingPanel's menu pane. Every other panel leaves this false and paints glass.
    private bool menu;

    public GlassPanel()
    {
        blurred ??= GD.Load<Shader>("res://theme/glass.gdshader");
        Build();
    }

    private void Build()
    {
        // Goes through EditorOnly so the material assigned here is unbuilt again before scripts
        // are serialised.
        EditorOnly.Set(this, this, CanvasItem.PropertyName.Material, glass);
        // Parameters are set at construction so a pane draws correctly before any resize
        // notification arrives.
        ApplyLook();
    }

    /// <summary>Switches the pane between the glass colours and the menu's colours.</summary>
    public bool MenuGlass
    {
        get => menu;
        set
        {
            menu = value;
            ApplyLook();
        }
    }

    public override void _Notification(int what)
    {
        EditorOnly.Notify(what);
        // The shader needs the pane's pixel size, so it is refreshed on every resize.
        if (what == NotificationResized) glass.SetShaderParameter("size", Size);
    }

    /// <summary>Unbuilds the editor-only state before the scripts are serialised.</summary>
    public void OnBeforeSerialize()
    {
        // Runs before serialisation, so the material set through EditorOnly is taken down first.
        EditorOnly.Unbuild(this);
    }

    /// <summary>Builds the pane again once the scripts are back.</summary>
    public void OnAfterDeserialize() => EditorOnly.Rebuild(this, Build);

    public override void _Draw()
    {
        // Paints white for the glass material to colour.
        DrawRect(new Rect2(Vector2.Zero, Size), Colors.White);
    }

    private void ApplyLook()
    {
        // The shader is reassigned on every call as well as the colours.
        glass.Shader = blurred;
        glass.SetShaderParameter("fill", (menu ? Palette.MenuGlass : Palette.Glass).ToColor());
        glass.SetShaderParameter("edge", Palette.GlassEdge.ToColor());
        glass.SetShaderParameter("holo_top", (menu ? Palette.HoloMenuTop : Palette.HoloTop).ToColor());
        glass.SetShaderParameter("holo_mid", (menu ? Palette.HoloMenuMid : Palette.HoloMid).ToColor());
        glass.SetShaderParameter("holo_bottom", (menu ? Palette.HoloMenuBottom : Palette.HoloBottom).ToColor());
        glass.SetShaderParameter("holo_edge", Palette.HoloEdge.ToColor());
        glass.SetShaderParameter("holo_lines", Palette.HoloLines.ToColor());
        glass.SetShaderParameter("holo_corner", Palette.HoloCorner.ToColor());
        glass.SetShaderParameter("flare_color", Palette.Flare.ToColor());
        glass.SetShaderParameter("flicker", 1f);
        glass.SetShaderParameter("tear", 0f);
        glass.SetShaderParameter("blur", 3f);
        glass.SetShaderParameter("see", 1f);
        glass.SetShaderParameter("holo", 1f);
        // Size is sent here too so that toggling MenuGlass after layout keeps the current size.
        glass.SetShaderParameter("size", Size);
    }
}
