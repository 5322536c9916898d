using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace WelteVia.Services;

/// Thrown for any ahub API failure: non-2xx HTTP, an unusable (non-JSON) body,
/// or an envelope with success=false. NotAvailable is true for the 404 a player
/// gets when the server has no matching content / no active campaign — callers
/// treat that as "nothing to do", not as an error.
public sealed class EntryListApiException : Exception
{
    public int? StatusCode { get; }
    public bool NotAvailable { get; }

    public EntryListApiException(string message, int? statusCode = null, bool notAvailable = false)
        : base(message)
    {
        StatusCode = statusCode;
        NotAvailable = notAvailable;
    }
}

/// Local-development overrides, read from <dir>\entrylist.dev.json (next to the
/// launcher exe). Only canary builds read the file.
/// Usage: create the file, restart, watch logs\entry-lists.log for "DEV config".
public sealed class EntryListDevConfig
{
    public const string FileName = "entrylist.dev.json";

    /// ahub API base URL override, e.g. "http://127.0.0.1:8787/entry-list-api".
    /// Only loopback http/https URLs are kept; anything else is ignored at load time.
    [JsonPropertyName("apiBaseUrl")]
    public string? ApiBaseUrl { get; set; }

    [JsonPropertyName("allowLoopbackJoin")]
    public bool AllowLoopbackJoin { get; set; }

    /// Component-host overrides by manifest key.
    [JsonPropertyName("components")]
    public Dictionary<string, ComponentsManifest.Component>? Components { get; set; }

    /// True when the URI's host is a loopback name or a loopback IP literal.
    public static bool IsLoopbackHost(Uri uri) =>
        uri.IsLoopback || (System.Net.IPAddress.TryParse(uri.Host, out var ip) && System.Net.IPAddress.IsLoopback(ip));

    /// Loaded once. Null outside canary builds, so a stale file next to a
    /// production exe has no effect.
    public static EntryListDevConfig? Current { get; } = Load();

    private static EntryListDevConfig? Load()
    {
        // The file is read only on canary builds, so a stale copy beside a production exe never
        // redirects the service.
        if (!ProductIdentity.IsCanary) return null; // production launcher ignores the file
        try
        {
            var path = System.IO.Path.Combine(AppContext.BaseDirectory, FileName);

            if (!System.IO.File.Exists(path)) return null;

            var config = JsonSerializer.Deserialize<EntryListDevConfig>(
                System.IO.File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });

            var raw = config?.ApiBaseUrl;
            if (raw is { Length: > 0 })
            {
                // Only absolute http/https URLs whose host is loopback survive; any other value
                // becomes null, so the override can point the client at the local machine and
                // nowhere else. The stored value has trailing slashes trimmed so ApiBase +
                // "/api/v2/..." never doubles a slash.
                config!.ApiBaseUrl = Uri.TryCreate(raw.TrimEnd('/'), UriKind.Absolute, out var uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                    && IsLoopbackHost(uri)
                    ? raw.TrimEnd('/')
                    : null;
                if (config.ApiBaseUrl is null)
                    EntryListLog.Write($"DEV config: apiBaseUrl {raw} ignored (not loopback)");
            }
            else if (config is not null)
            {
                // An empty string is normalised to null so ApiBase falls through to the production
                // address rather than producing a relative URL.
                config.ApiBaseUrl = null;
            }

            EntryListLog.Write($"DEV config {path}: apiBaseUrl={config?.ApiBaseUrl} allowLoopbackJoin={config?.AllowLoopbackJoin} components={string.Join(",", config?.Components?.Keys ?? Enumerable.Empty<string>())}");
            return config;
        }
        catch (Exception e)
        {
            EntryListLog.Write("DEV config unreadable: " + e.Message);
            return null;
        }
    }
}

/// HTTP client for the ahub entry-list API at
/// https://entrylist.example/entry-list-api/api/v2/*
/// (envelope = { success, data, error }).
public sealed class EntryListClient
{
    private const string ProductionApiBase = "https://entrylist.example/entry-list-api";
    private const string ApiPrefix = "/api/v2";

    private readonly string? _apiBaseOverride;

    public EntryListClient() { }

    /// <summary>
    /// The trailing slash is trimmed here for the same reason as in the dev file: paths are
    /// appended with a leading slash.
    /// </summary>
    internal EntryListClient(string apiBase) => _apiBaseOverride = apiBase.TrimEnd('/');

    /// <summary>
    /// Precedence is the constructor argument, then the dev file, then production. Current is
    /// loaded once, so changing the dev file needs a restart.
    /// </summary>
    public string ApiBase => _apiBaseOverride ?? EntryListDevConfig.Current?.ApiBaseUrl ?? ProductionApiBase;
    public string? AuthToken { get; set; }

    /// Per-request timeout of 15s.
    private static HttpClient CreateHttpClient()
    {
        var http = ApiMetrics.Client(TimeSpan.FromSeconds(15));
        http.DefaultRequestHeaders.UserAgent.ParseAdd("WelteVia/1.0");
        http.DefaultRequestHeaders.Add("X-EvnoVia-Client", "launcher");
        return http;
    }

    private (string Addr, DateTime At, Manifest Value)? _lastManifest;
    private readonly object _manifestLock = new();

    /// Manifest for a server. The address goes out as "ip:port" (the server's
    /// TCP port) in the X-EvnoVia-Server-Addr header. reuseWithin returns a recent
    /// manifest for the same address without a second round trip. The cache is
    /// guarded by _manifestLock.
    public async Task<Manifest> GetManifestAsync(
        string ip,
        int tcpPort,
        TimeSpan? reuseWithin = null,
        CancellationToken ct = default)
    {
        var addr = $"{ip}:{tcpPort}";
        // The cache holds only the most recent address; a manifest for another server replaces it.
        // Without reuseWithin the service is always asked and the cache is still refreshed.
        if (reuseWithin is { } window)
        {
            lock (_manifestLock)
                if (_lastManifest is { } last && last.Addr == addr && DateTime.UtcNow - last.At < window)
                {
                    EntryListLog.Write("manifest " + addr + ": reusing session " + last.Value.SessionId);
                    return last.Value;
                }
        }

        // A null or missing "data" field yields null from SendAsync and becomes an exception here,
        // so callers never receive a null manifest.
        var manifest = await SendAsync<Manifest>(ApiPrefix + "/manifest", addr, null, ct)
            ?? throw new EntryListApiException("Empty manifest response.");

        EntryListLog.Write($"GET /manifest {addr} -> server={manifest.ServerId} pack={manifest.PackId} cars={manifest.Cars.Count} size={manifest.PackSize}");
        lock (_manifestLock)
            _lastManifest = (addr, DateTime.UtcNow, manifest);
        return manifest;
    }

    /// Manifest without a server address.
    public async Task<Manifest> GetDefaultManifestAsync(CancellationToken ct = default)
    {
        return await SendAsync<Manifest>(ApiPrefix + "/manifest", null, null, ct)
            ?? throw new EntryListApiException("Empty manifest response.");
    }

    /// Short-lived signed URL for one car archive (/api/v2/cars/{carId}/download).
    public async Task<CarDownload> GetCarDownloadAsync(
        string carId,
        string ip,
        int tcpPort,
        string sessionId,
        CancellationToken ct = default)
    {
        // The car id is escaped so an id containing '/' or '?' stays one path segment.
        var path = ApiPrefix + "/cars/" + Uri.EscapeDataString(carId) + "/download";
        return await SendAsync<CarDownload>(path, $"{ip}:{tcpPort}", sessionId, ct)
            ?? throw new EntryListApiException("Empty download-link response.");
    }

    private async Task<T?> SendAsync<T>(string path, string? serverAddr, string? sessionId, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, ApiBase + path);
        if (!string.IsNullOrEmpty(serverAddr)) req.Headers.Add("X-EvnoVia-Server-Addr", serverAddr);
        if (!string.IsNullOrEmpty(sessionId)) req.Headers.Add("X-EvnoVia-Session", sessionId);
        if (!string.IsNullOrEmpty(AuthToken))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AuthToken);

        using var resp = await Http.SendAsync(req, ct);
        // The body is read before the 404 check so the connection is drained even on that path.
        var body = await resp.Content.ReadAsStringAsync(ct);
        // 404 is checked before parsing because the body may not be JSON; NotAvailable lets
        // callers treat it as nothing to do.
        if (resp.StatusCode == HttpStatusCode.NotFound)
            throw new EntryListApiException("Content is not available to this player.", (int)resp.StatusCode, true);

        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(body);
            root = doc.RootElement.Clone();
        }
        catch
        {
            throw new EntryListApiException($"ahub {path} returned non-JSON (HTTP {(int)resp.StatusCode}).", (int)resp.StatusCode);
        }

        // An explicit success=false takes precedence over the HTTP status so the service's own
        // message reaches the player. A missing "success" counts as success.
        if (root.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.False)
        {
            var message = root.TryGetProperty("error", out var err) && err.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String
                ? msg.GetString()! : "Request failed.";
            throw new EntryListApiException(message, (int)resp.StatusCode);
        }

        // The status is checked only after the envelope, so a non-2xx JSON body without
        // success=false still fails here.
        if (!resp.IsSuccessStatusCode)
            throw new EntryListApiException($"ahub {path} failed: HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}", (int)resp.StatusCode);

        if (!root.TryGetProperty("data", out var data) || data.ValueKind == JsonValueKind.Null)
            return default;

        return JsonSerializer.Deserialize<T>(data.GetRawText(), JsonOpts);
    }

    /// <summary>
    /// One static HttpClient is shared by all instances to reuse connections; per-request headers
    /// go on each message, never on this client.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public sealed class Car
    {
        [JsonPropertyName("car_id")] public string? CarId { get; set; }
        [JsonPropertyName("version")] public string? Version { get; set; }
        [JsonPropertyName("file_size")] public long FileSize { get; set; }
        [JsonPropertyName("download_url")] public string? DownloadUrl { get; set; }
        [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
        [JsonPropertyName("order")] public int Order { get; set; }
        /// <summary>Native package descriptor (null when absent), mapped from the
        /// manifest's cars[].native field.</summary>
        [JsonPropertyName("native")] public NativeCar? Native { get; set; }
    }

    public sealed class NativeCar
    {
        [JsonPropertyName("folder")] public string? Folder { get; set; }
        [JsonPropertyName("version")] public string? Version { get; set; }
        [JsonPropertyName("download_url")] public string? DownloadUrl { get; set; }
        [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
        [JsonPropertyName("file_size")] public long FileSize { get; set; }
        /// <summary>Native sound-source hint (null when absent).</summary>
        [JsonPropertyName("sound")] public NativeSound? Sound { get; set; }
    }

    public sealed class NativeSound
    {
        [JsonPropertyName("file")] public string? File { get; set; }
        [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
        [JsonPropertyName("file_size")] public long FileSize { get; set; }
        [JsonPropertyName("download_url")] public string? DownloadUrl { get; set; }
        [JsonPropertyName("source_car_id")] public string? SourceCarId { get; set; }
    }

    public sealed class Manifest
    {
        [JsonPropertyName("server_id")] public string? ServerId { get; set; }
        [JsonPropertyName("pack_id")] public string? PackId { get; set; }
        [JsonPropertyName("pack_size")] public long PackSize { get; set; }
        [JsonPropertyName("session_id")] public string? SessionId { get; set; }
        // A server with no cars configured may send "cars": null; it reads as an empty list.
        private List<Car> _cars = [];
        [JsonPropertyName("cars")] public List<Car> Cars { get => _cars; set => _cars = value ?? []; }
    }

    public sealed class CarDownload
    {
        [JsonPropertyName("download_url")] public string? DownloadUrl { get; set; }
        [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
        [JsonPropertyName("file_size")] public long FileSize { get; set; }
    }
}
