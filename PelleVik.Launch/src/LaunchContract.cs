using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace PelleVik.Launch;

/// <summary>File helpers for the launcher's shared root.</summary>
internal static class Files
{
	/// <summary>
	/// Web defaults give camelCase names and case-insensitive reading, so the records round-trip
	/// under the same options.
	/// </summary>
	public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

	/// <summary>Private file: owner-only where the file system has that notion, and written through a
	/// temp file + flush + rename so a crash can't leave a half-written token behind.</summary>
	public static void WritePrivate(string path, byte[] bytes)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		var temp = path + ".new";
		// On Unix the temp file is created read/write for its owner only; on Windows no mode is
		// passed.
		var mode = OperatingSystem.IsWindows() ? (UnixFileMode?)null : UnixFileMode.UserRead | UnixFileMode.UserWrite;
		using (var stream = new FileStream(temp, new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, Share = FileShare.None, UnixCreateMode = mode }))
		{
			stream.Write(bytes);
			// Flushing to disk before the rename means the final name only ever points at complete
			// bytes.
			stream.Flush(flushToDisk: true);
		}
		// Replacing by rename swaps the whole file at once, so readers see either the old content
		// or the new, never a mix.
		File.Move(temp, path, overwrite: true);
	}

	public static void Delete(string path)
	{
		// Delete is best effort: a locked or forbidden file is left in place without an exception.
		try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
	}
}

/// <summary>The launcher's sign-in for one session, read through <see cref="LaunchGate"/>.</summary>
/// <remarks>Written by the launcher before it spawns the client; removed again with <see cref="Forget"/>.
/// A missing or unreadable file reads as null, which the gate turns into a request to sign in from the launcher.</remarks>
public sealed record LauncherLogin(int Format, string Server, string Name, string Token)
{
	public const int CurrentFormat = 1;

	public static string PathIn(string root) => Path.Combine(root, "login.json");

	public static LauncherLogin? Read(string root)
	{
		try
		{
			var login = JsonSerializer.Deserialize<LauncherLogin>(File.ReadAllBytes(PathIn(root)), Files.Json);
			// A login that claims a future format we can't read, or stored no token, is no good.
			return login is { Format: CurrentFormat, Server.Length: > 0, Name.Length: > 0, Token.Length: >= 16 }
				? login : null;
		}
		catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or JsonException) { return null; }
	}

	public void Write(string root) => Files.WritePrivate(PathIn(root), JsonSerializer.SerializeToUtf8Bytes(this, Files.Json));

	public static void Forget(string root) => Files.Delete(PathIn(root));
}

/// <summary>
/// One launch's claim ticket. Minted by the launcher, written under the shared root and passed along,
/// so the client can tell that it was started by the launcher.
/// </summary>
/// <remarks>
/// One per launch, and spent on the first claim that presents it, whichever way that claim went.
/// </remarks>
public static class LaunchTicket
{
	/// <summary>How long an issued ticket stays redeemable.</summary>
	public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(60);

	public static string PathIn(string root) => Path.Combine(root, "ticket.json");

	/// <summary>Mints a ticket and writes it for the next bridge to find. Returns the nonce to pass along.</summary>
	public static string Issue(string root, DateTimeOffset now)
	{
		// 16 random bytes give 32 lower-case hex characters, the exact length Redeem demands.
		var nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
		// Expires is stored as absolute Unix milliseconds: issued at 1,000,000 ms, it reads
		// 1,060,000.
		Files.WritePrivate(PathIn(root), JsonSerializer.SerializeToUtf8Bytes(new Ticket(1, nonce, (now + Lifetime).ToUnixTimeMilliseconds()), Files.Json));
		return nonce;
	}

	/// <summary>
	/// Spends the ticket on an incoming claim, win or lose: the ticket file is removed whatever the outcome.
	/// </summary>
	public static bool Redeem(string root, string? nonce, DateTimeOffset now)
	{
		Ticket? ticket;
		// The finally deletes the file on every path, including read failures, so a ticket can be
		// presented once at most; a second claim finds no file and gets false.
		try { ticket = JsonSerializer.Deserialize<Ticket>(File.ReadAllBytes(PathIn(root)), Files.Json); }
		catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or JsonException) { return false; }
		finally { Files.Delete(PathIn(root)); }
		// Expiry is inclusive: a claim at exactly Expires milliseconds still passes. A nonce must
		// be 32 characters, the hex form of 16 random bytes, so null or short values fail before
		// any comparison.
		return ticket is { Format: 1 } && nonce is { Length: 32 } && ticket.Nonce == nonce && !(now.ToUnixTimeMilliseconds() > ticket.Expires);
	}

	/// <param name="Nonce">32 lower-case hex (16 bytes).</param>
	/// <param name="Expires">Unix millis.</param>
	private sealed record Ticket(int Format, string Nonce, long Expires);
}

/// <summary>What the launcher records about the game build it exported: its entry, protocol and schema.</summary>
public sealed record GameWire(int Format, string Entry, int Protocol, string Schema)
{
	public const int CurrentFormat = 1;

	public static string PathIn(string root) => Path.Combine(root, "wire.json");

	public static GameWire? Read(string root)
	{
		try
		{
			var wire = JsonSerializer.Deserialize<GameWire>(File.ReadAllBytes(PathIn(root)), Files.Json);
			// Protocol is not checked here; only format, entry and schema must be present.
			return wire is { Format: CurrentFormat, Entry.Length: > 0, Schema.Length: > 0 } ? wire : null;
		}
		catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or JsonException) { return null; }
	}

	public void Write(string root) => Files.WritePrivate(PathIn(root), JsonSerializer.SerializeToUtf8Bytes(this, Files.Json));
}
