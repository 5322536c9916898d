using System;

namespace WelteVia.Services;

/// <summary>
/// Central site config. The embedded WebView2 loads this origin in headless mode.
///
/// Override for a staging build: env EVNOVIA_SITE_URL=http://127.0.0.1:4173 so a build that
/// must NOT hit prod can aim at a local harness instead.
/// </summary>
public static class SiteConfig
{
    private static string Host => UseStagingSite ? "exp-test21.evnovia.example" : "evnovia.example";

    /// <summary>True for canary builds, which point at the staging site.</summary>
    public static bool UseStagingSite => ProductIdentity.IsCanary;

    /// <summary>The site origin. Staging builds honour the EVNOVIA_SITE_URL override.</summary>
    public static string Origin
    {
        get
        {
            if (UseStagingSite)
            {
                // The override applies only to canary builds; release builds always use the fixed
                // https host.
                var env = Environment.GetEnvironmentVariable("EVNOVIA_SITE_URL");
                // A trailing slash is removed so Url does not produce "//" before the route.
                if (!string.IsNullOrEmpty(env)) return env.TrimEnd('/');
            }
            return "https://" + Host;
        }
    }

    /// <summary>Default landing route and the fallback for every unrecognised route.</summary>
    public const string DefaultRoute = "custom-servers";

    /// <summary>The allowlist navigation is checked against.</summary>
    public static readonly string[] Routes =
    {
        "servers",
        "custom-servers",
        "subscriptions",
        "leaderboard",
        "garage",
    };

    public static string Url(string route)
    {
        // Exact, case-sensitive match against Routes; anything else, including null, falls back to
        // DefaultRoute.
        route = Array.IndexOf(Routes, route) >= 0 ? route : DefaultRoute;
        // ?headless=1: the site serves the page without its own navigation chrome.
        return Origin + "/" + route + "?headless=1&launcher";
    }

    /// <summary>Site paths whose requests carry the signed-in user's auth token.</summary>
    public static string[] TokenPaths(string origin) => new[]
    {
        origin + "/servers*",
        origin + "/custom-servers*",
        origin + "/subscriptions*",
        origin + "/leaderboard*",
        origin + "/garage*",
        origin + "/preset-creation*",
        origin + "/traffic-presets-admin*",
        origin + "/api/proxy/custom-server/*",
        origin + "/api/proxy/pricing/functions/subscribe*",
        origin + "/api/proxy/pricing/gift-subscription*",
        origin + "/api/proxy/backend/credits/checkout*",
    };
}
