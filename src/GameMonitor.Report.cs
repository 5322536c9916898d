using System;
using System.Diagnostics;

namespace WelteVia.Services;

// The reporting half of the sampler: stopping, and the one telemetry event each marker sends.
public sealed partial class GameMonitor
{
    private void StopLocked()
    {
        // Stop can run after the game exited and again from the bridge; both calls are harmless.
        if (_cts.IsCancellationRequested)
            return;
        _cts.Cancel();
        _gpu.Dispose();
    }

    private void Send(string marker, long privateBytes, bool responding)
    {
        try
        {
            // CPU share of the whole machine since the previous report, as Task Manager shows it.
            var now = DateTime.UtcNow;
            var cpuNow = _proc.TotalProcessorTime;
            var wall = (now - _lastCpuAt).TotalMilliseconds * Environment.ProcessorCount;
            double? cpu = wall > 0 ? Math.Round((cpuNow - _lastCpu).TotalMilliseconds / wall * 100, 1) : null;
            _lastCpu = cpuNow;
            _lastCpuAt = now;

            var (gpu, vramBytes) = _gpu.Read();
            // The time to the first window goes out once, with the first marker that knows it.
            double? secondsToWindow = null;
            if (!_windowReported && _secondsToWindow is not null)
            {
                secondsToWindow = _secondsToWindow;
                _windowReported = true;
            }

            AppTelemetry.Emit("game_resources", 1, new
            {
                launchId = _launchId,
                marker,
                elapsedSeconds = Elapsed(),
                privateMb = Mb(privateBytes),
                peakMb = Mb(_peakBytes),
                responding,
                hangCount = _hangCount,
                cpuPercent = cpu,
                gpuPercent = gpu,
                vramMb = vramBytes is { } v ? Mb(v) : (int?)null,
                systemRamFreeMb = SystemRamFreeMb(),
                secondsToWindow,
            });
            _lastReportedBytes = privateBytes;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[game-monitor] report failed: {ex.Message}");
        }
    }
}
