/*
 * Runs a shell that exits with a chosen code and has CrashWatcher classify the exit from the log
 * and race-output files written into a fresh documents folder.
 */
using System.Diagnostics;
using WelteVia.Services;

namespace WelteVia.Tests;

[Collection("Home")]
public class CrashWatcherTests
{
    private static async Task<CrashWatcher.CrashReport> Watch(int exitCode, Action<string> beforeExit)
    {
        var ac = HomeCollection.AcDocuments;
        if (Directory.Exists(ac)) Directory.Delete(ac, true);
        Directory.CreateDirectory(Path.Combine(ac, "logs"));
        Directory.CreateDirectory(Path.Combine(ac, "out"));
        // The start time is taken a second early, and the files are written before the process
        // starts.
        var start = DateTime.UtcNow.AddSeconds(-1);
        beforeExit(ac);
        // Needs /bin/sh, so the test runs only on Unix-like systems.
        using var proc = Process.Start("/bin/sh", $"-c \"exit {exitCode}\"");
        CrashWatcher.CrashReport? report = null;
        var idle = false;
        await CrashWatcher.WatchAsync(proc, start, r => report = r, () => idle = true);
        // The idle callback must have run by the time WatchAsync completes.
        Assert.True(idle);
        return report!;
    }

    [Fact]
    public async Task AnExitedGameIsClassifiedCleanEarlyExitOrCrashFromItsFiles()
    {
        var clean = await Watch(0, ac => File.WriteAllText(Path.Combine(ac, "out", "race_out.json"), "{}"));
        Assert.Equal("clean", clean.Kind);

        var rejected = await Watch(0, ac => File.WriteAllText(Path.Combine(ac, "logs", "log.txt"), "connecting\nACP_WRONG_PASSWORD\n"));
        Assert.Equal("early-exit", rejected.Kind);
        Assert.Equal("wrong-password", rejected.Analysis!.Category);

        var gpu = await Watch(1, ac => File.WriteAllText(Path.Combine(ac, "logs", "log.txt"), "swapChain->Present failed\n"));
        Assert.Equal("crash", gpu.Kind);
        Assert.Equal("gpu-failed", gpu.Analysis!.Category);
        Assert.Equal("crash", gpu.ExitReason);

        var nothing = await Watch(0, _ => { });
        // Exit code 0 with no race result and no log still counts as an early exit.
        Assert.Equal("early-exit", nothing.Kind);
    }
}
