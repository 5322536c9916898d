/*
 * Runs an HTTP server on loopback for one test, sending every request to a handler the test
 * supplies. The constructor finds a free port, starts listening, and answers requests on a
 * background loop until Dispose closes the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WelteVia.Tests;

/// <summary>An HTTP server on 127.0.0.1 for the duration of one test; the handler answers every request.</summary>
public sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public int Port { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";

    public LocalServer(Func<HttpListenerContext, Task> handler)
    {
        // Binding to port 0 makes the OS choose a free port; the probe is stopped at once so
        // HttpListener can use that port number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        // After Close, GetContextAsync throws and the loop returns. An exception in the handler
        // turns into a 500 status, and the response is always closed.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                try { await handler(ctx); }
                catch { ctx.Response.StatusCode = 500; }
                finally { ctx.Response.Close(); }
            }
        });
    }

    /// <summary>
    /// Encodes the body as UTF-8 and writes it with the given status and content type; the caller's
    /// loop closes the response.
    /// </summary>
    public static async Task Write(HttpListenerContext ctx, string body, int status = 200, string type = "application/json")
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        var bytes = Encoding.UTF8.GetBytes(body);
        await ctx.Response.OutputStream.WriteAsync(bytes);
    }

    public void Dispose() => _listener.Close();
}
