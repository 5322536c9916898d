namespace WelteVia.Services;

/// <summary>
/// Controller-specific axis, button and POV names, loaded from an embedded JSON resource.
/// </summary>
internal static class ControllerMappings
{
    private sealed class Database
    {
        public int Version { get; init; }
        public Dictionary<string, Controller> Controllers { get; init; } = new();
    }

    private sealed class Controller
    {
        public Dictionary<string, string>? Axes { get; init; }
        public Dictionary<string, string>? Buttons { get; init; }
        public Dictionary<string, string>? Povs { get; init; }
    }

    /// <summary>
    /// Axis slots are numbered 0 to 7. Keys outside this range are rejected when loading and return
    /// null from GetAxisLabel.
    /// </summary>
    private const int AxisSlotCount = 8;
    private const int SupportedVersion = 1; // ControllerMappings.json's version
    private const string ResourceName = "ControllerMappings.json";
    /// <summary>
    /// The table is loaded and validated once, when the type is first used. A load failure makes
    /// every later use of ControllerMappings throw a TypeInitializationException.
    /// </summary>
    private static readonly Database Data = Load();

    /// <summary>Overrides generic names for controllers that have a mapping.</summary>
    public static void Apply(
        Guid productGuid,
        string[] axisNames,
        string[] buttonNames,
        string[] povNames)
    {
        // A controller with no mapping leaves the caller's generic names untouched.
        if (!Data.Controllers.TryGetValue(Key(productGuid), out var controller))
            return;

        Apply(controller.Axes, axisNames);
        Apply(controller.Buttons, buttonNames);
        Apply(controller.Povs, povNames);
    }

    /// <summary>Controller-specific label for one axis slot; null when this controller's mapping doesn't cover it.</summary>
    public static string? GetAxisLabel(Guid productGuid, int axis)
    {
        // A slot out of range returns null without a lookup.
        if (axis is < 0 or >= AxisSlotCount) return null;
        return Data.Controllers.TryGetValue(Key(productGuid), out var controller)
            && controller.Axes is not null
            && controller.Axes.TryGetValue(axis.ToString(System.Globalization.CultureInfo.InvariantCulture), out var label)
                ? label : null;
    }

    /// <summary>Writes each mapped label whose slot index lies within <paramref name="destination"/>.</summary>
    private static void Apply(IReadOnlyDictionary<string, string>? source, string[] destination)
    {
        if (source is null) return;

        // Only the slots named in the mapping are overwritten. All other entries keep their
        // generic names.
        foreach (var (key, label) in source)
        {
            // The uint casts reject negative indexes and indexes past the end in one comparison,
            // so a key that is too large for the given array is skipped, not thrown.
            if (int.TryParse(key, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var index)
                && (uint)index < (uint)destination.Length)
                destination[index] = label;
        }
    }

    private static Database Load()
    {
        using var stream = typeof(ControllerMappings).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Embedded controller mappings resource '{ResourceName}' was not found.");
        var database = System.Text.Json.JsonSerializer.Deserialize<Database>(
            stream,
            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("Embedded controller mappings are empty.");
        // Any version other than 1 is refused outright, rather than read with a possibly different
        // layout.
        if (database.Version != SupportedVersion)
            throw new InvalidOperationException($"Unsupported controller mappings version {database.Version}.");

        // Never let a malformed resource shift or erase generic names. A bad mapping is a build defect, not
        // an end-user condition, so fail fast instead of applying a partial table whose slot indices lie.
        ValidateAxisMappings(database);
        return database;
    }

    /// <summary>Fail-fast guard for embedded data: an out-of-range, non-canonical or duplicate axis slot key, or an
    /// empty or reused axis label, is a build defect and throws.</summary>
    private static void ValidateAxisMappings(Database database)
    {
        foreach (var (id, controller) in database.Controllers)
        {
            if (controller.Axes is null) continue;

            // Labels are compared after trimming and ignoring case, so "Clutch" and " clutch"
            // count as the same reused label.
            var labels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (key, rawLabel) in controller.Axes)
            {
                // Keys must be written in canonical form. "01" or "+1" parse to 1 but differ from
                // "1", so they are rejected.
                if (!int.TryParse(key, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var axis)
                    || axis is < 0 or >= AxisSlotCount
                    || !string.Equals(key, axis.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal))
                    throw new InvalidOperationException($"Controller mapping '{id}' has invalid axis slot '{key}'.");

                if (string.IsNullOrWhiteSpace(rawLabel))
                    throw new InvalidOperationException($"Controller mapping '{id}' has an empty label for axis {axis}.");

                var label = rawLabel.Trim();
                if (!labels.Add(label))
                    throw new InvalidOperationException($"Controller mapping '{id}' reuses axis label '{label}'.");
            }
        }
    }

    /// <summary>
    /// Lookup keys are uppercase hyphenated GUIDs. Controller ids in the JSON must be written the
    /// same way, because the dictionary comparison is case-sensitive.
    /// </summary>
    private static string Key(Guid productGuid) => productGuid.ToString("D").ToUpperInvariant();
}
