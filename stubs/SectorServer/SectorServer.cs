// A stand-in for the game's sector, which is not rebuilt here: the account endpoints and the
// status page that the launcher talks to, on 127.0.0.1, with its pilots in memory. The protocol
// and schema it reports are the ones it is started with, so the play hold can be tried.
//   SectorServer PORT [PROTOCOL SCHEMA]
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

// Answers a sector's status, register, login, session and sign-out requests as JSON on the given
// port, reporting the protocol and schema it was started with (1 and "1" when only a port is
// given) and keeping pilots and session tokens in memory; a wrong argument count exits with 2.
if (args.Length is not (1 or 3))
{
	Console.Error.WriteLine("usage: SectorServer PORT [PROTOCOL SCHEMA]");
	return 2;
}
using var sector = args.Length == 3 ? new SectorServer(int.Parse(args[1]), args[2]) : new SectorServer();
sector.Start(int.Parse(args[0]));
Console.WriteLine($"Sector on ws://127.0.0.1:{args[0]}/play");
await Task.Delay(Timeout.Infinite);
return 0;

public sealed class SectorServer(int protocol = 1, string schema = "1") : IDisposable
{
	private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
	private readonly Dictionary<string, string> passwords = [];
	private readonly Dictionary<string, string> sessions = [];
	private Loopback? loopback;

	private sealed record Asked(string? Name, string? Password, string? Token);

	public void Start(int port) => (loopback = new Loopback(Reply)).Start(port);

	private async Task Reply(HttpListenerContext context)
	{
		var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
		var (status, answer) = Answer(context.Request.HttpMethod, context.Request.Url!.AbsolutePath, body);
		context.Response.StatusCode = status;
		context.Response.ContentType = "application/json";
		await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(answer, Json));
	}

	private (int, object) Answer(string method, string path, string body)
	{
		if ((method, path) == ("GET", "/status")) return (200, new { pilots = sessions.Values.Distinct().Count(), protocol, schema });
		if ((method, path) == ("POST", "/signout")) return (200, new { signedOut = sessions.Remove(body.Trim()) });
		Asked? asked;
		try { asked = JsonSerializer.Deserialize<Asked>(body, Json); }
		catch (JsonException) { asked = null; }
		return (path, asked) switch
		{
			(_, null) when method == "POST" => (400, new { error = "The request was malformed." }),
			("/register", { Name: { Length: > 0 } name, Password: { Length: > 0 } password }) when passwords.TryAdd(name, password) => Issue(name),
			("/register", { Name: { Length: > 0 }, Password: { Length: > 0 } }) => (409, new { error = "That name is taken." }),
			("/register", _) => (400, new { error = "Enter a name and a password." }),
			("/login", { Name: { } name, Password: { } password }) when passwords.GetValueOrDefault(name) == password => Issue(name),
			("/login", _) => (401, new { error = "Wrong name or password." }),
			("/session", { Token: { } token }) when sessions.TryGetValue(token, out var name) => (200, new { name, token }),
			("/session", _) => (401, new { error = "Your login has expired. Log in again." }),
			_ => (404, new { error = "No such endpoint." }),
		};
	}

	private (int, object) Issue(string name)
	{
		var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
		sessions[token] = name;
		return (200, new { name, token });
	}

	public void Dispose() => loopback?.Dispose();
}
