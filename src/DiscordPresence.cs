using System.Diagnostics;
using DiscordRPC;

namespace WelteVia.Services;

/// <summary>
/// Drives the Discord Rich Presence card for the calling user. Purely display.
///
/// Every public method is a no-op when Discord isn't running (or the SDK fails to load),
/// so Discord being closed, uninstalled, or slow can never break the launcher.
///
/// Override(s) via env vars:
///   EVNOVIA_DISCORD_APP_ID    app ID (default: the registered launcher app)
///   EVNOVIA_DISCORD_LARGE_KEY large image asset key (default "nh2")
///   EVNOVIA_DISCORD_SMALL_KEY small image asset key (optional — unset hides the small icon)
/// </summary>
public static class DiscordPresence
{
    private const string DefaultAppId = "YOUR_DISCORD_APP_ID";
    private const string DefaultLargeKey = "nh2";
    private const string DiscordInviteUrl = "https://discord.gg/exampleinvite";
    private const string LauncherTagline = "Using WelteVia";
    private const string IdleDetails = "In the Launcher";

    private static DiscordRpcClient? _client;
    private static string? _smallKey;
    private static string _largeKey = DefaultLargeKey;
    private static DateTime? _drivingSince;

    public static bool Enabled => _client is { IsInitialized: true };

    public static void Initialize()
    {
        var appId = Environment.GetEnvironmentVariable("EVNOVIA_DISCORD_APP_ID");
        // Whitespace-only counts as unset, unlike the image keys, where an empty large key passes
        // through unchanged.
        if (string.IsNullOrWhiteSpace(appId)) appId = DefaultAppId;
        _largeKey = Environment.GetEnvironmentVariable("EVNOVIA_DISCORD_LARGE_KEY") ?? DefaultLargeKey;
        _smallKey = Environment.GetEnvironmentVariable("EVNOVIA_DISCORD_SMALL_KEY");

        try
        {
            _client = new DiscordRpcClient(appId);
            _client.Initialize();
            SetPage(IdleDetails);
            Trace.WriteLine($"[Discord] Presence initialised with appId {appId}");
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[Discord] init failed: {ex.Message}");
            // Null makes every later call return early, so a failed start leaves presence off for
            // the session.
            _client = null;
        }
    }

    /// <summary>
    /// Post the current launcher page. Drops any driving timestamp/elapsed counter.
    /// </summary>
    public static void SetPage(string details)
    {
        // No-op until Initialize has succeeded.
        if (_client is null) return;
        _drivingSince = null;
        TrySetPresence("SetPage", new RichPresence
        {
            Details = Trim(details, 128),
            State = LauncherTagline,
            Assets = BuildAssets("WelteVia"),
            Buttons = JoinButtons(),
        });
    }

    public static void SetIdle() => SetPage(IdleDetails);

    /// <summary>Viewing a server in the launcher.</summary>
    public static void SetBrowsing(string serverName, int clients, int maxClients)
    {
        if (_client is null) return;
        _drivingSince = null;
        TrySetPresence("SetBrowsing", new RichPresence
        {
            Details = Trim($"Viewing {serverName}", 128),
            State = LauncherTagline,
            Assets = BuildAssets($"{serverName} • {clients}/{maxClients}"),
            Buttons = JoinButtons(),
        });
    }

    /// <summary>Driving — details name the car and the server, with an elapsed counter.</summary>
    public static void SetDriving(string serverName, string carModel, string track)
    {
        if (_client is null) return;
        // Kept across repeated calls so the elapsed counter does not reset when the car or server
        // changes; SetPage and SetBrowsing clear it.
        _drivingSince ??= DateTime.UtcNow;
        TrySetPresence("SetDriving", new RichPresence
        {
            Details = Trim($"Driving {PrettyCar(carModel)} on {serverName}", 128),
            State = LauncherTagline,
            Timestamps = new Timestamps { Start = _drivingSince },
            Assets = BuildAssets(track),
            Buttons = JoinButtons(),
        });
    }

    private static void TrySetPresence(string callSite, RichPresence presence)
    {
        // Display-only — a malformed presence must not throw out of the caller.
        try
        {
            _client?.SetPresence(presence);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[Discord] {callSite} skipped: {ex.Message}");
        }
    }

    /// <summary>
    /// Called on launcher exit. No-op if Discord was never initialised.
    /// </summary>
    public static void Shutdown()
    {
        // Each step is guarded separately so a failing ClearPresence still lets Dispose run.
        if (_client is null) return;
        try
        {
            _client.ClearPresence();
        }
        catch
        {
        }
        try
        {
            _client.Dispose();
        }
        catch
        {
        }
        // Drop the reference regardless of whether the calls above threw.
        _client = null;
    }

    // "Join Discord" button always present.
    private static Button[] JoinButtons() => [new() { Label = "Join Discord", Url = DiscordInviteUrl }];

    private static Assets BuildAssets(string largeText)
    {
        var a = new Assets { LargeImageKey = _largeKey };
        // Empty hover text is left unset instead of padded, since Trim would turn it into two
        // spaces.
        if (!string.IsNullOrEmpty(largeText)) a.LargeImageText = Trim(largeText, 128);
        if (!string.IsNullOrEmpty(_smallKey)) a.SmallImageKey = _smallKey;
        return a;
    }

    /// <summary>
    /// Example: "evnovia_gt3_rs" becomes "gt3 rs"; the prefix match ignores case.
    /// </summary>
    private static string PrettyCar(string model)
        => model.Replace("evnovia_", "", StringComparison.OrdinalIgnoreCase).Replace('_', ' ');

    // Discord rejects presence strings outside 2–128 bytes (upper is measured in UTF-8, not
    // chars). Normalise both directions.
    private static string Trim(string s, int maxBytes)
    {
        // An empty string becomes two spaces to meet the 2-byte minimum.
        if (string.IsNullOrEmpty(s)) return "  "; // Discord needs ≥2 bytes; "" is rejected
        var enc = System.Text.Encoding.UTF8;
        if (enc.GetByteCount(s) <= maxBytes)
            return enc.GetByteCount(s) < 2 ? s + new string(' ', 2 - s.Length) : s;

        int bytes = 0;
        var sb = new System.Text.StringBuilder(maxBytes);
        for (int i = 0; i < s.Length; i++)
        {
            // A surrogate pair is measured and kept as one unit so a cut never splits it; a lone
            // surrogate counts as one char.
            int units = char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]) ? 2 : 1;
            int cb = enc.GetByteCount(s.AsSpan(i, units));
            // Stops at the first code point that would overflow; "é" is 2 bytes, so 64 of them
            // fill exactly 128 and a 65th is dropped.
            if (bytes + cb > maxBytes) break;
            sb.Append(s, i, units);
            bytes += cb;
            if (units == 2) i++;
        }
        var t = sb.ToString();
        // Padding only applies if truncation left under two chars, as when the first code point is
        // wider than the limit.
        return t.Length < 2 ? t + new string(' ', 2 - t.Length) : t;
    }
}
