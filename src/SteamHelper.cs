using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace WelteVia.Services;

/// <summary>
/// What the local Steam client says about itself: its folder, the signed-in account and whether it
/// runs. Every call is cheap and returns null/false instead of throwing.
/// </summary>
public static class SteamHelper
{
    /// <summary>SteamID64 of account id 0 in the public universe; ActiveUser holds the account id.</summary>
    private const ulong SteamId64Base = 76561197960265728;

    /// <summary>HKCU\Software\Valve\Steam <c>SteamPath</c> (the value PrereqsService checks), with backslashes.</summary>
    public static string? GetSteamInstallPath()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            var raw = key?.GetValue("SteamPath") as string;
            // SteamPath is stored with forward slashes.
            return string.IsNullOrWhiteSpace(raw) ? null : raw.Replace('/', '\\').Trim();
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[steam] path read failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>The SteamID64 of the account signed in to the running client; null when nobody is.</summary>
    public static string? GetCurrentSteamId64()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\ActiveProcess");
            // A DWORD reads back as int; (uint) keeps account ids above int.MaxValue positive.
            return key?.GetValue("ActiveUser") is int id && id != 0 ? (SteamId64Base + (uint)id).ToString() : null;
        }
        catch { return null; }
    }

    /// <summary>The signed-in account's display name from Steam's config\loginusers.vdf.</summary>
    public static string? GetPersonaName()
    {
        var id = GetCurrentSteamId64();
        var steam = GetSteamInstallPath();
        if (id == null || steam == null) return null;
        try
        {
            var vdf = File.ReadAllText(Path.Combine(steam, "config", "loginusers.vdf"));
            var m = Regex.Match(vdf, @"""" + id + @"""\s*\{[^}]*?""PersonaName""\s*""((?:\\.|[^""\\])*)""", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.Replace("\\\"", "\"").Replace(@"\\", @"\") : null;
        }
        catch { return null; }
    }

    public static bool IsRunning()
    {
        try { return Process.GetProcessesByName("steam").Length != 0; }
        catch { return false; }
    }
}
