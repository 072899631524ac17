using System;
using System.Linq;
using Godot;

namespace PelleVik.Launcher.App;

/// Command-line user arguments, as given after `--` on the command line,
/// e.g. `<exe> -- --player foo --auto-close`. Unknown flags are ignored.
public static class Args
{
    /// <summary>
    /// Read once at type load; later changes to the command line are never seen.
    /// </summary>
    static readonly string[] Given = OS.GetCmdlineUserArgs();

    // Value of --<name>, or null when the flag is absent or unvalued.
    public static string Value(string name)
    {
        // Only the first occurrence counts, so a repeated flag keeps its first value.
        int i = Array.IndexOf(Given, "--" + name);
        // A following "--" token counts as the next flag, so `--player --auto-close` gives null.
        return i < 0 || i + 1 >= Given.Length || Given[i + 1].StartsWith("--", StringComparison.Ordinal)
            ? null
            : Given[i + 1];
    }

    // Presence of --<name>.
    public static bool Flag(string name) { return Given.Contains("--" + name); }
}
