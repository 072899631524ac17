using System.Text.Json;

namespace PelleVik.Update;

/// <summary>Bytes of a download so far, and of the whole build.</summary>
public sealed record UpdateProgress(long Done, long Total);

public enum UpdateOutcome { Current, Installed }

/// <summary>
/// A folder of builds: builds/DIR holds a build's files, builds/DIR.json its manifest, and
/// current.json names the current DIR, and the previous one to roll back to.
/// </summary>
public sealed class Installation : IDisposable
{
	private sealed record State(string Directory, string? Previous);

	private readonly string folder;
	private readonly IReadOnlyList<TrustedKey> trusted;
	private readonly string platform;
	// Held while open for writing, so two launchers never change one folder at once.
	private readonly FileStream? lockFile;
	private State? state;

	public Installation(string folder, IReadOnlyList<TrustedKey> trusted, string platform)
		: this(folder, trusted, platform, writable: true) { }

	private Installation(string folder, IReadOnlyList<TrustedKey> trusted, string platform, bool writable)
	{
		this.folder = Path.GetFullPath(folder);
		this.trusted = trusted;
		this.platform = platform;
		if (writable)
		{
			Directory.CreateDirectory(Builds);
			lockFile = new FileStream(Path.Combine(this.folder, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
		}
		Load();
	}

	/// <summary>Opens the same folder to read it, changing nothing.</summary>
	public static Installation ReadOnly(string folder, IReadOnlyList<TrustedKey> trusted, string platform) =>
		new(folder, trusted, platform, writable: false);

	public static string CurrentPlatform => OperatingSystem.IsWindows() ? "windows-x86_64" : "linux-x86_64";

	/// <summary>The current build's manifest, null when nothing is installed.</summary>
	public Manifest? Current { get; private set; }

	public string? EntryPath => Current is { } current && state is { } now
		? Path.Combine(Builds, now.Directory, current.Entry) : null;

	private string Builds => Path.Combine(folder, "builds");
	private string StatePath => Path.Combine(folder, "current.json");

	// What is on disk was checked when it arrived, so it is read back as it is.
	private void Load()
	{
		try
		{
			state = Signed.Parse<State>(File.ReadAllBytes(StatePath), "current build");
			Current = Read(state.Directory);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or UpdateRejected)
		{
			state = null;
			Current = null;
		}
	}

	private Manifest Read(string directory)
	{
		var manifest = Signed.Parse<Manifest>(File.ReadAllBytes(Path.Combine(Builds, directory + ".json")), "manifest");
		manifest.Validate();
		return manifest;
	}

	public async Task<UpdateOutcome> UpdateAsync(IUpdateSource source, string channel, IProgress<UpdateProgress>? progress = null,
		CancellationToken cancel = default, IReadOnlyList<string>? held = null, bool protectSelf = false)
	{
		var (manifest, directory) = await OpenAsync(source, channel, cancel);
		if (state?.Directory == directory && Current is not null)
		{
			// The current build is checked on disk, and only the files that fail are fetched again.
			if (Verify().Count > 0) await DownloadAsync(source, manifest, directory, progress, cancel);
			return UpdateOutcome.Current;
		}
		var keep = (held ?? []).Select(h => Path.GetFullPath(h)).ToList();
		// A new build never lands in the running launcher's own folder: one that would land there
		// goes into a folder of its own.
		if (protectSelf && keep.Contains(Path.Combine(Builds, directory))) directory += "-" + DateTime.UtcNow.Ticks;
		await DownloadAsync(source, manifest, directory, progress, cancel);
		Switch(new State(directory, state?.Directory));
		foreach (var old in Directory.EnumerateDirectories(Builds).ToList())
			if (Path.GetFileName(old) != state!.Directory && Path.GetFileName(old) != state.Previous && !keep.Contains(old))
			{
				// Best effort: the update is done, and a folder left over goes with the next one.
				try
				{
					File.Delete(old + ".json");
					Directory.Delete(old, recursive: true);
				}
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
			}
		return UpdateOutcome.Installed;
	}

	/// <summary>Fetches a channel's build into builds/ without making it current.</summary>
	public async Task PreloadAsync(IUpdateSource source, string channel, CancellationToken cancel = default)
	{
		var (manifest, directory) = await OpenAsync(source, channel, cancel);
		if (state?.Directory != directory) await DownloadAsync(source, manifest, directory, null, cancel);
	}

	/// <summary>The problems of the current build on disk against its manifest; empty when all is well.</summary>
	public IReadOnlyList<string> Verify()
	{
		if (Current is null || state is null) return ["Nothing is installed."];
		return [.. Current.Files.Select(file => Problem(file, Path.Combine(Builds, state.Directory, file.Path)) is { } problem ? $"{file.Path}: {problem}" : null).OfType<string>()];
	}

	/// <summary>Makes the previous build current again, when there is one.</summary>
	public void RollBack()
	{
		if (state?.Previous is { } previous && File.Exists(Path.Combine(Builds, previous + ".json")))
			Switch(new State(previous, null));
	}

	private async Task<(Manifest, string)> OpenAsync(IUpdateSource source, string channel, CancellationToken cancel)
	{
		var pointer = Signed.Parse<Channel>(Signed.Open(await source.ChannelAsync(platform, channel, cancel), trusted), "channel");
		if (!Hashes.IsSha256(pointer.Manifest)) throw new UpdateRejected("The channel names no valid manifest.");
		var manifest = Manifest.Open(await source.ManifestAsync(platform, pointer.Manifest, cancel), pointer.Manifest, trusted, platform);
		// Named by the manifest's contents, not its signature, so the same build signed again is the same folder.
		return (manifest, $"{manifest.Build}-{Hashes.Sha256(JsonSerializer.SerializeToUtf8Bytes(manifest, Signed.Json))[..16]}");
	}

	// Files already in place and whole are kept, so a preloaded or half-fetched build resumes.
	private async Task DownloadAsync(IUpdateSource source, Manifest manifest, string directory,
		IProgress<UpdateProgress>? progress, CancellationToken cancel)
	{
		var root = Path.Combine(Builds, directory);
		long done = 0;
		var buffer = new byte[80 * 1024];
		foreach (var file in manifest.Files)
		{
			var target = Path.Combine(root, file.Path);
			if (Problem(file, target) is not null)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(target)!);
				var part = target + ".part";
				await using (var content = await source.FileAsync(platform, file, cancel))
				await using (var output = File.Create(part))
				{
					// One byte past the listed size is enough for Verify to refuse a larger file.
					long got = 0;
					int read;
					while (got <= file.Size && (read = await content.ReadAsync(buffer, cancel)) > 0)
					{
						await output.WriteAsync(buffer.AsMemory(0, read), cancel);
						got += read;
						progress?.Report(new UpdateProgress(done + Math.Min(got, file.Size), manifest.TotalSize));
					}
				}
				// Every byte we keep has been checked against the signed manifest.
				try
				{
					using (var written = File.OpenRead(part)) file.Verify(written);
				}
				catch (UpdateRejected)
				{
					File.Delete(part);
					throw;
				}
				if (!OperatingSystem.IsWindows())
					File.SetUnixFileMode(part, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead
						| (file.Executable ? UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute : UnixFileMode.None));
				File.Move(part, target, overwrite: true);
			}
			done += file.Size;
			progress?.Report(new UpdateProgress(done, manifest.TotalSize));
		}
		Write(root + ".json", JsonSerializer.SerializeToUtf8Bytes(manifest, Signed.Json));
	}

	/// <summary>Why the file on disk isn't the one listed, or null when it is.</summary>
	private static string? Problem(BuildFile file, string path)
	{
		try
		{
			using var content = File.OpenRead(path);
			file.Verify(content);
			return null;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or UpdateRejected) { return ex.Message; }
	}

	private void Switch(State next)
	{
		Write(StatePath, JsonSerializer.SerializeToUtf8Bytes(next, Signed.Json));
		Load();
	}

	// A temporary file and a rename, so a reader sees the old bytes or the new, never a mix.
	private static void Write(string path, byte[] bytes)
	{
		File.WriteAllBytes(path + ".new", bytes);
		File.Move(path + ".new", path, overwrite: true);
	}

	public void Dispose() => lockFile?.Dispose();
}
