using System.IO;

namespace WelteVia.Services;

/// <summary>
/// Writes the launcher-only HUD presentation toggles.
///
/// 1. <c>gameplay.ini [OVERLAY_LEADERBOARD] ACTIVE=0</c>: hides AC's leaderboard overlay.
///
/// 2. <c>extension/config.ini [GUI:BASIC] CONTROLLER_INTEGRATION_PITS=1</c>: enables CSP's controller integration in the pits.
///
/// 3. <c>controls.ini [__EXTRA_CM] SYSTEM_IGNORE_POV_IN_PITS=1</c>: ignores POV input in the pits; always written alongside #2.
/// </summary>
public static class HudTweaksWriter
{
    /// <summary>Apply all three presentation toggles plus the pitstop.ini patch. Each is independent (key-level write, preserves other keys in the same section). Logs failures but never throws — a missing file or stale path is not a launch-blocking condition.</summary>
    public static void ApplyAll(string? acInstallPath = null)
    {
        // Order is irrelevant; each call catches its own errors, so one failure does not block the
        // others.
        SetSafe("gameplay",          "OVERLAY_LEADERBOARD", "ACTIVE",                      "0");
        // The logical name includes a subfolder; how it maps to a path is up to
        // IniPatcher.ResolveCfgPath.
        SetSafe("extension/config",  "GUI:BASIC",           "CONTROLLER_INTEGRATION_PITS", "1");
        SetSafe("controls",          "__EXTRA_CM",          "SYSTEM_IGNORE_POV_IN_PITS",   "1");

        // AUTO_APP_ON_PITLANE=0 in pitstop.ini: the Pitstop app is not opened automatically on pit entry.
        EnsurePitstopAndPatch(acInstallPath);
    }

    /// <summary>Ensure <c>cfg/pitstop.ini</c> exists, copying from AC's <c>system/cfg/pitstop.ini</c> when available; fall back to a minimal <c>[SETTINGS]</c> stub. Then patch <c>[SETTINGS] AUTO_APP_ON_PITLANE=0</c>.</summary>
    private static void EnsurePitstopAndPatch(string? acInstallPath)
    {
        // try/catch inside the method copes with missing file or stale path gracefully.
        try
        {
            string? dest = IniPatcher.ResolveCfgPath("pitstop");
            // A null path means no cfg location is known, and nothing is created.
            if (dest is null) return;

            if (!File.Exists(dest))
            {
                bool seeded = false;
                if (!string.IsNullOrEmpty(acInstallPath))
                {
                    string src = Path.Combine(acInstallPath, "system", "cfg", "pitstop.ini");
                    if (File.Exists(src))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                        // overwrite false keeps a file that appeared since the existence check
                        // from being replaced, throwing into the catch instead.
                        File.Copy(src, dest, overwrite: false);
                        System.Diagnostics.Trace.WriteLine($"[hud-tweaks] pitstop.ini seeded from AC default");
                        seeded = true;
                    }
                }
                if (!seeded)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    // The stub exists so SetKey has a [SETTINGS] section to write into.
                    File.WriteAllText(dest, "[SETTINGS]" + Environment.NewLine);
                    System.Diagnostics.Trace.WriteLine($"[hud-tweaks] pitstop.ini created as minimal stub (AC default not found)");
                }
            }

            IniPatcher.SetKey(dest, "SETTINGS", "AUTO_APP_ON_PITLANE", "0");
            System.Diagnostics.Trace.WriteLine($"[hud-tweaks] pitstop.ini [SETTINGS] AUTO_APP_ON_PITLANE=0");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[hud-tweaks] pitstop patch failed: {ex.Message}");
        }
    }

    private static void SetSafe(string logical, string section, string key, string value)
    {
        try
        {
            // try/catch to cope with missing file or stale path gracefully.
            string? path = IniPatcher.ResolveCfgPath(logical);
            if (path is null) return;
            // Unlike pitstop.ini, these files are never created; a missing one is skipped.
            if (!File.Exists(path))
            {
                System.Diagnostics.Trace.WriteLine($"[hud-tweaks] {logical}.ini missing - skipping {section}/{key}");
                return;
            }
            // Only logged when SetKey reports success.
            if (IniPatcher.SetKey(path, section, key, value))
                System.Diagnostics.Trace.WriteLine($"[hud-tweaks] {logical}.ini [{section}] {key}={value}");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[hud-tweaks] {section}/{key} failed: {ex.Message}");
        }
    }
}
