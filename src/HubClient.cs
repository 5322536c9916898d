using System.Net.Http;
using System.Text.Json;

namespace WelteVia.Services;

/// <summary>
/// HTTP client for the community hub. Returns parsed JSON bodies; callers walk the result and catch failures themselves.
/// </summary>
public sealed class HubClient
{
    private const string BaseUrl = "https://hub.launcher.example";

    /// <summary>Generic GET helper returning the parsed JSON body. Caller decides the schema by walking the returned <see cref="JsonElement"/>. Throws on a non-success status.</summary>
    /// <param name="ct">Cancellation token forwarded to HttpClient.</param>
    public async Task<JsonElement> GetJsonAsync(string path, string? query, CancellationToken ct = default)
    {
        // A leading slash is added so "x" and "/x" build the same URL.
        if (!path.StartsWith('/'))
            path = "/" + path;
        string url = string.IsNullOrEmpty(query) ? BaseUrl + path : BaseUrl + path + "?" + query;
        using HttpResponseMessage resp = await Http.GetAsync(url, ct);
        // The body is read before the status check so a failed request still drains the response.
        string body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"hub {path} failed: HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");
        using JsonDocument doc = JsonDocument.Parse(body);
        // Clone is needed because the element would point into the document disposed at the end of
        // this method.
        return doc.RootElement.Clone();
    }

    /// <summary>Shared HttpClient created through ApiMetrics with a 15-second timeout.</summary>
    private static readonly HttpClient Http = ApiMetrics.Client(TimeSpan.FromSeconds(15));
}
