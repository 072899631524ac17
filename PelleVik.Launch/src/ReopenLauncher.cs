namespace PelleVik.Launch;

/// <summary>How to put the launcher back up once the client it fronted exits. Client → launcher.</summary>
/// <remarks>
/// Shape: path and args, recorded by the launcher as it spawns the client. A client the launcher did not
/// start finds no such file.
/// </remarks>
public sealed record ReopenLauncher(int Format, string Program, string[] Args)
{
	public const int CurrentFormat = 1;

	public static string PathIn(string root) => Path.Combine(root, "reopen.json");

	public void Write(string root) => Files.WritePrivate(PathIn(root), System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(this, Files.Json));

	/// <summary>Null when there is nothing usable — no file (a client someone launched themselves is the
	/// normal case, not an error), or one whose launcher binary is gone.</summary>
	public static ReopenLauncher? Find(string root)
	{
		try
		{
			var reopen = System.Text.Json.JsonSerializer.Deserialize<ReopenLauncher>(File.ReadAllBytes(PathIn(root)), Files.Json);
			// A recorded program that no longer exists on disk reads as nothing to reopen, the
			// same as no file.
			if (reopen is { Format: CurrentFormat, Program.Length: > 0 } && File.Exists(reopen.Program))
				return reopen with { Args = reopen.Args ?? [] };
		}
		catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { }
		// Any unreadable, wrong-format or unusable file falls through to null rather than
		// throwing.
		return null;
	}
}
