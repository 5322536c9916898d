using System.Diagnostics;
using System.Management;

namespace WelteVia.Services;

/// <summary>
/// The few machine facts that ride along with install and race events; the full profile goes
/// once per run with app_start (SystemProfiler).
/// </summary>
public static class MachineSignal
{
    private static object? _compact;

    /// <summary>True when the launcher runs as administrator; it cannot change while the process lives.</summary>
    public static bool IsElevated { get; } = ReadElevated();

    private static bool ReadElevated()
    {
        try { return Environment.IsPrivilegedProcess; }
        catch (Exception ex)
        {
            Trace.WriteLine("[machine] elevation check failed: " + ex.Message);
            return false;
        }
    }

    public static AppTelemetry.SetupInfo Setup() => new()
    {
        DocumentsPathType = DocumentsPathType(),
        Antivirus = Antivirus(),
    };

    /// <summary>Hardware line for game_launch and game_exit. Read once: hardware does not change mid-run.</summary>
    public static object Compact()
    {
        try
        {
            return _compact ??= Build(SystemProfiler.Collect());
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[machine] compact failed: " + ex.Message);
            return new { };
        }

        static object Build(AppTelemetry.SystemInfo s) => new
        {
            os = s.Os.Version,
            cpu = s.Cpu.Name,
            cores = s.Cpu.LogicalProcessors,
            ramGb = (int)Math.Round(s.Memory.TotalBytes / 1_073_741_824.0),
            gpus = s.Gpus.Select(g => new { name = g.Name, driver = g.DriverVersion }).ToList(),
        };
    }

    /// <summary>What about this start can keep the game from writing its config, in prerequisites' names.</summary>
    public static object LaunchEnvironment()
    {
        var setup = Setup();
        return new
        {
            isElevated = IsElevated,
            steamRunning = SteamHelper.IsRunning(),
            docsPathType = setup.DocumentsPathType,
            antivirus = setup.Antivirus,
        };
    }

    /// <summary>"network", "onedrive", "redirected" (outside the profile) or "local".</summary>
    private static string DocumentsPathType()
    {
        try
        {
            // AcPaths owns the Documents lookup and its fallback; the game folder sits right under it.
            var docs = Path.GetDirectoryName(AcPaths.GetDocumentsAcFolder()) ?? "";
            if (docs.StartsWith(@"\\", StringComparison.Ordinal)) return "network";
            if (docs.Contains("OneDrive", StringComparison.OrdinalIgnoreCase)) return "onedrive";
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return docs.StartsWith(profile, StringComparison.OrdinalIgnoreCase) ? "local" : "redirected";
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[machine] documents check failed: " + ex.Message);
            return "unknown";
        }
    }

    /// <summary>Switched-on antivirus products Security Center lists; null when none or no Security Center (servers).</summary>
    private static string? Antivirus()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct");
            using var found = searcher.Get();
            // Bit 0x1000 of productState is set while the product is on.
            var names = found.Cast<ManagementBaseObject>()
                .Where(p => (Convert.ToInt64(p["productState"]) & 0x1000) != 0)
                .Select(p => p["displayName"] as string)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct()
                .ToList();
            return names.Count == 0 ? null : string.Join(", ", names);
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[machine] antivirus query failed: " + ex.Message);
            return null;
        }
    }
}
