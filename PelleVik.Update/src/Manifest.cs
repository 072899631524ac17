/*
 * Describes one build for one platform: its build id, commit, protocol version, entry file and
 * file list. FromDirectory builds one by hashing every file under a folder. Sign validates the
 * manifest, serializes it with Signed's options and wraps it. Open checks the envelope's hash,
 * verifies the signature against trusted keys, then parses, validates and matches the platform.
 * Validate holds the rules shared by both sides, so a manifest is never signed or accepted without
 * passing them.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace PelleVik.Update;

public sealed partial record Manifest
{
	public const int CurrentFormat = 1;
	public const int MaxFiles = 20_000;

	public static readonly IReadOnlyList<string> Platforms = ["linux-x86_64", "windows-x86_64"];

	public required int Format { get; init; }
	public required string Build { get; init; }
	public required string Commit { get; init; }
	public required int Protocol { get; init; }
	public required string Platform { get; init; }
	public required string Entry { get; init; }
	public required IReadOnlyList<BuildFile> Files { get; init; }

	/// <summary>
	/// TotalSize is not serialized, so it stays out of the signed payload and is always recomputed
	/// from Files.
	/// </summary>
	[JsonIgnore]
	public long TotalSize => Files.Sum(f => f.Size);

	public byte[] Sign(SigningKey key)
	{
		Validate();
		var payload = JsonSerializer.SerializeToUtf8Bytes(this, Signed.Json);
		return Signed.Wrap(payload, key);
	}

	public static Manifest Open(byte[] envelope, string sha256, IEnumerable<TrustedKey> trusted, string platform)
	{
		// This check runs before any JSON parsing, so only the exact bytes named by the channel
		// get opened.
		if (Hashes.Sha256(envelope) != sha256)
			throw new UpdateRejected("The manifest doesn't match the hash its channel names.");
		var manifest = Signed.Parse<Manifest>(Signed.Open(envelope, trusted), "manifest");
		manifest.Validate();
		if (manifest.Platform != platform)
			throw new UpdateRejected($"The manifest is for {manifest.Platform}, not {platform}.");
		return manifest;
	}

	public static Manifest FromDirectory(string root, string build, string commit, int protocol, string platform, string entry)
	{
		// Paths are sorted by ordinal comparison and always use '/', so the same folder yields the
		// same file order on every operating system.
		List<BuildFile> files = [..Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
			.Select(full =>
			{
				using var stream = File.OpenRead(full);
				// Windows has no Unix mode bits, so Executable is always false there; elsewhere it
				// follows the owner's execute bit.
				return new BuildFile
				{
					Path = Path.GetRelativePath(root, full).Replace('\\', '/'),
					Size = stream.Length,
					Sha256 = Hashes.Sha256(stream),
					Executable = !OperatingSystem.IsWindows() && File.GetUnixFileMode(full).HasFlag(UnixFileMode.UserExecute)
				};
			})
			.OrderBy(f => f.Path, StringComparer.Ordinal)];
		var manifest = new Manifest
		{
			Format = CurrentFormat, Build = build, Commit = commit, Protocol = protocol,
			Platform = platform, Entry = entry, Files = files
		};
		manifest.Validate();
		return manifest;
	}

	public void Validate()
	{
		if (Format != CurrentFormat) throw new UpdateRejected($"Manifest format {Format} isn't supported.");
		if (!IsBuildId(Build)) throw new UpdateRejected("The manifest's build id is invalid.");
		if (Commit is null || !CommitPattern().IsMatch(Commit)) throw new UpdateRejected("The manifest's commit is invalid.");
		if (Protocol < 1) throw new UpdateRejected("The manifest's protocol version is invalid.");
		if (!Platforms.Contains(Platform)) throw new UpdateRejected($"Unknown platform {Platform}.");
		if (Files is not { Count: > 0 } || Files.Count > MaxFiles) throw new UpdateRejected("The manifest's file list is invalid.");

		// The set is case-insensitive, so "Lib/a.dll" and "lib/A.dll" are rejected as duplicates.
		// The same set later answers the file-versus-folder check.
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var file in Files)
		{
			if (file is null || !IsSafePath(file.Path)) throw new UpdateRejected($"Unsafe path in the manifest: {file?.Path}.");
			if (!seen.Add(file.Path)) throw new UpdateRejected($"{file.Path} is listed twice.");
			if (file.Size < 0) throw new UpdateRejected($"{file.Path} has a negative size.");
			if (!Hashes.IsSha256(file.Sha256)) throw new UpdateRejected($"{file.Path} has an invalid hash.");
		}
		// A path can't be both a file and a folder.
		foreach (var file in Files)
			for (var i = file.Path.IndexOf('/'); i > 0; i = file.Path.IndexOf('/', i + 1))
				if (seen.Contains(file.Path[..i])) throw new UpdateRejected($"{file.Path[..i]} is both a file and a folder.");

		// Entry must match a listed path exactly, including case. On linux-x86_64 that file must
		// also be flagged executable.
		var entry = Files.FirstOrDefault(f => f.Path == Entry) ?? throw new UpdateRejected("The manifest's entry isn't one of its files.");
		if (Platform == "linux-x86_64" && !entry.Executable) throw new UpdateRejected("The manifest's entry isn't executable.");
	}

	public static bool IsBuildId(string? id) => id is not null && BuildPattern().IsMatch(id);

	// Relative and portable.
	public static bool IsSafePath(string? path)
	{
		// Each '/'-separated segment must be non-empty and not "." or "..". It must not end in a
		// dot or space, and must contain no control or Windows-forbidden characters. It must not
		// be a reserved device name, so "nul" and "COM1.txt" both fail.
		if (string.IsNullOrEmpty(path) || path.Length > 240) return false;
		foreach (var part in path.Split('/'))
		{
			if (part is "" or "." or "..") return false;
			if (part.EndsWith('.') || part.EndsWith(' ')) return false;
			if (part.Any(c => c < 0x20 || c is '<' or '>' or ':' or '"' or '\\' or '|' or '?' or '*')) return false;
			if (ReservedPattern().IsMatch(part)) return false;
		}
		return true;
	}

	/// <summary>
	/// A build id is 1 to 64 characters starting with a letter or digit; a commit is exactly 40
	/// lowercase hex characters.
	/// </summary>
	[GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$")] private static partial Regex BuildPattern();
	[GeneratedRegex("^[0-9a-f]{40}$")] private static partial Regex CommitPattern();
	[GeneratedRegex("^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\\..*)?$", RegexOptions.IgnoreCase)] private static partial Regex ReservedPattern();
}
