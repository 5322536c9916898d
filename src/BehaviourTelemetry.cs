/*
 * Emits usage events through AppTelemetry, each tagged with RunMarker.CurrentPage: friend actions
 * with a success or failed outcome, and external link clicks sorted into coarse destination
 * categories.
 */
using System.Text.Json;

namespace WelteVia.Services;

public static class BehaviourTelemetry
{
    // Passes a /friends/* response through unchanged, recording whether it failed.
    public static JsonElement Friend(string action, JsonElement response)
    {
        // A response counts as failed only when it is an object with an error property that is
        // present and not null; arrays or other kinds count as success.
        bool failed = response.ValueKind == JsonValueKind.Object
            && response.TryGetProperty("error", out var err)
            && err.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null);
        AppTelemetry.Emit("friend_event", 1, new { action, outcome = failed ? "failed" : "success", surface = RunMarker.CurrentPage });
        return response;
    }

    public static void JoinedFriend() => AppTelemetry.Emit("friend_event", 1,
        new { action = "joined", outcome = "success", surface = RunMarker.CurrentPage });

    public static void LinkClicked(string url, string surface)
    {
        // Relative or malformed URLs are dropped without emitting anything.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        // For web schemes the domain is the lowercased host; for others, such as mailto:x, it is
        // only the scheme, so no address is recorded.
        AppTelemetry.Emit("external_link_click", 1, new
        {
            destination = Destination(uri),
            domain = uri.Scheme is "http" or "https" ? uri.Host.ToLowerInvariant() : uri.Scheme,
            surface, surface_detail = RunMarker.CurrentPage,
        });
    }

    /// <summary>
    /// Checks run in order and the first match wins; for example a stripe.com URL with path
    /// /support returns support, not checkout.
    /// </summary>
    private static string Destination(Uri uri)
    {
        string host = uri.Host.ToLowerInvariant()
            , path = uri.AbsolutePath.ToLowerInvariant();
        if (uri.Scheme == "mailto") return "support";
        if (uri.Scheme == "steam")
            return path.Contains("244210") || uri.OriginalString.Contains("244210") ? "steam_buy_ac" : "steam";
        if (host.EndsWith("steampowered.com") || host.EndsWith("steamcommunity.com"))
            return path.Contains("/app/244210") ? "steam_buy_ac" : "steam";
        if (host is "discord.gg" or "discord.com" || host.EndsWith(".discord.com")) return "discord";
        if (host.EndsWith("tiktok.com")) return "tiktok";
        if (host.EndsWith("youtube.com") || host == "youtu.be") return "youtube";
        if (host.EndsWith("twitch.tv")) return "twitch";
        if (host.StartsWith("support.") || host.StartsWith("help.") || path.Contains("/support")) return "support";
        if (host is "evnovia.gg" || host.EndsWith(".evnovia.gg")) return "website";
        if (host.EndsWith("stripe.com")) return "checkout";
        return "other";
    }
}
