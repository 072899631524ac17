// Part of the stand-in servers of stubs/ (UpdateServer, SectorServer): an HTTP listener on
// 127.0.0.1 that hands each request in turn to its server's answer.
using System.Net;

sealed class Loopback(Func<HttpListenerContext, Task> answer) : IDisposable
{
	private readonly HttpListener listener = new();

	public void Start(int port)
	{
		listener.Prefixes.Add($"http://127.0.0.1:{port}/");
		listener.Start();
		_ = Task.Run(Serve);
	}

	private async Task Serve()
	{
		while (listener.IsListening)
		{
			HttpListenerContext context;
			try { context = await listener.GetContextAsync(); }
			catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
			await answer(context);
			context.Response.Close();
		}
	}

	public void Dispose() => listener.Close();
}
