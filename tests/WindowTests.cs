/*
 * Runs the launcher as a process and drives it through its terminal mode and a scripted window.
 * Tests send commands such as "press" and "hover" and wait for labelled lines with See. They cover
 * usage output, uninstalling at a terminal and through dialogs, the test-builds toggle, handing
 * over to a newer installed launcher, and refusing a setup build signed by an unknown key.
 */
using PelleVik.Launch;
using PelleVik.Launcher;
using PelleVik.Update;

namespace PelleVik.Tests;

public class TerminalTests
{
	[Fact]
	public void With_no_command_the_terminal_is_told_what_the_launcher_can_do()
	{
		using var s = new Scratch();
		using var launcher = new Launcher(s, "--headless", "--");
		// With no command given, it exits with code 2 after printing usage text.
		Assert.Equal(2, launcher.Exit());
		Assert.Contains("pellevik --uninstall   remove it", launcher.Output);
	}

	[Fact]
	public async Task Uninstall_at_a_terminal_asks_on_standard_input()
	{
		using var s = new Scratch();
		s.Install(s.Places.DefaultRoot);
		// A second install, in a folder of its own with the host as its launcher build, removed
		// through its own start script.
		var other = Path.Combine(s.Root, "B");
		s.Install(other);
		var (server, source, _) = s.Serve();
		// The host's own launcher folder is published on the "launcher" channel and installed
		// under the second root, so that root's start script has a launcher to run.
		server.Publish("launcher", Launcher.Folder, "pellevik-launcher", "1");
		using (var installed = new Installation(LauncherPaths.Under(other).Launcher, s.Trusted, Scratch.Platform))
			await installed.UpdateAsync(source, "launcher");
		using (var own = new Launcher(DesktopInstall.Starter(other), s, "--uninstall", "--yes", "--text"))
		{
			Assert.Equal(0, own.Exit());
			// With --yes and --text, no question is asked; the game folder is kept, and only that
			// root's desktop entry is removed while the default one stays.
			Assert.Contains($"still in {other}.", own.Output);
		}
		Assert.Null(s.Desktop.Find(other));
		Assert.NotNull(s.Desktop.Find());

		using var launcher = new Launcher(s, "--headless", "--", "--uninstall");
		// The first answer confirms removing the launcher, and the second confirms also removing
		// the game.
		launcher.Send("y");
		launcher.Send("yes");
		Assert.Equal(0, launcher.Exit());
		Assert.Contains("Remove the PelleVik launcher", launcher.Output);
		Assert.Contains("Also remove the game", launcher.Output);
		Assert.Contains("PelleVik, the game and your pilot data were removed.", launcher.Output);
		Assert.Null(s.Desktop.Find());
	}
}

public class WindowTests
{
	/// <summary>
	/// Both the update source and the game server point at loopback port 9. The tests below expect
	/// downloads from it to fail.
	/// </summary>
	static string[] Offline(params string[] args) => ["--", "--updates", "http://127.0.0.1:9/", "--server", "ws://127.0.0.1:9/play", .. args];

	[Fact]
	public void A_first_run_offers_setup_and_Not_now_goes_on_to_a_window_that_fails_with_Try_again()
	{
		using var s = new Scratch();
		using var launcher = new Launcher(s, Offline());
		launcher.See("Setup/Heading: Install", "Setup/Secondary: [Not now]");
		launcher.Send("hover Shortcut");
		launcher.See("Tooltip: Add a desktop shortcut — Start PelleVik from an icon on your desktop.");
		// Not now skips setup; the main window's download then fails, leaving Play disabled and
		// offering Try again.
		launcher.Send("press Secondary");
		launcher.See("Status: Couldn't download PelleVik. Check your connection and try again.", "Retry: [Try again]", "Play: [Play] (disabled)", "Sector: Sector offline");
		Assert.Equal(0, launcher.Exit());
	}

	[Fact]
	public void The_test_builds_box_keeps_the_choice_and_starts_the_launcher_again_on_staging()
	{
		using var s = new Scratch();
		s.Install(s.Places.DefaultRoot);
		using var launcher = new Launcher(s, Offline());
		launcher.See("TestBuilds: [ ] Test builds", "Retry: [Try again]");
		launcher.Send("press TestBuilds");
		launcher.See("TestBuilds: [x] Test builds", "Sector: Test sector offline");
		// Ticking the box is saved under the install root and the running launcher exits.
		Assert.True(TestBuilds.Chosen(s.Places.DefaultRoot));
		Assert.True(launcher.HasExited);
		launcher.Exit();
	}

	[Fact]
	public async Task A_newer_installed_launcher_takes_over_once_it_confirms_and_is_rolled_back_when_it_exits()
	{
		using var s = new Scratch();
		s.Install(s.Places.DefaultRoot);
		var folder = LauncherPaths.Under(s.Places.DefaultRoot).Launcher;
		var (server, source, _) = s.Serve();
		async Task Install(string build, string script)
		{
			// Each build is a one-line shell script published on the "launcher" channel and then
			// installed into the default root's launcher folder.
			var entry = Path.Combine(s.Root, "src", "launcher-" + build, "pellevik-launcher");
			Directory.CreateDirectory(Path.GetDirectoryName(entry)!);
			File.WriteAllText(entry, "#!/bin/sh\n" + script + "\n");
			// These Unix mode bits give the owner read, write and execute and everyone else read
			// and execute, so the script can run.
			File.SetUnixFileMode(entry, (UnixFileMode)0b111_101_101);
			server.Publish("launcher", Path.GetDirectoryName(entry)!, "pellevik-launcher", build);
			using var launcher = new Installation(folder, s.Trusted, Scratch.Platform);
			await launcher.UpdateAsync(source, "launcher");
		}
		string Current() { using var launcher = Installation.ReadOnly(folder, s.Trusted, Scratch.Platform); return launcher.Current!.Build; }

		await Install("1", "exit 0");
		await Install("2", "exit 0");
		using (var silent = new Launcher(s, Offline()))
		{
			silent.See("Status: Couldn't download PelleVik. Check your connection and try again.");
			// Builds 1 and 2 exit at once without writing the handoff file, and after the run the
			// current build is 1 again.
			Assert.Equal("1", Current());
			silent.Exit();
		}
		// Build 3 writes its process id to handoff.txt two folders above its own, then stays alive
		// a second; after that the host exits and build 3 stays current.
		await Install("3", "echo $$ > \"$(dirname \"$0\")/../../handoff.txt\"; sleep 1");
		using var confirmed = new Launcher(s, Offline());
		// The wait gives up after thirty seconds, and the launcher's output is used as the failure
		// message.
		Assert.True(SpinWait.SpinUntil(() => confirmed.HasExited, 30_000), confirmed.Output);
		Assert.Equal(0, confirmed.Exit());
		Assert.Equal("3", Current());
	}

	[Fact]
	public void The_uninstall_dialog_removes_the_launcher_then_asks_about_the_game()
	{
		using var s = new Scratch();
		var root = s.Places.DefaultRoot;
		s.Install(root);
		Directory.CreateDirectory(Path.Combine(root, "game"));
		File.WriteAllText(Path.Combine(root, "game", "pack"), "game");
		using var launcher = new Launcher(s, Offline("--uninstall"));
		launcher.See("Setup/Primary: [Uninstall]", "Setup/Secondary: [Cancel]");
		launcher.Send("press Primary");
		launcher.See("Setup/Primary: [Keep them]", "Setup/Secondary: [Remove them]");
		launcher.Send("press Primary");
		// Keep them removes only the launcher; the note names the data folder, and the game file
		// must still exist.
		launcher.See("Setup/RemovedNote: The launcher was removed. The game and your pilot data are still in ~/.local/share/PelleVik.");
		launcher.Send("press Primary");
		Assert.Equal(0, launcher.Exit());
		Assert.Null(s.Desktop.Find());
		Assert.True(File.Exists(Path.Combine(root, "game", "pack")));
	}

	[Fact]
	public void The_setup_dialog_installs_up_to_the_release_key_and_offers_Try_again()
	{
		using var s = new Scratch();
		var (server, _, uri) = s.Serve();
		server.Publish("launcher", s.Build("launcher"), "game.sh", "7");
		using var launcher = new Launcher(s, "--", "--updates", uri.ToString(), "--server", "ws://127.0.0.1:9/play", "--install");
		launcher.See("Setup/Primary: [Install]");
		launcher.Send("press Primary");
		// The build is signed with the test key, which this launcher doesn't accept, so setup
		// stops with the key's id shown and adds no desktop entry.
		launcher.See("Setup/Primary: [Try again]", $"Setup/Status: Signed by an unknown key ({s.Key.Id}).");
		Assert.Null(s.Desktop.Find());
		Assert.Equal(0, launcher.Exit());
	}
}
