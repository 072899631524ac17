using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using PelleVik.Launch;

namespace PelleVik.Launcher;

/// What a sector's account endpoint answered: the pilot's name and a session
/// token when it accepted them, otherwise a message to show the pilot.
public sealed record AccountAnswer(
	/// Set when the sector knows the pilot; null otherwise.
	string? Name = null,
	/// Null when the pilot isn't logged in.
	string? Token = null,
	/// What to tell the pilot.
	string? Error = null,
	/// The sector wasn't reachable, so nothing was judged.
	bool Unreachable = false);

/// Talks to a sector's own account endpoints.
public sealed class HttpAccounts(HttpClient http, string server) : IAccounts
{
	/// <summary>
	/// Built once from the game link, so every request below resolves against the same scheme, host
	/// and port.
	/// </summary>
	private readonly Uri root = Root(server);

	/// The sector's plain HTTP root, from its game link — `wss://host/…` and
	/// `ws://host/…` become `https://` and `http://`.
	public static Uri Root(string server)
	{
		var uri = new Uri(server);
		string origin = uri.Scheme switch
		{
			"wss" => "https",
			"ws" => "http",
			_ => uri.Scheme
		};
		return new UriBuilder(origin, uri.Host, uri.Port, "/").Uri;
	}

	public Task<AccountAnswer> RegisterAsync(string name, string password, CancellationToken cancel)
		=> Post("register", new { name, password }, cancel);

	public Task<AccountAnswer> LogInAsync(string name, string password, CancellationToken cancel)
		=> Post("login", new { name, password }, cancel);

	public Task<AccountAnswer> SessionAsync(string token, CancellationToken cancel)
		=> Post("session", new { token }, cancel);

	/// Forget a pilot on the sector, too. Best-effort: a sector that can't be
	/// reached never blocks the sign-out.
	public async Task SignOutAsync(string token, CancellationToken cancel)
	{
		try
		{
			// The token goes as plain text, not JSON; the reply is disposed unread, because any
			// answer counts as done.
			using var response = await http.PostAsync(new Uri(root, "signout"), new StringContent(token), cancel);
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
		{
			// Too late or too far — the pilot is signed out locally either way.
		}
	}

	private async Task<AccountAnswer> Post(string path, object body, CancellationToken cancel)
	{
		try
		{
			using HttpResponseMessage response = await http.PostAsJsonAsync(new Uri(root, path), body, cancel);
			// Only a JSON reply is parsed; an HTML error page or empty body leaves the answer null
			// and falls through to the generic message.
			Answer? answer = response.Content.Headers.ContentType?.MediaType == "application/json"
				? await response.Content.ReadFromJsonAsync<Answer>(cancel)
				: null;

			// Success needs all three: a 200, a name and a token. A 200 missing either is treated
			// like a refusal.
			if (response.StatusCode == HttpStatusCode.OK && answer?.Name is { } name && answer.Token is { } token)
				return new AccountAnswer(name, token);

			return new AccountAnswer(Error: answer?.Error
				?? "The sector didn't answer as expected. Try again in a moment.");
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
		{
			// A malformed JSON body lands here too, so it is reported as unreachable rather than
			// as a refusal.
			return new AccountAnswer(Error: "Can’t reach the sector. Check your connection and try again.",
				Unreachable: true);
		}
	}

	private sealed record Answer(string? Name, string? Token, string? Error);
}

/// What the block shows — its own record so the window reads it off without
/// knowing how the pilot is being asked.
public sealed record AccountView(AccountState State, string? Name = null, string? Message = null);

/// The launcher's account block as a little machine: a kept login restored on
/// open, then log in, make one, or sign out, with the current state always
/// readable in <see cref="Now"/>. Talking to the sector itself stays in the
/// <see cref="IAccounts"/> given; this is only the loop around it.
public sealed class AccountFlow
{
	private readonly string root;
	private readonly string server;
	private readonly IAccounts accounts;
	private readonly bool dev;

	public AccountFlow(string root, string server, IAccounts accounts, bool dev = false)
	{
		this.root = root;
		this.server = server;
		this.accounts = accounts;
		this.dev = dev;
		Now = new AccountView(AccountState.Checking);
	}

	/// What the block is showing right now.
	public AccountView Now { get; private set; }

	/// Whether a connection like this one is safe enough to send the pilot's
	/// password down: wss, https or loopback — or anything at all in dev.
	public static bool Secure(string server, bool dev)
	{
		if (dev) return true;

		var uri = new Uri(server);
		// Plain ws or http is allowed only to loopback, where the password never leaves the
		// machine.
		return uri.Scheme is "wss" or "https" || uri.IsLoopback;
	}

	public async Task RestoreAsync(CancellationToken cancel = default)
	{
		LauncherLogin? kept = LauncherLogin.Read(root);

		// A login kept for a different sector is ignored but not deleted, so switching back finds
		// it again.
		if (kept is null || kept.Server != server)
		{
			// Signed off, or kept on a sector other than the one being launched
			// — no question is put to the sector about it.
			Now = new AccountView(AccountState.SignedOut);
			return;
		}

		AccountAnswer answer = await accounts.SessionAsync(kept.Token, cancel);

		// Only a sector that answered and refused forgets the kept file; an unreachable one keeps
		// the pilot signed in under the kept name.
		Now = answer switch
		{
			// No network — the kept login stands on its own say-so.
			{ Unreachable: true } => new AccountView(AccountState.SignedIn, kept.Name,
				"Couldn't reach the sector to check your login."),

			{ Name: { } name } => new AccountView(AccountState.SignedIn, name),

			_ => Refuse(answer.Error ?? "Your login has expired. Log in again.")
		};

		AccountView Refuse(string why)
		{
			LauncherLogin.Forget(root);
			return new AccountView(AccountState.SignedOut, Message: why);
		}
	}

	/// Log in with the sector's own answer — or make a new pilot there when
	/// <paramref name="register"/> is set.
	public async Task SignInAsync(string name, string password, bool register,
		CancellationToken cancel = default)
	{
		// The name is checked and sent trimmed; the password is sent as typed, so spaces in it
		// count.
		if (name.Trim().Length == 0 || password.Length == 0)
		{
			Now = new AccountView(AccountState.SignedOut,
				Message: "Enter your pilot's name and password.");
			return;
		}

		// Checked before Busy is shown and before any request, so an insecure link never receives
		// the password.
		if (!Secure(server, dev))
		{
			Now = new AccountView(AccountState.SignedOut,
				Message: "This server isn't secure, so the launcher won't send your password to it.");
			return;
		}

		Now = new AccountView(AccountState.Busy,
			Message: register ? "Making your pilot…" : "Logging in…");

		AccountAnswer answer = register
			? await accounts.RegisterAsync(name.Trim(), password, cancel)
			: await accounts.LogInAsync(name.Trim(), password, cancel);

		if (answer is { Name: { } who, Token: { } token })
		{
			// The file is written only when both name and token came back, and with the name the
			// sector gave, not the one typed.
			new LauncherLogin(LauncherLogin.CurrentFormat, server, who, token).Write(root);
			Now = new AccountView(AccountState.SignedIn, who);
		}
		else
		{
			Now = new AccountView(AccountState.SignedOut, Message: answer.Error);
		}
	}

	/// Forget both sides — the file, and the one on the sector, so a stolen
	/// token can be taken back.
	public async Task SignOutAsync(CancellationToken cancel = default)
	{
		LauncherLogin? kept = LauncherLogin.Read(root);
		// The sector is told first while the token is still on disk; its failure never stops the
		// local forget below.
		if (kept is not null) await accounts.SignOutAsync(kept.Token, cancel);

		LauncherLogin.Forget(root);
		Now = new AccountView(AccountState.SignedOut, Message: "Signed out.");
	}
}
