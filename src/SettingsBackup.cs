using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace WelteVia.Services;

/// <summary>
/// The first-launch settings backup. Captured once, when no backup exists yet, from the
/// Documents AC folder and the AC install, and put back on request.
/// </summary>
public static class SettingsBackup
{
    /// <summary>The captured settings files, relative to the Documents AC folder.</summary>
    private static readonly (string Rel, string Name)[] Files =
    {
        (Path.Combine("cfg", "controls.ini"), "controls.ini"),
        (Path.Combine("cfg", "video.ini"), "video.ini"),
        (Path.Combine("cfg", "audio.ini"), "audio.ini"),
        (Path.Combine("cfg", "assists.ini"), "assists.ini"),
        (Path.Combine("cfg", "gameplay.ini"), "gameplay.ini"),
        (Path.Combine("cfg", "pitstop.ini"), "pitstop.ini"),
        (Path.Combine("cfg", "extension", "config.ini"), "extension__config.ini"),
        (Path.Combine("cfg", "ff_post_process.ini"), "ff_post_process.ini"),
    };

    /// <summary>The captured settings files, relative to the AC install folder.</summary>
    private static readonly (string Rel, string Name)[] SystemFiles =
    {
        (Path.Combine("system", "cfg", "assetto_corsa.ini"), "system__assetto_corsa.ini"),
    };

    private static string BackupDir() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ProductIdentity.LocalDataDirectoryName,
            "settings-backup");

    private static string StampPath() => Path.Combine(BackupDir(), ".created");

    public static bool Exists() => File.Exists(StampPath());

    /// <summary>UTC time of the current capture, or null if the stamp cannot be read.</summary>
    public static DateTime? CreatedAtUtc()
    {
        try
        {
            return File.Exists(StampPath()) ? File.GetLastWriteTimeUtc(StampPath()) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Captures the settings IF no backup exists yet. Runs on every launcher start.</summary>
public static void EnsureCreated()
    {
        // The stamp file, not the copied files, marks a backup as existing; without it a later
        // start tries again.
        if (Exists()) return;
        try
        {
            var ac = AcPaths.GetDocumentsAcFolder();
            var hasAnything = Directory.Exists(Path.Combine(ac, "cfg"));
            // No cfg folder means no stamp is written, so the capture is retried on the next
            // start.
            if (!hasAnything) return; // a first-ever launch has no settings to protect

            Directory.CreateDirectory(BackupDir());

            var captured = 0;
            foreach (var (rel, name) in Files)
            {
                var src = Path.Combine(ac, rel);
                if (!File.Exists(src)) continue;
                // Overwrite matters because an earlier attempt may have copied files without
                // writing a stamp.
                File.Copy(src, Path.Combine(BackupDir(), name), overwrite: true);
                captured++;
            }

            var acInstall = AcPaths.FindAcInstallPath();
            // A missing install skips only the system files; Documents settings are still
            // captured.
            if (!string.IsNullOrEmpty(acInstall))
            {
                foreach (var (rel, name) in SystemFiles)
                {
                    var src = Path.Combine(acInstall, rel);
                    if (!File.Exists(src)) continue;
                    File.Copy(src, Path.Combine(BackupDir(), name), overwrite: true);
                    captured++;
                }
            }

            // The stamp is written last and only when at least one file was copied, so a failed or
            // empty capture stays retryable.
            if (captured > 0)
            {
                File.WriteAllText(StampPath(), DateTime.UtcNow.ToString("o"));
                Trace.WriteLine($"[backup] first-launch settings backup created ({captured} files)");
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[backup] create failed: " + ex.Message);
        }
    }

    /// <summary>Puts the captured settings back in place IF a backup exists.</summary>
public static (bool Ok, string? Error) Restore()
    {
        // Restore needs the stamp; files copied without one are never put back.
        if (!Exists()) return (false, "No backup was found for this account.");
        try
        {
            var ac = AcPaths.GetDocumentsAcFolder();
            var restored = 0;

            foreach (var (rel, name) in Files)
            {
                var src = Path.Combine(BackupDir(), name);
                if (!File.Exists(src)) continue;

                var dst = Path.Combine(ac, rel);
                // The target folder may have been removed since capture, such as cfg\extension.
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                File.Copy(src, dst, overwrite: true);
                restored++;
            }

            var acInstall = AcPaths.FindAcInstallPath();
            if (!string.IsNullOrEmpty(acInstall))
            {
                foreach (var (rel, name) in SystemFiles)
                {
                    var src = Path.Combine(BackupDir(), name);
                    if (!File.Exists(src)) continue;

                    var dst = Path.Combine(acInstall, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                    File.Copy(src, dst, overwrite: true);
                    restored++;
                }
            }

            Trace.WriteLine($"[backup] restored {restored} settings files");
            // Success is reported even when zero files were restored, as long as nothing threw.
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
