using System.Diagnostics;
using System.IO;

namespace WelteVia.Services;

/// <summary>
/// Disk usage and cache cleanup for the game folder. The size walker
/// skips reparse points (symlinks/junctions).
/// </summary>
public static class GameFiles
{
    /// <summary>Total bytes under <paramref name="path"/> (reparse points skipped). 0 when missing.</summary>
    public static long FolderSize(string path)
    {
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return 0;
        long total = 0;
        // Skipping reparse points keeps a junction from adding another folder's size, or from
        // looping back into itself.
        var opts = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };
        try
        {
            var root = new DirectoryInfo(path);
            foreach (var f in root.EnumerateFiles("*", opts))
            {
                // A file deleted between enumeration and the Length read is just left out of the
                // total.
                try { total += f.Length; } catch { /* vanished mid-scan */ }
            }
        }
        catch (Exception ex)
        {
            // On failure the partial total so far is returned, not 0.
            Trace.WriteLine($"[game-files] size scan failed for {path}: {ex.Message}");
        }
        return total;
    }

    /// <summary>AC's own cache folder ({acRoot}\cache), or null when AC can't be found.</summary>
    public static string? CacheDir()
    {
        var acRoot = AcPaths.FindAcInstallPath();
        return string.IsNullOrEmpty(acRoot) ? null : Path.Combine(acRoot, "cache");
    }

    /// <summary>
    /// Deletes the contents of the AC cache folder, keeping the folder itself.
    /// <paramref name="deletedBytes"/> is bytes actually removed (locked files
    /// are skipped and not counted).
    /// </summary>
    public static (bool ok, string? message, long deletedBytes) ClearCache()
    {
        var cache = CacheDir();
        if (string.IsNullOrEmpty(cache) || !Directory.Exists(cache))
            return (false, "Assetto Corsa cache folder not found.", 0);

        long deleted = 0;
        try
        {
            // Files go first so each size can be counted before deletion; a file that fails to
            // delete adds nothing.
            foreach (var file in Directory.GetFiles(cache, "*", SearchOption.AllDirectories))
            {
                try
                {
                    long size = new FileInfo(file).Length;
                    File.Delete(file);
                    deleted += size;
                }
                catch { /* off-limits or locked */ }
            }
            // Directories emptied by the pass above (contents already counted);
            // failures are fine — non-empty means something was skipped.
            foreach (var dir in Directory.GetDirectories(cache))
            {
                // Only the top-level subfolders are removed, each recursively; the cache folder
                // itself stays.
                try { Directory.Delete(dir, recursive: true); }
                catch { /* not empty is fine */ }
            }
        }
        catch (Exception ex)
        {
            // The bytes already deleted are still reported when enumeration fails partway.
            return (false, ex.Message, deleted);
        }

        return (true, null, deleted);
    }
}
