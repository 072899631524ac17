/*
 * Runs the launcher, hand-off and install flows end to end against a local update server from
 * Scratch, checking the view each flow ends on and the files it leaves; builds are published per
 * channel with an entry file and a version.
 */
using PelleVik.Launcher;
using PelleVik.Update;

namespace PelleVik.Tests;

public class LauncherFlowTests
{
	[Fact]
	public async Task The_game_downloads_stays_up_to_date_updates_and_plays_offline()
	{
		using var s = new Scratch();
		var (server, source, _) = s.Serve();
		var paths = LauncherPaths.Under(Path.Combine(s.Root, "root"), "live");
		LauncherFlow Flow(LauncherPaths on) => new(on, source, s.Trusted, Scratch.Platform, "live", "/elsewhere/pellevik-launcher") { HandOffToNewer = false };

		server.Publish("live", s.Build("v1"), "game.sh", "1.0");
		var flow = Flow(paths);
		var seen = new List<LauncherView>();
		var run = flow.RunAsync();
		// Sampling Now while the run is in progress checks that no state other than these shows on
		// the way to Ready.
		while (!run.IsCompleted) { seen.Add(flow.Now); await Task.Delay(1); }
		await run;
		Assert.Equal((LauncherState.Ready, "Ready to play.", "1.0"), (flow.Now.State, flow.Now.Status, flow.Now.Build));
		Assert.True(flow.Now.CanPlay && File.Exists(flow.Now.Entry));
		Assert.All(seen, v => Assert.Contains(v.State, new[] { LauncherState.Checking, LauncherState.Downloading, LauncherState.Ready }));

		// Each run builds a new flow over the same paths, so every check starts from what earlier
		// runs left on disk.
		await (flow = Flow(paths)).RunAsync();
		Assert.Equal("Up to date.", flow.Now.Status);
		server.Publish("live", s.Build("v2", "two"), "game.sh", "2.0");
		await (flow = Flow(paths)).RunAsync();
		Assert.Equal("Updated to 2.0.", flow.Now.Status);

		// With the server gone, the installed 2.0 still plays offline, while a root with nothing
		// installed fails and cannot play.
		server.Dispose();
		await (flow = Flow(paths)).RunAsync();
		Assert.Equal((LauncherState.Offline, "2.0"), (flow.Now.State, flow.Now.Build));
		Assert.True(flow.Now.CanPlay);
		await (flow = Flow(LauncherPaths.Under(Path.Combine(s.Root, "empty"), "live"))).RunAsync();
		Assert.Equal(LauncherState.Failed, flow.Now.State);
		Assert.False(flow.Now.CanPlay);
	}

	[Fact]
	public async Task A_newer_verified_launcher_is_handed_off_to_until_it_confirms()
	{
		using var s = new Scratch();
		var (server, source, _) = s.Serve();
		server.Publish("launcher", s.Build("launcher"), "game.sh", "7");
		var paths = LauncherPaths.Under(Path.Combine(s.Root, "root"), "live");
		// Hand-off is left at its default here, so a verified launcher on the launcher channel
		// ends the run in HandOff with Entry naming it.
		var flow = new LauncherFlow(paths, source, s.Trusted, Scratch.Platform, "live", "/elsewhere/pellevik-launcher");
		await flow.RunAsync();
		Assert.Equal(LauncherState.HandOff, flow.Now.State);
		var newer = flow.Now.Entry!;

		Assert.Equal(newer, Handoff.Target(paths.Launcher, "/elsewhere/pellevik-launcher", [], s.Trusted, Scratch.Platform));
		// No target when the running program is already the newer one or when the arguments carry
		// --handed-off.
		Assert.Null(Handoff.Target(paths.Launcher, newer, [], s.Trusted, Scratch.Platform));
		Assert.Null(Handoff.Target(paths.Launcher, "/elsewhere/pellevik-launcher", ["--handed-off"], s.Trusted, Scratch.Platform));

		Handoff.Clear(paths.Launcher);
		// Confirmation is per process id: after Clear nothing is confirmed, and confirming 42 says
		// nothing for 43.
		Assert.False(Handoff.Confirmed(paths.Launcher, 42));
		Handoff.Confirm(paths.Launcher, 42);
		Assert.True(Handoff.Confirmed(paths.Launcher, 42));
		Assert.False(Handoff.Confirmed(paths.Launcher, 43));

		// Changing the downloaded launcher by one line makes it fail verification, so it is no
		// longer a target.
		File.AppendAllText(newer, "# changed\n");
		Assert.Null(Handoff.Target(paths.Launcher, "/elsewhere/pellevik-launcher", [], s.Trusted, Scratch.Platform));
	}
}

public class InstallFlowTests
{
	[Fact]
	public async Task The_launcher_and_its_desktop_files_install_and_the_start_script_runs_it()
	{
		using var s = new Scratch();
		var (server, source, _) = s.Serve();
		server.Publish("launcher", s.Build("launcher"), "game.sh", "7");
		var icons = new Dictionary<int, byte[]> { [16] = [1, 2, 3] };
		var root = Path.Combine(s.Root, "Games", "PelleVik");
		var flow = new InstallFlow(s.Desktop, source, s.Trusted, Scratch.Platform, "/elsewhere/pellevik-launcher", icons);
		await flow.RunAsync(new InstallChoices(root));
		Assert.Equal(InstallState.Done, flow.Now.State);
		Assert.True(File.Exists(flow.Entry));
		Assert.Contains(s.Desktop.Command, flow.Record!.Files);

		// With DISPLAY and WAYLAND_DISPLAY emptied, the start script runs the launcher headless
		// and quiet, passing its own arguments after --, as the recorded args.txt shows.
		var start = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/bin/sh", [DesktopInstall.Starter(root), "--uninstall"])
			{ Environment = { ["DISPLAY"] = "", ["WAYLAND_DISPLAY"] = "" } })!;
		await start.WaitForExitAsync();
		Assert.Equal("--headless --quiet -- --uninstall", File.ReadAllText(Path.Combine(Path.GetDirectoryName(flow.Entry)!, "args.txt")).Trim());

		var output = new StringWriter();
		var text = new TextInstall(s.Desktop, output, _ => null);
		var other = new InstallFlow(s.Desktop, source, s.Trusted, Scratch.Platform, "/elsewhere/pellevik-launcher", icons);
		// --no-shortcut reaches the install through Choices, and a path after --install becomes
		// the root.
		Assert.Equal(0, await text.InstallAsync(other, text.Choices(LauncherArgs.Parse(["--install", "--no-shortcut"]), null)));
		Assert.Contains("PelleVik is installed.", output.ToString());
		Assert.False(s.Desktop.Find()!.Shortcut);
		Assert.Equal(Path.Combine(s.Root, "C"), text.Choices(LauncherArgs.Parse(["--install", Path.Combine(s.Root, "C")]), null).Root);

		server.Dispose();
		// Without the server, installing to a new root fails with exit 1 and says why.
		var failing = new InstallFlow(s.Desktop, source, s.Trusted, Scratch.Platform, "/elsewhere/pellevik-launcher", icons);
		Assert.Equal(1, await text.InstallAsync(failing, new InstallChoices(Path.Combine(s.Root, "third"))));
		Assert.Contains("Couldn't reach the update server", output.ToString());
	}
}
