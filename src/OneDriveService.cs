using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace WelteVia.Services;

/// <summary>
/// The simulator keeps its config under Documents, which OneDrive often manages. A cloud-only
/// (not downloaded) cfg file, or a sync holding one open, makes the launch's config writes fail.
/// </summary>
public static class OneDriveService
{
    public sealed record Status(bool InOneDrive, int CloudOnlyFiles);

    // FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS: the file's data lives only in the cloud.
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x0040_0000;

    private const string Blocked =
        "OneDrive has not downloaded the game's settings in Documents\\Assetto Corsa\\cfg, so the launcher can't write them. " +
        "Open OneDrive, choose \"Always keep on this device\" for the Assetto Corsa folder, then try again.";

    public static Status GetStatus()
    {
        try
        {
            var cfg = Path.Combine(AcPaths.GetDocumentsAcFolder(), "cfg");
            if (!InOneDrive(cfg)) return new Status(false, 0);
            var cloudOnly = Directory.Exists(cfg)
                ? Directory.EnumerateFiles(cfg).Count(f => IsCloudOnly(File.GetAttributes(f)))
                : 0;
            return new Status(true, cloudOnly);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[onedrive] status failed: {ex.Message}");
            return new Status(false, 0);
        }
    }

    /// <summary>
    /// Reads every cloud-only cfg file once, which makes OneDrive download it. Returns why the
    /// config writes would fail, or null when nothing blocks them.
    /// </summary>
    public static string? PrepareForLaunch()
    {
        var cfg = Path.Combine(AcPaths.GetDocumentsAcFolder(), "cfg");
        if (!InOneDrive(cfg) || !Directory.Exists(cfg)) return null;
        try
        {
            foreach (var file in Directory.EnumerateFiles(cfg).Where(f => IsCloudOnly(File.GetAttributes(f))))
                File.ReadAllBytes(file);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Trace.WriteLine($"[onedrive] hydrate failed: {ex.Message}");
            return Blocked;
        }
    }

    /// <summary>
    /// The user-facing reason when a config write failed because OneDrive still holds a cfg file
    /// in the cloud; null otherwise, so the caller's own text stands.
    /// </summary>
    public static string? ExplainError(Exception ex)
    {
        if (GetStatus().CloudOnlyFiles == 0) return null;
        for (var e = ex; e != null; e = e.InnerException)
            if (e is IOException or UnauthorizedAccessException)
                return Blocked;
        return null;
    }

    internal static bool IsCloudOnly(FileAttributes a) => (a & (RecallOnDataAccess | FileAttributes.Offline)) != 0;

    /// <summary>Under one of the roots OneDrive publishes in the user's environment.</summary>
    private static bool InOneDrive(string path)
    {
        var full = Path.GetFullPath(path);
        return new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" }
            .Select(Environment.GetEnvironmentVariable)
            .Any(root => !string.IsNullOrEmpty(root) &&
                (full.Equals(root, StringComparison.OrdinalIgnoreCase) || ContentVerifier.IsInsideDirectory(full, root)));
    }
}
