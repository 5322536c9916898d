/*
 * Reads an Assetto Corsa server's HTTP endpoints and maps them onto the app's ServerInfo and
 * ServerDetails models. GetInfoAsync fetches /INFO and tidies the server name. GetDetailsAsync
 * tries the /api/details endpoint first and falls back to the JSON endpoint when that yields null.
 * The API path parses the body once, stamps a tier on each car from the reserved-slot map and
 * picks a feature list. Every failure, including a timeout or cancellation, is caught and returned
 * as null, and all requests share one static HttpClient and one set of options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using WelteVia.Models;

namespace WelteVia.Services;

/// <summary>
/// AC server directory client.
///
/// The details payload does NOT include a tier on any car. The tier lives in
/// extensions.reservedSlots, keyed "{id}_t{1|2|3}" with a list of car indexes;
/// we parse that map and stamp each slot, all others read as Tier 0.
/// </summary>
public sealed class ServerClient
{
    // One process-wide client shared by every poll.
    private static readonly HttpClient Http = ApiMetrics.Client(TimeSpan.FromSeconds(5));

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Captures one digit after "_t" at the end of a key, so "x_t2" gives 2; digits outside 1..3
    /// are rejected later.
    /// </summary>
    private static readonly Regex TierKey = new(@"_t(\d)$", RegexOptions.Compiled);
    // Strips an info-emoji port hint from the server name.
    private static readonly Regex CmPortHint = new(@"\s*ℹ️?\s*\d*", RegexOptions.Compiled);

    public async Task<ServerInfo?> GetInfoAsync(string host, int httpPort, CancellationToken ct = default)
    {
        try
        {
            var url = $"http://{host}:{httpPort}/INFO";
            // Any exception here, including cancellation through ct, falls to the catch and
            // becomes null rather than propagating.
            using var resp = await Http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode) return null;

            var info = await JsonSerializer.DeserializeAsync<ServerInfo>(await resp.Content.ReadAsStreamAsync(ct), JsonOpts, ct);
            if (info is not null) info.Name = CmPortHint.Replace(info.Name, "").Trim();
            return info;
        }
        catch { return null; }
    }

    public async Task<ServerDetails?> GetDetailsAsync(string host, int httpPort, string steamId64, CancellationToken ct = default)
    {
        try
        {
            // A null from the API path covers both an error there and a payload without cars, and
            // either one sends the call to the older endpoint.
            var apiDetails = await GetApiDetailsAsync(host, httpPort, steamId64, ct);
            if (apiDetails is not null) return apiDetails;

            // %7C is the percent-encoded "|", so the request path is JSON|{steamId64}.
            var url = $"http://{host}:{httpPort}/JSON%7C{steamId64}";
            using var resp = await Http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode) return null;

            return await JsonSerializer.DeserializeAsync<ServerDetails>(await resp.Content.ReadAsStreamAsync(ct), JsonOpts, ct);
        }
        catch { return null; }
    }

    private async Task<ServerDetails?> GetApiDetailsAsync(string host, int httpPort, string steamId64, CancellationToken ct)
    {
        try
        {
            var url = $"http://{host}:{httpPort}/api/details?guid={steamId64}";
            using var resp = await Http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode) return null;

            // The JsonDocument is kept alive so ExtractFeatures can rescan the raw root beyond
            // what the typed model captured.
            using var body = await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync(ct), default, ct);
            var api = JsonSerializer.Deserialize<ApiDetails>(body.RootElement, JsonOpts);
            if (api?.Players?.Cars is not { } cars)
                return null;

            var tiers = new Dictionary<int, int>();
            // If an index appears under more than one key, the key enumerated last sets its tier.
            foreach (var (key, carIdxs) in api.Extensions?.ReservedSlots ?? new())
            {
                var m = TierKey.Match(key);
                if (!m.Success || carIdxs is null) continue;
                var t = int.Parse(m.Groups[1].Value);
                if (t < 1 || t > 3) continue;
                // Example: {"a_t3":[0,2]} gives tiers {0:3, 2:3}, so cars 0 and 2 become Tier 3
                // and car 1 becomes Tier 0.
                foreach (var ci in carIdxs) tiers[ci] = t;
            }

            // Indexes in the map beyond the car count are ignored, and every car is assigned a
            // tier.
            for (int i = 0; i < cars.Count; i++)
                cars[i].Tier = tiers.TryGetValue(i, out var tier) ? tier : 0;

            return new ServerDetails
            {
                Cars = cars,
                Features = ExtractFeatures(body.RootElement, api.Features)
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Every root property named "features", in any casing, is checked; the longest string array
    /// wins over the fallback. Example: fallback ["a"] and "Features":["a","b"] give ["a","b"].
    /// </summary>
    private static List<string> ExtractFeatures(JsonElement root, List<string>? fallback)
    {
        var features = fallback ?? new List<string>();
        if (root.ValueKind != JsonValueKind.Object) return features;

        foreach (var prop in root.EnumerateObject())
        {
            if (!prop.Name.Equals("features", StringComparison.OrdinalIgnoreCase))
                continue;

            var source = prop.Value;

            if (source.ValueKind == JsonValueKind.Array)
            {
                // Non-string entries are dropped before the count comparison.
                var parsed = source.EnumerateArray()
                    .Where(value => value.ValueKind == JsonValueKind.String)
                    .Select(value => value.GetString()!)
                    .ToList();
                // A list of equal length leaves the earlier choice in place.
                if (parsed.Count > features.Count) features = parsed;
            }
        }

        return features;
    }

    private sealed class ApiDetails
    {
        [JsonPropertyName("players")]
        public ApiPlayers? Players { get; set; }

        [JsonPropertyName("extensions")]
        public ApiExtensions? Extensions { get; set; }

        [JsonPropertyName("features")]
        public List<string>? Features { get; set; }
    }

    private sealed class ApiPlayers
    {
        [JsonPropertyName("Cars")]
        public List<CarSlot>? Cars { get; set; }
    }

    private sealed class ApiExtensions
    {
        [JsonPropertyName("reservedSlots")]
        public Dictionary<string, List<int>>? ReservedSlots { get; set; }
    }
}
