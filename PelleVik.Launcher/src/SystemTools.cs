using System.ComponentModel;
using System.Diagnostics;

namespace PelleVik.Launcher;

/// Talks to the machine by running programs off the PATH. Run and Output start
/// them directly, never through a shell, and stdin is closed, so no program
/// waits for an answer it won't be given.
public sealed class SystemTools : IDesktopTools
{
	/// <summary>
	/// $1 is the pid to wait on, $2 the folder to remove, and the rest are parents removed in order
	/// while empty.
	/// </summary>
	private const string RemoveAfterExitScript =
		"exec </dev/null >/dev/null 2>&1\n" +
		"trap '' HUP INT\n" +
		"while kill -0 \"$1\"; do sleep 0.2; done\n" +
		"rm -rf -- \"$2\"\n" +
		"shift 2\n" +
		"for dir; do rmdir -- \"$dir\" || break; done";

	/// <summary>
	/// True whenever the program ran, found and exited with status 0 within the time limit; its
	/// output is discarded.
	/// </summary>
	public bool Run(string program, params string[] args) => Start(program, args) is not null;

	public string? Output(string program, params string[] args) => Start(program, args);

	public void RemoveAfterExit(int pid, string folder, params string[] thenIfEmpty)
	{
		// The shell waits for this process to exit, then removes the folder; it
		// ignores hang-ups, and its stdin, stdout and stderr are closed, so
		// nothing around this process waits on a pipe it still holds.
		try
		{
			var info = new ProcessStartInfo("/bin/sh")
			{
				UseShellExecute = false,
			};
			// The folders above the one given go only while they're empty:
			// `rmdir` fails on a non-empty one, and `|| break` stops the walk there.
			foreach (string arg in new[]
				{
					"-c", RemoveAfterExitScript,
					"sh", pid.ToString(System.Globalization.CultureInfo.InvariantCulture), folder
				}.Concat(thenIfEmpty))
				info.ArgumentList.Add(arg);

			// The handle is released at once; the shell keeps running on its own after this
			// process exits.
			Process.Start(info)?.Dispose();
		}
		catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException)
		{
			// No shell to finish the uninstall — the folder is simply left behind.
		}
	}

	/// The program's output on a clean exit, null when it can't be found,
	/// fails, or won't answer within ten seconds — with stdout and stderr
	/// drained as they're piped, so a chatty program can't fill a pipe and
	/// stall, and stdin closed.
	private static string? Start(string program, string[] args)
	{
		string? found = Find(program);
		if (found is null) return null;

		try
		{
			var info = new ProcessStartInfo(found)
			{
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				RedirectStandardInput = true,
				UseShellExecute = false
			};
			foreach (string arg in args) info.ArgumentList.Add(arg);

			using Process? process = Process.Start(info);
			// Closing stdin makes a program that reads input see end-of-file instead of waiting.
			process!.StandardInput.Close();

			Task<string> output = process.StandardOutput.ReadToEndAsync();
			// Stderr is read only to keep its pipe drained; its text is never used.
			process.StandardError.ReadToEndAsync();

			// Ten seconds at most; a program still running then is killed and counts as failed.
			if (!process.WaitForExit(10000))
			{
				process.Kill();
				return null;
			}

			// Output is only returned on exit code 0; any other code gives null, as a missing
			// program does.
			return process.ExitCode == 0 ? output.Result : null;
		}
		catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException)
		{
			return null;
		}
	}

	/// <summary>
	/// Only PATH entries are searched, in order, and the first existing file wins; an unset PATH
	/// finds nothing.
	/// </summary>
	private static string? Find(string program) =>
		(Environment.GetEnvironmentVariable("PATH") ?? "")
			.Split(':', StringSplitOptions.RemoveEmptyEntries)
			.Select(dir => Path.Combine(dir, program))
			.FirstOrDefault(File.Exists);
}
