/*
 * Exercises the signed update path from both ends. SigningTests opens a signed manifest directly,
 * then feeds it forged, mis-hashed, mis-keyed and wrong-platform envelopes and wrong-sized file
 * streams, checking that each is refused with a matching message. InstallationTests drives an
 * Installation against a local server and checks install, progress, repair, held folders,
 * rollback, preload and failed updates. Altered wraps a working source so one test can corrupt a
 * single answer while channels stay genuine.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using PelleVik.Launcher;
using PelleVik.Update;

namespace PelleVik.Tests;

/// <summary>An update source with one of its answers replaced, as a bad server or network would.</summary>
sealed class Altered(IUpdateSource inner) : IUpdateSource
{
	/// <summary>
	/// When set, it replaces every manifest answer, and the requested hash is passed in so a test
	/// could vary the result by it.
	/// </summary>
	public Func<string, byte[]>? Manifest;
	/// <summary>
	/// When set, it replaces every file download, so a test can supply wrong bytes or throw instead
	/// of serving the real file.
	/// </summary>
	public Func<BuildFile, Stream>? File;

	/// <summary>
	/// Channels always pass through, so any fault a test injects comes after a genuinely signed
	/// channel has been read.
	/// </summary>
	public Task<byte[]> ChannelAsync(string platform, string channel, CancellationToken cancel) => inner.ChannelAsync(platform, channel, cancel);
	public Task<byte[]> ManifestAsync(string platform, string sha256, CancellationToken cancel) =>
		Manifest is null ? inner.ManifestAsync(platform, sha256, cancel) : Task.FromResult(Manifest(sha256));
	public Task<Stream> FileAsync(string platform, BuildFile file, CancellationToken cancel) =>
		File is null ? inner.FileAsync(platform, file, cancel) : Task.FromResult(File(file));
}

public class SigningTests
{
	[Fact]
	public void A_signed_build_opens_and_every_fault_is_refused()
	{
		using var s = new Scratch();
		var manifest = Manifest.FromDirectory(s.Build("a"), "1.0", new string('a', 40), 1, Scratch.Platform, "game.sh");
		var envelope = manifest.Sign(s.Key);
		var sha = Hashes.Sha256(envelope);
		var opened = Manifest.Open(envelope, sha, s.Trusted, Scratch.Platform);
		// The expected order is data/pack.txt before game.sh, so Open is expected to return files
		// in that sorted order.
		Assert.Equal(["data/pack.txt", "game.sh"], opened.Files.Select(f => f.Path));
		Assert.True(opened.Files.Single(f => f.Path == "game.sh").Executable);

		// The envelope is intact, but the caller expects the hash of a different byte array, so
		// Open must compare the hash before trusting the content.
		Refused("hash its channel names", () => Manifest.Open(envelope, Hashes.Sha256([1]), s.Trusted, Scratch.Platform));
		using var stranger = new SigningKey(SigningKey.Generate());
		Refused("unknown key", () => Manifest.Open(envelope, sha, [stranger.Trusted()], Scratch.Platform));
		var forged = JsonNode.Parse(envelope)!;
		// The payload is swapped for one claiming build 9.9 while the old signature stays in
		// place, so only signature checking can catch it.
		forged["payload"] = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(manifest with { Build = "9.9" }, Web));
		var forgedBytes = JsonSerializer.SerializeToUtf8Bytes(forged);
		Refused("signature doesn't match", () => Manifest.Open(forgedBytes, Hashes.Sha256(forgedBytes), s.Trusted, Scratch.Platform));
		// This one is validly signed by the trusted key, which shows that Open checks the
		// manifest's content and not just its signature.
		var invalid = Signed.Wrap(JsonSerializer.SerializeToUtf8Bytes(manifest with { Entry = "missing" }, Web), s.Key);
		Refused("entry isn't one of its files", () => Manifest.Open(invalid, Hashes.Sha256(invalid), s.Trusted, Scratch.Platform));
		// The manifest is correctly signed, but for another platform than the one the caller asks
		// for.
		var windows = (manifest with { Platform = "windows-x86_64" }).Sign(s.Key);
		Refused("not linux-x86_64", () => Manifest.Open(windows, Hashes.Sha256(windows), s.Trusted, "linux-x86_64"));

		var file = manifest.Files[0];
		Refused("larger than", () => file.Verify(new MemoryStream(new byte[file.Size + 1])));
		Refused("smaller than", () => file.Verify(new MemoryStream(new byte[file.Size - 1])));
		// The length is right but the bytes are all zero, so only the hash comparison can refuse
		// it.
		Refused("doesn't match its hash", () => file.Verify(new MemoryStream(new byte[file.Size])));
	}

	/// <summary>
	/// The web defaults are used to serialize the forged and altered manifests and to read the
	/// channel in InstallationTests.
	/// </summary>
	static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

	/// <summary>
	/// The assertion fails unless exactly UpdateRejected is thrown and its message contains the
	/// given phrase.
	/// </summary>
	internal static void Refused(string why, Action act) => Assert.Contains(why, Assert.Throws<UpdateRejected>(act).Message);
}

public class InstallationTests
{
	[Fact]
	public async Task Updates_report_progress_roll_back_and_spare_held_folders()
	{
		using var s = new Scratch();
		var (server, source, _) = s.Serve();
		var folder = Path.Combine(s.Root, "game");
		var reports = new List<UpdateProgress>();
		using var game = new Installation(folder, s.Trusted, Scratch.Platform);

		server.Publish("live", s.Build("v1"), "game.sh", "1.0");
		Assert.Equal(UpdateOutcome.Installed, await game.UpdateAsync(source, "live", new Progress(reports.Add)));
		// The last report must have Done equal to Total, and the Zip on the next line checks that
		// Done never falls between consecutive reports.
		Assert.Equal(reports[^1].Total, reports[^1].Done);
		Assert.True(reports.Zip(reports.Skip(1)).All(p => p.First.Done <= p.Second.Done));
		var first = Path.GetDirectoryName(game.EntryPath)!;
		// Asking again with nothing newly published reports Current instead of installing.
		Assert.Equal(UpdateOutcome.Current, await game.UpdateAsync(source, "live"));

		server.Publish("live", s.Build("v2", "two"), "game.sh", "2.0");
		await game.UpdateAsync(source, "live");
		server.Publish("live", s.Build("v3", "three"), "game.sh", "3.0");
		// Without the held list, installing v3 could remove v1's folder; the Directory.Exists
		// check below shows a held folder survives.
		await game.UpdateAsync(source, "live", held: [first]);
		Assert.Equal("3.0", game.Current!.Build);
		Assert.True(Directory.Exists(first));
		Assert.Empty(game.Verify());

		// One installed file is overwritten; Verify then names it, and the next update restores it
		// even though the build is unchanged.
		File.WriteAllText(Path.Combine(Path.GetDirectoryName(game.EntryPath)!, "data", "pack.txt"), "tampered");
		Assert.Contains(game.Verify(), p => p.StartsWith("data/pack.txt"));
		await game.UpdateAsync(source, "live");
		Assert.Empty(game.Verify());

		// RollBack returns to the build installed before 3.0, which is 2.0.
		game.RollBack();
		Assert.Equal("2.0", game.Current!.Build);
		using var reader = Installation.ReadOnly(folder, s.Trusted, Scratch.Platform);
		Assert.Equal(game.EntryPath, reader.EntryPath);
		// current.json must be a single line holding a "directory" key, and a read-only
		// Installation must resolve the same entry from it.
		Assert.Contains("\"directory\":", File.ReadAllLines(Path.Combine(folder, "current.json")).Single());
	}

	[Fact]
	public async Task Refused_or_failed_updates_leave_the_current_build_current()
	{
		using var s = new Scratch();
		var (server, source, _) = s.Serve();
		using var game = new Installation(Path.Combine(s.Root, "game"), s.Trusted, Scratch.Platform);
		server.Publish("live", s.Build("v1"), "game.sh", "1.0");
		await game.UpdateAsync(source, "live");
		server.Publish("live", s.Build("v2", "two"), "game.sh", "2.0");
		server.Publish("other", s.Build("v3", "three"), "game.sh", "3.0");

		// Each file is served at its listed size but filled with zeros, so the hash check has to
		// reject it.
		var tampered = new Altered(source) { File = f => new MemoryStream(new byte[f.Size]) };
		await Assert.ThrowsAsync<UpdateRejected>(() => game.UpdateAsync(tampered, "live"));
		var other = JsonSerializer.Deserialize<Channel>(Signed.Open(await source.ChannelAsync(Scratch.Platform, "other", default), s.Trusted), Web)!;
		var otherManifest = await source.ManifestAsync(Scratch.Platform, other.Manifest, default);
		// The manifest of the "other" channel is served for "live", so its hash won't match the
		// one the live channel names.
		var swapped = new Altered(source) { Manifest = _ => otherManifest };
		Assert.Contains("hash its channel names", (await Assert.ThrowsAsync<UpdateRejected>(() => game.UpdateAsync(swapped, "live"))).Message);
		// A network failure surfaces as the HttpRequestException itself and is not turned into
		// UpdateRejected.
		var unreachable = new Altered(source) { File = _ => throw new HttpRequestException("gone") };
		await Assert.ThrowsAsync<HttpRequestException>(() => game.UpdateAsync(unreachable, "live"));
		using (var stranger = new SigningKey(SigningKey.Generate()))
		using (var wary = new Installation(Path.Combine(s.Root, "elsewhere"), [stranger.Trusted()], Scratch.Platform))
			Assert.Contains("unknown key", (await Assert.ThrowsAsync<UpdateRejected>(() => wary.UpdateAsync(source, "live"))).Message);

		// After all four failures, the build installed first is still current and passes
		// verification.
		Assert.Equal("1.0", game.Current!.Build);
		Assert.Empty(game.Verify());
	}

	[Fact]
	public async Task A_preloaded_build_has_nothing_left_to_download_when_it_goes_live()
	{
		using var s = new Scratch();
		var (server, source, _) = s.Serve();
		using var game = new Installation(Path.Combine(s.Root, "game"), s.Trusted, Scratch.Platform);
		server.Publish("live", s.Build("v1"), "game.sh", "1.0");
		server.Publish("next", s.Build("v2", "two"), "game.sh", "2.0");
		await game.UpdateAsync(source, "live");
		await game.PreloadAsync(source, "next");
		Assert.Equal("1.0", game.Current!.Build);

		server.Publish("live", s.Build("v2", "two"), "game.sh", "2.0");
		// Any download throws, so if this update succeeds, every file of v2 must have come from
		// the preload.
		var offline = new Altered(source) { File = _ => throw new HttpRequestException("no download expected") };
		await game.UpdateAsync(offline, "live");
		Assert.Equal("2.0", game.Current!.Build);
	}

	static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

	/// <summary>
	/// This wrapper calls the delegate on the reporting thread, so every report is in the list when
	/// UpdateAsync returns. System's Progress&lt;T&gt; would instead post through a captured
	/// context.
	/// </summary>
	sealed class Progress(Action<UpdateProgress> report) : IProgress<UpdateProgress>
	{
		public void Report(UpdateProgress value) => report(value);
	}
}
