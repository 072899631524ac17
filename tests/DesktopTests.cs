/*
 * Checks on scratch folders that a desktop install writes and removes only its own files, that a
 * terminal uninstall keeps game data unless told otherwise, and that launch tickets and the reopen
 * record behave as the game and launcher rely on.
 */
using PelleVik.Launch;
using PelleVik.Launcher;

namespace PelleVik.Tests;

public class DesktopInstallTests
{
	static readonly Dictionary<int, byte[]> Icons = new() { [16] = [1], [48] = [2] };

	[Fact]
	public void Apply_writes_each_file_once_Find_follows_the_locator_and_Uninstall_takes_only_its_own()
	{
		using var s = new Scratch();
		var desktop = s.Desktop;
		var root = Path.Combine(s.Root, "Games", "PelleVik");
		Directory.CreateDirectory(s.Places.Bin);
		// A command file already in the bin folder is not the install's own: it is left out of
		// record.Files below and must survive Uninstall.
		File.WriteAllText(desktop.Command, "someone else's");

		var record = desktop.Apply(new InstallChoices(root), "pellevik-launcher", Icons);
		Assert.Equal([DesktopInstall.Starter(root), desktop.Icon(16), desktop.Icon(48), desktop.MenuEntry, desktop.Shortcut, s.Places.Locator], record.Files);
		Assert.Contains("Exec=" + DesktopInstall.ExecQuote(DesktopInstall.Starter(root)), File.ReadAllText(desktop.MenuEntry));
		Assert.True(File.GetUnixFileMode(DesktopInstall.Starter(root)).HasFlag(UnixFileMode.UserExecute));
		Assert.Equal(root, desktop.Find()!.Root);

		var past = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		// Backdating every written file shows whether the second Apply with the same record
		// rewrites any of them; it must not.
		foreach (var file in record.Files.Append(InstallRecord.PathIn(root))) File.SetLastWriteTimeUtc(file, past);
		desktop.Apply(new InstallChoices(root), "pellevik-launcher", Icons, record);
		Assert.All(record.Files.Append(InstallRecord.PathIn(root)), file => Assert.Equal(past, File.GetLastWriteTimeUtc(file)));

		// Dropping the shortcut from the choices deletes the shortcut file and gives a smaller
		// record to hand to Uninstall.
		var smaller = desktop.Apply(new InstallChoices(root, Shortcut: false), "pellevik-launcher", Icons, record);
		Assert.False(File.Exists(desktop.Shortcut));
		// Files the user added under the root must outlive Uninstall.
		File.WriteAllText(Path.Combine(root, "notes.txt"), "mine");
		desktop.Uninstall(smaller, removeData: false);
		Assert.All(smaller.Files, file => Assert.False(File.Exists(file)));
		Assert.False(Directory.Exists(Path.Combine(root, "launcher")));
		Assert.Equal("someone else's", File.ReadAllText(desktop.Command));
		Assert.True(File.Exists(Path.Combine(root, "notes.txt")));
		Assert.Null(desktop.Find());
	}
}

public class TextUninstallTests
{
	[Fact]
	public void Uninstall_at_a_terminal_asks_twice_and_counts_no_answer_as_no()
	{
		using var s = new Scratch();
		var desktop = s.Desktop;
		var root = s.Places.DefaultRoot;
		void Install()
		{
			s.Install(root);
			Directory.CreateDirectory(Path.Combine(root, "game"));
			File.WriteAllText(Path.Combine(root, "game", "pack"), "game");
		}
		int Uninstall(string[] args, params bool?[] answers)
		{
			// Each question takes the next answer; an extra question would empty the queue and
			// throw, so the --yes runs prove nothing is asked.
			var asked = new Queue<bool?>(answers);
			return new TextInstall(desktop, new StringWriter(), _ => asked.Dequeue()).Uninstall(LauncherArgs.Parse(args));
		}

		Install();
		// A null answer to the first question counts as no: exit code 1, and the install stays
		// findable.
		Assert.Equal(1, Uninstall(["--uninstall"], [null]));
		Assert.NotNull(desktop.Find());
		// Yes and then no uninstalls the launcher but keeps the game's files under the root.
		Assert.Equal(0, Uninstall(["--uninstall"], true, false));
		Assert.Null(desktop.Find());
		Assert.True(File.Exists(Path.Combine(root, "game", "pack")));

		Install();
		Assert.Equal(0, Uninstall(["--uninstall", "--yes"]));
		Assert.True(File.Exists(Path.Combine(root, "game", "pack")));
		Install();
		Assert.Equal(0, Uninstall(["--uninstall"], true, true));
		Assert.False(Directory.Exists(root));
		Assert.Equal(1, Uninstall(["--uninstall", "--yes"]));
	}
}

public class LaunchContractTests
{
	[Fact]
	public void A_ticket_lets_the_game_in_once_within_its_minute_and_reads_the_login()
	{
		using var s = new Scratch();
		var now = DateTimeOffset.UtcNow;
		var ticket = LaunchTicket.Issue(s.Root, now);
		// Sixty seconds after issue the ticket still passes, but with no login written yet the
		// game is told to sign in; that use spends the ticket, so presenting it again at issue
		// time is refused.
		Assert.Equal("Sign in from the launcher, then press Play.", LaunchGate.Decide(true, false, s.Root, ticket, now.AddSeconds(60)).Message);
		Assert.Equal(LaunchGate.FromLauncher, LaunchGate.Decide(true, false, s.Root, ticket, now).Message);

		new LauncherLogin(1, "wss://sector", "Vik", new string('t', 16)).Write(s.Root);
		var gate = LaunchGate.Decide(true, false, s.Root, LaunchTicket.Issue(s.Root, now), now);
		Assert.Equal((true, "Vik", null), (gate.Gated, gate.Login?.Name, gate.Message));
		// One second past the minute, a fresh ticket is refused.
		Assert.Equal(LaunchGate.FromLauncher, LaunchGate.Decide(true, false, s.Root, LaunchTicket.Issue(s.Root, now), now.AddSeconds(61)).Message);
		Assert.Equal(LaunchGate.FromLauncher, LaunchGate.Decide(true, false, s.Root, null, now).Message);
		Assert.False(LaunchGate.Decide(false, false, s.Root, null, now).Gated);
	}

	[Fact]
	public void The_reopen_record_names_the_launcher_while_it_is_there()
	{
		using var s = new Scratch();
		var program = Path.Combine(s.Root, "pellevik-launcher");
		File.WriteAllText(program, "");
		new ReopenLauncher(1, program, ["--channel", "staging"]).Write(s.Root);
		Assert.Equal(["--channel", "staging"], ReopenLauncher.Find(s.Root)!.Args);
		File.Delete(program);
		Assert.Null(ReopenLauncher.Find(s.Root));
	}
}
