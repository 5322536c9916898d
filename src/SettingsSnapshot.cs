using System;
using System.Diagnostics;
using System.IO;

namespace WelteVia.Services;

/// <summary>
/// Freeze / thaw of the settings files AC reads - Documents\cfg, the extension folder and
/// the install's system\cfg. A snapshot is captured, later put back and then deleted.
/// </summary>
/// <remarks>
/// Unlike SettingsBackup (captured exactly once), this is rewritten on every capture.
/// </remarks>
public static class SettingsSnapshot
{
    private static string CfgDir => Path.Combine(AcPaths.GetDocumentsAcFolder(), "cfg");

    /// <summary>system\cfg under the AC install. Null when the install is not found, in which
    /// case there is nothing to freeze there.</summary>
    private static string? SystemCfgDir
    {
        get
        {
            var p = AcPaths.FindAcInstallPath();
            return string.IsNullOrEmpty(p) ? null : Path.Combine(p, "system", "cfg");
        }
    }

    private static string FreezeDir => Path.Combine(LauncherSettings.SettingsDir, "settings-freeze");

    private static string Native(string rel) => rel.Replace('/', Path.DirectorySeparatorChar);

    /// <summary>The frozen files, relative to Documents\cfg.</summary>
    private static readonly string[] ManagedFiles =
    {
        @"controls.ini",
        @"video.ini",
        @"audio.ini",
        @"assists.ini",
        @"gameplay.ini",
        @"pitstop.ini",
        @"extension/config.ini",
        @"extension/general.ini",
        @"extension/gamepad_fx.ini",
        @"extension/particles_fx.ini",
        @"extension/extra_fx.ini",
        @"extension/graphics_adjustments.ini",
        @"extension/grass_fx.ini",
        @"extension/lighting_fx.ini",
        @"extension/rain_fx.ini",
        @"extension/reflections_fx.ini",
        @"extension/smart_mirror.ini",
        @"extension/weather_fx.ini",
        @"extension/windscreen_fx.ini",
        @"ff_post_process.ini",
    };

    /// <summary>system\cfg, relative to the AC install folder.</summary>
    private static readonly string[] SystemManagedFiles =
    {
        @"assetto_corsa.ini",
    };

    /// <summary>Captures the current settings, replacing any earlier snapshot.</summary>
    public static void Capture()
    {
        var freeze = FreezeDir;
        try
        {
            // The old snapshot is cleared so a file missing now is not restored from an older
            // capture. If clearing fails, leftover files may still be restored.
            if (Directory.Exists(freeze)) Directory.Delete(freeze, recursive: true);
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[freeze] clearing old snapshot failed: " + ex.Message);
        }

        foreach (var rel in ManagedFiles)
            Copy(Path.Combine(CfgDir, Native(rel)), Path.Combine(freeze, Native(rel)), rel);

        var sys = SystemCfgDir;
        if (sys is not null)
            foreach (var rel in SystemManagedFiles)
                Copy(Path.Combine(sys, Native(rel)), Path.Combine(freeze, "system", Native(rel)), "system/" + rel);

        Trace.WriteLine("[freeze] settings snapshot captured");
    }

    /// <summary>Puts the snapshot back in place of whatever is left in cfg, then deletes
    /// the snapshot.</summary>
    public static void Restore()
    {
        var freeze = FreezeDir;
        // No snapshot means Restore returns without touching cfg; a second Restore after a
        // successful one finds nothing.
        if (!Directory.Exists(freeze))
        {
            Trace.WriteLine("[freeze] no snapshot to restore");
            return;
        }

        var restored = true;
        foreach (var rel in ManagedFiles)
            restored &= Copy(Path.Combine(freeze, Native(rel)), Path.Combine(CfgDir, Native(rel)), rel);

        var sys = SystemCfgDir;
        if (sys is not null)
            foreach (var rel in SystemManagedFiles)
                restored &= Copy(Path.Combine(freeze, "system", Native(rel)), Path.Combine(sys, Native(rel)), "system/" + rel);

        try
        {
            // Deleting after restore makes each snapshot usable once; it is kept while a file
            // failed to copy back, so a later Restore can still bring it back.
            if (restored) Directory.Delete(freeze, recursive: true);
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[freeze] removing snapshot failed: " + ex.Message);
        }

        Trace.WriteLine("[freeze] settings snapshot restored");
    }

    private static bool Copy(string src, string dst, string rel)
    {
        try
        {
            // Missing sources are skipped silently, and each copy fails on its own so one locked
            // file does not stop the rest; false only for a copy that failed.
            if (!File.Exists(src)) return true;
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            File.Copy(src, dst, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[freeze] copy " + rel + " failed: " + ex.Message);
            return false;
        }
    }
}
