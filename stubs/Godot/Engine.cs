// Part of the GodotSharp stand-in (see Node.cs): the engine's singletons, on the real machine
// (command line, processes, time), and the math types the app uses.
using System.Diagnostics;

namespace Godot;

public static class Engine
{
	public static bool IsEditorHint() => false;
}

public static class OS
{
	private static readonly System.Collections.Generic.Dictionary<int, Process> started = [];

	/// <summary>What follows `--` on the command line.</summary>
	public static string[] GetCmdlineUserArgs() => CommandLine().User;

	/// <summary>The command line's engine arguments, before `--`, and the user's, after it.</summary>
	internal static (string[] Engine, string[] User) CommandLine()
	{
		var all = Environment.GetCommandLineArgs();
		var split = Array.IndexOf(all, "--");
		return split < 0 ? (all, []) : (all[..split], all[(split + 1)..]);
	}

	public static string GetExecutablePath() => Environment.ProcessPath!;
	public static int GetProcessId() => Environment.ProcessId;
	/// <summary>
	/// Knows only "template" and one platform tag, naming every system but Windows "linux", unlike
	/// Godot, which answers many more tags.
	/// </summary>
	public static bool HasFeature(string tagName) => tagName is "template" || tagName == (OperatingSystem.IsWindows() ? "windows" : "linux");

	/// <summary>
	/// openConsole is ignored in this stub.
	/// </summary>
	public static int CreateProcess(string path, string[] arguments, bool openConsole = false)
	{
		try
		{
			var process = Process.Start(path, arguments);
			lock (started) started[process.Id] = process;
			return process.Id;
		}
		catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException) { return -1; }
	}

	public static bool IsProcessRunning(int pid)
	{
		try
		{
			lock (started) return !(started.GetValueOrDefault(pid) ?? Process.GetProcessById(pid)).HasExited;
		}
		catch (ArgumentException) { return false; }
	}

	public static Error Kill(int pid)
	{
		try { Process.GetProcessById(pid).Kill(); return Error.Ok; }
		catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return Error.Failed; }
	}
}

/// <summary>
/// GetName gives "X11" for every other run, even on Windows, where Godot names the display server
/// in use.
/// </summary>
public static class DisplayServer
{
	/// <summary>"headless" when --headless stands before `--`, as in Godot.</summary>
	public static string GetName() => OS.CommandLine().Engine.Contains("--headless") ? "headless" : "X11";
}

public static class Time
{
	private static readonly Stopwatch clock = Stopwatch.StartNew();
	public static ulong GetTicksMsec() => (ulong)clock.ElapsedMilliseconds;
}

public static class Input
{
	public enum MouseModeEnum { Visible, Hidden, Captured, Confined, ConfinedHidden }

	public static MouseModeEnum MouseMode { get; set; }
}

public static class Mathf
{
	public const float Pi = MathF.PI;
	public const float Tau = MathF.Tau;

	public static float DegToRad(float deg) => deg * (Pi / 180);
	public static float Min(float a, float b) => MathF.Min(a, b);
	public static float Max(float a, float b) => MathF.Max(a, b);
	public static int Max(int a, int b) => Math.Max(a, b);
	public static float Cos(float s) => MathF.Cos(s);
	public static float Sin(float s) => MathF.Sin(s);
}

public record struct Vector2(float X, float Y)
{
	public static readonly Vector2 Zero = new(0, 0);

	public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
	public readonly Vector2 Rotated(float angle) => new(X * MathF.Cos(angle) - Y * MathF.Sin(angle), X * MathF.Sin(angle) + Y * MathF.Cos(angle));
	public readonly Vector2 Round() => new(MathF.Round(X), MathF.Round(Y));

	public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
	public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
	public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
	public static Vector2 operator *(Vector2 v, float s) => new(v.X * s, v.Y * s);
	public static Vector2 operator *(float s, Vector2 v) => v * s;
	public static Vector2 operator /(Vector2 v, float s) => new(v.X / s, v.Y / s);
}

public record struct Vector2I(int X, int Y);

public record struct Rect2(Vector2 Position, Vector2 Size)
{
	public readonly Vector2 End => Position + Size;
}

/// <summary>Columns X and Y and the origin; Scaled, Rotated and Translated apply in the parent's frame.</summary>
public record struct Transform2D(Vector2 X, Vector2 Y, Vector2 Origin)
{
	public static readonly Transform2D Identity = new(new(1, 0), new(0, 1), Vector2.Zero);

	public readonly Vector2 Scale => new(X.Length(), Y.Length());
	public readonly Transform2D Scaled(Vector2 scale) => new(X * scale, Y * scale, Origin * scale);
	public readonly Transform2D Rotated(float angle) => new(X.Rotated(angle), Y.Rotated(angle), Origin.Rotated(angle));
	public readonly Transform2D Translated(Vector2 offset) => this with { Origin = Origin + offset };

	public static Vector2 operator *(Transform2D t, Vector2 v) => t.Origin + t.X * v.X + t.Y * v.Y;
}

public record struct Color(float R, float G, float B, float A = 1)
{
	public readonly Color Lerp(Color to, float weight) =>
		new(R + (to.R - R) * weight, G + (to.G - G) * weight, B + (to.B - B) * weight, A + (to.A - A) * weight);
}

public static class Colors
{
	public static readonly Color White = new(1, 1, 1);
	public static readonly Color Transparent = new(1, 1, 1, 0);
}
