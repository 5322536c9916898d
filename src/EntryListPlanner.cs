/*
 * Builds an install plan for the native cars a manifest lists, under the game's content/cars
 * folder. Build checks every car with EntryListNative.Validate and rejects duplicate folders. Any
 * failure marks the plan unsafe rather than throwing. Each accepted car's state comes from
 * EntryListNative.Classify using the hash cache. PlanNative then chooses between copying a local
 * sound bank and downloading it. Build also sums the free space the pending installs need and
 * reads the drive's actual free space. The cleanup helpers work on the slot folder path the plan
 * carries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WelteVia.Services;

public static class EntryListPlanner
{
    // Native cars - real game folders, one per car.
    public const string SlotCarId = "evnovia_server_slot";
    public const string CarsDir = "cars";
    /// <summary>
    /// Caps how many of the largest current footprints are added as the safety margin in the
    /// free-space estimate.
    /// </summary>
    public const int ParallelDownloads = 4;

    public const string InstalledSignalFile = "bundles.manifest.json";

    /// <summary>
    /// Returns null when no game install path is found; otherwise plans with the process-wide
    /// shared hash cache.
    /// </summary>
    public static EntryListPlan? Build(EntryListClient.Manifest manifest)
    {
        var acRoot = AcPaths.FindAcInstallPath();
        if (string.IsNullOrEmpty(acRoot))
        {
            return null;
        }

        return Build(manifest, acRoot, EntryListHashCache.Shared);
    }

    /// <summary>
    /// Plan against an explicit game root. Installs land in paths derived from the
    /// declared fields under content/cars.
    /// </summary>
    public static EntryListPlan Build(EntryListClient.Manifest manifest, string acRoot, EntryListHashCache hashCache)
    {
        var carsRoot = Path.Combine(acRoot, "content", CarsDir);
        // Nothing is installed here; the path only travels in the plan so CleanupLeftovers and
        // RemoveLegacyCars can target it.
        var slotRoot = Path.Combine(carsRoot, SlotCarId, CarsDir);   // legacy wrapper, cleanup only

        var items = new List<CarPlanItem>();
        var hasUnsafeId = false;
        string? unsafeReason = null;

        void Refuse(string reason)
        {
            hasUnsafeId = true;
            // Only the first refusal reason is kept for the plan, while every refusal is still
            // logged.
            unsafeReason ??= reason;
            EntryListLog.Write("plan: refusing pack - " + reason);
        }

        // Every banked sound some native car names.
        var banksNeeded = new HashSet<string>(
            manifest.Cars
                .Select(c => c.Native?.Sound?.SourceCarId)
                .Where(id => !string.IsNullOrEmpty(id))!,
            StringComparer.OrdinalIgnoreCase);
        // Folder names are compared case-insensitively, so two cars whose folders differ only in
        // letter case count as a duplicate.
        var plannedNativeFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var car in manifest.Cars)
        {
            var carId = car.CarId;
            var native = car.Native;
            // A car without a native package is skipped silently and does not make the pack
            // unsafe; a native car with no id does.
            if (native is null)
            {
                EntryListLog.Write($"plan: {carId} has no native package, skipped");
                continue;
            }
            if (string.IsNullOrEmpty(carId))
            {
                Refuse("native car without car_id");
                continue;
            }
            var safetyError = EntryListNative.Validate(car, carsRoot, banksNeeded);
            // The duplicate check runs only for cars that passed validation, so a rejected car
            // never reserves its folder name.
            if (safetyError is null && !plannedNativeFolders.Add(native.Folder))
            {
                safetyError = $"native folder '{native.Folder}' is listed twice";
            }
            if (safetyError is not null)
            {
                Refuse($"{carId}: {safetyError}");
                continue;
            }
            items.Add(PlanNative(car, carsRoot, hashCache));
        }

        // Refused cars never reach items, so they add nothing to the space estimate.
        var pending = items.Where(i => i.NeedsInstall).ToList();
        long requiredFreeBytes = 0;
        // For example, three pending cars growing by 10, 20 and 30 MB with current footprints of
        // 400, 100 and 50 MB need 60 + 550 = 610 MB. With six pending cars, only the four largest
        // footprints would count.
        if (pending.Count > 0)
        {
            // Sum of the installing growth plus the PARALLEL biggest current footprints
            // as a safety margin.
            requiredFreeBytes = pending.Sum(i => i.GrowthBytes)
                + pending.Select(i => i.FootprintBytes)
                         .OrderByDescending(b => b)
                         .Take(ParallelDownloads)
                         .Sum();
        }

        return new EntryListPlan
        {
            SlotRoot = slotRoot,
            CarsRoot = carsRoot,
            Items = items,
            PackSize = manifest.PackSize,
            RequiredFreeBytes = requiredFreeBytes,
            FreeBytes = TryGetFreeBytes(carsRoot),
            HasUnsafeId = hasUnsafeId,
            UnsafeReason = unsafeReason,
        };
    }

    private static CarPlanItem PlanNative(EntryListClient.Car car, string carsRoot, EntryListHashCache hashCache)
    {
        var native = car.Native!;
        var realDir = Path.Combine(carsRoot, native.Folder);
        var state = EntryListNative.Classify(realDir, native, hashCache);

        // The enum's default state returns early, so no bank lookup or directory scan is done and
        // LocalBankPath, BankDecision and ExistingBytes keep their defaults.
        if (state == default(CarInstallState))
        {
            return new CarPlanItem { Car = car, State = state };
        }

        // Look for the sound bank under the root - a copy beats a download.
        var local = EntryListNative.FindLocalBank(carsRoot, native, hashCache);
        if (local.Path is not null)
        {
            EntryListLog.Write($"plan: {native.Folder} {state.ToString().ToLowerInvariant()}: sound will be copied ({local.Reason}), saves {EntryListNative.BankSize(native)} bytes");
        }
        else
        {
            EntryListLog.Write($"plan: {native.Folder} {state.ToString().ToLowerInvariant()}: sound will be downloaded ({local.Reason})");
        }
        return new CarPlanItem
        {
            Car = car,
            State = state,
            LocalBankPath = local.Path,
            BankDecision = local.Reason,
            ExistingBytes = DirectorySize(realDir),
        };
    }

    /// <summary>
    /// Total bytes of a directory tree. Files that vanish or are unreadable mid-scan
    /// count as zero: the plan's space estimate is approximate by design.
    /// </summary>
    private static long DirectorySize(string dir)
    {
        // An IO or access exception anywhere in the enumeration makes the whole result 0, not just
        // the failing file.
        try
        {
            return !Directory.Exists(dir)
                ? 0
                : new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Removes partial-install leftovers (.old-/.stage-/.dl-) directly under the slot dir.
    /// </summary>
    public static void CleanupLeftovers(string slotRoot)
    {
        if (!Directory.Exists(slotRoot))
        {
            return;
        }

        // Only immediate subdirectories are checked; files and deeper folders are left alone.
        foreach (var entry in Directory.EnumerateDirectories(slotRoot))
        {
            var name = Path.GetFileName(entry);
            if (!LeftoverPrefixes.Any(p => name.StartsWith(p, StringComparison.Ordinal)))
            {
                continue;   // never delete anything we did not create
            }
            try
            {
                Directory.Delete(entry, recursive: true);
                EntryListLog.Write($"cleanup: removed leftover {name}");
            }
            catch (Exception ex)
            {
                EntryListLog.Write($"cleanup: could not remove {name} ({ex.Message})");
            }
        }
    }

    // Only the slot's own partial-install prefixes - starts-with is plain ordinal.
    private static readonly string[] LeftoverPrefixes = { ".old-", ".stage-", ".dl-" };

    /// <summary>
    /// Legacy migration: removes the whole slot directory with every car in it.
    /// </summary>
    public static void RemoveLegacyCars(string slotRoot)
    {
        if (!Directory.Exists(slotRoot))
        {
            return;
        }
        // The count of immediate subfolders is taken before deletion, because afterwards there is
        // nothing left to count.
        var count = Directory.GetDirectories(slotRoot).Length;
        try
        {
            Directory.Delete(slotRoot, recursive: true);
            EntryListLog.Write($"cleanup: removed {count} legacy car(s) from {slotRoot}");
        }
        catch (Exception ex)
        {
            EntryListLog.Write($"cleanup: could not remove legacy cars ({ex.Message})");
        }
    }

    private static long? TryGetFreeBytes(string path)
    {
        try
        {
            // GetFullPath resolves a relative carsRoot first, so the drive root comes from the
            // absolute path.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch
        {
            return null;
        }
    }
}
