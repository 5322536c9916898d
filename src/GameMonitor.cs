using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace WelteVia.Services;

/// <summary>
/// Resource-cost sampler for one running game. Every 5s it reads the process's private memory and
/// whether its window is responding, notes how long the main window took to appear, and can read
/// the system-wide GPU engine-3D utilization and the process's dedicated VRAM from the same
/// <c>\GPU Engine(*)</c> / <c>\GPU Process Memory(*)</c> counters Task Manager shows. Heartbeat,
/// hang and memory-jump markers are sent for the launch.
/// </summary>
public sealed partial class GameMonitor
{
    private static readonly TimeSpan SampleEvery = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan HeartbeatEvery = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan LoadingWarmup = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan MemoryJumpCooldown = TimeSpan.FromMinutes(5);
    /// <summary>
    /// 500 MiB: 500 &lt;&lt; 20 = 524,288,000 bytes.
    /// </summary>
    private const long MemoryJumpBytes = 500L << 20;
    private const int HangSamples = 2;

    private readonly Process _proc;
    private readonly string _launchId;
    private readonly DateTime _startUtc;
    private readonly GpuCounters _gpu;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _gate = new();

    private double? _secondsToWindow;
    private bool _windowReported;
    private long _peakBytes;
    private long _lastReportedBytes;
    private DateTime _lastMemoryJumpAt = DateTime.MinValue;
    private int _hangCount;
    private int _unresponsiveSamples;
    private bool _hangCounted;
    private TimeSpan _lastCpu;
    private DateTime _lastCpuAt;

    private GameMonitor(Process proc, string launchId, DateTime startUtc)
    {
        _proc = proc;
        _launchId = launchId;
        _startUtc = startUtc;
        _gpu = new GpuCounters(proc.Id);
    }

    /// <summary>Begins sampling the launched game until it exits or <see cref="Stop"/> is called.</summary>
    public static GameMonitor Start(Process proc, string launchId, DateTime startUtc)
    {
        var monitor = new GameMonitor(proc, launchId, startUtc);
        // Sampling runs off the caller's thread; the returned monitor is the only handle for
        // stopping it.
        _ = Task.Run(monitor.RunAsync);
        return monitor;
    }

    public void Stop()
    {
        lock (_gate)
            StopLocked();
    }

    private async Task RunAsync()
    {
        var nextHeartbeat = DateTime.UtcNow + HeartbeatEvery;
        try
        {
            _lastCpu = _proc.TotalProcessorTime;
            _lastCpuAt = DateTime.UtcNow;
            // PdhCollectQueryData here gives the rate counters their first sample, so the first
            // Read after the delay yields a real utilization instead of an invalid value.
            _gpu.Collect(); // prime the counter rate; the next read is the first real sample
            while (!_cts.IsCancellationRequested)
            {
                await Task.Delay(SampleEvery, _cts.Token);
                _proc.Refresh();
                // Refresh must come first, as Process caches HasExited, memory and window values
                // from earlier reads.
                if (_proc.HasExited)
                    return;

                var privateBytes = _proc.PrivateMemorySize64;
                // The peak is the running maximum of private bytes across all samples, not only
                // reported ones.
                _peakBytes = Math.Max(_peakBytes, privateBytes);

                // Window detection: the first sample that sees a main window records the time it took.
                if (_secondsToWindow is null && _proc.MainWindowHandle != IntPtr.Zero)
                    _secondsToWindow = Math.Round((DateTime.UtcNow - _startUtc).TotalSeconds, 1);

                // Before any main window exists the game is treated as responding, so a slow start
                // cannot build up unresponsive samples.
                var responding = _secondsToWindow is null || _proc.Responding; // a window that is up but not pumping messages = hung
                var now = DateTime.UtcNow;
                _unresponsiveSamples = responding ? 0 : _unresponsiveSamples + 1;
                if (responding)
                    _hangCounted = false;
                string? marker = null;
                // A hang needs two consecutive unresponsive samples, roughly 10s at the 5s
                // interval, and the warmup keeps loading screens in the first 3 minutes from
                // counting; _hangCounted makes one continuous stall count once until
                // responsiveness returns.
                if (_unresponsiveSamples >= HangSamples && !_hangCounted && now - _startUtc >= LoadingWarmup)
                {
                    _hangCounted = true;
                    _hangCount++;
                    marker = "hang";
                }
                else if (_lastReportedBytes > 0 && privateBytes - _lastReportedBytes >= MemoryJumpBytes &&
                    now - _startUtc >= LoadingWarmup && now - _lastMemoryJumpAt >= MemoryJumpCooldown)
                {
                    _lastMemoryJumpAt = now;
                    marker = "memory_jump";
                }
                else if (now >= nextHeartbeat)
                {
                    marker = "interval";
                }
                if (marker is not null)
                {
                    // Sending under the same lock as Stop, and rechecking cancellation inside it,
                    // keeps a marker from going out after Stop has returned.
                    lock (_gate)
                    {
                        if (_cts.IsCancellationRequested)
                            return;
                        Send(marker, privateBytes, responding);
                    }
                    // Taken after Send so the interval counts from when the marker actually went
                    // out.
                    nextHeartbeat = DateTime.UtcNow + HeartbeatEvery;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[game-monitor] stopped: {ex.Message}");
        }
    }

    private int Elapsed() => (int)(DateTime.UtcNow - _startUtc).TotalSeconds;

    /// <summary>
    /// Integer division truncates toward zero, e.g. 1,572,863 bytes gives 1 MB.
    /// </summary>
    private static int Mb(long bytes) => (int)(bytes / (1024 * 1024));

    /// <summary>
    /// Available physical memory in MB via GlobalMemoryStatusEx, or null if the call fails.
    /// </summary>
    private static int? SystemRamFreeMb()
    {
        // GlobalMemoryStatusEx requires dwLength to hold the struct size before the call.
        var status = new MemoryStatusEx { dwLength = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        return GlobalMemoryStatusEx(ref status) ? Mb((long)status.ullAvailPhys) : null;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    /// <summary>
    /// System-wide GPU engine-3D utilization and per-process dedicated VRAM, read straight from
    /// the same PDH counters Task Manager charts. Rates come from the delta between two reads, so
    /// the counters are primed with one early collection; if PDH is unavailable both fields just
    /// stay null.
    /// </summary>
    private sealed class GpuCounters : IDisposable
    {
        private const uint PdhFmtDouble = 0x0000_0200;
        private const uint PdhFmtNoCap100 = 0x0000_8000;
        private const uint PdhMoreData = 0x8000_07D2;

        private readonly string _pidTag;
        private IntPtr _query;
        private IntPtr _engine;
        private IntPtr _memory;

        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        private static extern uint PdhOpenQuery(string? dataSource, IntPtr userData, out IntPtr query);

        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        private static extern uint PdhAddEnglishCounter(IntPtr query, string counterPath, IntPtr userData, out IntPtr counter);

        [DllImport("pdh.dll")]
        private static extern uint PdhCollectQueryData(IntPtr query);

        [DllImport("pdh.dll", EntryPoint = "PdhGetFormattedCounterArrayW", CharSet = CharSet.Unicode)]
        private static extern uint PdhGetFormattedCounterArray(IntPtr counter, uint format, ref uint bufferSize, out uint itemCount, IntPtr itemBuffer);

        [DllImport("pdh.dll")]
        private static extern uint PdhCloseQuery(IntPtr query);

        public GpuCounters(int pid)
        {
            // The trailing underscore keeps pid 12 from matching instances of pid 123.
            _pidTag = $"pid_{pid}_";
            try
            {
                // If the query cannot be opened _query stays zero and every later Collect and Read
                // is a no-op returning nulls.
                if (PdhOpenQuery(null, IntPtr.Zero, out _query) != 0)
                    return;
                PdhAddEnglishCounter(_query, @"\GPU Engine(*)\Utilization Percentage", IntPtr.Zero, out _engine);
                PdhAddEnglishCounter(_query, @"\GPU Process Memory(*)\Dedicated Usage", IntPtr.Zero, out _memory);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[game-monitor] GPU counters unavailable: {ex.Message}");
                _query = IntPtr.Zero;
            }
        }

        /// <summary>Collects one sample without reading it — formatted rates need a previous sample.</summary>
        public void Collect()
        {
            if (_query != IntPtr.Zero)
                PdhCollectQueryData(_query);
        }

        /// <summary>(gpu_percent | null, gpu_vram | null) for the monitored process.</summary>
        public (double? Gpu, long? VramBytes) Read()
        {
            // Every Read collects a new sample, so the reported rate covers the time since the
            // previous collection.
            if (_query == IntPtr.Zero || PdhCollectQueryData(_query) != 0)
                return (null, null);

            double? gpu = null;
            long? vram = null;
            foreach (var (name, value) in Items(_engine))
            {
                // "pid_<pid>_luid_..._engtype_3D": a game can split work across parallel 3D
                // engines, and Task Manager's single number is their sum.
                if (name.Contains(_pidTag) && name.EndsWith("engtype_3D"))
                    gpu = (gpu ?? 0) + value;
            }

            foreach (var (name, value) in Items(_memory))
            {
                // Our process can hold several adapters/segments at once — sum them like Task Manager.
                if (name.StartsWith(_pidTag))
                    vram = (vram ?? 0) + (long)value;
            }

            // Parallel engines can sum past 100; clamp like Task Manager.
            return (gpu is { } g ? Math.Round(Math.Min(g, 100), 1) : null, vram);
        }

        private static List<(string Name, double Value)> Items(IntPtr counter)
        {
            var list = new List<(string, double)>();
            if (counter == IntPtr.Zero)
                return list;

            uint bufferSize = 0;
            // NoCap100 keeps single-engine values above 100 intact, so the clamp is applied once,
            // after summing.
            const uint format = PdhFmtDouble | PdhFmtNoCap100;
            // The first call passes a zero-sized buffer only to learn the required size; any
            // result other than PDH_MORE_DATA means there is nothing to read this time.
            if (PdhGetFormattedCounterArray(counter, format, ref bufferSize, out _, IntPtr.Zero) != PdhMoreData)
                return list;

            var buffer = Marshal.AllocHGlobal((int)bufferSize);
            try
            {
                if (PdhGetFormattedCounterArray(counter, format, ref bufferSize, out var count, buffer) != 0)
                    return list;
                // PDH_FMT_COUNTERVALUE_ITEM_W { LPWSTR szName; PDH_FMT_COUNTERVALUE { DWORD CStatus; union/DOUBLE Value; } }
                var valueOffset = (IntPtr.Size + 7) & ~7;
                // Each item is the pointer slot plus 16 bytes of status, padding and double, e.g.
                // 8 + 16 = 24 bytes on 64-bit.
                var itemSize = valueOffset + 16;
                for (uint i = 0; i < count; i++)
                {
                    var item = buffer + ((int)i * itemSize);
                    // CStatus is the first DWORD of the value block; skipping non-zero statuses
                    // drops instances that have no valid reading this round.
                    if (Marshal.ReadInt32(item, valueOffset) != 0)
                        continue; // not PDH_CSTATUS_VALID_DATA
                    var nameStr = Marshal.PtrToStringUni(Marshal.ReadIntPtr(item)) ?? "";
                    var val = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(item, valueOffset + 8));
                    list.Add((nameStr, val));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            return list;
        }

        public void Dispose()
        {
            if (_query == IntPtr.Zero)
                return;
            PdhCloseQuery(_query);
            _query = IntPtr.Zero;
        }
    }
}
