using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelteVia.Services;

/// <summary>
/// Server-content awareness: which cars / tracks a server bundles, the versions it offers,
/// and what's installed locally (reading <c>content/{type}/{slot}/ui/ui_{type}.json</c> directly —
/// no CSP dependency).
/// </summary>
public static class ContentVerifier
{
    // Not using-disposed: a single static client is the documented pattern (instance members; no per-call property is mutated).
    private static readonly HttpClient Http = CreateHttpClient();

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private static HttpClient CreateHttpClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("WelteVia/1.0");
        return http;
    }

    // ------------------------------------------------------------------ response shapes

    public sealed class ContentItem
    {
        [JsonPropertyName("version")] public string? Version { get; set; }
        [JsonPropertyName("url")] public string? Url { get; set; }
    }

    public sealed class Content
    {
        [JsonPropertyName("cars")] public Dictionary<string, ContentItem>? Cars { get; set; }
        [JsonPropertyName("track")] public ContentItem? Track { get; set; }
    }

    public sealed class ExtendedDetails
    {
        public int WrappedPort { get; set; }   // from /api/details.wrappedPort, or the queried port
        public Content? Content { get; set; }  // null when the server doesn't advertise content
    }

    public sealed class LocalContentEntry
    {
        public bool Found { get; set; }
        public string? Version { get; set; }    // from ui_{type}.json; null when absent/unparseable
        public bool Healthy { get; set; } = true; // false = the folder exists but no AC-loadable kn5 / ui json
    }

    public sealed class LocalContentMap
    {
        public LocalContentEntry? Track { get; set; }
        public Dictionary<string, LocalContentEntry> Cars { get; set; } = new();
    }

    // ------------------------------------------------------------------ AssettoServer extended details

    /// <summary>
    /// Tries to discover the server's extended details (WrappedPort + content map). When /INFO advertises a
    /// wrappedPort, that port is queried; otherwise the HTTP port and the port after it are queried together.
    /// Returns null if the server doesn't advertise / respond.
    /// </summary>
    public static async Task<ExtendedDetails?> GetExtendedDetailsAsync(string ip, int httpPort, string? steamId)
    {
        var guid = string.IsNullOrEmpty(steamId) ? "-1" : steamId;
        // One 14-second budget covers the /INFO probe and both detail fetches, while each single
        // request is still capped by the client's 8-second timeout.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(14));
        var ct = cts.Token;

        // A port advertised by /INFO is taken as the only answer, so the HTTP-port guess is never
        // tried in that case.
        var wrapped = await DiscoverWrappedPortAsync(ip, httpPort, ct);
        if (wrapped is { } p)
            return await FetchExtendedDetailsAsync(ip, p, guid, ct);

        // Both requests start before either is awaited, so the two ports are probed at the same
        // time and the slower port does not add its latency on top.
        var sameOriginTask = FetchExtendedDetailsAsync(ip, httpPort, guid, ct);
        var nextPortTask = FetchExtendedDetailsAsync(ip, httpPort + 1, guid, ct);

        // The HTTP port's answer wins only if it carries a track or car with a url or version.
        // Otherwise the next port's answer is used, and the HTTP port's answer is the fallback
        // when the next port gives nothing.
        var sameOrigin = await sameOriginTask;
        if (sameOrigin?.Content is { } c
            && ((c.Track is { } t && (t.Url != null || t.Version != null))
                || (c.Cars?.Values.Any(car => car?.Url != null || car?.Version != null) ?? false)))
        {
            // This abandons the still-running next-port request, since its answer is no longer
            // needed.
            cts.Cancel();
            return sameOrigin;
        }

        // no usable content on the HTTP port itself: prefer the next port's answer
        return await nextPortTask ?? sameOrigin;
    }

    /// <summary>GET /INFO then read its wrappedPort. Null on any failure or when absent.</summary>
    private static async Task<int?> DiscoverWrappedPortAsync(string ip, int httpPort, CancellationToken ct)
    {
        try
        {
            var url = $"http://{ip}:{httpPort}/INFO";
            using var resp = await Http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode) return null;
            using var stream = await resp.Content.ReadAsStreamAsync(ct);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
            if (doc.RootElement.TryGetProperty("wrappedPort", out var wp) && wp.ValueKind == JsonValueKind.Number)
                return wp.GetInt32();
        }
        catch
        {
            // timeouts, connection refused, malformed JSON, etc.
        }
        return null;
    }

    // GET /api/details?guid=<id> on a port that serves it; returns content map + wrappedPort, or null
    private static async Task<ExtendedDetails?> FetchExtendedDetailsAsync(string ip, int port, string guid, CancellationToken ct)
    {
        // When no Steam id is given, guid is "-1" (set by the caller).
        var url = $"http://{ip}:{port}/api/details?guid={guid}";
        try
        {
            using var resp = await Http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode) return null;
            await using var stream = await resp.Content.ReadAsStreamAsync(ct);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
            var root = doc.RootElement;

            // WrappedPort defaults to the queried port, so a response without wrappedPort still
            // reports where it came from.
            var details = new ExtendedDetails { WrappedPort = port };
            if (root.TryGetProperty("wrappedPort", out var wp) && wp.ValueKind == JsonValueKind.Number)
                details.WrappedPort = wp.GetInt32();

            // A missing or non-object "content" leaves Content null, which callers read as "server
            // advertises nothing".
            if (root.TryGetProperty("content", out var contentEl) && contentEl.ValueKind == JsonValueKind.Object)
                details.Content = JsonSerializer.Deserialize<Content>(contentEl.GetRawText(), JsonOpts);
            return details;
        }
        catch
        {
            return null;
        }
    }

    // ------------------------------------------------------------------ local content scan

    /// <summary>
    /// Scan local AC content/cars/{carId}/ui/ui_car.json and content/tracks/{baseId}/ui/ui_track.json.
    /// Missing file = Found:false; existing but no version inside = Found:true, Version:null.
    /// trackId may be "mugello" or "vallelunga/vallelunga_2021" — the base folder is split on the first '/'.
    /// </summary>
    public static LocalContentMap ReadLocal(IEnumerable<string> carIds, string? trackId) =>
        ReadLocal(carIds, trackId, AcPaths.FindAcInstallPath());

    internal static LocalContentMap ReadLocal(IEnumerable<string> carIds, string? trackId, string? acPath)
    {
        var map = new LocalContentMap();
        // With no AC install, every requested car and the track are reported as not found rather
        // than skipped, so callers can look up any id they asked for.
        if (string.IsNullOrEmpty(acPath))
        {
            // A duplicate car id simply overwrites its own entry.
            foreach (var id in carIds) map.Cars[id] = new LocalContentEntry { Found = false };
            if (trackId is not null) map.Track = new LocalContentEntry { Found = false };
            return map;
        }

        var carsRoot = Path.Combine(acPath, "content", "cars");
        foreach (var id in carIds)
        {
            var carDir = Path.Combine(carsRoot, id);
            // confined to content/cars: an advertised slot like "." or ".." can never target outside it
            if (!IsInsideDirectory(carDir, carsRoot) || !Directory.Exists(carDir))
            {
                map.Cars[id] = new LocalContentEntry { Found = false };
                continue;
            }
            var version = ReadVersionFromUiJson(Path.Combine(carDir, "ui", "ui_car.json"));
            // Found and Healthy are separate. A folder can exist (Found) and still be unable to
            // load (Healthy false).
            map.Cars[id] = new LocalContentEntry
            {
                Found = true,
                Version = version,
                Healthy = IsCarComplete(carDir),
            };
        }

        if (!string.IsNullOrEmpty(trackId))
        {
            var tracksRoot = Path.Combine(acPath, "content", "tracks");
            // For "vallelunga/vallelunga_2021" only "vallelunga" is checked. The layout part does
            // not affect Found, Version or Healthy.
            var baseFolder = SplitTrackBase(trackId!);
            var trackDir = Path.Combine(tracksRoot, baseFolder);
            // The same confinement as for cars applies. A track id like ".." yields Found false.
            if (!IsInsideDirectory(trackDir, tracksRoot) || !Directory.Exists(trackDir))
            {
                map.Track = new LocalContentEntry { Found = false };
            }
            else
            {
                var version = ReadVersionFromUiJson(Path.Combine(trackDir, "ui", "ui_track.json"));
                map.Track = new LocalContentEntry
                {
                    Found = true,
                    Version = version,
                    Healthy = IsTrackComplete(trackDir),
                };
            }
        }

        return map;
    }

    /// <summary>
    /// AC requires a car's data archive (data.acd/data/) + ui/ui_car.json + its body model and driver
    /// collider in the car folder *itself*. Any top-level kn5 other than collider.kn5 counts as the body
    /// model. Kn5s in subfolders don't count: AC only loads the car folder's top level.
    /// </summary>
    public static bool IsCarComplete(string carDir)
    {
        if (!Directory.Exists(carDir)) return false;

        // The car data may be packed (data.acd) or unpacked (a data/ folder). Either one is
        // enough.
        var hasArchive = File.Exists(Path.Combine(carDir, "data.acd")) || Directory.Exists(Path.Combine(carDir, "data"));
        var hasUi = File.Exists(Path.Combine(carDir, "ui", "ui_car.json"));
        if (!hasArchive || !hasUi) return false;

        var hasCollider = false;
        var hasBody = false;
        // TopDirectoryOnly is deliberate. A kn5 in a subfolder must not make a car look complete.
        foreach (var kn5 in Directory.EnumerateFiles(carDir, "*.kn5", SearchOption.TopDirectoryOnly))
        {
            if (Path.GetFileName(kn5).Equals("collider.kn5", StringComparison.OrdinalIgnoreCase))
                hasCollider = true;
            else
                hasBody = true; // the body model, whatever it is named
        }

        return hasCollider && hasBody;
    }

    /// <summary>
    /// A track folder counts as complete when it holds a .kn5 model anywhere below it — flat in the base
    /// folder (monza.kn5) or in layout subfolders (vallelunga_2021/track.kn5).
    /// </summary>
    public static bool IsTrackComplete(string trackDir) =>
        Directory.Exists(trackDir) &&
        Directory.EnumerateFiles(trackDir, "*.kn5", SearchOption.AllDirectories).Any();

    /// <summary>
    /// Every car folder in the AC install that can't drive (see <see cref="IsCarComplete"/>), with
    /// dot-prefixed temp/backup folders skipped.
    /// </summary>
    public static List<string> ScanBrokenCars()
    {
        var broken = new List<string>();
        var acPath = AcPaths.FindAcInstallPath();
        if (string.IsNullOrEmpty(acPath)) return broken;

        var carsRoot = Path.Combine(acPath, "content", "cars");
        if (!Directory.Exists(carsRoot)) return broken;

        foreach (var dir in Directory.EnumerateDirectories(carsRoot))
        {
            var id = Path.GetFileName(dir);
            // Folders starting with '.' are never reported, even when incomplete.
            if (id.StartsWith('.')) continue;
            if (!IsCarComplete(dir))
                broken.Add(id);
        }

        return broken;
    }

    /// <summary>"vallelunga/vallelunga_2021" → "vallelunga"; "mugello" → "mugello".</summary>
    internal static string SplitTrackBase(string trackId)
    {
        var slash = trackId.IndexOf('/');
        return slash < 0 ? trackId : trackId[..slash];
    }

    /// <summary>True when <paramref name="target"/> resolves to a path strictly below <paramref name="root"/> — a server-controlled
    /// slot id (like ".." or ".") must never steer a path outside its install root.</summary>
    public static bool IsInsideDirectory(string target, string root)
    {
        var full = Path.GetFullPath(target);
        var rootFull = Path.GetFullPath(root);
        // The separator is appended so a sibling such as "cars2" does not count as inside "cars".
        // It also means the root itself is not inside, so a "." slot is rejected. Example: root
        // C:\AC\content\cars with target C:\AC\content\cars\.. resolves to C:\AC\content, which
        // gives false.
        return full.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parse <c>"version"</c> out of an ui_car.json / ui_track.json: the string itself for a JSON string,
    /// the integer text for a JSON integer, otherwise the raw number string — then trimmed. Empty→null.
    /// Returns null (treated as Found) if the file exists but has no version, isn't JSON, or the parse fails.
    /// </summary>
    private static string? ReadVersionFromUiJson(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;

            // These files carry trailing commas, comments and control characters.
            using var doc = CarDetails.ParseUiJson(path);
            if (!doc.RootElement.TryGetProperty("version", out var verEl)) return null;

            // A JSON number is turned into invariant text so it compares the same as a string
            // version. For example, 48 becomes "48" and 1.5 becomes "1.5" on any system locale.
            string? raw = verEl.ValueKind switch
            {
                JsonValueKind.String => verEl.GetString(),
                JsonValueKind.Number when verEl.TryGetInt64(out var lng) => lng.ToString(System.Globalization.CultureInfo.InvariantCulture),
                JsonValueKind.Number => verEl.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture),
                _ => null,
            };

            // A version made only of whitespace becomes null, the same as a missing version.
            raw = raw?.Trim();
            return string.IsNullOrEmpty(raw) ? null : raw;
        }
        catch
        {
            return null;
        }
    }

    // ------------------------------------------------------------------ version compare

    /// <summary>
    /// True when the server's content version is strictly newer than what's installed. A missing local
    /// version counts as older than any server version; a missing server version is never newer.
    /// </summary>
    public static bool IsServerVersionNewer(string? serverVersion, string? localVersion) =>
        CompareVersions(NullIfBlank(serverVersion), NullIfBlank(localVersion)) > 0;

    /// <summary>
    /// Blank strings are turned into null so that "" and "  " follow the null ordering in
    /// CompareVersions instead of being compared as text.
    /// </summary>
    private static string? NullIfBlank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>
    /// Compares two version strings: null &lt; non-null; segments split on '.', compared in order —
    /// numeric runs numerically ("1.10" &gt; "1.9"), text ordinally; a leading 'v' is ignored ("v48" = "48");
    /// missing segments lose ("48.1" &gt; "48"). Returns negative/zero/positive.
    /// </summary>
    public static int CompareVersions(string? a, string? b)
    {
        // Null ordering: two nulls are equal, and null sorts below any non-null value.
        if (a == null) return b == null ? 0 : -1;
        if (b == null) return 1;

        var as_ = VersionParts(a);
        var bs = VersionParts(b);
        // Only the shared leading segments are compared. The first difference decides.
        for (var i = 0; i < as_.Length && i < bs.Length; i++)
        {
            var cmp = CompareAlphanum(as_[i].Trim(), bs[i].Trim());
            if (cmp != 0) return cmp;
        }
        // With equal shared segments, the one with more segments is greater. Example: "48.1"
        // against "48" gives 2 - 1 = 1.
        return as_.Length - bs.Length;
    }

    private static string[] VersionParts(string v)
    {
        var t = v.Trim();
        // Only a lowercase leading 'v' is stripped. "V48" keeps its 'V' and is compared as text.
        if (t.StartsWith('v')) t = t[1..];
        return t.Split('.');
    }

    /// <summary>Compares two version segments with numeric runs compared as numbers (leading zeros ignored, arbitrary precision).</summary>
    public static int CompareAlphanum(string x, string y)
    {
        var ix = 0;
        var iy = 0;
        // Each pass takes one run of all-digit or all-non-digit characters from each side and
        // compares the pair.
        while (ix < x.Length && iy < y.Length)
        {
            var xDigit = char.IsAsciiDigit(x[ix]);
            var sx = ix;
            while (ix < x.Length && char.IsAsciiDigit(x[ix]) == xDigit) ix++;

            var yDigit = char.IsAsciiDigit(y[iy]);
            var sy = iy;
            while (iy < y.Length && char.IsAsciiDigit(y[iy]) == yDigit) iy++;

            // A digit run against a text run is compared ordinally, so digits ('0' to '9') sort
            // before letters.
            var cmp = xDigit && yDigit
                ? CompareDigits(x[sx..ix], y[sy..iy])
                : Math.Sign(string.CompareOrdinal(x[sx..ix], y[sy..iy]));
            if (cmp != 0) return cmp;
        }
        // When one side runs out first, the side with runs left is greater.
        return (ix < x.Length ? 1 : 0) - (iy < y.Length ? 1 : 0);
    }

    private static int CompareDigits(string a, string b)
    {
        // Leading zeros are dropped, so "007" equals "7" and "0" equals "00". After that, the
        // longer digit string is the larger number ("10" > "9"), with no integer parse that could
        // overflow.
        a = a.TrimStart('0');
        b = b.TrimStart('0');
        return a.Length == b.Length
            ? Math.Sign(string.CompareOrdinal(a, b))
            : Math.Sign(a.Length - b.Length);
    }
}
