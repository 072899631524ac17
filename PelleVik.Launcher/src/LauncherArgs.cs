namespace PelleVik.Launcher;

/// <summary>
/// What was asked of the launcher when it was started. Everything it takes is optional the way a
/// command is always asked for, and absence is always a default rather than wanting an answer
/// from someone, because a command can be run from a shortcut or a terminal with nobody watching.
/// </summary>
public sealed record LauncherArgs(string? Root, bool Install, bool Uninstall, bool Text, bool Yes,
    bool RemoveData, string? Folder, bool NoMenu, bool NoShortcut, bool NoCommand)
{
    /// <summary>The first value given to --install is the root; a bare --install asks for an install.</summary>
    public static LauncherArgs Parse(IReadOnlyList<string> given)
    {
        string? root = null;
        string? folder = null;
        bool install = false;
        for (int i = 0; i < given.Count; i++)
        {
            // Only the first valued --install sets the root; later ones are skipped along with
            // their values. A --install followed by another option or nothing asks for an install
            // instead.
            if (given[i] == "--install") { if (Valued(given, i)) { root ??= given[++i]; } else install = true; }
            else if (given[i] == "--folder" && Valued(given, i)) folder = given[++i];
        }
        // Flags are found anywhere in the list, so their order doesn't matter. Given ["--install",
        // "--folder", "D"], install is true and folder is "D".
        return new(root, install, given.Contains("--uninstall"), given.Contains("--text"),
            given.Contains("--yes"), given.Contains("--remove-data"), folder,
            given.Contains("--no-menu"), given.Contains("--no-shortcut"), given.Contains("--no-command"));
    }

    /// <summary>The arguments with the commands and their options removed, for the game.</summary>
    public static string[] WithoutCommands(IReadOnlyList<string> given)
    {
        var kept = new List<string>();
        for (int i = 0; i < given.Count; i++)
        {
            // A bare --install is dropped. A valued one falls through and is kept together with
            // its value.
            if (given[i] == "--install" && !Valued(given, i)) continue;
            // A --folder option and its value are both dropped; the value is skipped so it isn't
            // passed to the game.
            if (given[i] == "--folder") { if (Valued(given, i)) i++; continue; }
            if (Commands.Contains(given[i])) continue;
            kept.Add(given[i]);
            // Valued was checked above, so the value at i + 1 exists. For example, ["--install",
            // "R", "--yes", "-x"] gives ["--install", "R", "-x"].
            if (given[i] == "--install") kept.Add(given[++i]);
        }
        return [.. kept];
    }

    /// <remarks>True where the option at <paramref name="i"/> is followed by a value, rather than by
    /// another option or the end of the line.</remarks>
    private static bool Valued(IReadOnlyList<string> given, int i)
        => i + 1 < given.Count && !given[i + 1].StartsWith("--", StringComparison.Ordinal);

    /// <summary>
    /// --install and --folder are handled separately because each can take a value.
    /// </summary>
    private static readonly string[] Commands = ["--uninstall", "--text", "--yes", "--remove-data", "--no-menu", "--no-shortcut", "--no-command"];
}
