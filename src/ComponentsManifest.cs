/*
 * Downloads a JSON map of named components, each with a URL, SHA-256 hash and optional version,
 * caches it in memory, and lets GetAsync look up one key. A semaphore-guarded recheck makes
 * concurrent first callers share one download. A failed fetch is traced and not cached, so the
 * next call retries.
 */
using System.Net.Http;
using System.Text.Json;

namespace WelteVia.Services;

public static class ComponentsManifest
{
    public sealed record Component(string Url, string Sha256, string? Version = null);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Case-insensitive matching lets lowercase JSON keys bind to the record's properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private static Dictionary<string, Component>? _cache;
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private const string ManifestUrl = "https://cdn.evnovia.gg/assets/launcher/components.json";

    public static async Task<Component?> GetAsync(string key)
    {
        var all = await LoadAsync();
        // Null means either the manifest failed to load or the key is absent.
        return all != null && all.TryGetValue(key, out var c) ? c : null;
    }

    private static async Task<Dictionary<string, Component>?> LoadAsync()
    {
        if (_cache != null) return _cache;
        await Gate.WaitAsync();
        try
        {
            if (_cache != null) return _cache;
            using var resp = await Http.GetAsync(ManifestUrl);
            resp.EnsureSuccessStatusCode();
            await using var stream = await resp.Content.ReadAsStreamAsync();
            var loaded = await JsonSerializer.DeserializeAsync<Dictionary<string, Component>>(stream, JsonOpts);
            // Dev entries replace manifest entries with the same key; they are applied only when
            // the download succeeded, and before the cache is published to unlocked readers.
            if (loaded != null && EntryListDevConfig.Current?.Components is { } dev)
                foreach (var (k, v) in dev) loaded[k] = v;
            return _cache = loaded;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[components] manifest fetch failed: {ex.Message}");
            return null;
        }
        finally { Gate.Release(); }
    }
}
