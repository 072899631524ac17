/*
 * Runs the account flow and the launcher window against a SectorServer on a free local port,
 * covering pilots made, restored and signed out, the messages for refusals, and Play allowed or
 * held; the login kept under the scratch root carries a session between flows.
 */
using PelleVik.Launch;
using PelleVik.Launcher;
using PelleVik.Update;

namespace PelleVik.Tests;

public class AccountTests
{
	static (SectorServer, string) Sector(int protocol = 1, string schema = "1")
	{
		var sector = new SectorServer(protocol, schema);
		var port = Scratch.FreePort();
		sector.Start(port);
		return (sector, $"ws://127.0.0.1:{port}/play");
	}

	static AccountFlow Flow(string root, string server) => new(root, server, new HttpAccounts(new HttpClient(), server));

	[Fact]
	public async Task A_pilot_is_made_logged_in_restored_and_signed_out_on_the_sector()
	{
		using var s = new Scratch();
		var (sector, server) = Sector();
		using var _sector = sector;
		var flow = Flow(s.Root, server);
		await flow.RestoreAsync();
		Assert.Equal(AccountState.SignedOut, flow.Now.State);
		// The name is trimmed before it is sent, so " Vik " becomes the pilot Vik that later logs
		// in.
		await flow.SignInAsync(" Vik ", "secret", register: true);
		Assert.Equal((AccountState.SignedIn, "Vik"), (flow.Now.State, flow.Now.Name));
		await flow.SignInAsync("Vik", "secret", register: false);
		Assert.Equal(AccountState.SignedIn, flow.Now.State);

		var next = Flow(s.Root, server);
		await next.RestoreAsync();
		Assert.Equal((AccountState.SignedIn, "Vik", null), (next.Now.State, next.Now.Name, next.Now.Message));
		await next.SignOutAsync();
		Assert.Null(LauncherLogin.Read(s.Root));
		await next.RestoreAsync();
		Assert.Equal(AccountState.SignedOut, next.Now.State);
		// Registering an existing name again relays the sector's 409 message.
		await next.SignInAsync("Vik", "secret", register: true);
		Assert.Equal("That name is taken.", next.Now.Message);
	}

	[Fact]
	public async Task Refusals_say_why_and_an_unreachable_sector_keeps_the_kept_login()
	{
		using var s = new Scratch();
		var (sector, server) = Sector();
		var flow = Flow(s.Root, server);
		await flow.SignInAsync("Vik", "secret", register: true);
		await flow.SignInAsync("Vik", "wrong", register: false);
		Assert.Equal((AccountState.SignedOut, "Wrong name or password."), (flow.Now.State, flow.Now.Message));
		// An empty password is refused before asking the sector, whose own answer would be "Wrong
		// name or password."
		await flow.SignInAsync("Vik", "", register: false);
		Assert.Equal("Enter your pilot's name and password.", flow.Now.Message);
		var insecure = Flow(s.Root, "ws://sector.example/play");
		await insecure.SignInAsync("Vik", "secret", register: false);
		Assert.Equal("This server isn't secure, so the launcher won't send your password to it.", insecure.Now.Message);

		await flow.SignInAsync("Vik", "secret", register: false);
		// Once the sector is gone, restoring keeps the pilot signed in and the login on disk, with
		// a note that it couldn't check.
		sector.Dispose();
		var restored = Flow(s.Root, server);
		await restored.RestoreAsync();
		Assert.Equal((AccountState.SignedIn, "Vik", "Couldn't reach the sector to check your login."), (restored.Now.State, restored.Now.Name, restored.Now.Message));
		Assert.NotNull(LauncherLogin.Read(s.Root));
	}
}

public class PlayTests
{
	/// <summary>A desktop install, and a game installed under its root by a key of the test's own.</summary>
	static async Task<string> Installed(Scratch s)
	{
		var root = s.Places.DefaultRoot;
		s.Install(root);
		var (server, source, _) = s.Serve();
		server.Publish("live", s.Build("game"), "game.sh", "1.0");
		// Fetches the published build into the game folder under the default root, where the
		// window looks for it.
		using var game = new Installation(LauncherPaths.Under(root).Game, s.Trusted, Scratch.Platform);
		await game.UpdateAsync(source, "live");
		return game.EntryPath!;
	}

	/// <summary>
	/// The update address given is expected to be unreachable, which the first See checks through
	/// "Couldn't check for updates".
	/// </summary>
	static Launcher Window(Scratch s, string server) => new(s, "--", "--updates", "http://127.0.0.1:9/", "--server", server);

	[Fact]
	public async Task A_signed_in_pilot_plays_the_installed_build_with_a_ticket_the_game_accepts()
	{
		using var s = new Scratch();
		var entry = await Installed(s);
		var port = Scratch.FreePort();
		using var sector = new SectorServer();
		sector.Start(port);
		using var launcher = Window(s, $"ws://127.0.0.1:{port}/play");
		launcher.See("Status: Couldn't check for updates. You can still play this version.", "Build: 1.0", "Play: [Play] (disabled)", "Sector: Sector online · 0 pilots");
		launcher.Send("type Name Vik");
		launcher.Send("type Password secret");
		// Create switches the sign-in button to making a pilot, as the [Make pilot] label shows.
		launcher.Send("press Create");
		launcher.See("SignIn: [Make pilot]");
		launcher.Send("press SignIn");
		launcher.See("Pilot: Vik", "Play: [Play]");
		launcher.Send("press SignOut");
		launcher.See("AccountStatus: Signed out.", "Play: [Play] (disabled)");
		// Pressing Create again turns that off, so submitting the password logs Vik in rather than
		// registering the name a second time, which the sector would refuse.
		launcher.Send("press Create");
		launcher.Send("type Password secret");
		launcher.Send("submit Password");
		launcher.See("Pilot: Vik", "Play: [Play]");
		launcher.Send("press Play");
		Assert.Equal(0, launcher.Exit());

		var args = Path.Combine(Path.GetDirectoryName(entry)!, "args.txt");
		// The game may write its arguments file after the launcher exits, so it is waited for, up
		// to 200 tries 50 ms apart.
		for (var i = 0; i < 200 && !File.Exists(args); i++) Thread.Sleep(50);
		var given = File.ReadAllText(args).Split(' ', StringSplitOptions.TrimEntries);
		var root = s.Places.DefaultRoot;
		// The game gets the launcher's root and a ticket, which LaunchGate accepts for Vik with
		// that root.
		Assert.Equal(["--", "--launcher", root, "--ticket"], given[..4]);
		Assert.Equal("Vik", LaunchGate.Decide(true, false, given[2], given[4], DateTimeOffset.UtcNow).Login?.Name);
		Assert.Contains("--server", ReopenLauncher.Find(root)!.Args);
	}

	[Fact]
	public async Task Play_is_held_while_the_sector_runs_another_protocol_than_this_build()
	{
		using var s = new Scratch();
		var entry = await Installed(s);
		// The installed build declares protocol 1 while the sector runs 2 with the same schema, so
		// signing in leads to the hold.
		new GameWire(1, entry, 1, "a").Write(s.Places.DefaultRoot);
		var port = Scratch.FreePort();
		using var sector = new SectorServer(2, "a");
		sector.Start(port);
		using var launcher = Window(s, $"ws://127.0.0.1:{port}/play");
		launcher.See("Sector: Sector online · 0 pilots");
		launcher.Send("type Name Vik");
		launcher.Send("type Password secret");
		launcher.Send("press Create");
		launcher.Send("press SignIn");
		launcher.See("Pilot: Vik", $"Status: {PlayHold.Held}", "Retry: [Check again]", "Play: [Play] (disabled)");
		Assert.Equal(0, launcher.Exit());
	}
}
