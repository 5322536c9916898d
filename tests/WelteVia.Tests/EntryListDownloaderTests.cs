using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using WelteVia.Services;
using Xunit;

namespace WelteVia.Tests;

[Collection("Home")]
public class EntryListDownloaderTests
{
    private static readonly byte[] Body = Encoding.ASCII.GetBytes("car archive bytes 0123456789");
    private static readonly string Sha = Convert.ToHexString(SHA256.HashData(Body)).ToLowerInvariant();

    // Serves Body on 127.0.0.1; `status` picks a non-200 answer for a request, or null to serve the file.
    private static async Task Run(Func<HttpListenerRequest, int?> status, Func<string, Func<CancellationToken, Task<string>>> resolve, string? partial)
    {
        var home = Directory.CreateTempSubdirectory("wv-dl-").FullName;
        var oldHome = Environment.GetEnvironmentVariable("HOME");
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        Directory.CreateDirectory(Path.Combine(home, "Documents"));
        Environment.SetEnvironmentVariable("HOME", home);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var serving = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await http.GetContextAsync(); } catch { return; }
                var code = status(ctx.Request);
                ctx.Response.StatusCode = code ?? 200;
                if (code == null) await ctx.Response.OutputStream.WriteAsync(Body);
                ctx.Response.Close();
            }
        });
        try
        {
            var dest = Path.Combine(home, "car.zip");
            if (partial != null) File.WriteAllText(dest + ".part", partial);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await new EntryListDownloader().DownloadFileAsync("car", Body.Length, Sha,
                resolve($"http://127.0.0.1:{port}/car.zip"), dest, null, cts.Token);
            Assert.Equal(Body, File.ReadAllBytes(dest));
        }
        finally
        {
            http.Stop();
            await serving;
            Environment.SetEnvironmentVariable("HOME", oldHome);
            Directory.Delete(home, true);
        }
    }

    [Fact]
    public Task Range_not_satisfiable_restarts_from_zero() =>
        // A stale partial longer than the file gets 416 for any Range request.
        Run(req => req.Headers["Range"] != null ? 416 : null,
            url => _ => Task.FromResult(url), partial: new string('x', 100));

    [Fact]
    public Task Expired_link_is_re_resolved()
    {
        var calls = 0;
        return Run(req => req.QueryString["sig"] == "1" ? 403 : null,
            url => _ => Task.FromResult($"{url}?sig={Interlocked.Increment(ref calls)}"), partial: null);
    }
}
