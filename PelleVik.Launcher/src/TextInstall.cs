namespace PelleVik.Launcher;

/// <summary>
/// Installing, updating and removing at a terminal, with no window at all. A launcher can set
/// things up where there's nothing to point at them from — over SSH, on the login screen, on a
/// headless machine — and it has to finish rather than hang asking, so there isn't a default to
/// wait out: each question gets an answer or a flag.
/// </summary>
public sealed class TextInstall(DesktopInstall desktop, TextWriter output, Func<string, bool?> ask)
{
    /// <summary>What a bare launcher with nothing to play can say for itself.</summary>
    public const string Usage = """
        PelleVik needs a display to play. In a terminal, the launcher can:
          pellevik --install     install PelleVik, or repair it (--folder DIR, --no-menu, --no-shortcut, --no-command)
          pellevik --uninstall   remove it (--yes to skip the question, --remove-data to remove the game and pilot data too)
        """;

    /// <summary>The install as it stands, with any flag a decision in its own right.</summary>
    public InstallChoices Choices(LauncherArgs args, InstallRecord? existing)
    {
        // An existing install's choices are the starting point, so repairing keeps whatever was
        // picked before and flags can only switch things off.
        InstallChoices choices = existing != null ? existing.Choices : new(desktop.Places.DefaultRoot);
        // --folder, else the root given to --install, is honoured only for a fresh install; an
        // existing install stays in its recorded root.
        if ((args.Folder ?? args.Root) is { } folder && existing is null) choices = choices with { Root = Path.GetFullPath(folder) };
        if (args.NoMenu) choices = choices with { Menu = false };
        if (args.NoShortcut) choices = choices with { Shortcut = false };
        if (args.NoCommand) choices = choices with { Command = false };
        return choices;
    }

    public async Task<int> InstallAsync(InstallFlow flow, InstallChoices choices, CancellationToken cancel = default)
    {
        output.WriteLine($"Installing PelleVik in {choices.Root}");
        Task run = flow.RunAsync(choices, cancel);
        string said = "";
        while (!run.IsCompleted)
        {
            InstallView now = flow.Now;
            // With 30 of 120 bytes done, this prints "Copying the launcher… 25%".
            string line = now.Fraction is { } f ? $"{now.Status} {f * 100:0}%" : now.Status;
            // A line is printed only when it changes, and only for the two working states; Done
            // and Failed are reported after the loop.
            if (line != said && now.State is InstallState.Copying or InstallState.Adding) output.WriteLine(said = line);
            // This wakes every half second to poll Now, or as soon as the run ends.
            await Task.WhenAny(run, Task.Delay(500, cancel));
        }
        // RunAsync turns every failure into a Failed state, so only cancellation by this token can
        // still be thrown here.
        await run; // a failure is the flow's to report
        if (flow.Now.State != InstallState.Done)
        {
            output.WriteLine($"The install stopped: {flow.Now.Status}");
            return 1;
        }
        // Record is set just before the state becomes Done, so it is present on this path.
        Done(flow.Record!);
        return 0;
    }

    private void Done(InstallRecord record)
    {
        output.WriteLine("PelleVik is installed.");
        if (record.Menu) output.WriteLine("  Start it from your app menu: PelleVik.");
        if (record.Shortcut) output.WriteLine($"  Or from the shortcut on your desktop ({desktop.Shortcut}).");
        // The bare command name is suggested only when the bin folder is already on PATH;
        // otherwise the full path is given.
        if (record.Command && desktop.CommandOnPath(Environment.GetEnvironmentVariable("PATH")))
            output.WriteLine("  Or run: pellevik");
        else if (record.Command)
            output.WriteLine($"  Or run: {desktop.Command}\n  ({desktop.Places.Bin} isn't on your PATH yet, so \"pellevik\" alone works once it is. Most desktops add it when you log in again.)");
        else output.WriteLine("  Or run: " + DesktopInstall.Starter(record.Root));
    }

    /// <returns>Something went wrong or it wasn't asked for — exit 1 either way.</returns>
    public int Uninstall(LauncherArgs args, string? running = null)
    {
        InstallRecord? record = desktop.Find(args.Root);
        if (record is null) { output.WriteLine("PelleVik isn't installed for this account."); return 1; }

        // Without --yes, anything but an explicit yes, including no answer, counts as no.
        bool sure = args.Yes || ask($"Remove the PelleVik launcher, its app menu entry, desktop shortcut and pellevik command from {record.Root}?") == true;
        if (!sure) { output.WriteLine("Nothing was removed."); return 1; }

        // A size of zero leaves the size out of the question.
        long size = DesktopInstall.GameSize(record.Root);
        // --yes alone never asks this and keeps the game and pilot data; only --remove-data
        // removes them without a question.
        bool data = args.RemoveData || !args.Yes && ask("Also remove the game" +
            (size > 0 ? " (" + TransferRate.Size(size) + ")" : "") +
            " and your pilot data: login, settings and key bindings?") == true;
        desktop.Uninstall(record, data, running);
        output.WriteLine(data
            ? "PelleVik, the game and your pilot data were removed."
            : $"The launcher was removed. The game and your pilot data are still in {record.Root}.");
        return 0;
    }
}
