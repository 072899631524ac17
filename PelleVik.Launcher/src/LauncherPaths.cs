namespace PelleVik.Launcher;

/// <summary>The launcher's two installations: the launcher itself and the
/// game it starts.</summary>
public sealed record LauncherPaths(string Launcher, string Game)
{
    /// <summary>The directory the launcher's installation lives in.</summary>
    public string? Root => Path.GetDirectoryName(Launcher);

    /// <summary>The directory the game's installation lives in.</summary>
    public string? Home => Path.GetDirectoryName(Game);

    /// <summary>Both installations under one root, by default the user's
    /// local application data: the launcher directly under it, the game
    /// under the channel's home.</summary>
    public static LauncherPaths Under(string? root = null, string channel = "live")
    {
        // With no root given, everything lands in a PelleVik directory under the user's local
        // application data.
        root ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "PelleVik");
        return new LauncherPaths(
            Path.Combine(root, "launcher"),
            Path.Combine(TestBuilds.Home(root, channel), "game"));
    }

    /// <summary>The root this launcher is installed under: recognised by its
    /// own build directory sitting in a `builds` directory, which sits in a
    /// `launcher` directory holding current.json. Null when the executable
    /// does not run from such a layout.</summary>
    public static string? InstalledRoot(string self)
    {
        // Walks up three levels from the executable: its build directory, then builds, then
        // launcher; a short path gives nulls, which fail the name checks below.
        var build = Path.GetDirectoryName(Path.GetFullPath(self));
        var builds = Path.GetDirectoryName(build);
        var installed = Path.GetDirectoryName(builds);
        // Only the layout with current.json beside builds counts as installed, and the root
        // returned is the directory above launcher.
        return build is not null && Path.GetFileName(builds) == "builds"
            && Path.GetFileName(installed) == "launcher"
            && File.Exists(Path.Combine(installed, "current.json"))
            ? Path.GetDirectoryName(installed) : null;
    }
}
