/*
 * Runs EntryListDownloader against a local server whose failing answers are chosen per request,
 * and checks that the finished file matches the served bytes. Each test supplies the URL resolver
 * and any partial file left over from an earlier download.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using WelteVia.Services;

namespace WelteVia.Tests;

[Collection("Home")]
public class EntryListDownloaderTests
{
    private static readonly byte[] Body = Encoding.ASCII.GetBytes("car archive bytes 0123456789");
    /// <summary>
    /// Lowercase hex SHA-256 of Body, passed as the expected hash.
    /// </summary>
    private static readonly string Sha = Convert.ToHexString(SHA256.HashData(Body)).ToLowerInvariant();

    // `status` picks a failing answer for a request, or null to serve the file; the retry waits 2 s.
    private static async Task Download(Func<HttpListenerRequest, int?> status, Func<string, Func<CancellationToken, Task<string>>> resolve, string? partial)
    {
        using var server = new LocalServer(async ctx =>
        {
            ctx.Response.StatusCode = status(ctx.Request) ?? 200;
            if (ctx.Response.StatusCode == 200) await ctx.Response.OutputStream.WriteAsync(Body);
        });
        var dir = Directory.CreateTempSubdirectory("wv-dl-").FullName;
        try
        {
            var dest = Path.Combine(dir, "car.zip");
            // A partial download sits at the destination name plus .part.
            if (partial != null) File.WriteAllText(dest + ".part", partial);
            // Caps the whole download at 20 s, so a stuck retry fails the test instead of hanging
            // it.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await new EntryListDownloader().DownloadFileAsync("car", Body.Length, Sha,
                resolve(server.BaseUrl + "/car.zip"), dest, null, cts.Token);
            Assert.Equal(Body, File.ReadAllBytes(dest));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public Task Range_not_satisfiable_restarts_from_zero() =>
        // A stale partial longer than the file gets 416 for any Range request.
        Download(req => req.Headers["Range"] != null ? 416 : null,
            url => _ => Task.FromResult(url), partial: new string('x', 100));

    [Fact]
    public Task Expired_link_is_re_resolved()
    {
        var calls = 0;
        // The resolver numbers each call, so the first URL carries sig=1 and gets 403, while the
        // re-resolved sig=2 is served.
        return Download(req => req.QueryString["sig"] == "1" ? 403 : null,
            url => _ => Task.FromResult($"{url}?sig={Interlocked.Increment(ref calls)}"), partial: null);
    }
}
