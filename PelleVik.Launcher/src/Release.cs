namespace PelleVik.Launcher;

/// <summary>Where the live game server is.</summary>
/// <remarks>A name a user types always wins.</remarks>
public static class Sector
{
    /// <summary>The live game.</summary>
    public const string Live = "wss://play.game-server.example/play";
    /// <summary>The staging game.</summary>
    public const string Staging = "wss://staging.game-server.example/play";

    /// <param name="channel">"live" or "staging" — decides the default.</param>
    /// <param name="given"><c>--sector</c>, the value a user typed, which always wins.</param>
    public static string For(string? channel, string? given) => given ?? (channel == "staging" ? Staging : Live);
}

/// <summary>Test builds: a per-install choice, made once and kept.</summary>
/// <remarks>
/// A test build is the staging channel's build. The choice is kept in a file in the install root,
/// and unticking it is simply removing the file.
/// </remarks>
public static class TestBuilds
{
    /// <summary>The channel the choice selects.</summary>
    public const string Channel = "staging";

    /// <summary>Where the choice is kept, if it's there at all.</summary>
    public static string PathIn(string root) => Path.Combine(root, "channel.txt");

    /// <summary>Live's build lives in the root; any other channel's in a folder of that name under it.</summary>
    public static string Home(string root, string channel) => channel == "live" ? root : Path.Combine(root, channel);

    /// <summary>Whether this install is taking the test build.</summary>
    public static bool Chosen(string root)
    {
        // A missing, unreadable or differently worded file all mean live. The file is trimmed, so
        // the trailing newline that Choose writes still matches.
        try { return File.ReadAllText(PathIn(root)).Trim() == Channel; }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or IOException or UnauthorizedAccessException) { return false; }
    }

    /// <param name="on">True to take the test build from now on; false removes the choice.</param>
    public static void Choose(string root, bool on)
    {
        // The root is created first so that the choice can be written before anything else has
        // been installed there.
        if (on) { Directory.CreateDirectory(root); File.WriteAllText(PathIn(root), Channel + "\n"); }
        else File.Delete(PathIn(root));
    }

    /// <summary>What a launch takes: what the caller asked for, else this install's choice.</summary>
    /// <remarks>Live when there is no choice.</remarks>
    public static string ChannelFor(string root, string? given) => given ?? (Chosen(root) ? Channel : "live");
}

/// <summary>
/// What the launcher's window shows.
///
/// A launcher for a single title has nothing to manage — no library to look through, no settings
/// screen, no news and no other titles — so the window is just the current build, whether to play
/// it, and how a download of it is going, which is all a person opening it came for.
/// </summary>
public sealed record LauncherView(LauncherState State, string Status, long Done = 0, long Total = 0,
    string? Build = null, string? Entry = null)
{
    /// <summary>0..1 while a download has a size to be a part of; null while there is none.</summary>
    public double? Fraction => Total > 0 ? Math.Clamp((double)Done / Total, 0, 1) : null;

    /// <summary>Whether Play is active: there is a launcher to run, and nothing else is in the way.</summary>
    public bool CanPlay => State is LauncherState.Ready or LauncherState.Offline && Entry is not null;
}
