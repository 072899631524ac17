namespace PelleVik.Update;

/// <summary>
/// Where builds come from: for a platform, a channel's signed document naming its manifest by
/// hash, the signed manifests, and the files by their hashes.
/// </summary>
public interface IUpdateSource
{
	Task<byte[]> ChannelAsync(string platform, string channel, CancellationToken cancel);
	Task<byte[]> ManifestAsync(string platform, string sha256, CancellationToken cancel);
	Task<Stream> FileAsync(string platform, BuildFile file, CancellationToken cancel);
}

/// <summary>
/// The payload of a channel's signed document: the SHA-256 of the signed manifest of its build.
/// </summary>
public sealed record Channel(string Manifest);

/// <summary>
/// An update server laid out as root/platform/channel.json, root/platform/manifests/SHA.json and
/// root/platform/files/SHA.
/// </summary>
public sealed class HttpUpdateSource(HttpClient http, Uri root) : IUpdateSource
{
	public Task<byte[]> ChannelAsync(string platform, string channel, CancellationToken cancel) =>
		http.GetByteArrayAsync(new Uri(root, $"{platform}/{channel}.json"), cancel);

	public Task<byte[]> ManifestAsync(string platform, string sha256, CancellationToken cancel) =>
		http.GetByteArrayAsync(new Uri(root, $"{platform}/manifests/{sha256}.json"), cancel);

	public Task<Stream> FileAsync(string platform, BuildFile file, CancellationToken cancel) =>
		http.GetStreamAsync(new Uri(root, $"{platform}/files/{file.Sha256}"), cancel);
}
