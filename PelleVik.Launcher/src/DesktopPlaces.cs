namespace PelleVik.Launcher;

/// HOME and the XDG homes as they stand, without reading the environment at
/// all (`From` takes any map), so a caller can hand it a fake HOME. The
/// Desktop directory can also be named by asking the machine: FromEnvironment
/// below does that.
public sealed record DesktopPlaces(string Home, string DataHome, string ConfigHome, string Bin, string Desktop)
{
	/// ~/.local/share/PelleVik — where the launcher looks first.
	public string DefaultRoot => Path.Combine(DataHome, "PelleVik");

	/// ~/.local/share/applications — where our .desktop entry goes.
	public string Applications => Path.Combine(DataHome, "applications");

	/// ~/.local/share/icons/hicolor — where our icons go.
	public string Icons => Path.Combine(DataHome, "icons", "hicolor");

	/// ~/.config/PelleVik/install-folder — the path read back whenever no
	/// root is given.
	public string Locator => Path.Combine(ConfigHome, "PelleVik", "install-folder");

	/// Where the game keeps its own user data.
	public string GameData => Path.Combine(DataHome, "godot", "app_userdata", "PelleVik");

	/// Where the launcher keeps its state — settings and the pilot's log-in
	/// (PelleVik.Launch.LauncherLogin).
	public string LauncherData => Path.Combine(DataHome, "godot", "app_userdata", "PelleVik Launcher");

	public static DesktopPlaces From(Func<string, string?> env, Func<string?>? userDesktop = null)
	{
		// An unset or relative HOME falls back to the platform's user profile folder.
		string home = Value("HOME", env) ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		string? asked = userDesktop?.Invoke();

		return new DesktopPlaces(
			Home: home,
			DataHome: Value("XDG_DATA_HOME", env) ?? Path.Combine(home, ".local", "share"),
			ConfigHome: Value("XDG_CONFIG_HOME", env) ?? Path.Combine(home, ".config"),
			Bin: Value("XDG_BIN_HOME", env) ?? Path.Combine(home, ".local", "bin"),
			// Whatever the machine said (xdg-user-dir in FromEnvironment) comes
			// first, then XDG_DESKTOP_DIR, and failing both the built-in default.
			Desktop: ((asked is { Length: > 0 } && Path.IsPathRooted(asked) ? asked : null)
				?? Value("XDG_DESKTOP_DIR", env)
				?? Path.Combine(home, "Desktop")).TrimEnd('/'));
	}

	/// `From` reading the machine's own environment, once. The user's desktop is
	/// asked of xdg-user-dir rather than read from ~/.config/user-dirs.dirs.
	public static DesktopPlaces FromEnvironment(IDesktopTools tools) => From(
		Environment.GetEnvironmentVariable,
		userDesktop: () => tools.Output("xdg-user-dir", "DESKTOP")?.Trim());

	/// An absolute directory — empty counts as unset — else null.
	private static string? Value(string name, Func<string, string?> env)
	{
		string? value = env(name);
		// Relative values are dropped as if unset, as the XDG rules require, so "share" alone
		// never becomes a path under the working directory.
		return value is { Length: > 0 } && Path.IsPathRooted(value) ? value : null;
	}
}
