using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace WelteVia.Services;

/// <summary>
/// Writes into the game and Documents folders, and turns a failed write into text the user can
/// act on: a read-only file, a OneDrive placeholder, a file held open, or Windows Security's
/// controlled folder access.
/// </summary>
public static class WriteAccess
{
    /// <summary>Writes the file; a failure throws with the user-facing text and the original exception inside.</summary>
    public static void WriteAllText(string path, string contents)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, contents);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new IOException(DiagnoseException(ex, "write", path)?.Message ?? Describe(ex, "write"), ex);
        }
    }

    /// <summary>The error text shown to the user for a failed install or write in <paramref name="area"/>.</summary>
    public static string Describe(Exception ex, string area)
    {
        Trace.WriteLine($"[{area}] {ex.GetType().Name}: {ex.Message}");
        var failure = InstallFailure.From(ex);
        return failure.Hint is null ? failure.Message : failure.Message + " " + failure.Hint;
    }

    /// <summary>A hint for a file that another program holds open.</summary>
    public static string? DescribeLock(Exception ex, string? path) => path is null
        ? null
        : $"Close the game, Content Manager or any tool that has {Path.GetFileName(path)} open, then try again.";

    /// <summary>
    /// Why Windows refused the write, as an exception whose message is the hint; null when no
    /// known cause applies.
    /// </summary>
    public static Exception? DiagnoseException(Exception ex, string area, string? path)
    {
        try
        {
            if (path != null && (File.Exists(path) || Directory.Exists(path)))
            {
                var attributes = File.GetAttributes(path);
                if (attributes.HasFlag(FileAttributes.ReadOnly) && !attributes.HasFlag(FileAttributes.Directory))
                    return new UnauthorizedAccessException($"{Path.GetFileName(path)} is read-only. Clear \"Read-only\" in its Properties, then try again.", ex);
                if (OneDriveService.IsCloudOnly(attributes))
                    return new IOException($"{Path.GetFileName(path)} is a OneDrive placeholder that isn't downloaded. Choose \"Always keep on this device\" for it, then try again.", ex);
            }
            if (ex is UnauthorizedAccessException && ControlledFolderAccessOn())
                return new UnauthorizedAccessException("Windows Security's controlled folder access blocked the write. Allow the launcher under Ransomware protection, then try again.", ex);
        }
        catch (Exception probe)
        {
            Trace.WriteLine($"[{area}] diagnose failed: {probe.Message}");
        }
        return null;
    }

    private static bool ControlledFolderAccessOn()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows Defender\Windows Defender Exploit Guard\Controlled Folder Access");
        return key?.GetValue("EnableControlledFolderAccess") is int on && on == 1;
    }
}
