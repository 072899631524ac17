/*
 * Holds two base64 SubjectPublicKeyInfo public keys and turns both into the TrustedKey list that
 * signed manifests are checked against.
 */
namespace PelleVik.Update;

// Public keys only.
public static class ReleaseKeys
{
	public const string Primary = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEkm99v22Jc2h/1Glu/W9RC9qtASbUVvsGYazjLJ4dzmEWghSpEc0EmcHDXpxjfjyp5QTII5h3dn6ZCyy2BWS2lQ==";
	public const string Backup = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAErw1ZofvFy9E9niGHipaMK+6GBHLmDfm2V9RRlvfHjlM4P4SzLpLXUwyV2ZFceXa30SFkFPGvhB+Yv11vV/gzCg==";

	public static readonly IReadOnlyList<TrustedKey> Trusted =
		[TrustedKey.FromBase64(Primary), TrustedKey.FromBase64(Backup)];
}
