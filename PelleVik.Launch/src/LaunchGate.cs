namespace PelleVik.Launch;

/// <summary>The one place that decides what a server claim may sign in as.</summary>
/// <remarks>A build the launcher exported always comes through the launcher: with no ticket, or an
/// expired ticket, the claim is refused — whatever token it claims, and whatever is already on disk.
/// Anything else (a build the launcher did not export, a dev run) is ungated.</remarks>
public sealed record LaunchGate(bool Gated, LauncherLogin? Login, string? Message)
{
	/// <summary>What the pre-UI screen tells someone who started the game itself.</summary>
	public const string FromLauncher = "Start PelleVik from the launcher.";

	/// <param name="exported">The launcher exported this build.</param>
	/// <param name="dev">A development run.</param>
	/// <param name="ticket">The launcher's nonce, off the command line; null when it didn't pass one.</param>
	/// <param name="now">Supplied so the expiry is testable.</param>
	public static LaunchGate Decide(bool exported, bool dev, string? root, string? ticket, DateTimeOffset now)
	{
		// Builds the launcher did not export, and dev runs, skip the ticket and sign-in entirely
		// and carry no message.
		if (!exported || dev) return new LaunchGate(false, null, null);
		// Redeem() spends the ticket on the first claim, pass or fail.
		if (root is null || !LaunchTicket.Redeem(root, ticket, now))
			return new LaunchGate(true, null, FromLauncher);

		// The login is read only after the ticket passes, so a stored sign-in alone never lets a
		// claim through. A valid ticket with no usable login asks the user to sign in from the
		// launcher instead of refusing outright.
		var login = LauncherLogin.Read(root);
		return login is not null
			? new LaunchGate(true, login, null)
			: new LaunchGate(true, null, "Sign in from the launcher, then press Play.");
	}
}
