/*
 * Drives a game launcher window: it binds the scene's widgets, shows the update and account state,
 * and starts the game once it is ready. On Linux export builds it can also install or uninstall.
 * With a headless display this runs as a terminal dialogue; otherwise it runs through a setup
 * panel that covers the main column. Once the install root is settled, Begin chooses the build
 * channel and wires the controls. It then starts account restore and a background sector-status
 * poll, builds the update flow, and runs it on a worker task. Each frame, _Process either waits on
 * a pending handoff to a newer launcher or renders the flow's and account flow's current views
 * through Show. One shared cancellation token stops the workers before switching builds,
 * uninstalling or launching the game.
 */
using System.Net.Http;
using Godot;
using PelleVik.Launch;
using PelleVik.Update;
using PelleVik.Launcher.App.Kit;
using Path = System.IO.Path;
using HttpClient = System.Net.Http.HttpClient;

namespace PelleVik.Launcher.App;

[Tool]
public partial class Launcher : Control
{
    public override void _Ready()
    {
        // The theme is set before the editor check so the in-editor preview is styled too.
        Theme = LauncherTheme.Theme;
        // The % prefix looks nodes up by their scene-unique names rather than by path.
        status = GetNode<Label>("%Status");
        build = GetNode<Label>("%Build");
        ring = GetNode<ProgressRing>("%Progress");
        percent = GetNode<Label>("%Percent");
        rate = GetNode<Label>("%Rate");
        sector = GetNode<Label>("%Sector");
        play = GetNode<Button>("%Play");
        retry = GetNode<Button>("%Retry");
        pilotName = GetNode<LineEdit>("%Name");
        password = GetNode<LineEdit>("%Password");
        create = GetNode<CheckBox>("%Create");
        signIn = GetNode<Button>("%SignIn");
        signOut = GetNode<Button>("%SignOut");
        pilot = GetNode<Label>("%Pilot");
        accountStatus = GetNode<Label>("%AccountStatus");
        form = GetNode<Control>("%Form");
        signedIn = GetNode<Control>("%SignedIn");
        settings = GetNode<Button>("%Settings");
        testBuilds = GetNode<CheckBox>("%TestBuilds");
        setup = GetNode<LauncherSetup>("%Setup");
        column = GetNode<Control>("Column");
        // With [Tool], _Ready also runs in the editor, so it shows a fixed mockup (38 of 100
        // downloading, signed out) and returns before touching processes, files or the network.
        if (Engine.IsEditorHint())
        {
            Show(new LauncherView(LauncherState.Downloading, "Downloading PelleVik…", 38, 100), new AccountView(AccountState.SignedOut, null));
            return;
        }
        GetWindow().MinSize = new Vector2I(960, 600);
        AddChild(new TooltipLayer());
        // User arguments are those after "--" on the command line; they are kept so relaunches and
        // handoffs can pass them on.
        given = OS.GetCmdlineUserArgs();
        string self = OS.GetExecutablePath();
        LauncherArgs asked = LauncherArgs.Parse(given);
        InstallRecord? record = null;
        // Desktop installs are handled only on Linux outside the editor; the record is the
        // existing install at the requested root, or else at the root inferred from the
        // executable.
        if (OperatingSystem.IsLinux() && !OS.HasFeature("editor"))
        {
            SystemTools system = new ();
            desktop = new DesktopInstall(DesktopPlaces.FromEnvironment(system), system);
            record = desktop.Find(asked.Root ?? LauncherPaths.InstalledRoot(self));
            // With no display there is no window, so the text installer runs and quits the tree
            // with its own exit code; the task is discarded because Terminal ends the process
            // itself.
            if (DisplayServer.GetName() == "headless")
            {
                _ = Terminal(asked, record, self);
                return;
            }
        }
        // Root precedence: the root argument, then the root inferred from the executable, then the
        // found record's root; the channel starts as live and Begin refines it.
        paths = LauncherPaths.Under(asked.Root ?? LauncherPaths.InstalledRoot(self) ?? record?.Root, "live");
        // From here on given holds the result of WithoutCommands, and it is this list that
        // relaunches pass on and the --handed-off checks read.
        given = LauncherArgs.WithoutCommands(given);
        if (desktop is { } offered)
        {
            // NewInstall is passed as a factory, so an update source is only built when setup
            // actually starts an install.
            setup.Use(offered, () => NewInstall(offered, self));
            setup.Installed += done => Installed(done, self);
            setup.Closed += () => Begin(self);
            setup.UninstallAsked += StopForUninstall;
            settings.Visible = true;
            settings.Pressed += OpenSettings;
            if (asked.Uninstall && record is not null)
            {
                Cover(true);
                setup.OpenUninstall(record);
                return;
            }
            bool installed = record is not null || LauncherPaths.InstalledRoot(self) is not null;
            // Setup opens when an install is asked for, or when nothing is installed and this
            // process was not started by a handoff. Default choices use the asked root made
            // absolute, or else the platform default root.
            if (asked.Install || (!installed && !given.Contains("--handed-off")))
            {
                Cover(true);
                setup.Open(record?.Choices ?? new InstallChoices(asked.Root is { } folder ? Path.GetFullPath(folder) : offered.Places.DefaultRoot, true, true, true), record);
                return;
            }
        }
        Begin(self);
    }

    public const string Updates = "https://updates.example/";

    /// <summary>
    /// Placeholder until _Ready or Installed replaces it with the real root.
    /// </summary>
    private LauncherPaths paths = LauncherPaths.Under(null, "live");
    private readonly CancellationTokenSource cancel = new();
    private AccountFlow? accounts;
    private Task? accountTask;
    private LineEdit pilotName = null!;
    private LineEdit password = null!;
    private CheckBox create = null!;
    private Button signIn = null!;
    private Button signOut = null!;
    private Label pilot = null!;
    private Label accountStatus = null!;
    private Control form = null!;
    private Control signedIn = null!;
    /// <summary>
    /// Seconds a started newer launcher has to confirm before it is killed and this one carries on.
    /// </summary>
    const double HandOffWait = 15;
    private LauncherFlow? flow;
    private Task? running;
    (int Pid, double StartedAt)? handingOff;
    private Label status = null!;
    private Label build = null!;
    private Label percent = null!;
    private Label rate = null!;
    private Label sector = null!;
    private ProgressRing ring = null!;
    /// <summary>
    /// Download speed estimator, sampled by Show against clock and reset whenever no download is
    /// showing.
    /// </summary>
    private readonly TransferRate speed = new (4);
    /// <summary>
    /// Seconds summed from frame deltas; this is the timebase for the speed samples.
    /// </summary>
    private double clock;
    /// <summary>
    /// Volatile because WatchSector writes it from a pool thread while Show reads it on the main
    /// thread.
    /// </summary>
    private volatile SectorStatus? sectorNow;
    private string channel = "live";
    private Button play = null!;
    private Button retry = null!;
    private Button settings = null!;
    private CheckBox testBuilds = null!;
    private string[] given = [];
    private GameWire? wire;
    private LauncherSetup setup = null!;
    private DesktopInstall? desktop;
    private Control column = null!;

    void Begin(string self)
    {
        Cover(false);
        // Begin can run again after setup closes; once the flow exists it only reruns it, so
        // handlers below are never subscribed twice.
        if (flow is not null)
        {
            Run();
            return;
        }
        // The channel comes from the choice stored under the root, with --channel passed in; paths
        // are then rebuilt for that channel.
        channel = TestBuilds.ChannelFor(paths.Root, Args.Value("channel"));
        paths = LauncherPaths.Under(paths.Root, channel);
        wire = GameWire.Read(paths.Home);
        // Confirming with this pid is what lets the older launcher waiting in _Process quit.
        if (given.Contains("--handed-off")) { Handoff.Confirm(paths.Launcher, OS.GetProcessId()); }
        play.Pressed += Play;
        retry.Pressed += Run;
        testBuilds.SetPressedNoSignal(channel == "staging");
        // The checkbox is locked whenever --channel is given on the command line.
        testBuilds.Disabled = Args.Value("channel") != null;
        testBuilds.Toggled += SwitchBuilds;
        Tooltip.Attach(testBuilds, () => Tip.Plain("Test builds", "Play the newest builds on the test sector before they reach everyone. Pilots there are separate from your live pilot."));
        string server = Sector.For(channel, Args.Value("server"));
        accounts = new AccountFlow(paths.Home, server, new HttpAccounts(new HttpClient { Timeout = TimeSpan.FromSeconds(20) }, server), Args.Flag("dev"));
        create.Toggled += on => signIn.Text = on ? "Make pilot" : "Log in";
        signIn.Pressed += SignIn;
        // Pressing Enter in either field submits, the same as the button.
        foreach (LineEdit field in (LineEdit[])[pilotName, password]) { field.TextSubmitted += _ => SignIn(); }
        signOut.Pressed += () => Account(a => a.SignOutAsync(cancel.Token));
        // Restore goes through Account, so a sign-in pressed while it is still running is dropped.
        Account(a => a.RestoreAsync(cancel.Token));
        // The sector poll lives until the shared token is cancelled.
        Task.Run(() => WatchSector(HttpAccounts.Root(server), cancel.Token));
        // The update URL can be overridden with --updates; handing off to a newer launcher is
        // disabled in the editor.
        flow = new LauncherFlow(paths, new HttpUpdateSource(new HttpClient { Timeout = TimeSpan.FromMinutes(10) }, new Uri(Args.Value("updates") ?? Updates)),
            ReleaseKeys.Trusted, Installation.CurrentPlatform, channel, self)
        { HandOffToNewer = !OS.HasFeature("editor") };
        if (!OS.HasFeature("editor"))
        {
            // A newer launcher already on disk takes over before any update run starts.
            string? newer = Handoff.Target(paths.Launcher, self, given, ReleaseKeys.Trusted, Installation.CurrentPlatform);
            if (newer is not null) { HandOff(newer); return; }
        }
        Run();
    }

    void Cover(bool open)
    {
        // Opening hides only the main column; closing also hides the setup panel.
        column.Visible = !open;
        if (!open) { setup.Visible = false; }
    }

    InstallFlow NewInstall(DesktopInstall desktop, string self) => new (desktop,
        new HttpUpdateSource(new HttpClient { Timeout = TimeSpan.FromMinutes(10) }, new Uri(Args.Value("updates") ?? Updates)),
        ReleaseKeys.Trusted, Installation.CurrentPlatform, self, MenuIcons());

    /// <summary>
    /// Loads one PNG per icon size from the game's resources. Sizes whose file reads back empty are
    /// dropped, so a missing 48 px icon simply leaves key 48 out.
    /// </summary>
    static Dictionary<int, byte[]> MenuIcons() =>
        DesktopInstall.IconSizes.Select(size => (size, bytes: Godot.FileAccess.GetFileAsBytes($"res://assets/brand/hicolor/pellevik-{size}.png")))
            .Where(i => i.bytes.Length > 0).ToDictionary(i => i.size, i => i.bytes);

    void Installed(InstallRecord done, string self)
    {
        // If the launcher is already running for another root, it starts that root's starter and
        // quits instead of retargeting live state.
        if (flow is not null && !SamePath(paths.Root, done.Root))
        {
            OS.CreateProcess(DesktopInstall.Starter(done.Root), []);
            GetTree().Quit();
            return;
        }
        paths = LauncherPaths.Under(done.Root, "live");
        Begin(self);
    }

    /// <summary>
    /// Full paths are compared after trimming trailing slashes, so "/a/b/" and "/a/b" match; the
    /// comparison is case-sensitive.
    /// </summary>
    static bool SamePath(string a, string b) => Path.GetFullPath(a).TrimEnd('/') == Path.GetFullPath(b).TrimEnd('/');

    void SwitchBuilds(bool on)
    {
        // The choice is persisted first; on a file error the checkbox reverts without firing
        // Toggled again, and nothing restarts.
        try { TestBuilds.Choose(paths.Root, on); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            testBuilds.SetPressedNoSignal(!on);
            status.Text = "Couldn't switch builds: " + error.Message;
            return;
        }
        if (OS.HasFeature("editor")) { status.Text = on ? "Test builds chosen: start the launcher again." : "Live builds chosen: start the launcher again."; return; }
        // Cancelling before relaunch stops the workers; the restart drops --handed-off so the new
        // process is not treated as a handoff.
        cancel.Cancel();
        string godot = OS.GetExecutablePath();
        List<string> args = ["--"];
        args.AddRange(given.Where(a => a != "--handed-off"));
        OS.CreateProcess(godot, args.ToArray());
        GetTree().Quit();
    }

    void OpenSettings()
    {
        // Settings only exist where a desktop install is supported; without a record at the
        // current root, defaults are offered.
        if (desktop is null) { return; }
        InstallRecord? record = desktop.Find(paths.Root);
        Cover(true);
        setup.Open(record?.Choices ?? new InstallChoices(paths.Root, true, true, true), record);
    }

    void StopForUninstall()
    {
        // The update run gets up to ten seconds to stop before files are removed; the
        // AggregateException from a cancelled or faulted task is ignored.
        cancel.Cancel();
        try { running?.Wait(TimeSpan.FromSeconds(10)); }
        catch (AggregateException) { }
        setup.Uninstall();
    }

    /// <summary>
    /// Exit codes: the installer's own result, 2 after printing usage when there is nothing to do,
    /// and 1 on any exception. Output is flushed before quitting so none is lost.
    /// </summary>
    async Task Terminal(LauncherArgs asked, InstallRecord? record, string self)
    {
        TextInstall install = new (desktop!, Console.Out, Ask);
        int code;
        try
        {
            if (asked.Uninstall) { code = install.Uninstall(asked with { Root = asked.Root ?? LauncherPaths.InstalledRoot(self) }, self); }
            else if (asked.Install || asked.Root is not null)
            {
                code = await install.InstallAsync(NewInstall(desktop!, self), install.Choices(asked, record));
            }
            else
            {
                Console.WriteLine(TextInstall.Usage);
                code = 2;
            }
        }
        catch (Exception error)
        {
            Console.WriteLine("PelleVik couldn't finish: " + error.Message);
            code = 1;
        }
        Console.Out.Flush();
        GetTree().Quit(code);
    }

    /// <summary>Puts a question at the terminal: yes is true, no is false, and no answer at all (the end of input) is null.</summary>
    static bool? Ask(string question)
    {
        Console.Write(question + " [y/N] ");
        string? answer = Console.ReadLine();
        // For example, " Yes" gives true, an empty line gives false, and end of input gives null.
        return answer is null ? null : answer.Trim().ToLowerInvariant() is "y" or "yes";
    }

    /// <summary>
    /// Polls "status" relative to root every 30 seconds. Relative resolution appends it when the
    /// root ends in a slash and replaces the last segment when it doesn't. Request failures mark
    /// the sector Unknown; cancellation ends the loop.
    /// </summary>
    async Task WatchSector(Uri root, CancellationToken stop)
    {
        using HttpClient http = new () { Timeout = TimeSpan.FromSeconds(10) };
        while (!stop.IsCancellationRequested)
        {
            try
            {
                string reading = await http.GetStringAsync(new Uri(root, "status"), stop);
                sectorNow = SectorStatus.Parse(reading);
            }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
            {
                if (stop.IsCancellationRequested) { return; }
                sectorNow = SectorStatus.Unknown;
            }
            try { await Task.Delay(TimeSpan.FromSeconds(30), stop); }
            catch (TaskCanceledException) { return; }
        }
    }

    void SignIn()
    {
        Account(a => a.SignInAsync(pilotName.Text, password.Text, create.ButtonPressed, cancel.Token));
    }

    void Account(Func<AccountFlow, Task> step)
    {
        // Only one account step runs at a time; calls made before accounts exists, or while a step
        // is running, are ignored.
        if (accounts is not { } flow || accountTask is { IsCompleted: false }) { return; }
        accountTask = Task.Run(() => step(flow));
    }

    void Run()
    {
        // The same single-run guard as Account; retry is hidden here and Show brings it back if
        // the run fails or a hold applies.
        if (flow is not { } launcherFlow || running is { IsCompleted: false }) { return; }
        retry.Visible = false;
        running = Task.Run(() => launcherFlow.RunAsync(cancel.Token));
    }

    void HandOff(string newer)
    {
        status.Text = "Starting the updated launcher…";
        // The old confirmation is cleared before starting, so a stale one is not taken as this
        // child's.
        Handoff.Clear(paths.Launcher);
        List<string> args = ["--", "--handed-off"];
        args.AddRange(given.Where(a => a != "--handed-off"));
        int pid = OS.CreateProcess(newer, args.ToArray());
        // A pid of zero or less means the process did not start, so this launcher continues at
        // once.
        if (pid <= 0) { CarryOn(); return; }
        handingOff = (pid, Time.GetTicksMsec() / 1000.0);
    }

    // The newer launcher never signalled, so fall back to the copy that is
    // here rather than leaving the pilot watching a launcher that is gone.
    void CarryOn(bool failed = false)
    {
        if (failed)
        {
            // The local launcher install is rolled back only after a failed handoff; file errors
            // there are ignored so the launcher still runs.
            try { using Installation local = new (paths.Launcher, ReleaseKeys.Trusted, Installation.CurrentPlatform); local.RollBack(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        handingOff = null;
        // Handoff is switched off so the rerun flow does not try the same newer launcher again.
        if (flow is not null) { flow.HandOffToNewer = false; }
        Run();
    }

    public override void _Process(double delta)
    {
        clock += delta;
        // Checks run in order: confirmed means quit; exited means carry on; still unconfirmed
        // after the wait means kill, then carry on. A child started at 100.0 s and still silent at
        // 115.0 s is killed.
        if (handingOff is var (pid, startedAt))
        {
            if (Handoff.Confirmed(paths.Launcher, pid)) { GetTree().Quit(); }
            else if (!OS.IsProcessRunning(pid)) { CarryOn(failed: true); }
            else if (Time.GetTicksMsec() / 1000.0 - startedAt >= HandOffWait)
            {
                OS.Kill(pid);
                CarryOn(failed: true);
            }
            return;
        }
        LauncherView? now = flow?.Now;
        if (now is null) { return; }
        // A finished run that ends HandOff with an entry point means a newer launcher was installed,
        // so it takes over instead of showing Play; requiring the task to be complete keeps this
        // from firing while the flow is still writing.
        if (now.State == LauncherState.HandOff && now.Entry is { } newer && running is { IsCompleted: true })
        {
            HandOff(newer);
            return;
        }
        // Before the account flow exists, the account panel shows Checking.
        Show(now, accounts?.Now ?? new AccountView(AccountState.Checking, null));
    }

    void Show(LauncherView now, AccountView account)
    {
        form.Visible = account.State is AccountState.SignedOut or AccountState.Busy;
        signedIn.Visible = account.State == AccountState.SignedIn;
        signIn.Disabled = account.State == AccountState.Busy;
        // The password is cleared once sign-in succeeds, so it does not stay in the field.
        if (account.State == AccountState.SignedIn && password.Text.Length > 0) { password.Text = ""; }
        pilot.Text = account.Name ?? "";
        accountStatus.Text = account.Message ?? (account.State == AccountState.Checking ? "Checking your login…" : "");
        accountStatus.Visible = accountStatus.Text.Length > 0;
        status.Text = now.Status;
        build.Text = now.Build ?? "";
        ring.Visible = now.State is LauncherState.Checking or LauncherState.Downloading;
        ring.Fraction = now.Fraction;
        // A fraction of 0.384 shows as "38%"; a null fraction blanks the label.
        percent.Text = now.Fraction is { } amount ? $"{amount * 100:0}%" : "";
        if (now.State == LauncherState.Downloading && now.Total > 0)
        {
            speed.Add(clock, now.Done);
            // When Describe has no estimate yet, the label falls back to plain "done of total"
            // sizes.
            rate.Text = speed.Describe(now.Done, now.Total) ?? $"{TransferRate.Size(now.Done)} of {TransferRate.Size(now.Total)}";
        }
        else
        {
            speed.Reset();
            rate.Text = "";
        }
        rate.Visible = rate.Text.Length > 0;
        // The sector label keeps its scene text until the first poll finishes; the cast requires
        // that node to be a ToneLabel.
        if (sectorNow is { } reading)
        {
            sector.Text = reading.Named(channel == "staging" ? "Test sector" : "Sector");
            ((ToneLabel)sector).Tone = reading.Online ? "Friendly" : "Hostile";
        }
        // A hold is only looked up when the flow could play. Its message replaces the status,
        // blocks Play and turns Retry into "Check again".
        string? held = now.CanPlay ? PlayHold.Holds(wire, now.Entry, sectorNow) : null;
        if (held is not null) { status.Text = held; }
        play.Disabled = !now.CanPlay || held is not null || account.State != AccountState.SignedIn;
        retry.Visible = held is not null || now.State is LauncherState.Offline or LauncherState.Failed;
        retry.Text = held is not null ? "Check again" : "Try again";
    }

    void Play()
    {
        // The button's conditions are checked again here, since state can change between the frame
        // that enabled Play and the press.
        if (flow is not { Now: { CanPlay: true, Entry: { } prepared } } || accounts?.Now.State != AccountState.SignedIn || PlayHold.Holds(wire, prepared, sectorNow) is not null) { return; }
        cancel.Cancel();
        // The ticket and the reopen record are written under the launcher home before the game
        // starts; the reopen record carries the current executable and arguments without
        // --handed-off.
        string ticket = LaunchTicket.Issue(paths.Home, DateTimeOffset.UtcNow);
        new ReopenLauncher(ReopenLauncher.CurrentFormat, OS.GetExecutablePath(), given.Where(a => a != "--handed-off").ToArray()).Write(paths.Home);
        Start(prepared, ["--launcher", paths.Home, "--ticket", ticket]);
    }

    private void Start(string program, string[] args)
    {
        // Arguments follow "--", after which a Godot program receives them as user arguments; this
        // launcher quits as soon as the game is started.
        OS.CreateProcess(program, ["--", .. args]);
        GetTree().Quit();
    }
}
