using System.Collections.Generic;

namespace WelteVia.Services;

/// <summary>
/// Friendly names and type classifications for USB vendor/product ID pairs (e.g. 0eb7:0020).
/// </summary>
internal static class DeviceCatalog
{
    /// <summary>
    /// Case-insensitive keys, so "0eb7:0020" and "0EB7:0020" match the same entry.
    /// </summary>
    private static readonly Dictionary<string, Entry> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["0EB7:0020"] = new("Fanatec DD / DD Pro", "wheelbase"),
        ["0EB7:6204"] = new("Fanatec CSL Elite Pedals", "pedals"),
        ["0EB7:1A92"] = new("Fanatec ClubSport Shifter", "shifter"),
        ["054C:0CE6"] = new("Sony DualSense", "gamepad"),
        ["054C:05C4"] = new("Sony DualShock 4", "gamepad"),
        ["054C:09CC"] = new("Sony DualShock 4 (2016)", "gamepad"),
    };

    public readonly record struct Entry(string Model, string Type);

    /// <summary>Bundled curated lookup. The default entry when the pair isn't one we ship.</summary>
    public static Entry Identify(string vid, string pid)
        => Known.TryGetValue(vid + ":" + pid, out var e) ? e : default;
}
