using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelteVia.Services;

/// <summary>
/// One entry-list install run: manifest, plan, clean-ups, then every native car the plan needs,
/// a few at a time. The client and downloader are the caller's long-lived instances, so a
/// manifest fetched for the check moments earlier is reused here.
/// </summary>
public sealed class EntryListJob
{
    public sealed record Progress(string CarId, int Done, int Count, string Stage,
        long Bytes, long Total, double Percent, double BytesPerSecond, long SavedBytes);

    public sealed record Result(bool Success, int Installed, long SavedBytes, InstallFailure? Failure);

    public const string Downloading = "downloading";
    public const string Extracting = "extracting";
    public const string Installed = "installed";

    // The download dominates the wall time; extraction is local and quick.
    private const double DownloadShare = 0.8;

    // A manifest younger than this (the one the check just fetched) is not asked for again.
    private static readonly TimeSpan ManifestReuse = TimeSpan.FromMinutes(2);

    private readonly EntryListClient _client;
    private readonly EntryListDownloader _downloader;
    private readonly string _acPath;

    public EntryListJob(EntryListClient client, EntryListDownloader downloader, string acPath)
    {
        _client = client;
        _downloader = downloader;
        _acPath = acPath;
    }

    /// <summary>Share of one item's work done, 0..1: "downloading" fills the first part,
    /// "extracting" the rest. An unknown total (the bundle reports -1) counts as the stage's start.</summary>
    public static double StageFraction(string stage, long bytes, long total)
    {
        var within = total > 0 ? Math.Clamp((double)bytes / total, 0, 1) : 0;
        return stage switch
        {
            Downloading => within * DownloadShare,
            Extracting => DownloadShare + within * (1 - DownloadShare),
            Installed => 1,
            _ => 0,
        };
    }

    /// <summary>Installs what the server's entry list needs. Without an address the default
    /// manifest is used. Never throws: every failure comes back as <see cref="Result.Failure"/>.</summary>
    public async Task<Result> RunAsync(string? ip, int? tcpPort, Action<Progress>? onProgress,
        CancellationToken ct = default)
    {
        var carsRoot = Path.Combine(_acPath, "content", EntryListPlanner.CarsDir);
        var installed = 0;
        long saved = 0;
        try
        {
            EntryListClient.Manifest manifest;
            try
            {
                manifest = await FetchManifestAsync(ip, tcpPort, ManifestReuse, ct);
            }
            catch (EntryListApiException e) when (e.NotAvailable)
            {
                EntryListLog.Write("job: no entry list for this player - nothing to install");
                return new Result(true, 0, 0, null);
            }

            var plan = EntryListPlanner.Build(manifest, _acPath, EntryListHashCache.Shared);
            if (plan.HasUnsafeId)
                return new Result(false, 0, 0, InstallFailure.Of(InstallFailure.Verify, plan.UnsafeReason ?? "Unsafe entry list."));
            if (!plan.HasEnoughDisk)
                return new Result(false, 0, 0, InstallFailure.NotEnoughSpace(plan.CarsRoot, plan.RequiredFreeBytes, plan.FreeBytes));

            EntryListNative.CleanupLeftovers(plan.CarsRoot);
            EntryListPlanner.CleanupLeftovers(plan.SlotRoot);
            EntryListPlanner.RemoveLegacyCars(plan.SlotRoot);

            var todo = plan.ToInstall;
            EntryListLog.Write($"job: {todo.Count} car(s) to install, {plan.DownloadBytes} bytes to download, {plan.SavedBytes} saved locally");
            var fractions = new double[todo.Count];
            var gate = new object();

            void Report(int index, string stage, long bytes, long total, double bps)
            {
                Progress p;
                lock (gate)
                {
                    fractions[index] = StageFraction(stage, bytes, total);
                    p = new Progress(todo[index].Car.CarId ?? "", installed, todo.Count, stage, bytes, total,
                        fractions.Sum() * 100.0 / todo.Count, bps, saved);
                }
                onProgress?.Invoke(p);
            }

            // The first failure stops the other cars; it, not their cancellation, is what is reported.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            using var slots = new SemaphoreSlim(EntryListPlanner.ParallelDownloads);
            Exception? first = null;
            async Task RunOne(int index)
            {
                try
                {
                    await slots.WaitAsync(linked.Token);
                    try
                    {
                        var fromLocal = await InstallCarAsync(todo[index], ip, tcpPort, carsRoot,
                            (stage, b, t, bps) => Report(index, stage, b, t, bps), linked.Token);
                        lock (gate)
                        {
                            installed++;
                            if (fromLocal) saved += EntryListNative.BankSize(todo[index].Native!);
                        }
                        Report(index, Installed, 1, 1, 0);
                    }
                    finally { slots.Release(); }
                }
                catch (Exception e)
                {
                    Interlocked.CompareExchange(ref first, e, null);
                    linked.Cancel();
                }
            }
            await Task.WhenAll(Enumerable.Range(0, todo.Count).Select(RunOne));
            if (first != null) throw first;

            EntryListLog.Write($"job: installed {installed} car(s), saved {saved} bytes");
            return new Result(true, installed, saved, null);
        }
        catch (Exception e)
        {
            var failure = InstallFailure.From(e, carsRoot);
            EntryListLog.Write($"job failed: [{failure.Code}] {failure.Message} | {failure.Detail}");
            return new Result(false, installed, saved, failure);
        }
    }

    private Task<EntryListClient.Manifest> FetchManifestAsync(string? ip, int? tcpPort, TimeSpan? reuse, CancellationToken ct)
        => ip is null || tcpPort is not { } port
            ? _client.GetDefaultManifestAsync(ct)
            : _client.GetManifestAsync(ip, port, reuse, ct);

    /// <summary>Archive, bank, install for one car; true when its bank was copied from this computer.</summary>
    private async Task<bool> InstallCarAsync(CarPlanItem item, string? ip, int? tcpPort, string carsRoot,
        Action<string, long, long, double> report, CancellationToken ct)
    {
        var car = item.Car;
        var native = item.Native!;
        var label = native.Folder ?? car.CarId ?? "";
        // Scratch under the cars root: same volume as the car, swept by EntryListNative.CleanupLeftovers.
        var scratch = Path.Combine(carsRoot, $"{EntryListNative.DownloadPrefix}{Guid.NewGuid():N}");
        var zipPath = Path.Combine(scratch, "car.zip");
        var bankPath = Path.Combine(scratch, "sound.bank");
        var bankSize = EntryListNative.BankSize(native);
        var total = native.FileSize + bankSize;
        try
        {
            Directory.CreateDirectory(scratch);
            await _downloader.DownloadFileAsync(label, native.FileSize, native.Sha256,
                Resolver(item, ip, tcpPort, n => n.DownloadUrl), zipPath,
                p => report(Downloading, p.Received, Math.Max(total, p.Total), p.BytesPerSecond), ct);
            report(Downloading, native.FileSize, total, 0);

            var source = EntryListNativeMarker.SourceDownload;
            if (item.LocalBankPath is { } local
                && await EntryListNativeInstaller.CopyVerifiedAsync(local, bankPath, native.Sound!.Sha256!, EntryListHashCache.Shared, ct))
            {
                source = EntryListNativeMarker.SourceLocal;
                EntryListLog.Write($"{label}: sound copied from {local}");
            }
            else
            {
                await _downloader.DownloadFileAsync(label + " sound", bankSize, native.Sound!.Sha256,
                    Resolver(item, ip, tcpPort, n => n.Sound?.DownloadUrl), bankPath,
                    p => report(Downloading, native.FileSize + p.Received, total, p.BytesPerSecond), ct);
            }
            report(Downloading, total, total, 0);

            await EntryListNativeInstaller.InstallAsync(car, zipPath, bankPath, source, carsRoot,
                p => report(Extracting, p.BytesDownloaded, p.TotalBytes, p.SpeedBytesPerSecond), ct);
            return source == EntryListNativeMarker.SourceLocal;
        }
        finally
        {
            try { if (Directory.Exists(scratch)) Directory.Delete(scratch, true); }
            catch (Exception e) { EntryListLog.Write($"{label}: could not remove scratch ({e.Message})"); }
        }
    }

    /// <summary>The planned URL first; each later call (an expired link or a bad hash) asks the
    /// service for a fresh manifest and takes the car's URL from it.</summary>
    private Func<CancellationToken, Task<string>> Resolver(CarPlanItem item, string? ip, int? tcpPort,
        Func<EntryListClient.NativeCar, string?> pick)
    {
        var planned = pick(item.Native!);
        return async ct =>
        {
            if (Interlocked.Exchange(ref planned, null) is { Length: > 0 } url) return url;
            var fresh = await FetchManifestAsync(ip, tcpPort, null, ct);
            var native = fresh.Cars.FirstOrDefault(c => c.CarId == item.Car.CarId)?.Native;
            return (native is null ? null : pick(native))
                ?? throw new EntryListApiException($"{item.Car.CarId} is no longer in the entry list.");
        };
    }
}
