/*
 * Installs a dropped archive into the game folder. A caller gets an id from Begin, streams the
 * bytes in order through Append into a temp file, then calls InstallAsync, which runs Extract on a
 * low-priority background thread and afterwards drops the id and deletes the temp file. Extract
 * classifies the archive by its entry keys as a CspVersions package, a graphics overlay, a
 * structured archive with known content roots, or loose content placed through routes built from
 * marker files. Other content is staged under the game root, then moved into place with existing
 * targets moved aside into a per-drop backup area, and recorded in ModRegistry. Drops, guarded by
 * Gate, maps ids to temp paths, which CleanupOrphans spares.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace WelteVia.Services;

public static class DropInstall
{
    /// <summary>
    /// Type is "app", "car", "track", "graphics" or "csp"; Name is an installed folder name, the
    /// archive base name, or the installed CSP version.
    /// </summary>
    public sealed record DropItem(string Type, string Name);
    /// <summary>
    /// Every failure path returns an empty Items array and 0; SkippedFiles counts entries that
    /// mapped to no destination and do not have a noise extension.
    /// </summary>
    public sealed record DropResult(bool Success, string? Error, DropItem[] Items, int SkippedFiles);

    /// <summary>
    /// Forward-slash prefixes found anywhere in a key mark the archive as structured;
    /// RelativeUnderRoot keeps the key from the matched prefix onward.
    /// </summary>
    private static readonly (string Prefix, string Type)[] KnownRoots =
    {
        ("apps/lua/", "app"),
        ("content/cars/", "car"),
        ("content/tracks/", "track"),
    };

    /// <summary>
    /// Subfolders of the staging tree scanned at commit time; each direct child folder is moved as
    /// one installed item of the paired type, in this order.
    /// </summary>
    private static readonly (string Dir, string Type)[] SubDirs =
    {
        (@"content\cars", "car"),
        (@"content\tracks", "track"),
        (@"apps\lua", "app"),
    };

    /// <summary>
    /// Drop id to temp archive path; Begin adds entries and InstallAsync removes them, and
    /// CleanupOrphans treats the values as in-progress uploads.
    /// </summary>
    private static readonly Dictionary<string, string> Drops = new();
    /// <summary>
    /// Guards only Drops; all file I/O happens outside the lock.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// A key starting with Prefix is placed at SubDir\DestName\remainder; an empty Prefix matches
    /// every key.
    /// </summary>
    internal sealed record Route(string Prefix, string SubDir, string DestName);
    /// <summary>
    /// Added holds forward-slash, game-root-relative paths of files moved in; Backups the originals
    /// moved aside; Display at most eight summary folders.
    /// </summary>
    private sealed record MergeResult(List<string> Added, List<ModRegistry.Backup> Backups, List<string> Display);

    // Guards against a pathological archive expanding without bound (zip bomb).
    private const long MaxExtractedBytes = 12L * 1024 * 1024 * 1024; // 12 GiB
    // Buffered copy size.
    private const int ExtractBufferBytes = 1 << 20;

    /// <summary>
    /// Two independent best-effort sweeps, each in its own try so a failure in the first still runs
    /// the second: unlisted files in the temp drops folder, and every staging folder matching the
    /// Extract naming pattern in the game root.
    /// </summary>
    public static void CleanupOrphans()
    {
        HashSet<string> active;
        // The set is copied under the lock so the deletion loop does not hold Gate;
        // case-insensitive to match Windows paths.
        lock (Gate) { active = new HashSet<string>(Drops.Values, StringComparer.OrdinalIgnoreCase); }

        try
        {
            var dir = Path.Combine(Path.GetTempPath(), ProductIdentity.TemporaryFilePrefix + "-drops");
            if (Directory.Exists(dir))
                foreach (var file in Directory.GetFiles(dir))
                    if (!active.Contains(file)) TryDeleteFile(file);
        }
        catch (Exception e)
        {
            Trace.WriteLine("[drop] temp cleanup failed: " + e.Message);
        }

        try
        {
            var acPath = AcPaths.FindAcInstallPath();
            if (!string.IsNullOrEmpty(acPath))
                foreach (var dir in Directory.GetDirectories(acPath, ".evnovia-drop-*"))
                    TryDeleteDirectory(dir);
        }
        catch (Exception e)
        {
            Trace.WriteLine("[drop] staging cleanup failed: " + e.Message);
        }
    }

    /// <summary>
    /// Creates an empty file up front, so Append can open it in append mode and InstallAsync's
    /// existence check passes even if no chunk ever arrives.
    /// </summary>
    public static string Begin()
    {
        // The "N" format gives 32 hex digits with no hyphens, so the id is safe as a file name.
        var id = Guid.NewGuid().ToString("N");
        var dir = Path.Combine(Path.GetTempPath(), ProductIdentity.TemporaryFilePrefix + "-drops");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, id + ".archive");
        File.Create(path).Dispose();
        lock (Gate) Drops[id] = path;
        return id;
    }

    /// <summary>
    /// No offset is taken, so chunks must arrive in order; FileShare.None makes a concurrent Append
    /// to the same file fail instead of interleaving. An id never begun or already installed
    /// throws.
    /// </summary>
    public static void Append(string dropId, byte[] chunk)
    {
        string? path;
        lock (Gate) Drops.TryGetValue(dropId, out path);
        if (path == null) throw new InvalidOperationException("Unknown drop id.");
        using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.None);
        stream.Write(chunk, 0, chunk.Length);
    }

    /// <summary>
    /// Extraction failures never escape: cancellation and other exceptions become a failed
    /// DropResult, and once the try is entered the finally removes the id and deletes the temp
    /// archive, so a second call for the same id reports the file missing.
    /// </summary>
    public static async Task<DropResult> InstallAsync(string dropId, string archiveName,
        Action<InstallActions.InstallProgress>? onProgress, CancellationToken ct = default)
    {
        string? path;
        lock (Gate) Drops.TryGetValue(dropId, out path);
        if (path == null || !File.Exists(path))
            return new DropResult(false, "The dropped file is missing.", Array.Empty<DropItem>(), 0);

        // For example "MyCar.zip" gives "MyCar", used as the record name and as the folder name
        // for a route whose prefix is empty.
        var baseName = Path.GetFileNameWithoutExtension(archiveName);
        try
        {
            // Inside the try, so a missing game path also ends the drop and deletes its archive.
            var acPath = AcPaths.FindAcInstallPath();
            if (string.IsNullOrEmpty(acPath))
                return new DropResult(false, "Assetto Corsa install path not found.", Array.Empty<DropItem>(), 0);

            // Awaiting here keeps the finally from deleting the temp archive while the background
            // thread is still reading it.
            return await RunLowPriorityAsync(() => Extract(path, acPath, dropId, baseName, onProgress, ct));
        }
        catch (OperationCanceledException)
        {
            return new DropResult(false, "Cancelled.", Array.Empty<DropItem>(), 0);
        }
        catch (Exception e)
        {
            return new DropResult(false, WriteAccess.Describe(e, "drop"), Array.Empty<DropItem>(), 0);
        }
        finally
        {
            lock (Gate) Drops.Remove(dropId);
            TryDeleteFile(path);
        }
    }

    /// <summary>
    /// Works in two passes over the archive: a header probe that classifies it and sums sizes, then
    /// extraction into stageRoot, then a commit by moves. Because stageRoot sits inside the game
    /// root, every move is a same-volume rename. The outer finally deletes stageRoot whether or not
    /// the commit succeeded.
    /// </summary>
    private static DropResult Extract(string archivePath, string acPath, string dropId, string baseName,
        Action<InstallActions.InstallProgress>? onProgress, CancellationToken ct)
    {
        // A fresh name per call, matching the pattern CleanupOrphans deletes.
        var stageRoot = Path.Combine(acPath, $".evnovia-drop-{Guid.NewGuid():N}");
        var key = "drop:" + dropId;
        try
        {
            bool overlay, structured, pure, pureConfig, isCsp = false;
            List<Route>? routes;
            long total = 0;
            // Classify the archive from its entry keys and sum the sizes of the
            // entries that will actually be installed.
            using (var quick = File.OpenRead(archivePath))
            using (var probe = ArchiveFactory.OpenArchive(quick))
            {
                // Directory entries carry no content, so they are left out of classification and
                // sizing.
                var fileEntries = probe.Entries.Where(e => !e.IsDirectory).ToList();
                var keys = fileEntries.Select(e => Norm(e.Key)).ToList();
                // Precedence: CSP wins, then overlay, then structured; routes are built only when
                // none of these apply.
                isCsp = CspVersions.IsCspArchive(keys);
                overlay = !isCsp && IsOverlayArchive(keys);
                structured = !isCsp && !overlay && keys.Any(k => KnownRoots.Any(r => k.Contains(r.Prefix, StringComparison.OrdinalIgnoreCase)));
                routes = isCsp || overlay || structured ? null : BuildRoutes(keys, baseName);
                // Both Pure flags are computed in every mode but are only consulted after the CSP
                // branch.
                pure = keys.Any(k => SegmentIndex(k, "system/cfg/ppfilters/") >= 0);
                pureConfig = keys.Any(k => SegmentIndex(k, "apps/lua/PureConfig/") >= 0);
                // MapRelative is called before its declaration, which is legal for local
                // functions; the flags it reads are all assigned by now. Negative declared sizes
                // count as 0, and total only feeds progress, not the size limit.
                if (!isCsp)
                    foreach (var e in fileEntries)
                        if (MapRelative(Norm(e.Key)) != null) total += Math.Max(0, e.Size);
            }

            if (isCsp)
            {
                // The CSP installer reads the archive itself, so stageRoot is never created and
                // the finally's delete finds nothing.
                var csp = CspVersions.InstallDropped(archivePath, acPath, key, onProgress, ct);
                return new DropResult(
                    csp.Success,
                    csp.Error,
                    csp.Success ? [new DropItem("csp", csp.Version!)] : Array.Empty<DropItem>(),
                    0);
            }
            // Filter files alone need an existing install; an archive that also ships the
            // PureConfig app is treated as the full package.
            if (pure && !pureConfig && !PureInstalled(acPath))
                return new DropResult(false,
                    "This is a PP filter, which needs Pure installed first. Install Pure, then drop this again.",
                    Array.Empty<DropItem>(), 0);

            // Only the route mode can reach here with nothing to map.
            if (!overlay && !structured && (routes == null || routes.Count == 0))
                return new DropResult(false, "No cars, tracks or apps were found in that archive.",
                    Array.Empty<DropItem>(), 0);

            // Extract into a staging tree under the AC root. Every destination lands
            // on the AC volume, so committing it is a same-volume move - no copy.
            var madeDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // These counters are captured by the local functions below and are reset if the
            // random-access retry runs.
            long written = 0;
            var skipped = 0;
            var fileCount = 0;
            var stopwatch = Stopwatch.StartNew();
            var lastUpdate = DateTime.UtcNow;

            // Maps the key, skips unmapped entries, rejects any target that escapes stageRoot
            // (such as one built from "..\.."), creates each parent folder once, and streams the
            // entry through the size guard; copyTo hides whether the sequential reader or random
            // access supplies the bytes.
            void ExtractEntry(string entryKey, Action<Stream> copyTo)
            {
                var rel = MapRelative(Norm(entryKey));
                // An unmapped "readme.txt" is dropped silently, while an unmapped "preview.png"
                // also bumps the skipped count.
                if (rel == null) { if (!IsNoiseFile(entryKey)) skipped++; return; }
                var target = Path.Combine(stageRoot, rel);
                if (!InstallActions.IsInsideDirectory(target, stageRoot))
                {
                    Trace.WriteLine("[drop] skipping out-of-bounds entry: " + entryKey);
                    return;
                }
                var dir = Path.GetDirectoryName(target)!;
                // madeDirs only avoids repeated CreateDirectory calls; it must be cleared whenever
                // the stage is deleted.
                if (madeDirs.Add(dir)) Directory.CreateDirectory(dir);
                using (var output = new FileStream(target, FileMode.Create, FileAccess.Write,
                    FileShare.None, ExtractBufferBytes, FileOptions.SequentialScan))
                {
                    // Bomb guard counts the bytes actually written, before each write, so it works
                    // when the header size is missing or wrong and stops a single huge entry.
                    copyTo(new GuardedWriteStream(output, count =>
                    {
                        // written is cumulative over all entries, so the limit applies to the
                        // archive's total output, not to each file.
                        written += count;
                        if (written > MaxExtractedBytes)
                            throw new InvalidOperationException("Archive exceeds the extraction size limit - aborting (possible zip bomb).");
                    }));
                }
                fileCount++;
                var now = DateTime.UtcNow;
                // Reports at most once per 250 ms; speed is bytes since start over elapsed
                // seconds, so 500 MiB after 10 s reports 50 MiB per second.
                if ((now - lastUpdate).TotalMilliseconds >= 250)
                {
                    var elapsed = stopwatch.Elapsed.TotalSeconds;
                    onProgress?.Invoke(new InstallActions.InstallProgress(
                        key, "extracting", written, total, elapsed > 0 ? written / elapsed : 0));
                    lastUpdate = now;
                }
            }

            // Reports completion using the probe total when known, otherwise the bytes actually
            // written.
            void Flush()
            {
                // Final, unthrottled report so the stage visibly completes.
                onProgress?.Invoke(new InstallActions.InstallProgress(
                    key, "extracting", total > 0 ? total : written, total > 0 ? total : written, 0));
            }

            // Maps one archive entry key to a root-relative path, or null to drop it.
            string? MapRelative(string k)
            {
                if (overlay)
                {
                    // Graphics packs may wrap their payload in an extra folder, so
                    // look for the earliest segment-aligned occurrence of any known
                    // root rather than assuming it sits at index 0.
                    var rel = RelativeUnderAnyRoot(k) ?? BespokeOverlayRel(k);
                    // Backslashes so the relative path combines cleanly with the Windows staging
                    // root.
                    return rel?.Replace('/', '\\');
                }
                if (structured)
                {
                    // For example "MyPack/content/cars/x/data.acd" becomes
                    // "content/cars/x/data.acd".
                    var rel = RelativeUnderRoot(k);
                    return rel?.Replace('/', '\\');
                }
                // Route mode takes the longest matching prefix: with route Prefix "pack/carA/",
                // SubDir content\cars and DestName "carA", key "pack/carA/data.acd" maps to
                // content\cars\carA\data.acd.
                var r = LongestMatch(routes!, k);
                if (r == null) return null;
                var remainder = k[r.Prefix.Length..];
                return Path.Combine(r.SubDir, r.DestName, remainder.Replace('/', '\\'));
            }

            // One sequential pass through the whole archive.
            try
            {
                // Reads entries in stored order in one forward pass over a single stream.
                using var archiveStream = File.OpenRead(archivePath);
                using var archive = ArchiveFactory.OpenArchive(archiveStream);
                using var reader = archive.ExtractAllEntries();
                while (reader.MoveToNextEntry())
                {
                    // Cancellation is checked between entries, not during one entry's copy.
                    ct.ThrowIfCancellationRequested();
                    if (reader.Entry.IsDirectory) continue;
                    ExtractEntry(reader.Entry.Key ?? "", os => reader.WriteEntryTo(os));
                }
            }
            catch (Exception e) when (e is not OperationCanceledException && written <= MaxExtractedBytes && !InstallFailure.IsLocalIoFailure(e))
            {
                // The sequential reader failed: start over and open each entry
                // through random access instead.
                Trace.WriteLine("[drop] sequential reader failed (" + e.Message + "); retrying with random access");
                // Reached only when the failure is not cancellation, not the size-limit abort and
                // not a local I/O failure; the stage is wiped and counters reset so the retry
                // starts empty, while total keeps its probe value.
                TryDeleteDirectory(stageRoot);
                madeDirs.Clear(); written = 0; skipped = 0; fileCount = 0;
                using var fileStream = File.OpenRead(archivePath);
                using var archive = ArchiveFactory.OpenArchive(fileStream);
                foreach (var entry in archive.Entries)
                {
                    ct.ThrowIfCancellationRequested();
                    if (entry.IsDirectory) continue;
                    ExtractEntry(entry.Key ?? "", os =>
                    {
                        // Each entry gets its own stream, opened and disposed around its copy.
                        using var input = entry.OpenEntryStream()!;
                        input.CopyTo(os, ExtractBufferBytes);
                    });
                }
            }

            // Round-trip UTC timestamp with milliseconds, formatted with the invariant culture so
            // the text does not depend on the machine's locale.
            var dateAdded = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);

            if (overlay)
            {
                // Overlays touch shared folders, so they are merged file by file rather than moved
                // as whole folders; Flush runs only after the files are in place.
                var merge = MergeOverlay(stageRoot, acPath, dropId);
                Flush();
                // Nothing reached the stage, for example when every entry was unmapped or out of
                // bounds, so no record is written.
                if (merge.Added.Count == 0)
                    return new DropResult(false, "That archive had nothing to install.", Array.Empty<DropItem>(), 0);
                // Backups live under BackupRoot\<drop id>, the same id the record carries.
                ModRegistry.Add(new ModRegistry.ModRecord
                {
                    Id = dropId,
                    Name = baseName,
                    Kind = "graphics",
                    InstalledAt = dateAdded,
                    Paths = merge.Added,
                    Display = merge.Display,
                    Backups = merge.Backups,
                    FileCount = merge.Added.Count,
                });
                return new DropResult(true, null, [new DropItem("graphics", baseName)], skipped);
            }

            // Commit staged content into the live tree: existing folders of the
            // same name are moved aside into the backup area first.
            var items = new List<DropItem>();
            var added = new List<string>();
            var backups = new List<ModRegistry.Backup>();
            try
            {
                // Each staged child folder replaces any same-named live folder as a whole, with no
                // merging of contents.
                foreach (var (dir, type) in SubDirs)
                {
                    var stagedDir = Path.Combine(stageRoot, dir);
                    if (!Directory.Exists(stagedDir)) continue;
                    var destDir = Path.Combine(acPath, dir);
                    Directory.CreateDirectory(destDir);
                    foreach (var folder in Directory.GetDirectories(stagedDir))
                    {
                        var name = Path.GetFileName(folder);
                        var dest = Path.Combine(destDir, name);
                        // Forward-slash form stored in the record, such as "content/cars/abc".
                        var relPath = dir.Replace('\\', '/') + "/" + name;
                        // Installing car "abc" over an existing content\cars\abc moves the old
                        // folder to BackupRoot\<drop id>\content\cars\abc before the staged one
                        // moves in.
                        if (Directory.Exists(dest))
                        {
                            var backup = Path.Combine(ModRegistry.BackupRoot, dropId, dir, name);
                            Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                            Directory.Move(dest, backup);
                            backups.Add(new ModRegistry.Backup(relPath, backup));
                        }
                        Directory.Move(folder, dest);
                        items.Add(new DropItem(type, name));
                        added.Add(relPath);
                    }
                }
            }
            finally
            {
                // Recorded even when a move fails midway, so Remove can take out what was moved in
                // and put back the originals moved aside.
                if (items.Count > 0 || backups.Count > 0)
                    ModRegistry.Add(new ModRegistry.ModRecord
                    {
                        Id = dropId,
                        Name = baseName,
                        Kind = KindOf(items),
                        InstalledAt = dateAdded,
                        Paths = added,
                        Backups = backups,
                        FileCount = fileCount,
                    });
            }
            // Reached only when every move succeeded, so the final report follows a complete
            // commit.
            Flush();

            // Possible when no staged content sits under a SubDirs folder, for example when every
            // entry was skipped.
            if (items.Count == 0)
                return new DropResult(false, "No cars, tracks or apps were found in that archive.", Array.Empty<DropItem>(), 0);

            return new DropResult(true, null, items.ToArray(), skipped);
        }
        finally
        {
            // After a full commit this only removes leftovers, such as a structured
            // "content/cars/readme.txt" staged directly under content\cars and never moved.
            TryDeleteDirectory(stageRoot);
        }
    }

    // Graphics-style archives: files already carry their own AC-root subtree
    // (apps/, content/, extension/, system/). Anything outside those roots is
    // dismissible packaging (readme, docs) rather than a schema violation.
    private static readonly string[] OverlayRoots = new[] { "apps/", "content/", "extension/", "system/" };

    /// <summary>
    /// True as soon as any key is a JSGME marker, lies under a segment-aligned "system/cfg/", or
    /// lies under a content/ subfolder other than cars or tracks, such as "content/weather/x.ini";
    /// an archive with only cars and tracks returns false.
    /// </summary>
    private static bool IsOverlayArchive(List<string> keys)
    {
        foreach (var key in keys)
        {
            // Lower-cased once so the EndsWith and segment-name comparisons below can be exact.
            var norm = key.ToLowerInvariant();
            if (norm.EndsWith(".jsgme")) return true;
            if (SegmentIndex(norm, "system/cfg/") >= 0) return true;
            var ci = SegmentIndex(norm, "content/");
            if (ci >= 0)
            {
                var rest = norm[(ci + "content/".Length)..];
                var seg = rest.Split('/')[0];
                if (seg.Length > 0 && seg != "cars" && seg != "tracks") return true;
            }
        }
        return false;
    }

    // Bespoke graphics packs whose payload folders sit at the archive root;
    // each folder maps onto its own AC tree root.
    private static readonly (string Source, string Destination)[] BespokeOverlayFolders =
    {
        ("LuminaFX/", "extension/config-ext/PureHdrEffects/"),
        ("LuminaVolumetric/", "apps/lua/"),
        ("LuminaDashcam/", "apps/lua/"),
    };

    /// <summary>
    /// Used only when no OverlayRoots folder appears in the key. The key from the matched source
    /// folder onward is appended to the destination, so the source folder name itself is kept:
    /// "Pack/&lt;Source&gt;a.ini" becomes "&lt;Destination&gt;&lt;Source&gt;a.ini".
    /// </summary>
    private static string? BespokeOverlayRel(string key)
    {
        // Segment-aligned, not bare IndexOf: "LuminaFX/" must not match inside
        // a longer folder name such as "MyLuminaFX/".
        foreach (var (source, destination) in BespokeOverlayFolders)
        {
            var idx = SegmentIndex(key, source);
            if (idx >= 0) return destination + key[idx..];
        }
        return null;
    }

    // Earliest segment-aligned occurrence of any graphics root - not whichever
    // root happens to come first in OverlayRoots's declaration order.
    private static string? RelativeUnderAnyRoot(string key)
    {
        // For "wrap/content/x/apps/y", "content/" is at 5 and "apps/" at 15, so the result is
        // "content/x/apps/y".
        int best = -1;
        foreach (var root in OverlayRoots)
        {
            var idx = SegmentIndex(key, root);
            if (idx >= 0 && (best < 0 || idx < best)) best = idx;
        }
        return best >= 0 ? key[best..] : null;
    }

    // A match only counts at offset 0 or right after a "/". A bare IndexOf
    // would false-positive inside longer names (e.g. "apps/" inside "myapps/").
    private static int SegmentIndex(string haystack, string needle)
    {
        // For "myapps/apps/a" with needle "apps/": the first hit at 2 follows 'y', so the search
        // resumes at 3 and returns 7, which follows '/'.
        var from = 0;
        while (true)
        {
            var idx = haystack.IndexOf(needle, from, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return -1;
            if (idx == 0 || haystack[idx - 1] == '/') return idx;
            from = idx + 1;
        }
    }

    /// <summary>
    /// Moves each staged file to the same relative path under the game root, in enumeration order;
    /// an existing file is first moved to BackupRoot\&lt;modId&gt;\&lt;rel&gt;. Files whose target
    /// would fall outside the game root stay in the stage and go away with it.
    /// </summary>
    private static MergeResult MergeOverlay(string stageRoot, string acPath, string modId)
    {
        var added = new List<string>();
        var backups = new List<ModRegistry.Backup>();
        foreach (var file in Directory.EnumerateFiles(stageRoot, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(stageRoot, file).Replace('\\', '/');
            var dest = Path.Combine(acPath, rel.Replace('/', '\\'));
            if (!InstallActions.IsInsideDirectory(dest, acPath)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            if (File.Exists(dest))
            {
                var backup = Path.Combine(ModRegistry.BackupRoot, modId, rel.Replace('/', '\\'));
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                File.Move(dest, backup);
                backups.Add(new ModRegistry.Backup(rel, backup));
            }
            File.Move(file, dest);
            added.Add(rel);
        }
        // Summary folders are deduplicated ignoring case, sorted, and capped at eight.
        var display = added.Select(SummaryDir).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).Take(8).ToList();
        return new MergeResult(added, backups, display);
    }

    private static string SummaryDir(string relFile)
    {
        var segs = relFile.Split('/');
        // Keeps the leading folders, at most three and never the file name unless it is the only
        // segment: "extension/config/tracks/x/a.ini" gives "extension/config/tracks",
        // "system/cfg/a.ini" gives "system/cfg", and "a.ini" gives "a.ini".
        return string.Join('/', segs.Take(Math.Min(3, Math.Max(1, segs.Length - 1))));
    }

    private static Route? LongestMatch(List<Route> routes, string key)
    {
        // An empty prefix matches every key but loses to any longer matching prefix; on equal
        // lengths the first route seen is kept.
        Route? best = null;
        foreach (var route in routes)
        {
            if (route.Prefix.Length == 0 || key.StartsWith(route.Prefix, StringComparison.OrdinalIgnoreCase))
            {
                if (best == null || route.Prefix.Length > best.Prefix.Length) best = route;
            }
        }
        return best;
    }

    /// <summary>
    /// Unmapped files with these extensions are treated as packaging and not counted as skipped.
    /// </summary>
    private static readonly HashSet<string> NoiseExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".txt", ".pdf", ".md", ".rtf", ".nfo", ".url", ".jsgme", ".bat", ".cmd", ".ps1", ".doc", ".docx" };

    /// <summary>
    /// Takes object so a null key becomes ""; backslashes become '/', so every later match works on
    /// forward slashes only.
    /// </summary>
    private static string Norm(object? entryKey) => (entryKey?.ToString() ?? "").Replace('\\', '/');

    // --- Route detection ---

    internal static List<Route> BuildRoutes(List<string> keys, string baseName)
    {
        // Three passes with priorities: cars (3) from data.acd or ui/ui_car.json and tracks (2)
        // from ui_track.json or models.ini; then tracks from data/surfaces.ini only outside any
        // root already found; then Lua apps (1) from manifest.ini only outside every earlier root.
        // Keys "MyCar/data.acd" and "MyCar/ui/ui_car.json" both give prefix "MyCar/", routed to
        // content\cars as "MyCar"; a root-level data.acd gives prefix "" and the archive base
        // name.
        var found = new Dictionary<string, (string Sub, int Prio)>(StringComparer.OrdinalIgnoreCase);
        foreach (var k in keys)
        {
            var lower = k.ToLowerInvariant();
            if (lower == "data.acd" || lower.EndsWith("/data.acd"))
                AddRoute(ParentOf(k), @"content\cars", 3);
            else if (lower.EndsWith("ui/ui_car.json"))
                AddRoute(StripSuffix(k, "ui/ui_car.json"), @"content\cars", 3);
            else if (lower.EndsWith("ui_track.json"))
                AddRoute(BeforeUi(k), @"content\tracks", 2);
            else if (lower == "models.ini" || lower.EndsWith("/models.ini"))
                AddRoute(ParentOf(k), @"content\tracks", 2);
        }

        void AddRoute(string root, string subDir, int prio)
        {
            var prefix = root.Length == 0 ? "" : root + "/";
            // A strictly higher priority replaces an existing entry and a tie keeps the first, so
            // a folder with both models.ini and data.acd becomes a car.
            if (found.TryGetValue(prefix, out var existing) && existing.Prio >= prio) return;
            found[prefix] = (subDir, prio);
        }

        // The empty prefix is excluded here, since every prefix starts with "" and it would block
        // all surfaces.ini roots.
        var knownPrefixes = found.Keys.Where(p => p.Length > 0).ToList();
        foreach (var k in keys)
        {
            var lower = k.ToLowerInvariant();
            if (lower == "data/surfaces.ini" || lower.EndsWith("/data/surfaces.ini"))
            {
                var root = StripSuffix(k, "data/surfaces.ini");
                var prefix = root.Length == 0 ? "" : root + "/";
                if (!found.ContainsKey(prefix) && !knownPrefixes.Any(p => prefix.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                    found[prefix] = (@"content\tracks", 2);
            }
        }

        // Snapshot after the surfaces pass, so a manifest.ini inside a car or track folder does
        // not become a separate app route.
        var dataPrefixes = found.Keys.Where(p => p.Length > 0).ToList();
        foreach (var k in keys)
        {
            var lower = k.ToLowerInvariant();
            if (lower == "manifest.ini" || lower.EndsWith("/manifest.ini"))
            {
                var root = ParentOf(k);
                var prefix = root.Length == 0 ? "" : root + "/";
                if (!found.ContainsKey(prefix) && !dataPrefixes.Any(p => prefix.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                    found[prefix] = (@"apps\lua", 1);
            }
        }

        return found
            .Select(kv => new Route(kv.Key, kv.Value.Sub, DestName(kv.Key, baseName)))
            .Where(r => r.DestName.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Empty prefix uses the archive base name; otherwise the last folder, so "pack/carA/" gives
    /// "carA".
    /// </summary>
    private static string DestName(string prefix, string baseName)
        => prefix.Length == 0 ? baseName : LastSegment(prefix.TrimEnd('/'));

    private static string ParentOf(string path)
    {
        var idx = path.LastIndexOf('/');
        return idx < 0 ? "" : path[..idx];
    }

    private static string LastSegment(string path)
    {
        var idx = path.LastIndexOf('/');
        return idx < 0 ? path : path[(idx + 1)..];
    }

    /// <summary>
    /// Assumes the path ends with the suffix, which callers check first: "cars/x/ui/ui_car.json"
    /// gives "cars/x".
    /// </summary>
    private static string StripSuffix(string path, string suffix)
        => path[..^suffix.Length].TrimEnd('/');

    private static string BeforeUi(string path)
    {
        // The first "/ui/" marks the root: "trk/ui/layout/ui_track.json" gives "trk",
        // "ui/ui_track.json" gives "" and "trk/ui_track.json" gives "trk".
        var idx = path.IndexOf("/ui/", StringComparison.OrdinalIgnoreCase);
        if (idx >= 0) return path[..idx];
        return path.StartsWith("ui/", StringComparison.OrdinalIgnoreCase) ? "" : ParentOf(path);
    }

    private static string? RelativeUnderRoot(string key)
    {
        // Prefixes are tried in KnownRoots order and the first one present anywhere in the key
        // wins; "x/content/cars/c/a" gives "content/cars/c/a".
        if (key.Length == 0) return null;
        foreach (var (prefix, _) in KnownRoots)
        {
            var idx = key.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            if (idx >= 0) return key[idx..];
        }
        return null;
    }

    // --- Shared helpers ---

    private static bool IsNoiseFile(string entryKey)
    {
        // A key with no extension is never noise.
        var ext = Path.GetExtension(entryKey);
        return !string.IsNullOrEmpty(ext) && NoiseExtensions.Contains(ext);
    }

    private static bool PureInstalled(string acPath)
    {
        // Any one of three markers counts as installed: the config app folder, the weather folder,
        // or the filter's ini.
        return Directory.Exists(Path.Combine(acPath, "apps", "lua", "PureConfig"))
            || Directory.Exists(Path.Combine(acPath, "extension", "weather", "pure"))
            || File.Exists(Path.Combine(acPath, "system", "cfg", "ppfilters", "pure.ini"));
    }

    private static string KindOf(List<DropItem> items)
    {
        // All "car" items give "car"; mixed types, or no items when only backups were recorded,
        // give "pack".
        var types = items.Select(i => i.Type).Distinct().ToList();
        return types.Count == 1 ? types[0] : "pack";
    }

    // Runs the work on a dedicated background thread at the lowest priority so
    // extraction competes as little as possible with the game.
    private static Task<T> RunLowPriorityAsync<T>(Func<T> work)
    {
        // Exceptions from work are forwarded into the task, so InstallAsync's catch blocks see
        // them as if thrown by the await; IsBackground keeps the thread from holding the process
        // open.
        var tcs = new TaskCompletionSource<T>();
        var thread = new Thread(() =>
        {
            try { tcs.SetResult(work()); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        thread.IsBackground = true;
        thread.Priority = ThreadPriority.Lowest;
        thread.Start();
        return tcs.Task;
    }

    private static void TryDeleteFile(string path)
    {
        // Best-effort: any error is swallowed, so cleanup never replaces the caller's own result
        // or exception.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static void TryDeleteDirectory(string dir)
    {
        // Deletes recursively and swallows errors, so a locked file just leaves the folder for
        // CleanupOrphans.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
    }
}
