/*
 * Wraps a payload in a JSON envelope holding a key id, the base64 payload and a base64 ECDSA
 * SHA-256 signature. Open reverses this: it checks size, shape, key id and signature, then returns
 * the raw payload for Parse to deserialize. Each failure here is raised as UpdateRejected.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelleVik.Update;

// Sign bytes, not objects: the exact, already-canonical payload is what
// the signature covers and what the client parses.
public static class Signed
{
	public const int MaxSize = 4 * 1024 * 1024;

	/// <summary>
	/// The web defaults use camelCase names. Unknown members are an error, so a payload with extra
	/// fields is rejected instead of ignored.
	/// </summary>
	internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
	{
		UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
		WriteIndented = false
	};

	private sealed record Envelope(string KeyId, string Payload, string Signature);

	public static byte[] Wrap(byte[] payload, SigningKey key) =>
		JsonSerializer.SerializeToUtf8Bytes(new Envelope(
			key.Id, Convert.ToBase64String(payload), Convert.ToBase64String(key.Sign(payload))), Json);

	public static byte[] Open(byte[] envelope, IEnumerable<TrustedKey> trusted)
	{
		// The size limit is checked before deserializing, so an oversized envelope is never
		// parsed.
		if (envelope.Length > MaxSize) throw new UpdateRejected("The signed document is too large.");

		Envelope? document;
		try { document = JsonSerializer.Deserialize<Envelope>(envelope, Json); }
		catch (JsonException) { throw new UpdateRejected("The signed document is malformed."); }
		if (document is not { KeyId: not null, Payload: not null, Signature: not null })
			throw new UpdateRejected("The signed document is incomplete.");

		// No chaining: only a key that is trusted directly is accepted.
		var key = trusted.FirstOrDefault(k => k.Id == document.KeyId)
			?? throw new UpdateRejected($"Signed by an unknown key ({document.KeyId}).");

		byte[] payload, signature;
		try
		{
			payload = Convert.FromBase64String(document.Payload);
			signature = Convert.FromBase64String(document.Signature);
		}
		catch (FormatException) { throw new UpdateRejected("The signed document is malformed."); }

		// The signature covers the decoded payload bytes, not the envelope's JSON text.
		if (!key.Key.VerifyData(payload, signature, HashAlgorithmName.SHA256))
			throw new UpdateRejected("The signature doesn't match.");
		return payload;
	}

	internal static T Parse<T>(byte[] payload, string what)
	{
		try
		{
			var value = JsonSerializer.Deserialize<T>(payload, Json);
			// A payload that is the JSON literal null deserializes to null and is reported as
			// empty.
			if (value is null) throw new UpdateRejected($"The {what} is empty.");
			return value;
		}
		catch (JsonException) { throw new UpdateRejected($"The {what} is malformed."); }
	}
}
