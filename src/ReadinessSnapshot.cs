#nullable enable

using System;
using System.IO;
using System.Linq;

namespace WelteVia.Services;

/// <summary>
/// A privacy-safe snapshot of what is wrong with THIS machine, shaped for the server's
/// analysis.
/// </summary>
/// <remarks>
/// PRIVACY CONTRACT: this collects only booleans, small versions and map-folder PRESENCE
/// booleans. NEVER a path, an AC install location, a username, a content folder name or
/// a raw exception string.
/// </remarks>
public static class ReadinessSnapshot
{
    /// <summary>The fixed set of server maps we report folder presence for.</summary>
    private static readonly string[] RequiredMaps = { "shuto_revival_project_beta", "evnovia_415", "evnovia_110" };

    public static object Collect()
    {
        // The readiness check runs first because both the AC root and the CSP version below depend
        // on whether AC was found.
        var prereqs = PrereqsService.Check();
        // Null when AC is missing; every later field that needs the install path then reports
        // absent instead of probing a path.
        var acRoot = prereqs.AssettoCorsa.Found ? prereqs.AssettoCorsa.Path : null;
        var cspVersion = acRoot is null ? null : CspVersions.ReadInstalledVersion(acRoot).Version;
        var onedrive = OneDriveService.GetStatus();
        var installerCompleted = LauncherSettings.GetInstallerCompleted();

        // Only booleans, small versions and a status detail go out; the AC root itself is never
        // placed in the result.
        return new
        {
            prereqsSatisfied = prereqs.AllSatisfied && installerCompleted,
            // Raw facts behind prereqsSatisfied, surfaced separately.
            installerCompleted,
            manageOwnSettings = LauncherSettings.GetManageOwnSettings(),
            steam = new { found = prereqs.Steam.Found, running = SteamHelper.IsRunning(), connected = SteamHelper.GetCurrentSteamId64() != null },
            assettoCorsa = new { found = prereqs.AssettoCorsa.Found, status = prereqs.AssettoCorsa.Found ? null : prereqs.AssettoCorsa.Detail },
            contentManager = prereqs.ContentManager.Found,
            csp = new { found = prereqs.Csp.Found, version = cspVersion },
            directx = prereqs.DirectX.Found,
            vcRedist = new { v2010 = prereqs.Vc2010.Found, v2012 = prereqs.Vc2012.Found, v2013 = prereqs.Vc2013.Found },
            maps = RequiredMaps.ToDictionary(id => id, id => acRoot is not null && Directory.Exists(Path.Combine(acRoot, "content", "tracks", id))),
            onedrive = new { insideManagedFolder = onedrive.InOneDrive, cloudOnlyFiles = onedrive.CloudOnlyFiles > 0 }
        };
    }
}
