using System.Diagnostics;
using System.IO;

namespace WelteVia.Services;

/// <summary>
/// Game start paths: <c>acs.exe</c> directly, or through Steam's
/// <c>steam://rungameid</c> URL.
/// </summary>
public static class GameLauncher
{
    private const int SteamAppId = 244210;

    /// <summary>
    /// Direct <c>acs.exe</c> launch. Makes sure <c>steam_appid.txt</c> holds
    /// the app id, refuses to start when Steam isn't running, then starts the
    /// exe from the AC folder. Returns the spawned process; throws on missing
    /// exe, Steam not running, or an unstartable process.
    /// </summary>
    public static Process LaunchDirect(string acRoot)
    {
        var acExePath = Path.Combine(acRoot, "acs.exe");
        if (!File.Exists(acExePath))
            throw new FileNotFoundException("acs.exe not found", acExePath);

        // The app id file is checked before the Steam check, so it may be written even when the
        // launch is then refused.
        EnsureSteamAppId(acRoot);
        EnsureSteamRunning();

        var psi = new ProcessStartInfo
        {
            FileName = acExePath,
            WorkingDirectory = acRoot,
            UseShellExecute = true
        };
        // Process.Start can return null with UseShellExecute; that case becomes an exception so
        // callers always get a process.
        return Process.Start(psi)
            ?? throw new InvalidOperationException("Failed to start acs.exe");
    }

    /// <summary>Writes steam_appid.txt next to acs.exe unless it already holds the app id.</summary>
    private static void EnsureSteamAppId(string acRoot)
    {
        var steamAppIdTxt = Path.Combine(acRoot, "steam_appid.txt");
        var expectedAppIdStr = SteamAppId.ToString();
        // The file is rewritten only when its trimmed content differs, which avoids a write on
        // every launch.
        if (File.Exists(steamAppIdTxt) &&
            File.ReadAllText(steamAppIdTxt).Trim() == expectedAppIdStr)
            return;
        WriteAccess.WriteAllText(steamAppIdTxt, expectedAppIdStr);
    }

    /// <summary>Throws when no Steam process is running; the caller turns it into a message.</summary>
    private static void EnsureSteamRunning()
    {
        // Only a process named "steam" counts; a Steam install that isn't running does not pass
        // this check.
        if (Process.GetProcessesByName("steam").Length == 0)
            throw new InvalidOperationException(
                "Steam is not running. Start Steam and sign in, then try again.");
    }

    /// <summary>
    /// Starts AC through Steam via <c>steam://rungameid/244210</c>.
    /// </summary>
    public static void LaunchViaSteam() =>
        Process.Start(new ProcessStartInfo
        {
            FileName = $"steam://rungameid/{SteamAppId}",
            UseShellExecute = true,
        });
}
