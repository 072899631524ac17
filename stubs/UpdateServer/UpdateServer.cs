// A stand-in for the update server, which can't be had here: it publishes folders as channel
// builds, signed with a key of its own, and serves them over HTTP on loopback in the layout that
// HttpUpdateSource reads.
//   UpdateServer PORT KEYFILE [CHANNEL FOLDER ENTRY BUILD]...
using System.Net;
using System.Text.Json;
using PelleVik.Update;

if (args.Length < 2 || (args.Length - 2) % 4 != 0)
{
	Console.Error.WriteLine("usage: UpdateServer PORT KEYFILE [CHANNEL FOLDER ENTRY BUILD]...");
	return 2;
}
if (!File.Exists(args[1])) File.WriteAllBytes(args[1], SigningKey.Generate());
using var key = new SigningKey(File.ReadAllBytes(args[1]));
using var server = new UpdateServer(key);
for (int i = 2; i < args.Length; i += 4) server.Publish(args[i], args[i + 1], args[i + 2], args[i + 3]);
server.Start(int.Parse(args[0]));
Console.WriteLine($"Trust this key: {Convert.ToBase64String(key.PublicKey)}");
Console.WriteLine($"Serving {server.Platform} on http://127.0.0.1:{args[0]}/");
await Task.Delay(Timeout.Infinite);
return 0;

/// <summary>Channel documents, signed manifests and files, kept in memory by their paths.</summary>
public sealed class UpdateServer(SigningKey key) : IDisposable
{
	private readonly Dictionary<string, byte[]> published = [];
	private Loopback? loopback;

	public string Platform { get; } = Installation.CurrentPlatform;

	/// <summary>Signs a folder as a build and names it in a channel. The server knows no source
	/// commit, so the manifest carries a zero one.</summary>
	public void Publish(string channel, string folder, string entry, string build)
	{
		var manifest = Manifest.FromDirectory(folder, build, new string('0', 40), 1, Platform, entry);
		var envelope = manifest.Sign(key);
		var sha = Hashes.Sha256(envelope);
		lock (published)
		{
			foreach (var file in manifest.Files)
				published[$"{Platform}/files/{file.Sha256}"] = File.ReadAllBytes(Path.Combine(folder, file.Path));
			published[$"{Platform}/manifests/{sha}.json"] = envelope;
			published[$"{Platform}/{channel}.json"] = Signed.Wrap(
				JsonSerializer.SerializeToUtf8Bytes(new Channel(sha), new JsonSerializerOptions(JsonSerializerDefaults.Web)), key);
		}
	}

	public void Start(int port) => (loopback = new Loopback(Answer)).Start(port);

	private async Task Answer(HttpListenerContext context)
	{
		byte[]? body;
		lock (published) published.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out body);
		context.Response.StatusCode = body is null ? 404 : 200;
		if (body is not null) await context.Response.OutputStream.WriteAsync(body);
	}

	public void Dispose() => loopback?.Dispose();
}
