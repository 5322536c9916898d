using System.Linq;
using System.Reflection;

namespace WelteVia.Services;

/// <summary>
/// Compile-time delivery of the EntryList server-join password, carried into the build
/// by an assembly metadata attribute. Empty/unset builds stay silent (Available == false).
/// </summary>
public static class EntrylistServerPassword
{
    private const string MetadataKey = "EvnoViaEntrylistServerPassword";

    /// <summary>
    /// This is read once when the type is first used. A missing attribute and an empty value both
    /// give null, so Available is false in either case.
    /// </summary>
    public static string? Value { get; } = typeof(EntrylistServerPassword)
        .Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(attribute => attribute.Key == MetadataKey)?.Value is { Length: > 0 } configuredValue
            ? configuredValue
            : null;

    public static bool Available => Value is not null;
}
