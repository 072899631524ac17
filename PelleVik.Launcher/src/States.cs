namespace PelleVik.Launcher;

/// <summary>Where the account block is.</summary>
public enum AccountState { Checking, SignedOut, Busy, SignedIn }

/// <summary>Where an install is: the launcher step, then the desktop steps.</summary>
public enum InstallState { Copying, Adding, Done, Failed }

/// <summary>Where the launcher's update is.</summary>
public enum LauncherState { Checking, Downloading, Ready, Offline, Failed, HandOff }

/// <summary>A sector's account endpoints, as <see cref="AccountFlow"/> asks them.</summary>
public interface IAccounts
{
	Task<AccountAnswer> RegisterAsync(string name, string password, CancellationToken cancel);
	Task<AccountAnswer> LogInAsync(string name, string password, CancellationToken cancel);
	Task<AccountAnswer> SessionAsync(string token, CancellationToken cancel);
	Task SignOutAsync(string token, CancellationToken cancel);
}

/// <summary>The programs of the desktop that an install runs.</summary>
public interface IDesktopTools
{
	bool Run(string program, params string[] args);
	string? Output(string program, params string[] args);
	void RemoveAfterExit(int pid, string folder, params string[] thenIfEmpty);
}
