using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace WelteVia.Services;

/// <summary>
/// Custom Shaders Patch version library — keeps more than one CSP build side by side. Each installed
/// build's archive is stored; switching swaps the files under <c>extension/</c> (and <c>dwrite.dll</c> when
/// the archive carries it). The build on disk is identified by <c>extension/config/data_manifest.ini</c>.
/// Only a CSP build that was downloaded or dropped once is switchable.
/// </summary>
public static class CspVersions
{
    public sealed class VersionRecord
    {
        public string Id { get; set; } = "";
        /// <summary>CSP version label (e.g. "0.3.70" or "preview241"), read from the archive's manifest.</summary>
        public string Version { get; set; } = "";
        /// <summary>SHADERS_PATCH_BUILD number. Lets the UI tell two builds with the same visible version apart.</summary>
        public string Build { get; set; } = "";
        public string AddedAt { get; set; } = "";
        public int FileCount { get; set; }
        public long SizeBytes { get; set; }
        public string ArchiveFile { get; set; } = "";
        /// <summary>Game-root-relative paths this build installs — resolved inside the archive's root folder, so an archive nested in an extra folder still installs its contents at the right depth.</summary>
        public List<string> Files { get; set; } = new();
    }

    public sealed class Index
    {
        public List<VersionRecord> Versions { get; set; } = new();

        /// <summary>Id of the build we believe is on disk — purely informational, lets the UI show which entry is active. The manifest on disk decides whether it is really applied.</summary>
        public string? ActiveId { get; set; }
    }

    /// <summary>What the UI shows — version, its build number, whether the files actually on disk are this build.</summary>
    public sealed record VersionInfo(string Id,
        string Version,
        string Build,
        string AddedAt,
        int FileCount,
        long SizeBytes,
        bool Active);

    public sealed record InstallOutcome(bool Success, string? Error, string Version = "");

    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };
    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        ProductIdentity.LocalDataDirectoryName, "csp-versions");
    private static string IndexPath => Path.Combine(Dir, "index.json");
    private const string ManifestRel = "extension/config/data_manifest.ini"; // every CSP archive carries this
    private const int ExtractBufferBytes = 1 << 20;                            // 1 MB buffer for the extract copy loop
    private const string DownloadBase = "https://acstuff.club/patch/?get=";    // CSP's public download site
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>True when an archive carries a Custom Shaders Patch (its root folder has this manifest under any path) — the gate for dropping/downloading one into the library.</summary>
    public static bool IsCspArchive(IEnumerable<string> keys) =>
        keys.Any(k => Norm(k).EndsWith(ManifestRel, StringComparison.OrdinalIgnoreCase));

    private static Index LoadIndex()
    {
        try
        {
            // A missing or unreadable index gives an empty library rather than an error. Stored
            // archives remain in the folder but are unlisted until the index is rebuilt.
            if (File.Exists(IndexPath))
                return JsonSerializer.Deserialize<Index>(File.ReadAllText(IndexPath), JsonOpts) ?? new Index();
        }
        catch (Exception ex) { Trace.WriteLine("[csp] index load failed: " + ex.Message); }
        return new Index();
    }

    private static void SaveIndex(Index index)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // A save failure is traced and rethrown, so the caller reports it instead of success.
            File.WriteAllText(IndexPath, JsonSerializer.Serialize(index, JsonOpts));
        }
        catch (Exception ex) { Trace.WriteLine("[csp] index save failed: " + ex.Message); throw; }
    }

    /// <summary>What's installed on disk — reports whether the chosen build is ACTUALLY what's there (manifest matches), not just what the index claims.</summary>
    public static object ListForUi(string acPath)
    {
        lock (Gate)
        {
            var index = LoadIndex();
            var (diskVersion, diskBuild) = ReadInstalledVersion(acPath);   // version + build number — see ReadInstalledVersion
            return new
            {
                diskVersion,                                    // what's physically installed right now (null if nothing readable)
                diskBuild,                                      // SHADERS_PATCH_BUILD — discriminates builds that share a visible version string
                activeId = index.ActiveId,
                versions = index.Versions.Select(v => new VersionInfo(
                    v.Id, v.Version, v.Build, v.AddedAt, v.FileCount, v.SizeBytes,
                    v.Id == index.ActiveId && IsOnDisk(v, acPath))).ToList()
            };
        }
    }

    /// <summary>Deletes a stored build's archive — only that one build, other builds in the library are never touched.</summary>
    public static bool Remove(string id)
    {
        lock (Gate)
        {
            var index = LoadIndex();
            var rec = index.Versions.FirstOrDefault(v => v.Id == id);
            if (rec == null) return false;
            // The archive is deleted before the record, and a failed delete is only traced, so the
            // record is still removed.
            TryDeleteFile(Path.Combine(Dir, rec.ArchiveFile));
            index.Versions.Remove(rec);
            // Clearing ActiveId leaves the build's files on disk. Only the library entry goes.
            if (index.ActiveId == id) index.ActiveId = null;
            SaveIndex(index);
            return true;
        }
    }

    /// <summary>Reads the Version + Build from a manifest — scoped to the [VERSION] section so a stray key elsewhere isn't taken for the version. Returns empty strings for keys that are missing.</summary>
    private static (string Version, string Build) ParseManifest(string text)
    {
        string version = "", build = "";
        bool inVersion = false;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            // A section header switches scope. Only keys inside [VERSION] are read, and any later
            // section ends it.
            if (line.StartsWith('[') && line.EndsWith(']'))
            { inVersion = line.Equals("[VERSION]", StringComparison.OrdinalIgnoreCase); continue; }
            // Blank lines and ';' comments are skipped. Lines without '=' are ignored rather than
            // rejected.
            if (!inVersion || line.Length == 0 || line.StartsWith(';')) continue;
            var eq = line.IndexOf('=');
            if (eq < 0) continue;
            var key = line.Substring(0, eq).Trim();
            var val = line.Substring(eq + 1).Trim();
            if (key.Equals("SHADERS_PATCH", StringComparison.OrdinalIgnoreCase)) version = val;
            else if (key.Equals("SHADERS_PATCH_BUILD", StringComparison.OrdinalIgnoreCase)) build = val;
        }
        return (version, build);
    }

    private static bool IsOnDisk(VersionRecord record, string acPath)
    {
        var (ver, build) = ReadInstalledVersion(acPath);
        // A record with no build number matches on the version alone. With a build number, both
        // must match, and the build is compared case-sensitively.
        return string.Equals(ver, record.Version, StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrEmpty(record.Build) || build == record.Build);
    }

    /// <summary>Reads what's actually installed — the Version + Build strings from extension/config/data_manifest.ini. Returns null if missing or unreadable.</summary>
    public static (string? Version, string? Build) ReadInstalledVersion(string acPath)
    {
        try
        {
            var path = Path.Combine(acPath, ManifestRel.Replace('/', '\\'));
            if (!File.Exists(path)) return (null, null);
            var (version, build) = ParseManifest(File.ReadAllText(path));
            // Empty values are turned into null, so "key present but blank" reads the same as
            // "manifest missing".
            return (string.IsNullOrEmpty(version) ? null : version, string.IsNullOrEmpty(build) ? null : build);
        }
        catch (Exception ex) { Trace.WriteLine("[csp] read installed version failed: " + ex.Message); return (null, null); }
    }

    /// <summary>Detect the CSP archive's root folder: "" when extension/+dwrite.dll are at the top (an ordinary CSP zip), the wrapper folder ("Wrapper/") when the user nested the whole thing in an extra folder. Everything is then resolved relative to that root — so a nested archive installs its REAL files instead of a stray copy inside itself.</summary>
    private static string RootPrefix(string manifestKey)
    {
        var key = Norm(manifestKey);
        var len = key.Length - ManifestRel.Length;
        // The key is already normalised to '/'. For example,
        // "Wrapper/extension/config/data_manifest.ini" yields "Wrapper/", and a key no longer than
        // the manifest path yields "".
        return len <= 0 ? "" : key.Substring(0, len);
    }

    /// <summary>Maps an archive entry under the CSP root to its in-game path — extension/** and the root dwrite.dll only, everything the library records. null = not a CSP file (whatever else the archive happens to carry).</summary>
    private static string? InstallRel(string key, string rootPrefix)
    {
        var rel = Norm(key);
        if (rootPrefix.Length > 0)
        {
            // With a wrapper folder, entries outside it are not part of the build and are skipped,
            // even if they look like extension files.
            if (!rel.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) return null;
            rel = rel.Substring(rootPrefix.Length);
        }
        if (rel.Equals("dwrite.dll", StringComparison.OrdinalIgnoreCase)) return "dwrite.dll";
        return rel.StartsWith("extension/", StringComparison.OrdinalIgnoreCase) ? rel : null;
    }

    /// <summary>Downloads a CSP build from acstuff.club's public download site into a temp file, then drops it into the library via the same path a manual drop uses — so every downloaded build's archive is kept and can be switched to afterwards.</summary>
    public static InstallOutcome DownloadAndInstall(string version, string acPath, string progressKey,
        Action<InstallActions.InstallProgress>? onProgress, CancellationToken ct)
    {
        // The version goes straight into the download URL. It is restricted to letters, digits,
        // '-' and '.', and it is escaped as well.
        if (string.IsNullOrWhiteSpace(version) || !version.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '.'))
            return new InstallOutcome(false, "Invalid CSP version.");
        var tempZip = Path.Combine(Path.GetTempPath(), $"{ProductIdentity.TemporaryFilePrefix}-csp-{Guid.NewGuid():N}.zip");
        try
        {
            DownloadTo(DownloadBase + Uri.EscapeDataString(version), tempZip, progressKey, onProgress, ct);
            return InstallDropped(tempZip, acPath, progressKey, onProgress, ct);
        }
        // HttpClient's timeout is a cancellation too; it falls through as a stalled download.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return new InstallOutcome(false, "Cancelled."); }
        catch (Exception ex)
        {
            Trace.WriteLine("[csp] download failed: " + ex.Message);
            return new InstallOutcome(false, WriteAccess.Describe(ex, "csp"));
        }
        finally { TryDeleteFile(tempZip); }
    }

    private static void DownloadTo(string url, string dest, string progressKey,
        Action<InstallActions.InstallProgress>? onProgress, CancellationToken ct)
    {
        using var response = Http.Send(new HttpRequestMessage(HttpMethod.Get, url), HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // Without a Content-Length header, total stays 0 and the UI receives no upper bound until
        // the final report.
        var total = response.Content.Headers.ContentLength ?? 0;
        using var input = response.Content.ReadAsStream(ct);
        using var output = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, ExtractBufferBytes, FileOptions.SequentialScan);
        var buf = new byte[ExtractBufferBytes];
        long written = 0;
        var sw = Stopwatch.StartNew();
        var lastUpdate = DateTime.UtcNow;
        int n;
        while ((n = input.Read(buf, 0, buf.Length)) > 0)
        {
            // Cancellation is checked between chunks, so at most one 1 MB read finishes after
            // cancel.
            ct.ThrowIfCancellationRequested();
            output.Write(buf, 0, n);
            written += n;
            var now = DateTime.UtcNow;
            // Progress is throttled to one report every 200 ms, so a fast link doesn't flood the
            // UI thread.
            if ((now - lastUpdate).TotalMilliseconds >= 200)
            {
                var secs = sw.Elapsed.TotalSeconds;
                onProgress?.Invoke(new InstallActions.InstallProgress(progressKey, "downloading", written, total, secs > 0 ? written / secs : 0));
                lastUpdate = now;
            }
        }
        // The final report always shows 100%. When the size was unknown, the bytes written serve
        // as both done and total.
        onProgress?.Invoke(new InstallActions.InstallProgress(progressKey, "downloading",
            total > 0 ? total : written, total > 0 ? total : written, 0));
    }

    /// <summary>Installs a dropped/downloaded CSP archive: validates it, replaces a build with the same version and build number in the library, copies the archive in, and makes it the active build.</summary>
    public static InstallOutcome InstallDropped(string archivePath, string acPath, string progressKey,
        Action<InstallActions.InstallProgress>? onProgress, CancellationToken ct)
    {
        // One lock covers install, switch, remove and listing, so two operations never write the
        // game folder or the index at the same time.
        lock (Gate)
        {
            try
            {
                string? rootPrefix; string version, build;
                var files = new List<string>(); long totalBytes = 0;
                using (var fs = File.OpenRead(archivePath))
                using (var archive = ArchiveFactory.OpenArchive(fs, new SharpCompress.Readers.ReaderOptions()))
                {
                    // The manifest under the root or any wrapper folder the user added.
                    var manifest = archive.Entries.FirstOrDefault(e => !e.IsDirectory &&
                        Norm(e.Key ?? "").EndsWith(ManifestRel, StringComparison.OrdinalIgnoreCase));
                    // Checked before anything is copied or deleted, so a non-CSP archive leaves
                    // the library and the game untouched.
                    if (manifest == null) return new InstallOutcome(false, "Not a Custom Shaders Patch archive.");
                    rootPrefix = RootPrefix(Norm(manifest.Key!));
                    using (var ms = manifest.OpenEntryStream())
                    using (var sr = new StreamReader(ms)) (version, build) = ParseManifest(sr.ReadToEnd());
                    if (string.IsNullOrEmpty(version)) return new InstallOutcome(false, "Couldn't read the CSP version.");
                    foreach (var e in archive.Entries.Where(e => !e.IsDirectory))
                    {
                        var rel = InstallRel(Norm(e.Key ?? ""), rootPrefix);
                        if (rel == null) continue;
                        files.Add(rel);
                        // Negative sizes, which some formats report when the size is unknown,
                        // count as zero in the progress total.
                        totalBytes += Math.Max(0, e.Size);
                    }
                }
                // Rejected when only the manifest's siblings outside extension/ or dwrite.dll
                // exist. In that case nothing was found to place in the game.
                if (files.Count == 0) return new InstallOutcome(false, "That CSP archive had no files to install.");

                var index = LoadIndex();
                // Same visible version + same build number = the same build.
                foreach (var old in index.Versions.Where(v => v.Version.Equals(version, StringComparison.OrdinalIgnoreCase)
                                                           && v.Build.Equals(build, StringComparison.OrdinalIgnoreCase)).ToList())
                { TryDeleteFile(Path.Combine(Dir, old.ArchiveFile)); index.Versions.Remove(old); }
                var id = Guid.NewGuid().ToString("N");
                var archiveRel = id + ".archive";
                Directory.CreateDirectory(Dir);
                // The archive is copied before extraction, so a build that fails to apply is still
                // kept in the library. ActiveId is only updated after a successful apply.
                File.Copy(archivePath, Path.Combine(Dir, archiveRel), true);
                var newRecord = new VersionRecord { Id = id, Version = version, Build = build,
                    AddedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture),
                    FileCount = files.Count, SizeBytes = new FileInfo(archivePath).Length,
                    ArchiveFile = archiveRel, Files = files };
                // Inserting at the front keeps the newest build first in the list the UI shows.
                index.Versions.Insert(0, newRecord);
                // Saved before the apply, so a build that fails to apply is still listed with its
                // archive.
                SaveIndex(index);
                // The previous build is looked up after the same-version records were removed. So
                // when the active build is being replaced by an identical one, prev is null and
                // nothing is deleted before extraction.
                var prev = index.ActiveId is { } p ? index.Versions.FirstOrDefault(v => v.Id == p) : null;
                ApplyVersion(newRecord, archivePath, rootPrefix, prev, acPath, progressKey, totalBytes, onProgress, ct);
                // ActiveId moves only after ApplyVersion returns. A failed or cancelled apply
                // leaves the previous ActiveId in place, even though the files on disk may be
                // partly changed.
                index.ActiveId = id;
                SaveIndex(index);
                return new InstallOutcome(true, null, version);
            }
            catch (OperationCanceledException) { return new InstallOutcome(false, "Cancelled."); }
            catch (Exception ex)
            {
                Trace.WriteLine("[csp] install failed: " + ex.Message);
                return new InstallOutcome(false, WriteAccess.Describe(ex, "csp"));
            }
        }
    }

    /// <summary>Makes a stored build the active one by extracting its own archive out of the library — so any stored version can be switched to.</summary>
    public static InstallOutcome SwitchTo(string id, string acPath, string progressKey,
        Action<InstallActions.InstallProgress>? onProgress, CancellationToken ct)
    {
        lock (Gate)
        {
            try
            {
                var index = LoadIndex();
                var target = index.Versions.FirstOrDefault(v => v.Id == id);
                if (target == null) return new InstallOutcome(false, "That CSP version is no longer in the library.");
                var archivePath = Path.Combine(Dir, target.ArchiveFile);
                if (!File.Exists(archivePath)) return new InstallOutcome(false, "The stored CSP archive is missing.");
                // This is a no-op only when the index and the manifest on disk agree. If the files
                // were changed outside the library, the build is reapplied.
                if (index.ActiveId == id && IsOnDisk(target, acPath)) return new InstallOutcome(true, null, target.Version);

                // The stored archive carries the wrapper prefix if it had one — maps straight.
                string rootPrefix;
                long totalBytes = 0;
                using (var fs = File.OpenRead(archivePath))
                using (var archive = ArchiveFactory.OpenArchive(fs, new SharpCompress.Readers.ReaderOptions()))
                {
                    var manifest = archive.Entries.FirstOrDefault(e => !e.IsDirectory &&
                        Norm(e.Key ?? "").EndsWith(ManifestRel, StringComparison.OrdinalIgnoreCase));
                    // If the stored archive has no manifest, the root is taken as the top level.
                    // Entries outside extension/ and dwrite.dll are then ignored as usual.
                    rootPrefix = manifest == null ? "" : RootPrefix(Norm(manifest.Key!));
                    foreach (var e in archive.Entries.Where(e => !e.IsDirectory))
                        if (InstallRel(Norm(e.Key ?? ""), rootPrefix) != null) totalBytes += Math.Max(0, e.Size);
                }
                var prev = index.ActiveId is { } p ? index.Versions.FirstOrDefault(v => v.Id == p) : null;
                ApplyVersion(target, archivePath, rootPrefix, prev, acPath, progressKey, totalBytes, onProgress, ct);
                index.ActiveId = id;
                SaveIndex(index);
                return new InstallOutcome(true, null, target.Version);
            }
            catch (OperationCanceledException) { return new InstallOutcome(false, "Cancelled."); }
            catch (Exception ex)
            {
                Trace.WriteLine("[csp] switch failed: " + ex.Message);
                return new InstallOutcome(false, WriteAccess.Describe(ex, "csp"));
            }
        }
    }

    /// <summary>Puts an archive's build files in the correct place — extension/ and dwrite.dll at the game root. Files the previous build had that this one doesn't are deleted first, so two builds are not mixed; then each archive entry is written at its relative path.</summary>
    private static void ApplyVersion(VersionRecord incoming, string archivePath, string rootPrefix, VersionRecord? outgoing, string acPath,
        string progressKey, long total, Action<InstallActions.InstallProgress>? onProgress, CancellationToken ct)
    {
        // Remove the previous build's own files (anything it had that this one doesn't — never the whole extension/, which other tools own).
        if (outgoing != null)
        {
            // Case-insensitive, because Windows paths are. "Extension/x.ini" in one build and
            // "extension/x.ini" in the next name the same file, and that file must not be deleted.
            var keep = new HashSet<string>(incoming.Files, StringComparer.OrdinalIgnoreCase);
            foreach (var rel in outgoing.Files)
            {
                if (keep.Contains(rel)) continue;
                var p = Path.Combine(acPath, rel.Replace('/', '\\'));
                // Only files recorded for the outgoing build are removed, never a whole folder.
                // The inside-directory check stops a recorded path from reaching outside the game
                // root.
                if (InstallActions.IsInsideDirectory(p, acPath) && File.Exists(p)) TryDeleteFile(p);
            }
        }
        long written = 0;
        var sw = Stopwatch.StartNew();
        var lastUpdate = DateTime.UtcNow;
        var madeDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Emit(bool force)
        {
            var now = DateTime.UtcNow;
            // Throttled to 250 ms. A forced call always reports, which ensures the last value is
            // sent.
            if (!force && (now - lastUpdate).TotalMilliseconds < 250) return;
            var secs = sw.Elapsed.TotalSeconds;
            onProgress?.Invoke(new InstallActions.InstallProgress(progressKey, "extracting", written, total, secs > 0 ? written / secs : 0));
            lastUpdate = now;
        }
        void Write(string key, Action<Stream> copyTo)
        {
            var rel = InstallRel(Norm(key), rootPrefix);  // back under the game root whatever prefix the user nested the archive in
            if (rel == null) return;
            var dest = Path.Combine(acPath, rel.Replace('/', '\\'));
            // Entries whose path would resolve outside the game root are skipped instead of
            // written.
            if (!InstallActions.IsInsideDirectory(dest, acPath)) return; // traversal guard
            var folder = Path.GetDirectoryName(dest)!;
            // Each folder is created only once per apply, which saves a filesystem call on
            // archives with many files.
            if (madeDirs.Add(folder)) Directory.CreateDirectory(folder);
            long size;
            using (var os = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, ExtractBufferBytes, FileOptions.SequentialScan))
            { copyTo(os); size = os.Position; }
            written += size;
            Emit(false);
        }
        try
        {
            using var fs = File.OpenRead(archivePath);
            using var archive = ArchiveFactory.OpenArchive(fs, new SharpCompress.Readers.ReaderOptions());
            using var reader = archive.ExtractAllEntries();
            while (reader.MoveToNextEntry())
            {
                ct.ThrowIfCancellationRequested();
                if (reader.Entry.IsDirectory) continue;
                Write(reader.Entry.Key ?? "", os => reader.WriteEntryTo(os));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Trace.WriteLine("[csp] sequential reader failed (" + ex.Message + "); retrying random access");
            // The retry rewrites every entry, so progress counts from zero again.
            written = 0;
            using var fs = File.OpenRead(archivePath);
            using var archive = ArchiveFactory.OpenArchive(fs, new SharpCompress.Readers.ReaderOptions());
            foreach (var entry in archive.Entries.Where(e => !e.IsDirectory))
            {
                ct.ThrowIfCancellationRequested();
                Write(entry.Key ?? "", os => { using var s = entry.OpenEntryStream(); s.CopyTo(os, ExtractBufferBytes); });
            }
        }
        Emit(true);
    }

    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) { Trace.WriteLine("[csp] delete failed (" + path + "): " + ex.Message); }
    }

    /// <summary>
    /// Accepts any object and maps null to "", so archive keys and plain strings can share the same
    /// normalisation to '/'.
    /// </summary>
    private static string Norm(object? key) => (key?.ToString() ?? "").Replace('\\', '/');
}
