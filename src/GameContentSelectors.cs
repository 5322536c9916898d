using System.IO;

namespace WelteVia.Services;

/// <summary>
/// Reads and sets the *active* post-processing filter and CSP weather
/// effect + controller (cfg/video.ini POST_PROCESS, cfg/extension/weather_fx.ini).
/// Selection setters validate first and then write through
/// <see cref="IniPatcher.SetKeysAtomic"/> in a single pass.
/// </summary>
public static class GameContentSelectors
{
    // ------------------------------ filters --------------------------------

    /// <summary>
    /// Filter preset names (file stems without .ini) from two roots:
    /// the game's own filters at &lt;AC&gt;\system\cfg\ppfilters and
    /// user presets in Documents\Assetto Corsa\cfg\ppfilters.
    /// </summary>
    public static List<string> ListPpFilters()
    {
        // SortedSet with a case-insensitive comparer merges a user preset and a game filter that
        // differ only in case, and returns names already sorted.
        var result = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var acRoot = AcPaths.FindAcInstallPath();
        if (!string.IsNullOrEmpty(acRoot))
            AddIniNames(Path.Combine(acRoot, "system", "cfg", "ppfilters"), result);
        // The Documents folder is scanned even when the install path is unknown, so user presets
        // still list on their own.
        AddIniNames(Path.Combine(AcPaths.GetDocumentsAcFolder(), "cfg", "ppfilters"), result);
        return result.ToList();
    }

    private static void AddIniNames(string dir, SortedSet<string> into)
    {
        if (!Directory.Exists(dir)) return;
        foreach (var f in Directory.EnumerateFiles(dir, "*.ini"))
            into.Add(Path.GetFileNameWithoutExtension(f));
    }

    /// <summary>Active filter name (POST_PROCESS/FILTER), or null when video.ini is unreachable.</summary>
    public static string? GetPpFilter()
    {
        var v = IniPatcher.ResolveCfgPath("video");
        return v == null ? null : CleanValue(IniPatcher.GetKey(v, "POST_PROCESS", "FILTER"));
    }

    /// <summary>
    /// Validate-then-set: refuses unknown names. Setting a filter also enables
    /// POST_PROCESS/ENABLED. One atomic pass over video.ini.
    /// </summary>
    public static bool SetPpFilter(string name)
    {
        // The name must match a listed preset (case-insensitive) before anything is written, so a
        // typo never reaches video.ini.
        if (!ListPpFilters().Contains(name, StringComparer.OrdinalIgnoreCase))
            return false;
        var v = IniPatcher.ResolveCfgPath("video");
        if (v == null) return false;
        // Both keys go in one atomic call, so FILTER and ENABLED are written together in a single
        // pass.
        return IniPatcher.SetKeysAtomic(v, new[]
        {
            new IniPatcher.KeyUpdate("POST_PROCESS", "FILTER", name),
            new IniPatcher.KeyUpdate("POST_PROCESS", "ENABLED", "1"),
        });
    }

    // ------------------------------ weather --------------------------------

    /// <summary>
    /// True when AC is found and CSP's extension/config/weather_fx.ini exists.
    /// </summary>
    public static bool CspInstalled() =>
        AcPaths.FindAcInstallPath() is { Length: > 0 } root &&
        File.Exists(Path.Combine(root, "extension", "config", "weather_fx.ini"));

    /// <summary>Selectable CSP weather styles (folders under extension/weather).</summary>
    public static List<Option> ListWeatherStyles() => ListManifestFolders("weather");

    /// <summary>Selectable CSP time-of-day controllers.</summary>
    public static List<Option> ListWeatherControllers() => ListManifestFolders("weather-controllers");

    private static List<Option> ListManifestFolders(string weatherSubDir)
    {
        var result = new List<Option>();
        var acRoot = AcPaths.FindAcInstallPath();
        if (string.IsNullOrEmpty(acRoot)) return result;
        var manifestRoot = Path.Combine(acRoot, "extension", weatherSubDir);
        if (!Directory.Exists(manifestRoot)) return result;

        // Folders are sorted by name so the list order stays stable between calls, whatever order
        // the file system returns.
        foreach (var dirPath in Directory.GetDirectories(manifestRoot).OrderBy(Path.GetFileName))
        {
            var folder = Path.GetFileName(dirPath);
            // Folders whose names start with a dot are skipped.
            if (folder.StartsWith('.')) continue;
            // A missing manifest or an empty NAME falls back to the folder id as the display name.
            var name = ReadManifestName(Path.Combine(dirPath, "manifest.ini")) ?? folder;
            result.Add(new Option(folder, name));
        }
        return result;
    }

    /// <summary>
    /// The manifest's [ABOUT] NAME, cleaned. No manifest or no NAME -> null,
    /// and the caller falls back to the folder id.
    /// </summary>
    private static string? ReadManifestName(string manifestPath)
    {
        if (!File.Exists(manifestPath)) return null;
        if (CleanValue(IniPatcher.GetKey(manifestPath, "ABOUT", "NAME")) is var named &&
            !string.IsNullOrWhiteSpace(named))
            return named;
        return null;
    }

    /// <summary>Active CSP weather + controller. Both null when weather_fx.ini is unreachable.</summary>
    public static (string? Style, string? Controller) GetWeatherFx()
    {
        var p = IniPatcher.ResolveCfgPath("extension/weather_fx");
        if (p == null) return (null, null);
        return (CleanValue(IniPatcher.GetKey(p, "BASIC", "IMPLEMENTATION")),
                CleanValue(IniPatcher.GetKey(p, "BASIC", "CONTROLLER")));
    }

    /// <summary>
    /// Set either or both (null = leave that value alone). Refuses ids not
    /// found among the CSP manifests; values with spaces are quoted.
    /// One atomic pass over weather_fx.ini.
    /// </summary>
    public static bool SetWeatherFx(string? style, string? controller)
    {
        var p = IniPatcher.ResolveCfgPath("extension/weather_fx");
        if (p == null) return false;
        var updates = new List<IniPatcher.KeyUpdate>();
        if (style != null)
        {
            // Any unknown id fails the whole call before anything is written; a valid style is not
            // saved when the controller is rejected.
            if (!ListWeatherStyles().Any(o => o.Id.Equals(style, StringComparison.OrdinalIgnoreCase)))
                return false;
            updates.Add(new("BASIC", "IMPLEMENTATION", QuoteIfNeeded(style)));
        }
        if (controller != null)
        {
            if (!ListWeatherControllers().Any(o => o.Id.Equals(controller, StringComparison.OrdinalIgnoreCase)))
                return false;
            updates.Add(new("BASIC", "CONTROLLER", QuoteIfNeeded(controller)));
        }
        // With both arguments null there is nothing to write, and that counts as success.
        return updates.Count == 0 || IniPatcher.SetKeysAtomic(p, updates);
    }

    /// <summary>INI value → identifier: unquote 'x', drop trailing ; comments, trim.</summary>
    private static string? CleanValue(string? raw)
    {
        if (raw == null) return null;
        var v = raw.Trim();
        // A fully single-quoted value returns its inner text as is, so a ';' inside the quotes is
        // kept.
        if (v.Length >= 2 && v[0] == '\'' && v[^1] == '\'') return v[1..^1];
        var c = v.IndexOf(';');
        // An unquoted "Sol ; note" becomes "Sol", and a quoted "'Pure Sky' ; note" "Pure Sky".
        if (c >= 0) v = v[..c].TrimEnd();
        return v.Length >= 2 && v[0] == '\'' && v[^1] == '\'' ? v[1..^1] : v;
    }

    /// <summary>
    /// "Pure Sky" is written as 'Pure Sky'; CleanValue strips these quotes again when the value is
    /// read back.
    /// </summary>
    private static string QuoteIfNeeded(string value) =>
        value.Contains(' ') ? $"'{value}'" : value;

    public sealed record Option(string Id, string Name);
}
