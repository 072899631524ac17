using System.Diagnostics;

namespace PelleVik.Tests;

/// <summary>The launcher started as a user starts it, through stubs/LauncherHost, with the scratch's HOME.</summary>
sealed class Launcher : IDisposable
{
	static readonly string Host = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "LauncherHost", "bin",
		new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0", "pellevik-launcher"));

	readonly Process process;
	readonly List<string> lines = [];

	/// <summary>The folder the host runs from.</summary>
	public static string Folder => Path.GetDirectoryName(Host)!;

	public Launcher(Scratch scratch, params string[] args) : this(Host, scratch, args) { }

	public Launcher(string program, Scratch scratch, params string[] args)
	{
		var info = new ProcessStartInfo(program, args) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
		info.Environment["HOME"] = scratch.Home;
		foreach (var name in new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "XDG_BIN_HOME", "XDG_DESKTOP_DIR" }) info.Environment.Remove(name);
		process = Process.Start(info)!;
		process.OutputDataReceived += (_, e) => { lock (lines) if (e.Data is { } line) lines.Add(line); };
		process.ErrorDataReceived += (_, e) => { lock (lines) if (e.Data is { } line) lines.Add("stderr: " + line); };
		process.BeginOutputReadLine();
		process.BeginErrorReadLine();
	}

	public bool HasExited => process.HasExited;

	public string Output { get { lock (lines) return string.Join("\n", lines); } }

	/// <summary>The window as it now stands: the lines printed since the last screen began.</summary>
	public string[] Screen { get { lock (lines) return [.. lines.Skip(lines.LastIndexOf("---") + 1)]; } }

	public void Send(string line) => process.StandardInput.WriteLine(line);

	/// <summary>Waits until the window shows these lines.</summary>
	public void See(params string[] shown)
	{
		for (var waited = Stopwatch.StartNew(); waited.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(20))
			if (shown.All(Screen.Contains)) return;
		Assert.Fail($"Never saw {string.Join(" | ", shown)} in:\n{Output}");
	}

	/// <summary>Closes the window (the end of its input) and waits for the exit code.</summary>
	public int Exit()
	{
		process.StandardInput.Close();
		Assert.True(process.WaitForExit(30_000), Output);
		process.WaitForExit();
		return process.ExitCode;
	}

	public void Dispose()
	{
		if (!process.HasExited) process.Kill(entireProcessTree: true);
	}
}
