using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;
using SharpCompress.Readers;
using System.Threading;
using System.Threading.Tasks;

namespace WelteVia.Services;

/// <summary>One-click client bundle: downloads the add-on from the URL the server
/// publishes in components.json ("entrylistClient"), verifies its sha256,
/// and unpacks it into the user's Assetto Corsa folder.</summary>
public static class EntryListBundle
{
    private const string ManifestKey = "entrylistClient";

    // Version marker written after a successful install.
    private const string MarkerRel = "content/cars/evnovia_server_slot/.entrylist-bundle";

    // Archive paths are folder-relative inside the bundle (no prefix, unlike the server zips).
    private static readonly string[] AllowedRoots = ["apps/", "content/", "extension/", "system/"];

    private static readonly string[] BlockedExtensions = [".exe", ".dll", ".bat", ".cmd", ".scr", ".ps1", ".com"];

    private const string AcRunningError = "Close Assetto Corsa before installing the client bundle.";

    private const long MaxExtractedBytes = 4L * 1024 * 1024 * 1024; // sanity cap against zip bombs

    private const int BufferBytes = 1024 * 1024; // 1 MiB

    // Stages are created inside the AC folder; the prefix is the cleanup sweep's marker.
    private const string StagePrefix = ".evnovia-entrylist-stage-";

    // Reusable clients: downloads get no timeout (long updates); the size probe is bounded.
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly HttpClient Head = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly System.Collections.Generic.Dictionary<string, long> SizeCache = [];

    // Slack on top of the extracted size.
    private const long SpaceMargin = 64L * 1024 * 1024;

    // Guess at the unpacked size relative to the zip's size.
    private const double UnpackFactor = 2.0;

    // Superseded bundle apps. The swap only replaces folders named in the new bundle,
    // so an obsolete folder has to be removed by name.
    private static readonly string[] ObsoleteApps = ["EvnoViaMirrors"];

    /// <summary>Free space needed on one drive.</summary>
    public sealed record DiskNeed(
        string Drive,
        long? FreeBytes,
        long NeededBytes)
    {
        /// <summary>
        /// An unknown free-space reading counts as enough, so a drive that cannot be queried never
        /// blocks the install.
        /// </summary>
        public bool Enough => FreeBytes == null || FreeBytes >= NeededBytes;
    }

    public sealed record Status(
        bool AcFound,
        bool Present,
        string? InstalledVersion,
        string? Latest,
        System.Collections.Generic.IReadOnlyList<DiskNeed>? Disk = null);

    public static async Task<Status> GetStatusAsync()
    {
        var comp = await ComponentsManifest.GetAsync(ManifestKey);
        var latest = comp?.Version;
        var ac = AcPaths.FindAcInstallPath();
        if (string.IsNullOrEmpty(ac))
        {
            return new Status(false, false, null, latest);
        }

        var present = Directory.Exists(Path.Combine(ac, "apps", "lua", "EvnoViaServiceApp")) &&
                      Directory.Exists(Path.Combine(ac, "apps", "lua", "downloadUI")) &&
                      Directory.Exists(Path.Combine(ac, "content", "cars", "evnovia_server_slot"));

        var installed = TryReadMarker(ac);

        // Only a manifest version triggers an update: with no published version nothing is
        // estimated, and a missing folder or a marker that differs from the latest (including no
        // marker at all) both count as out of date.
        var needsUpdate = latest != null && (!present || installed != latest);
        var url = needsUpdate ? comp?.Url : null;
        // The disk estimate is only computed when an update is due, so a HEAD probe (or local file
        // stat) happens only then; a null size yields a null Disk rather than a zero requirement.
        var disk = !string.IsNullOrEmpty(url) ? DiskNeeds(ac, await ZipSizeAsync(url)) : null;

        return new Status(true, present, installed, latest, disk);
    }

    /// <summary>What this install costs on disk: the unpacked bundle in the AC folder and
    /// the downloaded zip in %TEMP%, stacked when both live on the same drive. Null when
    /// the bundle's size is unknown.</summary>
    private static global::System.Collections.Generic.IReadOnlyList<DiskNeed>? DiskNeeds(
        string ac,
        long? zipBytes)
    {
        if (zipBytes is not { } size)
        {
            return null;
        }

        // Example: a 500 MiB zip gives 1000 MiB unpacked plus the 64 MiB margin, 1064 MiB on the
        // AC drive; if %TEMP% is on the same drive the zip's 500 MiB is added, 1564 MiB in one
        // entry.
        var unpackToAc = (long)(size * UnpackFactor) + SpaceMargin;
        var temp = Path.GetTempPath();
        return InstallFailure.SameDrive(ac, temp)
            ? [Need(ac, unpackToAc + size)]
            : [Need(ac, unpackToAc), Need(temp, size + SpaceMargin)];
    }

    private static DiskNeed Need(string path, long bytes) =>
        new(InstallFailure.DriveOf(path) ?? path, InstallFailure.FreeOn(path), bytes);

    /// <summary>The bundle zip's size, for the disk-space estimate. Cached per URL;
    /// null when unknown.</summary>
    private static async Task<long?> ZipSizeAsync(string url)
    {
        lock (SizeCache)
        {
            // A cached size is returned without a network call; only positive sizes are ever
            // stored, so a hit is never zero.
            if (SizeCache.TryGetValue(url, out var cached))
            {
                return cached;
            }
        }

        long? size = null;
        try
        {
            // LocalBundlePath throws when a local path does not exist; the catch below turns that
            // into an unknown size rather than failing the status check.
            if (LocalBundlePath(url) is { } local)
            {
                size = new FileInfo(local).Length;
            }
            else
            {
                using var req = new HttpRequestMessage(HttpMethod.Head, url);
                using var resp = await Head.SendAsync(req);
                if (resp.IsSuccessStatusCode)
                {
                    size = resp.Content.Headers.ContentLength;
                }
            }
        }
        catch (Exception ex)
        {
            EntryListLog.Write($"bundle: size probe failed ({ex.Message})");
        }

        // Don't memoize failures (0/unknown), so a transient probe error is retried.
        if (size is > 0)
        {
            lock (SizeCache) { SizeCache[url] = size.Value; }
        }
        return size is > 0 ? size : null;
    }

    public sealed record Result(bool Success, InstallFailure? Failure)
    {
        public string? Error => Failure?.Message;
    }

    public static async Task<Result> InstallAsync(Action<InstallActions.InstallProgress>? onProgress, CancellationToken ct = default)
    {
        var ac = AcPaths.FindAcInstallPath();
        if (string.IsNullOrEmpty(ac))
        {
            return new Result(false, InstallFailure.AcNotFound());
        }

        if (AcPaths.IsAcRunning())
        {
            return new Result(false, InstallFailure.AcRunning(AcRunningError));
        }

        var comp = await ComponentsManifest.GetAsync(ManifestKey);
        // All three fields must be non-empty; a manifest without a hash is refused rather than
        // installed unverified.
        if (comp is not { Url: { Length: > 0 } url, Sha256: { Length: > 0 } sha256, Version: { Length: > 0 } version })
        {
            EntryListLog.Write($"bundle: no complete '{ManifestKey}' entry in components.json");
            return new Result(false, InstallFailure.Of("network", "Client bundle info is unavailable; try again later."));
        }

        // Runs before the new stage name is made, so only leftovers from earlier aborted runs are
        // swept.
        CleanupStaleStages(ac);
        var tmp = Path.Combine(Path.GetTempPath(), $"evnovia-entrylist-bundle-{Guid.NewGuid():N}.zip");
        var stage = Path.Combine(ac, $"{StagePrefix}{Guid.NewGuid():N}");
        var trash = Path.Combine(ac, $".evnovia-entrylist-replaced-{Guid.NewGuid():N}");
        // Tracks which location is being written, so a disk-full failure is reported against the
        // right drive: %TEMP% while downloading, the stage while extracting, the AC folder while
        // swapping.
        var writing = tmp;
        long? needed = null;
        try
        {
            EntryListLog.Write("bundle: downloading client " + version);
            // The download reports its own first estimate through the callback, so a disk-full
            // error thrown inside it still carries a NeededBytes figure.
            var actual = await DownloadAsync(url, tmp, n => needed = n, onProgress, ct);
            if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase))
            {
                EntryListLog.Write($"bundle: sha256 mismatch (expected {sha256}, got {actual})");
                return new Result(false, InstallFailure.Of("verify", "Client bundle failed verification; not installing."));
            }

            // Checked again after the download, since the game may have been started while it ran;
            // nothing has touched the AC folder yet at this point.
            if (AcPaths.IsAcRunning())
            {
                return new Result(false, InstallFailure.AcRunning(AcRunningError));
            }

            EntryListLog.Write("bundle: sha256 ok, extracting into " + stage);
            writing = stage;
            // The real uncompressed total replaces the download-time estimate before any
            // extraction starts, so a short drive fails early instead of half way through.
            needed = UnpackedSize(tmp) + SpaceMargin;
            EnsureSpace(stage, needed.Value);
            ExtractInto(tmp, stage, onProgress, ct);

            // All files are written: swap them into the real folder in one pass; the
            // version marker is written last, so a mid-swap failure can't pass as installed.
            writing = ac;
            try
            {
                Apply(stage, ac, trash);
            }
            catch
            {
                EntryListLog.Write("bundle: swap failed, previous files kept in " + trash);
                throw;
            }

            // The marker is written only after the old files are discarded; if writing it fails,
            // the next status check reports an update as still due.
            TryDeleteDirectory(trash);
            File.WriteAllText(MarkerPath(ac), version);
            EntryListLog.Write("bundle: installed " + version);
            return new Result(true, null);
        }
        catch (Exception ex)
        {
            TryDelete(tmp);
            TryDeleteDirectory(stage);
            var failure = InstallFailure.From(ex, writing);
            // An error that did not carry its own size is filled in with the latest estimate known
            // at the time of failure.
            if (failure.Code == "disk_full" && failure.NeededBytes == null)
            {
                failure = failure with { NeededBytes = needed };
            }
            EntryListLog.Write($"bundle install failed: [{failure.Code}] {failure.Message} | {failure.Detail}");
            return new Result(false, failure);
        }
        finally
        {
            // Repeats the catch-block cleanup so the success and early-return paths also remove
            // the temp zip and any leftover stage; both helpers tolerate missing paths.
            TryDelete(tmp);
            TryDeleteDirectory(stage);
        }
    }

    private static void CleanupStaleStages(string ac)
    {
        try
        {
            // Matching on the prefix alone means any folder in the AC root starting with it is
            // deleted, whoever created it.
            foreach (var stale in Directory.GetDirectories(ac, StagePrefix + "*"))
            {
                TryDeleteDirectory(stale);
                EntryListLog.Write("bundle: removed stale stage " + Path.GetFileName(stale));
            }
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>Total uncompressed bytes, read from the archive.</summary>
    private static long UnpackedSize(string zipPath)
    {
        using var stream = File.OpenRead(zipPath);
        using var archive = ArchiveFactory.OpenArchive(stream, new ReaderOptions());
        return archive.TotalUncompressedSize;
    }

    private static void EnsureSpace(string path, long needed)
    {
        if (InstallFailure.FreeOn(path) is { } free && free < needed)
        {
            throw new EntryListSpaceException(path, needed, free);
        }
    }

    /// <summary>Moves each freshly extracted folder over its live counterpart; the old one
    /// goes to the trash on the same volume, swept once the new set is in place. Loose
    /// files are moved last.</summary>
    private static void Apply(string stage, string ac, string trash)
    {
        // The trash sits inside the AC folder, so moving live folders into it stays on one volume
        // and remains a rename rather than a copy.
        Directory.CreateDirectory(trash);

        var appsLua = Path.Combine(stage, "apps", "lua");
        if (Directory.Exists(appsLua))
        {
            var liveAppsLua = Path.Combine(ac, "apps", "lua");
            Directory.CreateDirectory(liveAppsLua);
            // Each app folder is replaced whole, so files dropped from a new app version do not
            // linger; folders not in the bundle are left untouched.
            foreach (var dir in Directory.GetDirectories(appsLua))
            {
                Replace(dir, Path.Combine(liveAppsLua, Path.GetFileName(dir)), trash);
            }

            foreach (var obsolete in ObsoleteApps)
            {
                var p = Path.Combine(liveAppsLua, obsolete);
                if (Directory.Exists(p))
                {
                    // A unique suffix keeps repeated removals from colliding inside the same trash
                    // folder.
                    Directory.Move(p, Path.Combine(trash, $"{obsolete}-{Guid.NewGuid():N}"));
                    EntryListLog.Write("bundle: removed obsolete app " + obsolete);
                }
            }
        }

        var car = Path.Combine(stage, "content", "cars", "evnovia_server_slot");
        if (Directory.Exists(car))
        {
            Replace(car, Path.Combine(ac, "content", "cars", "evnovia_server_slot"), trash);
        }

        // Anything still in the stage after the folder moves is merged file by file, overwriting
        // existing files but never removing other files in those folders.
        foreach (var file in Directory.EnumerateFiles(stage, "*", SearchOption.AllDirectories))
        {
            var dest = Path.Combine(ac, Path.GetRelativePath(stage, file));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Move(file, dest, overwrite: true);
        }
    }

    /// <returns>Path of the set-aside old version, or null when there wasn't one.</returns>
    private static string? Replace(string staged, string final, string trash)
    {
        string? aside = null;
        if (Directory.Exists(final))
        {
            aside = Path.Combine(trash, $"{Path.GetFileName(final)}-{Guid.NewGuid():N}");
            Directory.Move(final, aside);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(final)!);
        try
        {
            Directory.Move(staged, final);
        }
        catch
        {
            // If moving the new folder in fails, the old folder is moved back so the live location
            // is never left empty.
            if (aside != null)
            {
                Directory.Move(aside, final);
            }

            throw;
        }

        return aside;
    }

    private static string MarkerPath(string ac) =>
        Path.Combine(ac, MarkerRel.Replace('/', Path.DirectorySeparatorChar));

    private static string? TryReadMarker(string ac)
    {
        try
        {
            var path = MarkerPath(ac);
            // Trimmed so a trailing newline from manual edits still compares equal to the manifest
            // version.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Local file behind a file URL or a path relative to the app folder;
    /// null for network URLs.</summary>
    private static string? LocalBundlePath(string url)
    {
        // Only a parsed absolute URL with a non-file scheme counts as remote; anything that fails
        // to parse is treated as a path relative to the app folder.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme != Uri.UriSchemeFile)
        {
            return null;
        }

        var path = uri?.IsFile == true ? uri.LocalPath : Path.Combine(AppContext.BaseDirectory, url);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Client bundle not found", path);
        }

        return path;
    }

    /// <summary>Streams the body to <paramref name="dest"/> while hashing. Returns the
    /// sha256 hex on a completed body, throws otherwise (network/HTTP errors, cancellation),
    /// so the caller only ever sees a finished file, never a torn one.</summary>
    private static async Task<string> DownloadAsync(
        string url,
        string dest,
        Action<long>? onNeed,
        Action<InstallActions.InstallProgress>? onProgress,
        CancellationToken ct)
    {
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source is armed with the idle timeout here; the downloader helpers are relied
        // on to extend it while data keeps arriving.
        idle.CancelAfter(EntryListDownloader.IdleTimeout);

        var local = LocalBundlePath(url);
        if (local != null)
        {
            EntryListLog.Write("bundle: using local file " + local);
        }

        using var resp = local == null
            ? await EntryListDownloader.WithIdleTimeout(
                () => Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, idle.Token),
                ct)
            : null;
        resp?.EnsureSuccessStatusCode();

        await using var net = resp == null
            ? File.OpenRead(local!)
            : await resp.Content.ReadAsStreamAsync(ct);
        // A missing Content-Length yields -1, which skips the early space check and is passed to
        // progress as an unknown total.
        var total = resp == null ? net.Length : resp.Content.Headers.ContentLength ?? -1;
        if (total > 0)
        {
            // The zip's size stands in as a first estimate of the space needed.
            onNeed?.Invoke(total + SpaceMargin);
            // The destination here is the temp zip, so this checks the temp drive only; the AC
            // drive is checked later against the real unpacked size.
            EnsureSpace(dest, total + SpaceMargin);
        }

        await using var file = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, BufferBytes);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[BufferBytes];
        var sw = System.Diagnostics.Stopwatch.StartNew();
        long received = 0, lastMs = 0;

        while (await EntryListDownloader.ReadIdleAsync(net, buffer, idle, ct) is var read and > 0)
        {
            await file.WriteAsync(buffer.AsMemory(0, read), ct);
            hash.AppendData(buffer, 0, read);
            received += read;
            // Progress is throttled to about five reports a second to keep callback cost low; the
            // final partial interval is not reported.
            if (sw.ElapsedMilliseconds - lastMs >= 200)
            {
                // The 1 ms floor avoids dividing by zero on the first, very fast read.
                var bps = received / Math.Max(0.001, sw.Elapsed.TotalSeconds);
                onProgress?.Invoke(new InstallActions.InstallProgress(
                    "entrylist-bundle", "downloading", received, total, bps));
                lastMs = sw.ElapsedMilliseconds;
            }
        }

        // Lowercase hex; the caller compares case-insensitively, so an uppercase manifest hash
        // still matches.
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>Streams entries out of the zip into <paramref name="root"/>.
    /// Every entry is screened (AllowedRoots + BlockedExtensions, containment under root,
    /// the 4 GiB cap). The sequential reader goes first; if it throws, the extraction is
    /// redone with the random-access archive, which reads the central directory.</summary>
    private static void ExtractInto(
        string zipPath,
        string root,
        Action<InstallActions.InstallProgress>? onProgress,
        CancellationToken ct)
    {
        var madeDirs = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long written = 0;
        long totalBytes = 0; // from the archive's central directory; drives the progress %
        var sw = System.Diagnostics.Stopwatch.StartNew();
        long lastMs = 0;

        // Common write path. `copyTo` decides HOW the bytes are obtained: the sequential path
        // hands us a live sequential stream, the fallback a per-entry stream -- the
        // safety checks and progress accounting are identical either way.
        void WriteEntry(string entryKey, Action<Stream> copyTo)
        {
            // A null key becomes empty and is dropped just below; backslashes are normalized so
            // Windows-style entry names match the allowed roots.
            var rel = (entryKey ?? "").Replace('\\', '/');
            if (rel.Length == 0)
            {
                return; // never the root itself
            }

            if (!AllowedRoots.Any(r => rel.StartsWith(r, StringComparison.OrdinalIgnoreCase)))
            {
                return; // any path outside the fixed content dirs is dropped
            }

            if (BlockedExtensions.Any(o => rel.EndsWith(o, StringComparison.OrdinalIgnoreCase)))
            {
                EntryListLog.Write("bundle: skipping blocked entry " + rel);
                return;
            }

            var dest = Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
            // Guards against entries such as "apps/../.." that pass the root prefix test yet
            // resolve outside the stage.
            if (!ContentVerifier.IsInsideDirectory(dest, root))
            {
                EntryListLog.Write("bundle: skipping out-of-bounds entry " + rel);
                return;
            }

            var dir = Path.GetDirectoryName(dest)!;
            if (madeDirs.Add(dir))
            {
                Directory.CreateDirectory(dir); // only first file in each dir issues the syscall
            }

            using (var os = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None,
                       BufferBytes, FileOptions.SequentialScan))
            {
                // The cap counts bytes actually written, not sizes claimed by the archive, so
                // understated headers cannot get past it; it is checked before every write, so a
                // single huge entry is stopped too.
                copyTo(new GuardedWriteStream(os, count =>
                {
                    written += count;
                    if (written > MaxExtractedBytes)
                    {
                        throw new EntryListInstallException("Client bundle exceeds the extraction size limit (possible zip bomb).", "verify");
                    }
                }));
            }

            if (sw.ElapsedMilliseconds - lastMs >= 250)
            {
                onProgress?.Invoke(new InstallActions.InstallProgress("entrylist-bundle", "extracting", written, totalBytes, 0));
                lastMs = sw.ElapsedMilliseconds;
            }
        }

        try
        {
            using var stream = File.OpenRead(zipPath);
            using var archive = ArchiveFactory.OpenArchive(stream, new ReaderOptions());
            totalBytes = archive.TotalUncompressedSize;
            using var reader = archive.ExtractAllEntries();
            while (reader.MoveToNextEntry())
            {
                ct.ThrowIfCancellationRequested();
                if (reader.Entry.IsDirectory)
                {
                    continue;
                }

                // On the fallback pass files written by this pass are simply recreated with
                // FileMode.Create, and the written count restarts at zero.
                WriteEntry(reader.Entry.Key ?? "", os => reader.WriteEntryTo(os));
            }
        }
        catch (Exception ex) when (!(ex is OperationCanceledException || ex is EntryListInstallException) &&
                                   !InstallFailure.IsLocalIoFailure(ex))
        {
            // The sequential reader failed on this archive: redo the extraction from the
            // central directory. Local disk faults skip this, since another pass would hit
            // the same disk.
            EntryListLog.Write($"bundle: sequential reader failed ({ex.Message}); retrying with random access");
            written = 0;
            using var stream = File.OpenRead(zipPath);
            using var archive = ArchiveFactory.OpenArchive(stream, new ReaderOptions());
            totalBytes = archive.TotalUncompressedSize;
            foreach (var entry in archive.Entries)
            {
                ct.ThrowIfCancellationRequested();
                if (entry.IsDirectory)
                {
                    continue;
                }

                WriteEntry(entry.Key ?? "", os => { using var z = entry.OpenEntryStream(); z.CopyTo(os, BufferBytes); });
            }
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // best-effort
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch
        {
            // best-effort
        }
    }
}
