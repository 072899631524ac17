using System.Security.Cryptography;

namespace PelleVik.Update;

/// <summary>
/// SHA-256 as the manifests write it: 64 lower-case hex characters.
/// </summary>
public static class Hashes
{
	public static string Hex(byte[] bytes) => Convert.ToHexStringLower(bytes);

	public static string Sha256(byte[] bytes) => Hex(SHA256.HashData(bytes));

	public static string Sha256(Stream stream) => Hex(SHA256.HashData(stream));

	public static bool IsSha256(string? text) => text is { Length: 64 } && text.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
