using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using Microsoft.Win32;

namespace WelteVia.Services;

/// <summary>
/// Is CSP usable on this machine, and if not, why? CSP reaches AC through dwrite.dll sitting
/// in the AC folder, which the game loads. So
/// "installed" here is the loader file, not the content folder CspVersions watches.
///
/// The headline case this solves: Smart App Control sees the loader as an unsigned DLL next
/// to acs.exe and silently deletes it. From the user's side that reads as "CSP just stopped
/// loading", which is the opposite of what happened. We can't turn SAC off (one way, needs a
/// reinstall), but we can tell the difference between "was never there" and "was deleted".
/// </summary>
public static class CspHealth
{
    public const string Ok = "ok";
    public const string Missing = "missing";
    public const string LoaderMissing = "loader_missing";
    public const string Blocked = "blocked";
    public const string Unknown = "unknown";

    private const string LoaderName = "dwrite.dll";

    /// <summary>
    /// Only the loader file is tested, not the content folder.
    /// </summary>
    public static bool IsLoaderPresent(string acRoot) => File.Exists(Path.Combine(acRoot, LoaderName));

    public static Status Check()
    {
        var acRoot = AcPaths.FindAcInstallPath();
        // Without an AC folder nothing can be checked, so the state is Unknown, and LaunchBlocker
        // only stops a launch for Missing or a loader that is gone.
        return string.IsNullOrEmpty(acRoot) ? new Status(Unknown, null, null, SmartAppControlState()) : Check(acRoot);
    }

    internal static Status Check(string acRoot)
    {
        var loader = IsLoaderPresent(acRoot);
        var (version, build) = CspVersions.ReadInstalledVersion(acRoot);
        var smartAppControl = SmartAppControlState();

        // Loader absent with no readable version means CSP was never set up; loader absent but a
        // version present means the content stayed and only dwrite.dll went. Either way, present
        // or gone, the loader is Blocked when SAC reads "on" and Code Integrity logged a block.
        var state = !loader && version is null ? Missing
            : smartAppControl == "on" && WasLoaderBlocked() ? Blocked
            : loader ? Ok : LoaderMissing;

        return new Status(state, version, build, smartAppControl);
    }

    /// <summary>
    /// Why the launch should stop, or null if it's fine to go. This is a stop, not a warning:
    /// the servers check the install and refuse a connection without CSP, so pressing Play
    /// would just bounce off the reject screen partway through.
    /// </summary>
    public static string? LaunchBlocker(string acRoot) => Check(acRoot).State switch
    {
        Missing => "Custom Shaders Patch (CSP) isn't installed, and EvnoVia servers refuse the game without it. Install CSP from the server page, then press Play again.",
        // A Blocked loader that SAC deleted stops the launch as a missing one does.
        LoaderMissing or Blocked when !IsLoaderPresent(acRoot) => "CSP's loader (dwrite.dll) is missing from the Assetto Corsa folder, so the game would start without CSP and the server would refuse it. " +
            "Reinstall CSP from the server page; if the file disappears again, your antivirus is removing it.",
        _ => null,
    };

    public static void OpenWindowsSecurity()
    {
        // UseShellExecute is needed for the windowsdefender: URI to go to its protocol handler; a
        // failure is only traced.
        try { Process.Start(new ProcessStartInfo("windowsdefender://appbrowser") { UseShellExecute = true }); }
        catch (Exception ex) { Trace.WriteLine($"[csp] open Windows Security failed: {ex.Message}"); }
    }

    /// <summary>
    /// on / evaluation / off. The documented off switch for this is VerifiedAndReputablePolicyState =
    /// 0 under HKLM\SYSTEM\CurrentControlSet\Control\CI\Policy.
    /// </summary>
    private static string SmartAppControlState()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CI\Policy");
            // A missing key or a non-integer value reads as "off", and so does any value other
            // than 1 or 2; "evaluation" never leads to Blocked, since Check only treats "on" as a
            // reason to look for a block.
            return key?.GetValue("VerifiedAndReputablePolicyState") is int s
                ? s switch { 1 => "on", 2 => "evaluation", _ => "off" }
                : "off";
        }
        catch { return "off"; }
    }

    /// <summary>
    /// Did Code Integrity block our files in the last two weeks? This is what separates "CSP is
    /// missing" from "CSP was taken away", and a user who's being told which really needs it.
    ///
    /// It only proves Windows acted on us, not that Smart App Control is the thing that acted:
    /// Defender's ASR and controlled folder access write the same 3077 record. The two are
    /// indistinguishable from here, and they're equally fixable by the account that launches
    /// the game, so the copy says as much. 3077 is the signing block; the 3033 hash load block
    /// is much noisier, so it isn't used as the marker.
    /// </summary>
    private static bool WasLoaderBlocked()
    {
        try
        {
            var query = new EventLogQuery(
                "Microsoft-Windows-CodeIntegrity/Operational", PathType.LogName,
                "*[System[(EventID=3077) and TimeCreated[timediff(@SystemTime) <= 1209600000]]]")  // 14 days
            { ReverseDirection = true };   // newest first: we only need to know about recent ones

            using var log = new EventLogReader(query);
            // Records are read newest first, so the cap keeps the most recent 200 within the
            // 14-day window.
            for (var i = 0; i < 200; i++)  // cap the scan so a pathological log can't stall the check
            {
                using var record = log.ReadEvent();
                if (record is null) break;

                var hitAcs = false;
                var hitLoader = false;
                foreach (var prop in record.Properties)
                {
                    var s = prop.Value as string;
                    if (s is null) continue;
                    // A record counts only when one property names acs.exe and another names the
                    // loader, so blocks of other DLLs or of other programs loading dwrite.dll are
                    // ignored.
                    hitAcs |= s.EndsWith(@"\acs.exe", StringComparison.OrdinalIgnoreCase);
                    hitLoader |= s.EndsWith(@"\" + LoaderName, StringComparison.OrdinalIgnoreCase);
                }
                if (hitAcs && hitLoader) return true;
            }
        }
        catch (Exception ex) { Trace.WriteLine($"[csp] code integrity log unreadable: {ex.Message}"); }
        return false;
    }

    public sealed record Status(string State, string? Version, string? Build, string SmartAppControl);
}
