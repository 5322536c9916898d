/*
 * Tests CrashReportUploader against scripted local servers. Each test writes a fresh report zip
 * and sends it with an injected wait function that only records the delays it is asked for. It
 * then checks the result, the requests seen and the waits.
 */
using System.Collections.Concurrent;
using System.Text;
using WelteVia.Services;
using Reply = WelteVia.Tests.ApiClientTests.Reply;

namespace WelteVia.Tests;

public sealed class CrashReportUploaderTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("crash").FullName;
    /// <summary>
    /// Waits the uploader asks for are recorded here instead of slept, so the retry tests finish at
    /// once.
    /// </summary>
    private readonly List<TimeSpan> _delays = new();
    private readonly ConcurrentQueue<string> _seen = new();

    public void Dispose() => Directory.Delete(_dir, true);

    private Task<CrashReportUploader.Result> Send(string apiBase, Func<string?> token, Func<Task<bool>>? refresh = null)
    {
        var report = Path.Combine(_dir, $"crash_{Guid.NewGuid():N}.report");
        File.WriteAllBytes(report, CrashReportTests.Zip(("log.txt", Encoding.UTF8.GetBytes("crash\n"))));
        // The refresh callback defaults to one that reports no new token.
        return CrashReportUploader.SendAsync(report, apiBase, token, refresh ?? (() => Task.FromResult(false)),
            new HttpClient(), d => { _delays.Add(d); return Task.CompletedTask; });
    }

    [Fact]
    public async Task CreatedGivesTheReportId()
    {
        using var server = ApiClientTests.Scripted(_seen, new Reply(201, """{"data":{"id":"r-42"}}"""));

        Assert.Equal(new CrashReportUploader.Result(true, "r-42", null), await Send(server.BaseUrl, () => "tok"));

        var sent = Assert.Single(_seen);
        Assert.StartsWith("POST /launcher/crash-reports Bearer tok ", sent);
        // The recorded body is the multipart upload, whose form field is named report.
        Assert.Contains("name=report", sent);
    }

    [Fact]
    public async Task UnauthorizedRefreshesOnceAndRetriesWithTheNewToken()
    {
        using var server = ApiClientTests.Scripted(_seen, new Reply(401), new Reply(401, """{"error":"token revoked"}"""));
        var token = "old";
        var refreshes = 0;

        var result = await Send(server.BaseUrl, () => token, () => { refreshes++; token = "new"; return Task.FromResult(true); });

        // After one refresh, the second 401 is final and returns the server's error text without
        // any wait.
        Assert.Equal(new CrashReportUploader.Result(false, null, "token revoked"), result);
        Assert.Equal(1, refreshes);
        // Parts 2 and 3 of each recorded line are the Authorization scheme and the token.
        Assert.Equal(new[] { "Bearer old", "Bearer new" }, _seen.Select(s => s.Split(' ')[2] + " " + s.Split(' ')[3]));
        Assert.Empty(_delays);
    }

    [Fact]
    public async Task OnlyTransportAndGatewayFailuresAreRetried()
    {
        string closed;
        // Disposing the server closes its port, so every attempt fails to connect.
        using (var gone = ApiClientTests.Scripted(_seen)) closed = gone.BaseUrl;
        Assert.StartsWith("Couldn't reach", (await Send(closed, () => "tok")).Error);
        // There are three attempts in all, with waits of 5 s and then 10 s before the uploader
        // gives up.
        Assert.Equal(new[] { TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10) }, _delays);

        _delays.Clear();
        using var gateway = ApiClientTests.Scripted(_seen, new Reply(503, RetryAfter: "90"), new Reply(201, """{"data":{"id":"r-1"}}"""));
        Assert.Equal("r-1", (await Send(gateway.BaseUrl, () => "tok")).ReportId);
        Assert.Equal(new[] { TimeSpan.FromSeconds(30) }, _delays);   // the server's wait, capped

        _seen.Clear();
        using var busy = ApiClientTests.Scripted(_seen, new Reply(429), new Reply(201));
        Assert.StartsWith("You've sent several", (await Send(busy.BaseUrl, () => "tok")).Error);
        // A 429 is not retried: only one request is made, and the 201 queued after it is never
        // used.
        Assert.Single(_seen);
    }
}
