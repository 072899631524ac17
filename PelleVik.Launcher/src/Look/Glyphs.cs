using System.Collections.Generic;

namespace PelleVik.Launcher.Look;

/// <summary>
/// The launcher's geometric glyphs, each given as SVG element markup.
/// </summary>
public static class Glyphs
{
    // Each value is the SVG markup for one glyph.
    public static readonly IReadOnlyDictionary<string, string> Set = new Dictionary<string, string>
    {
        ["checkbox"] = "<rect x=\"4.5\" y=\"4.5\" width=\"15\" height=\"15\" rx=\"3\"/>",
        ["checkboxTicked"] = "<rect x=\"4.5\" y=\"4.5\" width=\"15\" height=\"15\" rx=\"3\"/><path d=\"M8 12.5l3 3 5.5-6.5\"/>",
        ["settings"] = "<circle cx=\"12\" cy=\"12\" r=\"3\"/><circle cx=\"12\" cy=\"12\" r=\"6.5\"/><path d=\"M12 2.5v3M12 18.5v3M2.5 12h3M18.5 12h3M5.3 5.3l2.1 2.1M16.6 16.6l2.1 2.1M5.3 18.7l2.1-2.1M16.6 7.4l2.1-2.1\"/>",
        ["install.launcher"] = "<path d=\"M12 3.5v10.5M7.5 9.5l4.5 4.5 4.5-4.5M4 15.5V19a1.5 1.5 0 0 0 1.5 1.5h13A1.5 1.5 0 0 0 20 19v-3.5\"/>",
        // Four squares, one of them solid.
        ["install.menu"] = "<rect x=\"4\" y=\"4\" width=\"6.5\" height=\"6.5\" rx=\"1.6\"/><rect x=\"13.5\" y=\"4\" width=\"6.5\" height=\"6.5\" rx=\"1.6\"/><rect x=\"4\" y=\"13.5\" width=\"6.5\" height=\"6.5\" rx=\"1.6\"/><rect x=\"13.5\" y=\"13.5\" width=\"6.5\" height=\"6.5\" rx=\"1.6\" class=\"solid\"/>",
        ["install.shortcut"] = "<rect x=\"2.5\" y=\"4\" width=\"19\" height=\"12.5\" rx=\"2\"/><path d=\"M9 20.5h6M12 16.5v4\"/><rect x=\"5.5\" y=\"7\" width=\"4\" height=\"4\" rx=\"1\" class=\"solid\"/>",
        ["install.command"] = "<rect x=\"2.5\" y=\"4.5\" width=\"19\" height=\"15\" rx=\"2\"/><path d=\"M6.5 9.5l3 2.5-3 2.5M12 15h5\"/>",
        ["install.folder"] = "<path d=\"M3 7.5a2 2 0 0 1 2-2h4l2 2.2h8a2 2 0 0 1 2 2V17a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2z\"/>",
        ["install.remove"] = "<path d=\"M4.5 6.5h15M9.5 6.5V4.5h5v2M6.5 6.5l1 13h9l1-13M10 10v6M14 10v6\"/>",
    };
}
