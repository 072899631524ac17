/*
 * Holds ECDSA P-256 keys. TrustedKey wraps a public key for verifying, and SigningKey wraps a
 * PKCS#8 private key for signing. Both derive the same id from the SubjectPublicKeyInfo bytes, and
 * Signed.Open uses that id to match an envelope to its key.
 */
using System.Security.Cryptography;

namespace PelleVik.Update;

public sealed class TrustedKey
{
	public string Id { get; }

	public TrustedKey(byte[] subjectPublicKeyInfo)
	{
		Key = ECDsa.Create();
		Key.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out _);
		if (Key.KeySize != 256) throw new ArgumentException("The key must be ECDSA P-256.", nameof(subjectPublicKeyInfo));
		Id = KeyId(subjectPublicKeyInfo);
	}

	public static TrustedKey FromBase64(string subjectPublicKeyInfo) =>
		new(Convert.FromBase64String(subjectPublicKeyInfo));

	/// <summary>
	/// The id is the first 16 hex characters of the SHA-256 of the encoded public key. A SigningKey
	/// and the TrustedKey built from its PublicKey therefore get equal ids.
	/// </summary>
	public static string KeyId(byte[] subjectPublicKeyInfo) =>
		Hashes.Hex(SHA256.HashData(subjectPublicKeyInfo))[..16];

	internal ECDsa Key { get; }
}

public sealed class SigningKey : IDisposable
{
	private readonly ECDsa key;

	public string Id { get; }
	public byte[] PublicKey { get; }

	public SigningKey(byte[] pkcs8PrivateKey)
	{
		key = ECDsa.Create();
		key.ImportPkcs8PrivateKey(pkcs8PrivateKey, out _);
		if (key.KeySize != 256) throw new ArgumentException("The key must be ECDSA P-256.", nameof(pkcs8PrivateKey));
		PublicKey = key.ExportSubjectPublicKeyInfo();
		Id = TrustedKey.KeyId(PublicKey);
	}

	public static byte[] Generate()
	{
		using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
		return key.ExportPkcs8PrivateKey();
	}

	public TrustedKey Trusted() => new(PublicKey);

	internal byte[] Sign(byte[] payload) => key.SignData(payload, HashAlgorithmName.SHA256);

	public void Dispose() => key.Dispose();
}
