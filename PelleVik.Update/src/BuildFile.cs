/*
 * Describes one build file by its relative path, size, SHA-256 and executable flag, and checks a
 * stream against that description. Verify hashes the stream in 80 KiB chunks and stops as soon as
 * the running total passes Size, so oversized content is never fully read.
 */
using System.Security.Cryptography;

namespace PelleVik.Update;

public sealed record BuildFile
{
	public required string Path { get; init; }
	public required long Size { get; init; }
	public required string Sha256 { get; init; }
	public bool Executable { get; init; }

	// Every byte we keep has been checked against the signed manifest.
	public void Verify(Stream content)
	{
		using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
		var buffer = new byte[80 * 1024];
		long total = 0;
		int read;
		while ((read = content.Read(buffer)) > 0)
		{
			total += read;
			if (total > Size) throw new UpdateRejected($"{Path} is larger than its manifest says.");
			hash.AppendData(buffer, 0, read);
		}
		// The short-stream check can only happen after the stream ends, and it runs before the
		// hash comparison.
		if (total != Size) throw new UpdateRejected($"{Path} is smaller than its manifest says.");
		if (Hashes.Hex(hash.GetHashAndReset()) != Sha256)
			throw new UpdateRejected($"{Path} doesn't match its hash.");
	}
}
