using System.Net;
using System.Net.Sockets;
using PelleVik.Launcher;
using PelleVik.Update;

namespace PelleVik.Tests;

/// <summary>A temporary folder with a HOME of its own, and a signing key of the test's own.</summary>
public sealed class Scratch : IDisposable
{
	public string Root { get; } = Directory.CreateTempSubdirectory("pellevik-").FullName;
	public SigningKey Key { get; } = new(SigningKey.Generate());
	public IReadOnlyList<TrustedKey> Trusted => [Key.Trusted()];
	public string Home => Path.Combine(Root, "home");
	public DesktopPlaces Places => DesktopPlaces.From(name => name == "HOME" ? Home : null);
	public DesktopInstall Desktop => new(Places, new SystemTools());
	private readonly List<UpdateServer> servers = [];

	/// <summary>A desktop install in a folder, with no icons.</summary>
	public InstallRecord Install(string root) => Desktop.Apply(new InstallChoices(root), "pellevik-launcher", new Dictionary<int, byte[]>());
	public static string Platform => Installation.CurrentPlatform;

	/// <summary>A build folder whose entry is a script that records its arguments beside itself.</summary>
	public string Build(string name, string text = "data")
	{
		var folder = Path.Combine(Root, "src", name);
		Directory.CreateDirectory(Path.Combine(folder, "data"));
		File.WriteAllText(Path.Combine(folder, "data", "pack.txt"), text);
		var entry = Path.Combine(folder, "game.sh");
		File.WriteAllText(entry, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/args.txt\"\n");
		File.SetUnixFileMode(entry, (UnixFileMode)0b111_101_101);
		return folder;
	}

	/// <summary>An update server on loopback, signing with this scratch's key, and stopped with it.</summary>
	public (UpdateServer Server, HttpUpdateSource Source, Uri Uri) Serve()
	{
		var server = new UpdateServer(Key);
		servers.Add(server);
		var port = FreePort();
		server.Start(port);
		var uri = new Uri($"http://127.0.0.1:{port}/");
		return (server, new HttpUpdateSource(new HttpClient(), uri), uri);
	}

	public static int FreePort()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	public void Dispose()
	{
		servers.ForEach(server => server.Dispose());
		Key.Dispose();
		try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
	}
}
