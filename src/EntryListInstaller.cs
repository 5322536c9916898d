using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;
using static WelteVia.Services.InstallActions;

namespace WelteVia.Services;

/// <summary>
/// Extraction-only car installer. Extracts the car's archive into a staging folder, writes a
/// freshness marker (the carId + sha256 + bytes), then swaps the staging folder over
/// <c>&lt;slotRoot&gt;/&lt;carId&gt;</c>.
/// </summary>
public static class EntryListInstaller
{
    /// <summary>
    /// Zip bomb defense: refuse to extract if the cumulative decompressed output exceeds this cap.
    /// </summary>
    private const long MaxCarExtractedBytes = 8L * 1024 * 1024 * 1024;

    /// <summary>Buffer size used for extraction writes.</summary>
    private const int ExtractBufferBytes = 1024 * 1024;

    /// <summary>File that must be present in the extracted car folder.</summary>
    private const string InstalledSignalFile = "bundles.manifest.json";

    public static Task InstallCarAsync(
        EntryListClient.Car car,
        string zipPath,
        string slotRoot,
        Action<InstallProgress>? onProgress,
        CancellationToken ct = default) =>
        // Runs the synchronous install off-thread.
        Task.Run(() => InstallCar(car, zipPath, slotRoot, onProgress, ct), ct);

    private static void InstallCar(
        EntryListClient.Car car,
        string zipPath,
        string slotRoot,
        Action<InstallProgress>? onProgress,
        CancellationToken ct)
    {
        string carId = car.CarId ?? throw new EntryListInstallException("Car has no id.", "verify");
        string finalDir = Path.Combine(slotRoot, carId);
        // Rejects ids such as ".." or rooted paths that would make Path.Combine resolve outside
        // the slot root.
        if (!ContentVerifier.IsInsideDirectory(finalDir, slotRoot))
        {
            throw new EntryListInstallException($"{carId}: unsafe car id.", "verify");
        }

        // Per-install unique stage directory so two concurrent installs against the same slot
        // cannot corrupt each other's half-extracted files.
        string stageTmp = Path.Combine(slotRoot, $".stage-{Guid.NewGuid():N}");
        string stagedCarDir = Path.Combine(stageTmp, carId);
        try
        {
            Directory.CreateDirectory(stageTmp);
            ExtractInto(carId, zipPath, stageTmp, onProgress, ct);
            EntryListLog.Write($"{carId}: extracted to staging");

            // The archive must contain a top-level folder named exactly carId holding the
            // manifest; files at the archive root alone fail here.
            if (!Directory.Exists(stagedCarDir) ||
                !File.Exists(Path.Combine(stagedCarDir, InstalledSignalFile)))
            {
                throw new EntryListInstallException(
                    $"{carId}: archive did not contain {carId}/{InstalledSignalFile}.", "verify");
            }

            // The marker goes into the staged folder before the swap, so the published folder
            // never exists without it.
            EntryListMarker.Write(stagedCarDir, new EntryListMarker
            {
                CarId = carId,
                Sha256 = car.Sha256,
                Bytes = car.FileSize,
                Version = car.Version,
                InstalledAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            });

            // Swap: rename the existing carId out of the way, then rename stage into place.
            string backupDir = Path.Combine(slotRoot, $".old-{Guid.NewGuid():N}");
            Swap(stagedCarDir, finalDir, backupDir);
            EntryListLog.Write($"{carId}: marker written + swapped into {finalDir}");
        }
        finally
        {
            // Runs on success too: after a successful swap only the now-empty stage parent is
            // left, while on failure this removes the half-extracted files.
            TryDeleteDirectory(stageTmp);
        }
    }

    /// <summary>
    /// Extracts with a forward-only stream (one sequential pass). Falls back to random access
    /// when the sequential reader fails for a reason other than cancellation, an install error
    /// or a local I/O failure.
    /// </summary>
    internal static void ExtractInto(
        string label,
        string zipPath,
        string stageRoot,
        Action<InstallProgress>? onProgress,
        CancellationToken ct)
    {
        var madeDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long written = 0;
        long totalBytes = 0;
        var stopwatch = Stopwatch.StartNew();
        DateTime lastUpdate = DateTime.UtcNow;
        void WriteEntry(string? entryKey, Action<Stream> copyTo)
        {
            string entryRel = (entryKey ?? "").Replace('\\', '/');
            // Directory-style keys that are empty after normalizing are skipped instead of
            // creating a file named after the stage root.
            if (entryRel.Length == 0) return;
            string outPath = Path.Combine(stageRoot, entryRel);
            // Entries whose path resolves outside the stage root, for example via "../", are
            // dropped silently rather than failing the install.
            if (!ContentVerifier.IsInsideDirectory(outPath, stageRoot))
            {
                Trace.WriteLine("[entrylist] skipping out-of-bounds entry: " + entryKey);
                return;
            }
            string? dir = Path.GetDirectoryName(outPath);
            if (madeDirs.Add(dir!)) Directory.CreateDirectory(dir!);
            using (var output = new FileStream(outPath, FileMode.Create, FileAccess.Write,
                FileShare.None, ExtractBufferBytes, FileOptions.SequentialScan))
            {
                // The cap counts bytes actually written, not the sizes the archive declares, so a
                // lying header cannot slip past it; it is checked before every write, so no entry
                // gets past the 8 GiB limit.
                copyTo(new GuardedWriteStream(output, count =>
                {
                    written += count;
                    if (written > MaxCarExtractedBytes)
                    {
                        throw new EntryListInstallException(
                            $"{label}: exceeds the extraction size limit (possible zip bomb).", "verify");
                    }
                }));
            }

            // Report progress at most every 250 ms.
            DateTime now = DateTime.UtcNow;
            // The first report only comes after 250 ms, so very small archives may report no
            // progress at all.
            if ((now - lastUpdate).TotalMilliseconds >= 250)
            {
                double sec = stopwatch.Elapsed.TotalSeconds;
                onProgress?.Invoke(new InstallProgress(
                    label,
                    Stage: "extracting",
                    BytesDownloaded: written,
                    TotalBytes: totalBytes,
                    SpeedBytesPerSecond: sec > 0 ? written / sec : 0));
                lastUpdate = now;
            }
        }
        try
        {
            using var zipStream = File.OpenRead(zipPath);
            using var archive = ArchiveFactory.OpenArchive(zipStream, new ReaderOptions());
            // BytesTotal comes from archive headers and can differ from the bytes actually
            // written.
            totalBytes = archive.TotalUncompressedSize;
            using var reader = archive.ExtractAllEntries();
            while (reader.MoveToNextEntry())
            {
                ct.ThrowIfCancellationRequested();
                if (reader.Entry.IsDirectory) continue;
                WriteEntry(reader.Entry.Key, os => reader.WriteEntryTo(os));
            }
        }
        catch (Exception error) when (error is not OperationCanceledException
            && error is not EntryListInstallException
            && !InstallFailure.IsLocalIoFailure(error))
        {
            Trace.WriteLine($"[entrylist] sequential reader failed ({error.Message}); retrying with random access");
            // Partial output from the failed pass is deleted and the counters reset, so the retry
            // starts clean and the size cap applies afresh.
            foreach (string partial in Directory.EnumerateFiles(stageRoot, "*", SearchOption.AllDirectories))
            {
                TryDelete(partial);
            }
            madeDirs.Clear();
            written = 0;
            using var zipStream = File.OpenRead(zipPath);
            using var archive = ArchiveFactory.OpenArchive(zipStream, new ReaderOptions());
            totalBytes = archive.TotalUncompressedSize;
            foreach (var entry in archive.Entries)
            {
                ct.ThrowIfCancellationRequested();
                if (entry.IsDirectory) continue;
                WriteEntry(entry.Key, os =>
                {
                    using var es = entry.OpenEntryStream();
                    es.CopyTo(os, ExtractBufferBytes);
                });
            }
        }
    }

    /// <summary>Rename-only publish: the final carId folder appears fully formed.</summary>
    internal static void Swap(string stagedCarDir, string finalDir, string backupDir)
    {
        bool hadPrevious = false;
        try
        {
            if (Directory.Exists(finalDir))
            {
                // Moving the old folder aside first keeps a copy that can be restored if the
                // second move fails.
                Directory.Move(finalDir, backupDir);
                hadPrevious = true;
            }
            Directory.Move(stagedCarDir, finalDir);
        }
        catch
        {
            // Restores the previous install only when the new folder did not land, so a published
            // new version is never overwritten.
            if (hadPrevious && !Directory.Exists(finalDir) && Directory.Exists(backupDir))
            {
                Directory.Move(backupDir, finalDir);
            }
            throw;
        }
        // Backup deletion is best-effort; a locked file leaves a ".old-" folder behind without
        // failing the install.
        if (hadPrevious) TryDeleteDirectory(backupDir);
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); } catch { }
    }
}

public sealed class EntryListInstallException : EntryListCodedException
{
    public EntryListInstallException(string message, string code = "verify")
        : base(code, message) { }
}
