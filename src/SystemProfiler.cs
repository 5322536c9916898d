/*
 * Builds two machine snapshots for telemetry. Collect gathers OS, CPU, memory, GPUs, fixed drives
 * and input devices, and CollectMachine gathers OS edition and build, locale, display and setup
 * signals. Every reader runs through Part, which traces any exception and yields null, and Collect
 * then swaps that null for an empty object or list. Most readers query WMI through Wmi, which
 * already returns no rows off Windows or on failure, so downstream an empty result and a failed
 * one look the same. Storage joins WMI disk and partition rows to DriveInfo, and display reuses
 * DisplayInfo.
 */
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace WelteVia.Services;

/// <summary>
/// The machine profile sent with app_start. Each part is read on its own: a part that fails is
/// traced and left at its defaults, so one broken WMI class never costs the whole profile.
/// </summary>
public static class SystemProfiler
{
    /// <summary>
    /// Memory comes from the GC's view of available memory rather than from a WMI query.
    /// </summary>
    public static AppTelemetry.SystemInfo Collect() => new()
    {
        Os = Part("os", ReadOs) ?? new(),
        Cpu = Part("cpu", ReadCpu) ?? new(),
        Memory = Part("memory", () => new AppTelemetry.MemoryInfo { TotalBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes }) ?? new(),
        Gpus = Part("gpu", ReadGpus) ?? [],
        Storage = Part("storage", ReadStorage) ?? [],
        Devices = Part("devices", ReadDevices) ?? [],
    };

    /// <summary>
    /// Locale and Display have no fallback here, so a reader that throws leaves that part null, and
    /// MachineSignal.Setup is called outside Part.
    /// </summary>
    public static AppTelemetry.MachineInfo? CollectMachine() => new()
    {
        Os = Part("machine-os", ReadMachineOs) ?? new(),
        Locale = Part("locale", ReadLocale),
        Display = Part("display", ReadDisplay),
        Setup = MachineSignal.Setup(),
    };

    /// <summary>
    /// The class constraint lets null mark failure, so a reader that itself returns null looks the
    /// same as one that threw.
    /// </summary>
    private static T? Part<T>(string name, Func<T?> read) where T : class
    {
        try { return read(); }
        catch (Exception ex)
        {
            Trace.WriteLine($"[system-profiler] {name} failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>Rows of a WMI query; none off Windows or when the class is missing.</summary>
    private static List<ManagementBaseObject> Wmi(string query, string scope = @"root\cimv2")
    {
        if (!OperatingSystem.IsWindows()) return [];
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, query);
            using var found = searcher.Get();
            // Rows are materialized into a list before the searcher and the collection are
            // disposed.
            return found.Cast<ManagementBaseObject>().ToList();
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[system-profiler] wmi '{query}' failed: {ex.Message}");
            return [];
        }
    }

    private static AppTelemetry.OsInfo ReadOs() => new()
    {
        Name = (Wmi("SELECT Caption FROM Win32_OperatingSystem").Select(o => o["Caption"] as string).FirstOrDefault()
                ?? RuntimeInformation.OSDescription).Trim(),
        Version = Environment.OSVersion.Version.ToString(),
        Architecture = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
    };

    private static AppTelemetry.CpuInfo ReadCpu()
    {
        // Vendor and Name come from the first processor row, while PhysicalCores sums
        // NumberOfCores over every row, so two sockets of 8 cores each report 16. With no rows the
        // strings are empty and the count is 0.
        var cpus = Wmi("SELECT Manufacturer, Name, NumberOfCores FROM Win32_Processor");
        return new()
        {
            Vendor = (cpus.Select(c => c["Manufacturer"] as string).FirstOrDefault() ?? "").Trim(),
            Name = (cpus.Select(c => c["Name"] as string).FirstOrDefault() ?? "").Trim(),
            PhysicalCores = cpus.Sum(c => Convert.ToInt32(c["NumberOfCores"])),
            LogicalProcessors = Environment.ProcessorCount,
        };
    }

    private static List<AppTelemetry.GpuInfo> ReadGpus() =>
        Wmi("SELECT Name, AdapterCompatibility, AdapterRAM, DriverVersion FROM Win32_VideoController")
            .Select(g => new AppTelemetry.GpuInfo
            {
                Vendor = (g["AdapterCompatibility"] as string ?? "").Trim(),
                Name = (g["Name"] as string ?? "").Trim(),
                // AdapterRAM is a UInt32: cards with more than 4 GB read as 4 GB.
                VramBytes = Convert.ToInt64(g["AdapterRAM"]),
                DriverVersion = g["DriverVersion"] as string,
            }).ToList();

    private static List<AppTelemetry.StorageInfo> ReadStorage()
    {
        string? acDrive = null;
        // The install path is reduced to its drive root, e.g. D:\ for an install under D:\Games. A
        // lookup that throws or finds nothing leaves acDrive null.
        try { acDrive = AcPaths.FindAcInstallPath() is { } ac ? Path.GetPathRoot(ac) : null; }
        catch (Exception ex) { Trace.WriteLine("[system-profiler] ac path failed: " + ex.Message); }
        var media = MediaTypes();
        // Only fixed drives that are ready are listed. Media type is looked up by the upper-cased
        // first letter of the drive name and is unknown when the join found nothing.
        return DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Select(d => new AppTelemetry.StorageInfo
            {
                Drive = d.Name,
                MediaType = media.GetValueOrDefault(char.ToUpperInvariant(d.Name[0]), "unknown"),
                TotalBytes = d.TotalSize,
                FreeBytes = d.AvailableFreeSpace,
                // Null when the game was not found, so "not on this drive" is never guessed.
                HasGameInstall = acDrive == null ? null : string.Equals(acDrive, d.Name, StringComparison.OrdinalIgnoreCase),
            }).ToList();
    }

    /// <summary>Drive letter to "ssd"/"hdd", joining partitions to physical disks by disk number.</summary>
    private static Dictionary<char, string> MediaTypes()
    {
        const string storage = @"root\Microsoft\Windows\Storage";
        // Physical disks are keyed by DeviceId, with MediaType 3 mapped to hdd, 4 to ssd and
        // anything else to unknown.
        var kinds = new Dictionary<string, string>();
        foreach (var disk in Wmi("SELECT DeviceId, MediaType FROM MSFT_PhysicalDisk", storage))
            kinds[disk["DeviceId"] as string ?? ""] = Convert.ToInt32(disk["MediaType"]) switch { 3 => "hdd", 4 => "ssd", _ => "unknown" };
        var byLetter = new Dictionary<char, string>();
        // Partitions join to disks by turning DiskNumber into a string to match DeviceId. A
        // partition with no letter ('\0') or with no matching disk is skipped, and when two
        // partitions share a letter the later row wins.
        foreach (var part in Wmi("SELECT DriveLetter, DiskNumber FROM MSFT_Partition", storage))
            if (part["DriveLetter"] is char letter && letter != '\0' && kinds.TryGetValue(Convert.ToString(part["DiskNumber"]) ?? "", out var kind))
                byLetter[char.ToUpperInvariant(letter)] = kind;
        return byLetter;
    }

    private static List<AppTelemetry.DeviceInfoDto> ReadDevices() =>
        InputCapture.Diagnose().DirectInput.Select(d =>
        {
            // Each DirectInput device is matched by vendor and product id. An unmatched type is
            // reported as other, and its model stays whatever the catalog returned.
            var known = DeviceCatalog.Identify(d.Vid, d.Pid);
            return new AppTelemetry.DeviceInfoDto
            {
                Name = d.Name,
                VendorId = d.Vid,
                ProductId = d.Pid,
                Type = known.Type ?? "other",
                IdentifiedModel = known.Model,
                GameControllerVisible = d.GameControl,
            };
        }).ToList();

    private static AppTelemetry.MachineOsInfo ReadMachineOs()
    {
        string? edition = null, build = null;
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            edition = key?.GetValue("EditionID") as string;
            // Build joins CurrentBuild and UBR when UBR is a DWORD, so 22631 and 3447 give
            // 22631.3447. Without UBR the bare build is kept, and a missing key leaves both
            // edition and build null.
            if (key?.GetValue("CurrentBuild") is string b)
                build = key.GetValue("UBR") is int ubr ? $"{b}.{ubr}" : b;
        }
        return new()
        {
            Edition = edition,
            Build = build,
            // Wine's ntdll exports wine_get_version; Windows' does not.
            IsWine = NativeLibrary.TryLoad("ntdll.dll", out var ntdll) && NativeLibrary.TryGetExport(ntdll, "wine_get_version", out _),
            IsAdmin = MachineSignal.IsElevated,
        };
    }

    private static AppTelemetry.LocaleInfo ReadLocale() => new()
    {
        Language = CultureInfo.CurrentUICulture.Name,
        Country = RegionInfo.CurrentRegion.TwoLetterISORegionName,
        TimezoneOffset = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes,
    };

    private static AppTelemetry.DisplayInfo? ReadDisplay()
    {
        if (!OperatingSystem.IsWindows()) return null;
        // A null mode leaves resolution and refresh null while the other fields are still filled.
        var mode = DisplayInfo.GetCurrent();
        using var metrics = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop\WindowMetrics");
        // Scaling uses integer arithmetic, so 120 DPI gives 125 and 144 gives 150, and a missing
        // key or a non-DWORD value leaves it null. MonitorCount counts every screen, not only the
        // primary one.
        return new()
        {
            MonitorCount = System.Windows.Forms.Screen.AllScreens.Length,
            PrimaryResolution = mode == null ? null : $"{mode.Width}x{mode.Height}",
            RefreshHz = mode?.Refresh,
            // AppliedDPI is the primary monitor's DPI; 96 is 100 %.
            Scaling = metrics?.GetValue("AppliedDPI") is int dpi ? dpi * 100 / 96 : null,
            // A running SteamVR or Oculus runtime stands for a headset.
            VrHeadset = Process.GetProcessesByName("vrserver").Length + Process.GetProcessesByName("OVRServer_x64").Length > 0,
        };
    }
}
