namespace PelleVik.Update;

/// <summary>
/// Passing the launcher on to a newer installed copy: the old copy starts it and waits, the new
/// one confirms by writing its pid into the launcher folder.
/// </summary>
public static class Handoff
{
	private static string PathIn(string launcherFolder) => Path.Combine(launcherFolder, "handoff.txt");

	/// <summary>
	/// The installed launcher's entry when it is another copy than this one and verifies; null
	/// for a copy that was itself handed off to.
	/// </summary>
	public static string? Target(string launcherFolder, string self, IReadOnlyList<string> given,
		IReadOnlyList<TrustedKey> trusted, string platform)
	{
		if (given.Contains("--handed-off")) return null;
		using var installed = Installation.ReadOnly(launcherFolder, trusted, platform);
		var entry = installed.EntryPath;
		// Verify checks every listed file, the entry among them.
		return entry is not null && Path.GetFullPath(entry) != Path.GetFullPath(self)
			&& installed.Verify().Count == 0 ? entry : null;
	}

	public static void Clear(string launcherFolder) => File.Delete(PathIn(launcherFolder));

	public static void Confirm(string launcherFolder, int pid)
	{
		Directory.CreateDirectory(launcherFolder);
		File.WriteAllText(PathIn(launcherFolder) + ".new", pid.ToString());
		File.Move(PathIn(launcherFolder) + ".new", PathIn(launcherFolder), overwrite: true);
	}

	public static bool Confirmed(string launcherFolder, int pid)
	{
		try { return File.ReadAllText(PathIn(launcherFolder)).Trim() == pid.ToString(); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
	}
}
