/*
 * Checks ApiClient against a scripted local HTTP server. Each test queues replies in order and
 * makes calls, then compares the requests the server recorded, or the JSON and exceptions the
 * client gave back.
 */
using System.Collections.Concurrent;
using WelteVia.Services;

namespace WelteVia.Tests;

public sealed class ApiClientTests
{
    /// <summary>
    /// One scripted answer: a status code, body text and an optional Retry-After header value.
    /// CrashReportUploaderTests reuses it.
    /// </summary>
    internal sealed record Reply(int Status, string Body = "", string? RetryAfter = null);

    /// <summary>A 127.0.0.1 server answering with the replies in order (then 500); each request is
    /// recorded as "METHOD /path auth|- body".</summary>
    internal static LocalServer Scripted(ConcurrentQueue<string> seen, params Reply[] replies)
    {
        var queue = new ConcurrentQueue<Reply>(replies);
        return new LocalServer(async ctx =>
        {
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            seen.Enqueue($"{ctx.Request.HttpMethod} {ctx.Request.Url!.AbsolutePath} {ctx.Request.Headers["Authorization"] ?? "-"} {body}");
            var reply = queue.TryDequeue(out var r) ? r : new Reply(500);
            if (reply.RetryAfter != null) ctx.Response.AddHeader("Retry-After", reply.RetryAfter);
            await LocalServer.Write(ctx, reply.Body, reply.Status);
        });
    }

    [Fact]
    public async Task GetAndPostSendTheBearerTokenAndReturnTheJson()
    {
        var seen = new ConcurrentQueue<string>();
        using var server = Scripted(seen, new(200, """{"name":"x"}"""), new(200, """{"ok":true}"""), new(200, "{}"));
        var api = new ApiClient(server.BaseUrl + "/");

        Assert.Equal("x", (await api.GetJsonAsync("me", "tok")).GetProperty("name").GetString());
        Assert.True((await api.PostJsonAsync("/friends", "tok", """{"id":7}""")).GetProperty("ok").GetBoolean());
        await api.GetJsonAsync("/public");

        // The relative "me" and the rooted "/friends" both land directly under the base URL's
        // trailing slash. A call without a token sends no Authorization header, recorded as "-",
        // and a GET ends with an empty body after the last space.
        Assert.Equal(new[] { "GET /me Bearer tok ", """POST /friends Bearer tok {"id":7}""", "GET /public - " }, seen);
    }

    [Fact]
    public async Task AnErrorBodyIsReturnedAndAnyOtherFailureThrows()
    {
        // The 403 carries a JSON error text, so it comes back as data. The 502 has a non-JSON body
        // and the 400 has only blank error text, so both throw.
        using var server = Scripted(new(), new(403, """{"error":"not allowed"}"""), new(502, "Bad gateway"), new(400, """{"error":" "}"""));
        var api = new ApiClient(server.BaseUrl);

        Assert.Equal("not allowed", (await api.GetJsonAsync("/a")).GetProperty("error").GetString());
        Assert.Contains("HTTP 502", (await Assert.ThrowsAsync<InvalidOperationException>(() => api.GetJsonAsync("/b"))).Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.PostJsonAsync("/c", "tok"));   // blank error text
    }
}
