/*
 * Derives every channel-specific name from a single flag read from the assembly's metadata
 * attributes. Each name property returns one of two fixed strings depending on IsCanary.
 */
using System.Linq;
using System.Reflection;

namespace WelteVia.Services;

/// <summary>
/// Channel-dependent product names. The update channel is read once from the assembly's metadata
/// and every name below derives from it.
/// </summary>
public static class ProductIdentity
{
    private const string ChannelMetadataKey = "EvnoViaUpdateChannel";
    /// <summary>
    /// UrlScheme is a constant, so both channels register the same scheme.
    /// </summary>
    public const string UrlScheme = "evnovia";

    /// <summary>
    /// Evaluated once, when the type is first used, and fixed for the life of the process.
    /// </summary>
    public static string UpdateChannel { get; } = ReadUpdateChannel();
    public static bool IsCanary => UpdateChannel is "canary";

    public static string DisplayName => IsCanary ? "WelteVia Canary" : "WelteVia";
    public static string ExecutableName => IsCanary ? "WelteViaCanary.exe" : "WelteVia.exe";
    /// <summary>
    /// The local data folder uses a different base name than the WebView folder and the display
    /// name, so the two folders stay apart.
    /// </summary>
    public static string LocalDataDirectoryName => IsCanary ? "EvnoViaCanary" : "EvnoVia";
    public static string WebViewDataDirectoryName => IsCanary ? "WelteViaCanary" : "WelteVia";
    public static string TemporaryFilePrefix => IsCanary ? "WelteViaCanary" : "WelteVia";

    public static string SingleInstanceName => IsCanary
        ? "WelteVia.Canary.SingleInstance.v1"
        : "WelteVia.SingleInstance.v1";

    public static string ShowExistingEventName => IsCanary
        ? "WelteVia.Canary.ShowExisting.v1"
        : "WelteVia.ShowExisting.v1";

    public static string DeepLinkPipeName => IsCanary
        ? "WelteVia.Canary.DeepLink.v1"
        : "WelteVia.DeepLink.v1";

    /// <summary>
    /// String == is ordinal and case-sensitive, so "Canary", a missing key or any other value all
    /// give "production".
    /// </summary>
    private static string ReadUpdateChannel() =>
        typeof(ProductIdentity).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == ChannelMetadataKey)?.Value == "canary"
            ? "canary"
            : "production";
}
