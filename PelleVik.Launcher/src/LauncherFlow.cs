using PelleVik.Update;

namespace PelleVik.Launcher;

/// <summary>The launcher's validate-then-run loop, kept apart from the
/// window that draws it so the flow is testable without one.</summary>
public sealed class LauncherFlow(
    LauncherPaths paths, IUpdateSource source, IReadOnlyList<TrustedKey> trusted,
    string platform, string channel, string self)
{
    /// <summary>Whether a newer downloaded launcher takes over. The real
    /// launcher yes (it restarts into it); tests no, since the test host
    /// is not an entry that can be started.</summary>
    public bool HandOffToNewer { get; set; } = true;

    public LauncherView Now { get; private set; } = new(
        LauncherState.Checking, "Checking for updates…", 0, 0, null, null);

    /// <summary>First the launcher itself, then the game: a newer launcher
    /// hands off before anything else is done. Ready is what Play keys
    /// off.</summary>
    public async Task RunAsync(CancellationToken cancel = default)
    {
        // Reset on every run, so a second run never starts from the last run's Ready, Offline or
        // Failed view.
        Now = new LauncherView(LauncherState.Checking, "Checking for updates…", 0, 0, null, null);

        // The launcher goes first; a newer verified launcher returns before the game is touched,
        // leaving the game to the launcher it hands to.
        var newer = await UpdateLauncherAsync(cancel);
        if (newer is not null && HandOffToNewer)
        {
            Now = new LauncherView(LauncherState.HandOff,
                "Starting the updated launcher…", 0, 0, null, newer);
            return;
        }

        try
        {
            using var game = new Installation(paths.Game, trusted, platform);
            // Captured before updating so the messages can tell a first download from an update.
            var had = game.Current?.Build;
            var progress = new Reporter(p => Now = new LauncherView(LauncherState.Downloading,
                (had is null ? "Downloading PelleVik…" : "Updating PelleVik…"),
                p.Done, p.Total, null, null));
            // Any failure here, but not a requested cancellation, falls through to the installed
            // copy below.
            var outcome = await game.UpdateAsync(source, channel, progress, cancel);
            var build = game.Current?.Build;
            Now = new LauncherView(
                LauncherState.Ready,
                outcome == UpdateOutcome.Current ? "Up to date." :
                    had is null ? "Ready to play." : $"Updated to {build}.",
                0, 0, build, game.EntryPath);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancel.IsCancellationRequested)
        {
            // Opened read-only so a failed update can still report what is installed without
            // changing it.
            using var installed = Installation.ReadOnly(paths.Game, trusted, platform);
            var entry = installed.EntryPath;
            // Offline only when the entry file is really on disk; otherwise nothing can be played
            // and the view is Failed.
            Now = entry is not null && File.Exists(entry)
                ? new LauncherView(LauncherState.Offline,
                    "Couldn't check for updates. You can still play this version.",
                    0, 0, installed.Current?.Build, entry)
                : new LauncherView(LauncherState.Failed,
                    "Couldn't download PelleVik. Check your connection and try again.",
                    0, 0, null, null);
            // Returns before the preload, so a failed update never tries to fetch the next build.
            return;
        }

        // Only the live channel preloads the next build.
        if (channel == "live") await PreloadAsync(cancel);
    }

    /// <summary>The latest launcher. The running launcher's directory is
    /// held, so the updater leaves the running executable alone; a newer,
    /// verified entry is returned for a handoff. Any failure to get it
    /// keeps the current one.</summary>
    private async Task<string?> UpdateLauncherAsync(CancellationToken cancel)
    {
        try
        {
            using var launcher = new Installation(paths.Launcher, trusted, platform);
            // Holding the running executable's own directory keeps the updater from replacing
            // files in use.
            await launcher.UpdateAsync(source, "launcher", cancel: cancel,
                held: [Path.GetDirectoryName(Path.GetFullPath(self))!]);
            var entry = launcher.EntryPath;
            // A handoff needs an entry that is not this executable and a verification that reports
            // no problems; anything else keeps the running launcher.
            return entry is not null && !SamePath(entry, self) && launcher.Verify().Count == 0
                ? entry : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancel.IsCancellationRequested)
        {
            // Swallowing every failure but a requested cancellation lets the game update go ahead
            // with the current launcher.
            return null;
        }
    }

    private async Task PreloadAsync(CancellationToken cancel)
    {
        try
        {
            using var game = new Installation(paths.Game, trusted, platform);
            await game.PreloadAsync(source, "next", cancel: cancel);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancel.IsCancellationRequested)
        {
            // Advisory: playing never waits on a next copy.
        }
    }

    /// <summary>
    /// Full paths are compared, case-insensitively on Windows only, so differently spelled forms of
    /// one file count as the same.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>Forwards each progress report to the screen's update.</summary>
    private sealed class Reporter(Action<UpdateProgress> report) : IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value) => report(value);
    }
}
