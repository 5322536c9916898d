using System.Diagnostics;

namespace WelteVia.Services;

/// <summary>
/// What the install jobs share: the progress they report to the page, the kind of content a
/// server advertises, and the rule that keeps every written path inside its install root.
/// </summary>
public static class InstallActions
{
    public sealed record InstallProgress(string Key, string Stage, long BytesDownloaded, long TotalBytes, double SpeedBytesPerSecond);

    public enum ContentKind { Car, Track }

    /// <summary>The one containment rule, kept in ContentVerifier.</summary>
    public static bool IsInsideDirectory(string target, string root) => ContentVerifier.IsInsideDirectory(target, root);

    /// <summary>Outcome of a content install; Error is the text the page shows.</summary>
    public sealed record ContentInstallResult(bool Success, string? Error, InstallFailure? Failure);

    private const string ContentRunningError = "Close Assetto Corsa before installing content.";

    // Resumable, verifying downloader; it keeps no per-download state between calls.
    private static readonly EntryListDownloader ContentDownloader = new();

    /// <summary>
    /// Installs one car or track a server advertises (ContentVerifier's version and url) into
    /// content/cars/&lt;id&gt; or content/tracks/&lt;id&gt; of <paramref name="acPath"/>: download,
    /// extract into a stage beside the game (same volume), find the item's root as DropInstall
    /// does, check it is complete, swap it in and record it. Never throws.
    /// </summary>
    public static async Task<ContentInstallResult> InstallContentAsync(ContentKind kind, string id, string url,
        string? version, string acPath, Action<InstallProgress>? onProgress, CancellationToken ct = default)
    {
        var track = kind == ContentKind.Track;
        var kindName = track ? "track" : "car";
        // A server track id may name a layout ("vallelunga/club"); the folder is its base.
        var folder = track ? ContentVerifier.SplitTrackBase(id) : id;
        if (!EntryListNative.IsPlainSegment(folder))
            return ContentRefused(InstallFailure.Verify, $"'{id}' is not a valid {kindName} id.");
        if (AcPaths.IsAcRunning()) return ContentRefused(InstallFailure.GameRunning, ContentRunningError);

        var kindRoot = Path.Combine(acPath, "content", track ? "tracks" : "cars");
        var target = Path.Combine(kindRoot, folder);
        var zipPath = Path.Combine(Path.GetTempPath(), $"{ProductIdentity.TemporaryFilePrefix}-content-{Guid.NewGuid():N}.zip");
        var stage = Path.Combine(acPath, $".evnovia-content-{Guid.NewGuid():N}");
        // The path being written, so a disk-full failure names the right drive.
        var writing = zipPath;
        Trace.WriteLine($"[install] {kindName} {id} {version} from {url}");
        try
        {
            await ContentDownloader.DownloadFileAsync(id, 0, null, _ => Task.FromResult(url), zipPath,
                p => onProgress?.Invoke(new InstallProgress(id, "downloading", p.Received, p.Total, p.BytesPerSecond)), ct);
            var size = new FileInfo(zipPath).Length;
            onProgress?.Invoke(new InstallProgress(id, "downloading", size, size, 0));

            writing = stage;
            return await Task.Run(() =>
            {
                Directory.CreateDirectory(stage);
                // Every entry is checked against the stage there; one that escapes it is skipped.
                EntryListInstaller.ExtractInto(id, zipPath, stage, onProgress, ct);
                var files = new DirectoryInfo(stage).EnumerateFiles("*", SearchOption.AllDirectories).ToList();
                var bytes = files.Sum(f => f.Length);
                onProgress?.Invoke(new InstallProgress(id, "extracting", bytes, bytes, 0));

                var keys = files.Select(f => Path.GetRelativePath(stage, f.FullName).Replace('\\', '/')).ToList();
                var subDir = track ? @"content\tracks" : @"content\cars";
                // The folder named like the id wins, else the outermost one of the right kind.
                var route = DropInstall.BuildRoutes(keys, folder)
                    .Where(r => r.SubDir == subDir)
                    .OrderByDescending(r => string.Equals(r.DestName, folder, StringComparison.OrdinalIgnoreCase))
                    .ThenBy(r => r.Prefix.Length)
                    .FirstOrDefault();
                if (route == null)
                    return ContentRefused(InstallFailure.Verify, $"The download for {id} holds no {kindName}.");
                var root = Path.GetFullPath(Path.Combine(stage, route.Prefix));
                if (!(track ? ContentVerifier.IsTrackComplete(root) : ContentVerifier.IsCarComplete(root)))
                    return ContentRefused(InstallFailure.Verify, $"The download for {id} is not a complete {kindName}; not installing.");
                // Checked again: the game may have been started during the download.
                if (AcPaths.IsAcRunning()) return ContentRefused(InstallFailure.GameRunning, ContentRunningError);

                var fileCount = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Count();
                writing = acPath;
                Directory.CreateDirectory(kindRoot);
                EntryListInstaller.Swap(root, target, stage + "-old");
                ModRegistry.Add(new ModRegistry.ModRecord
                {
                    Id = $"server-{kindName}-{folder}",
                    Name = folder,
                    Kind = kindName,
                    InstalledAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture),
                    Paths = new() { $"content/{(track ? "tracks" : "cars")}/{folder}" },
                    FileCount = fileCount,
                });
                Trace.WriteLine($"[install] {kindName} {folder} installed");
                return new ContentInstallResult(true, null, null);
            }, ct);
        }
        catch (OperationCanceledException e)
        {
            return new ContentInstallResult(false, "Cancelled.", InstallFailure.From(e, writing));
        }
        catch (Exception e)
        {
            Trace.WriteLine($"[install] {kindName} {id} failed: {e.Message}");
            return new ContentInstallResult(false, WriteAccess.Describe(e, "content"), InstallFailure.From(e, writing));
        }
        finally
        {
            try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch { }
            // A cancelled or failed download leaves the downloader's partial; no later install resumes it.
            try { if (File.Exists(zipPath + ".part")) File.Delete(zipPath + ".part"); } catch { }
            try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { }
        }
    }

    private static ContentInstallResult ContentRefused(string code, string message)
        => new(false, message, InstallFailure.Of(code, message));
}
