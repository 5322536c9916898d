using System.IO;
using System.Reflection;
using System.Text.Json;

namespace WelteVia.Services;

/// <summary>
/// Embeds four graphics tiers (csp-{potato,low,mid,high} + video-{potato,low,mid,high}) in the launcher and on-demand writes:
///   • CSP config.ini for the chosen tier  (Documents/Assetto Corsa/cfg/extension/config.ini)
///   • AC video.ini for the chosen tier     (Documents/Assetto Corsa/cfg/video.ini)
///
/// Presets ship as embedded resources under Resources/GraphicsPresets/.
///
/// The CSP template is written whole; its [TAG:SECTION] entries are additionally cascade-merged into
/// per-module files. video.ini is JSON in, AC's own format out.
/// </summary>
public static class GraphicsPresetWriter
{
    /// <summary>Hardware-tier identifier.</summary>
    public enum GraphicsTier { Potato, Low, Mid, High }

    /// <summary>CSP config.ini path under AC's documents folder.</summary>
    private static string CspConfigPath()
        => Path.Combine(AcPaths.GetDocumentsAcFolder(), "cfg", "extension", "config.ini");

    /// <summary>AC video.ini path under AC's documents folder.</summary>
    private static string VideoIniPath()
        => Path.Combine(AcPaths.GetDocumentsAcFolder(), "cfg", "video.ini");

    /// <summary>Apply a hardware-tier preset: writes both CSP config and AC video.ini, backing up existing files first.</summary>
    public static void ApplyTier(GraphicsTier tier)
    {
        // The CSP config is written before video.ini; if the CSP write throws, video.ini is left
        // untouched because nothing below runs.
        string slug = TierSlug(tier);
        WriteCspConfig(slug);
        WriteVideoIni(slug);
        System.Diagnostics.Trace.WriteLine($"[graphics] applied tier {tier} → CSP config + video.ini");
    }

    /// <summary>Set OPTIMIZE_MESHES_MORE=0 in both CSP files (general.ini + config.ini).
    ///
    /// general.ini carries the `[OPTIMIZATIONS_GPU]` and `[DEV]` sections directly; config.ini
    /// carries the same sections with a `GENERAL:` prefix. Each file is only patched when it
    /// already exists. Idempotent and safe to call after every preset write. </summary>
    public static void ForceDisableMeshOptimization()
    {
        string cspDir       = Path.Combine(AcPaths.GetDocumentsAcFolder(), "cfg", "extension");
        string generalIni   = Path.Combine(cspDir, "general.ini");
        string configIni    = CspConfigPath();

        // Direct sections in general.ini (no prefix).
        if (File.Exists(generalIni))
        {
            IniPatcher.SetKey(generalIni, "OPTIMIZATIONS_GPU", "OPTIMIZE_MESHES_MORE", "0");
            IniPatcher.SetKey(generalIni, "DEV",               "OPTIMIZE_MESHES_MORE", "0");
        }

        // GENERAL: prefixed sections in config.ini.
        if (File.Exists(configIni))
        {
            IniPatcher.SetKey(configIni, "GENERAL:OPTIMIZATIONS_GPU", "OPTIMIZE_MESHES_MORE", "0");
            IniPatcher.SetKey(configIni, "GENERAL:DEV",               "OPTIMIZE_MESHES_MORE", "0");
        }

        // Runs even when neither file exists, so this line alone does not prove a key was written.
        System.Diagnostics.Trace.WriteLine("[graphics] OPTIMIZE_MESHES_MORE forced off (broken-texture / mesh-crash fix)");
    }

    private static string TierSlug(GraphicsTier tier) => tier switch
    {
        GraphicsTier.Potato => "potato",
        GraphicsTier.Low    => "low",
        GraphicsTier.Mid    => "mid",
        GraphicsTier.High   => "high",
        _                   => throw new ArgumentOutOfRangeException(nameof(tier))
    };

    private static void WriteCspConfig(string tierSlug)
    {
        // Resource names follow the default namespace plus folder path with dots, so a folder
        // rename changes this string.
        string resourceName = $"WelteVia.Resources.GraphicsPresets.csp-{tierSlug}.ini";
        string path = CspConfigPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The backup holds the previous config.ini and is overwritten on every apply, so only one
        // generation is kept.
        BackupIfPresent(path);

        string template;
        using (Stream s = ReadEmbeddedResource(resourceName))
        using (StreamReader r = new StreamReader(s)) template = r.ReadToEnd();

        // Whole-file replace — csp-{tier}.ini is the shipped source for the main config.ini.
        // Per-module files are cascade-merged instead; see WriteCspModuleFiles.
        File.WriteAllText(path, template);

        // Module files are merged from the same template text that was just written, so they
        // always match the tier in config.ini.
        WriteCspModuleFiles(template);
    }

    /// <summary>Split template's [<TAG>:<SECTION>] entries into per-module <TAG>.ini files
    /// in extension/ with stripped [<SECTION>] headers, then cascade-merge so existing keys
    /// not in the template survive. Tags are lowercased.</summary>
    private static void WriteCspModuleFiles(string template)
    {
        string cspDir = Path.Combine(AcPaths.GetDocumentsAcFolder(), "cfg", "extension");

        // Collect entries: tag (lowercase) → section → key→value.
        var modules = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);
        string? currentTag = null;
        string? currentSection = null;

        // Normalising CRLF first keeps a stray '\r' out of trimmed keys; Trim would remove it
        // anyway, but the split must still be on '\n'.
        foreach (string raw in template.Replace("\r\n", "\n").Split('\n'))
        {
            string trimmed = raw.Trim();
            // Length 3 is the shortest usable header, e.g. "[a]"; shorter bracket lines fall
            // through and are treated as key lines.
            if (trimmed.Length >= 3 && trimmed[0] == '[' && trimmed[^1] == ']')
            {
                string inner = trimmed[1..^1];
                int colon = inner.IndexOf(':');
                // A header without a tag (no colon, or colon first, e.g. "[:X]" or "[GENERAL]")
                // ends collection until the next tagged header, so its keys stay only in
                // config.ini.
                if (colon <= 0) { currentTag = null; currentSection = null; continue; }
                // Lowercasing gives the file name, e.g. "[GRAPHICS_ADJUSTMENTS:BASIC]" writes
                // graphics_adjustments.ini with section BASIC.
                currentTag     = inner[..colon].ToLowerInvariant();
                currentSection = inner[(colon + 1)..];
                continue;
            }
            if (currentTag == null || currentSection == null || trimmed.Length == 0 || trimmed[0] == ';' || trimmed[0] == '#') continue;

            int eq = trimmed.IndexOf('=');
            // Lines with no '=' or a leading '=' are ignored rather than producing an empty key.
            if (eq <= 0) continue;
            string key = trimmed[..eq].Trim();
            string val = trimmed[(eq + 1)..].Trim();

            if (!modules.TryGetValue(currentTag, out var sections))
                modules[currentTag] = sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            if (!sections.TryGetValue(currentSection, out var kv))
                sections[currentSection] = kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A repeated key within one section keeps the last value; keys match
            // case-insensitively.
            kv[key] = val;
        }

        // Cascade-merge each module file. Unknown existing keys preserved.
        foreach (var (tag, sections) in modules)
        {
            string path = Path.Combine(cspDir, $"{tag}.ini");
            // Each module is wrapped separately so one failed file does not stop the rest;
            // failures are only logged.
            try
            {
                BackupIfPresent(path);
                // A missing file merges against empty text, so the result is just the template's
                // sections.
                string existing = File.Exists(path) ? File.ReadAllText(path) : "";
                File.WriteAllText(path, ControlsIniWriter.MergeIniSections(existing, sections));
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[graphics] CSP module write failed for {tag}: {ex.Message}");
            }
        }
    }

    private static void WriteVideoIni(string tierSlug)
    {
        string resourceName = $"WelteVia.Resources.GraphicsPresets.video-{tierSlug}.cmpreset";
        string path = VideoIniPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Snapshot existing video.ini's [VIDEO] resolution, [POST_PROCESS] FILTER and FPS_CAP_MS
        // *before* the tier overwrites them, so the player's choices survive tier changes.
        VideoRes? existingRes      = ReadExistingVideoRes(path);
        // All three reads must happen before BackupIfPresent and the write, since afterwards the
        // file holds the tier's values.
        string?   existingFilter   = ReadExistingPostProcessFilter(path);
        string?   existingFpsCap   = ReadExistingFpsCap(path);

        BackupIfPresent(path);

        using var s = ReadEmbeddedResource(resourceName);
        using var r = new StreamReader(s);
        using var doc = JsonDocument.Parse(r.ReadToEnd());
        var root = doc.RootElement;

        string videoData    = root.GetProperty("VideoData").GetString()    ?? "";
        string graphicsData = root.GetProperty("GraphicsData").GetString() ?? "";
        string oculusData   = root.GetProperty("OculusData").GetString()   ?? "";
        // The three JSON fields are joined with no separator, so each must already end with its
        // own line break for sections to stay apart.
        string combined = videoData + graphicsData + oculusData;

        // Prefer the current display mode; fall back to the existing video.ini resolution.
        // The fullscreen flag is always taken from the existing file.
        var live = DisplayInfo.GetCurrent();
        // With a live mode, width, height and refresh come from the display, but fullscreen is
        // still the old file's value, or null when there was none.
        VideoRes? res = live is null ? existingRes : new VideoRes(live.Width, live.Height, live.Refresh, existingRes?.Fullscreen);
        // When neither a live mode nor a usable old resolution exists, the tier's own resolution
        // is kept.
        if (res is { } kept)
            combined = OverrideVideoRes(combined, kept);

        // Blank or missing values leave the tier's FILTER and FPS_CAP_MS in place.
        if (!string.IsNullOrWhiteSpace(existingFilter))
            combined = OverridePostProcessFilter(combined, existingFilter);
        if (!string.IsNullOrWhiteSpace(existingFpsCap))
            combined = OverrideFpsCap(combined, existingFpsCap);
        // Output uses '\n' line endings only, since the override helpers rejoin with "\n".
        File.WriteAllText(path, combined);
        if (res is { } applied)
            System.Diagnostics.Trace.WriteLine($"[graphics] video.ini resolution set to {applied.Width}x{applied.Height}");
    }

    /// <summary>Walk `path` and return the last-seen WIDTH / HEIGHT / REFRESH / FULLSCREEN inside its [VIDEO] section. Returns null when the file is missing / unreadable, WIDTH or HEIGHT is absent, or WIDTH is below 1024.</summary>
    private static VideoRes? ReadExistingVideoRes(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            int? width = null, height = null, refresh = null, fullscreen = null;
            bool inVideo = false;
            foreach (string raw in File.ReadAllLines(path))
            {
                string trimmed = raw.Trim();
                if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
                {
                    inVideo = trimmed.Equals("[VIDEO]", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!inVideo) continue;
                int eq = trimmed.IndexOf('=');
                if (eq <= 0) continue;
                string key = trimmed[..eq].Trim();
                string val = trimmed[(eq + 1)..].Trim();
                // Non-numeric values are skipped, so an earlier numeric value of the same key
                // stays in effect.
                if (!int.TryParse(val, out int n)) continue;
                if      (key.Equals("WIDTH",      StringComparison.OrdinalIgnoreCase)) width      = n;
                else if (key.Equals("HEIGHT",     StringComparison.OrdinalIgnoreCase)) height     = n;
                else if (key.Equals("REFRESH",    StringComparison.OrdinalIgnoreCase)) refresh    = n;
                else if (key.Equals("FULLSCREEN", StringComparison.OrdinalIgnoreCase)) fullscreen = n;
            }
            // A width under 1024 counts as no saved resolution, e.g. 800x600 returns null; a
            // missing REFRESH becomes 0, which OverrideVideoRes then skips.
            return width is int w && height is int h && w >= 1024 ? new VideoRes(w, h, refresh ?? 0, fullscreen) : null;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[graphics] read existing video res failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>Replace WIDTH/HEIGHT/REFRESH/FULLSCREEN values inside the [VIDEO] section of `iniText`. Leaves other sections alone.</summary>
    private static string OverrideVideoRes(string iniText, VideoRes res)
    {
        string[] lines = iniText.Replace("\r\n", "\n").Split('\n');
        bool inVideo = false;
        for (int i = 0; i < lines.Length; i++)
        {
            string trimmed = lines[i].Trim();
            if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
            {
                inVideo = trimmed.Equals("[VIDEO]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!inVideo) continue;
            int eq = trimmed.IndexOf('=');
            if (eq <= 0) continue;
            string key = trimmed[..eq].Trim();
            // Only keys already present are rewritten; nothing is added if the template lacks
            // WIDTH or HEIGHT.
            if      (key.Equals("WIDTH",      StringComparison.OrdinalIgnoreCase)) lines[i] = $"WIDTH={res.Width}";
            else if (key.Equals("HEIGHT",     StringComparison.OrdinalIgnoreCase)) lines[i] = $"HEIGHT={res.Height}";
            else if (key.Equals("REFRESH",    StringComparison.OrdinalIgnoreCase) && res.Refresh > 0) lines[i] = $"REFRESH={res.Refresh}";
            else if (key.Equals("FULLSCREEN", StringComparison.OrdinalIgnoreCase) && res.Fullscreen is int fs) lines[i] = $"FULLSCREEN={fs}";
        }
        return string.Join("\n", lines);
    }

    /// <summary>Return the [POST_PROCESS] FILTER value verbatim from `path`, or null if absent / file unreadable.
    /// Used to preserve post-process tunings across tier changes.</summary>
    private static string? ReadExistingPostProcessFilter(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            bool inPost = false;
            foreach (string raw in File.ReadAllLines(path))
            {
                string trimmed = raw.Trim();
                if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
                {
                    inPost = trimmed.Equals("[POST_PROCESS]", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!inPost) continue;
                int eq = trimmed.IndexOf('=');
                if (eq <= 0) continue;
                if (trimmed[..eq].Trim().Equals("FILTER", StringComparison.OrdinalIgnoreCase))
                    return trimmed[(eq + 1)..].Trim() is { Length: > 0 } v ? v : null;
            }
            return null;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[graphics] read existing PP filter failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>Replace the [POST_PROCESS] FILTER value inside `iniText` with `filter`. Targets the first FILTER key under a [POST_PROCESS] section.</summary>
    private static string OverridePostProcessFilter(string iniText, string filter)
    {
        string[] lines = iniText.Replace("\r\n", "\n").Split('\n');
        bool inPost = false;
        for (int i = 0; i < lines.Length; i++)
        {
            string trimmed = lines[i].Trim();
            if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
            {
                inPost = trimmed.Equals("[POST_PROCESS]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!inPost) continue;
            int eq = trimmed.IndexOf('=');
            if (eq <= 0) continue;
            if (trimmed[..eq].Trim().Equals("FILTER", StringComparison.OrdinalIgnoreCase))
            {
                lines[i] = $"FILTER={filter}";
                // Only the first FILTER line is replaced; a later duplicate keeps the tier's
                // value.
                break;
            }
        }
        return string.Join("\n", lines);
    }

    /// <summary>Read existing FPS_CAP_MS from [VIDEO]. Preserved across tier writes so a player's cap survives a tier change — same pattern as ReadExistingVideoRes. Returns null when the file is missing or the key is absent.</summary>
    private static string? ReadExistingFpsCap(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            bool inVideo = false;
            foreach (string raw in File.ReadAllLines(path))
            {
                string trimmed = raw.Trim();
                if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
                {
                    inVideo = trimmed.Equals("[VIDEO]", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!inVideo) continue;
                int eq = trimmed.IndexOf('=');
                if (eq <= 0) continue;
                if (trimmed[..eq].Trim().Equals("FPS_CAP_MS", StringComparison.OrdinalIgnoreCase))
                    return trimmed[(eq + 1)..].Trim() is { Length: > 0 } v ? v : null;
            }
            return null;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[graphics] read existing FPS cap failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>Replace FPS_CAP_MS inside the [VIDEO] section of <paramref name="iniText"/> with <paramref name="value"/>. Targets the first FPS_CAP_MS key under a [VIDEO] section; other sections untouched.</summary>
    private static string OverrideFpsCap(string iniText, string value)
    {
        string[] lines = iniText.Replace("\r\n", "\n").Split('\n');
        bool inVideo = false;
        for (int i = 0; i < lines.Length; i++)
        {
            string trimmed = lines[i].Trim();
            if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
            {
                inVideo = trimmed.Equals("[VIDEO]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!inVideo) continue;
            int eq = trimmed.IndexOf('=');
            if (eq <= 0) continue;
            if (trimmed[..eq].Trim().Equals("FPS_CAP_MS", StringComparison.OrdinalIgnoreCase))
            {
                lines[i] = $"FPS_CAP_MS={value}";
                // Stops at the first match, so any duplicate FPS_CAP_MS keeps the tier's value.
                break;
            }
        }
        return string.Join("\n", lines);
    }

    /// <summary>Open an embedded resource stream by full namespaced name with a clear error on missing — helps spot the case where the csproj glob is wrong after a folder rename.</summary>
    private static Stream ReadEmbeddedResource(string fullName)
    {
        var asm = Assembly.GetExecutingAssembly();
        return asm.GetManifestResourceStream(fullName)
            ?? throw new InvalidOperationException($"Embedded graphics preset missing: {fullName}. Check Resources/GraphicsPresets/ + csproj EmbeddedResource glob.");
    }

    private static void BackupIfPresent(string path)
    {
        if (!File.Exists(path)) return;
        // Backup failure is logged only; the caller goes on to overwrite the file without a copy.
        try { File.Copy(path, path + ".bak", overwrite: true); }
        catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"[graphics] backup skipped: {ex.Message}"); }
    }

    /// <summary>
    /// Refresh 0 means unknown; null Fullscreen means the flag is not overridden.
    /// </summary>
    private readonly record struct VideoRes(int Width, int Height, int Refresh, int? Fullscreen);
}
