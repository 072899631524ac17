using PelleVik.Update;

namespace PelleVik.Launcher;

/// <summary>The install, run again as an update: the launcher itself first, writing the
/// launch target the shortcut and the app menu entry point at, then the menu entry, the shortcut
/// and the icon (all rewritten, since all three can be stale). Repair and update run the same code.</summary>
#pragma warning disable CA1416
public sealed class InstallFlow(DesktopInstall desktop, IUpdateSource source, IReadOnlyList<TrustedKey> trusted,
    string platform, string self, IReadOnlyDictionary<int, byte[]> icons)
{
    /// <summary>What the install is doing. A UI observes it; nothing else reads it.</summary>
    public InstallView Now { get; private set; } = new(InstallState.Copying, "Copying the launcher…");

    /// <summary>The installed launcher, once it's in place.</summary>
    public string? Entry { get; private set; }
    /// <summary>What was written, for the matching uninstall.</summary>
    public InstallRecord? Record { get; private set; }

    public async Task RunAsync(InstallChoices choices, CancellationToken cancel = default)
    {
        // The flow always installs the launcher under the live channel's folder, whatever build
        // the game later takes.
        LauncherPaths paths = LauncherPaths.Under(Path.GetFullPath(choices.Root), "live");
        try
        {
            Now = new InstallView(InstallState.Copying, "Copying the launcher…");
            string entryName;
            using (var launcher = new Installation(paths.Launcher, trusted, platform))
            {
                var progress = new Reporter(p => Now = new InstallView(InstallState.Copying,
                    "Copying the launcher…", p.Done, p.Total));
                // protectSelf and the running launcher's own folder keep the update from replacing
                // the files this process is executing from.
                await launcher.UpdateAsync(source, "launcher", progress, cancel,
                    // while it's being replaced
                    [Path.GetDirectoryName(Path.GetFullPath(self))!], protectSelf: true);
                Entry = launcher.EntryPath;
                // A finished update with no current build means nothing usable was installed;
                // throwing here sends it to the failure message below rather than on to the
                // desktop step.
                entryName = launcher.Current?.Entry ?? throw new UpdateRejected("The launcher didn't install.");
            }

            Now = new InstallView(InstallState.Adding, "Adding PelleVik to your desktop…");
            // The record already found under the root is passed in so Apply can rewrite the menu
            // entry, shortcut and icon over what a previous install left.
            Record = desktop.Apply(choices, entryName, icons, desktop.Find(paths.Root));
            Now = new InstallView(InstallState.Done, "Installed.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancel.IsCancellationRequested)
        {
            // A cancellation through this flow's own token passes the filter and propagates to the
            // caller. Any other cancellation, such as an HTTP timeout surfacing as
            // TaskCanceledException, is reported here as an unreachable server.
            string message = ex switch
            {
                HttpRequestException or TaskCanceledException
                    => "Couldn't reach the update server. Check your connection and try again.",
                UpdateRejected rejected => rejected.Message,
                UnauthorizedAccessException or IOException
                    => $"Couldn't write to {paths.Root}: {ex.Message}",
                _ => ex.Message,
            };
            // The flow never throws for these; callers read Failed from Now instead.
            Now = new InstallView(InstallState.Failed, message);
        }
    }

    private sealed class Reporter(Action<UpdateProgress> report) : IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value) => report(value);
    }
}
#pragma warning restore CA1416
