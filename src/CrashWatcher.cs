using System.Diagnostics;
using System.IO;

namespace WelteVia.Services;

/// <summary>
/// Decides how an Assetto Corsa session ended - the one thing Content Manager never tells us.
///
/// <para>The sure-fire marker is <c>out\race_out.json</c>, written by the entry list's result
/// script after the final lap.</para>
///
/// <para>Classification, in order:</para>
/// <list type="bullet">
///   <item><c>clean</c> - <c>race_out.json</c> is from this session.</item>
///   <item><c>early-exit</c> - the launcher closed AC, the server rejected the connection, or
///         there is no crash evidence.</item>
///   <item><c>crash</c> - a fresh crash report, an abnormal exit code, or a specific log
///         signature without a clean exit.</item>
/// </list>
/// </summary>
public static class CrashWatcher
{
    /// <summary>
    /// The moment the launcher last started closing AC - stamped by <see cref="MarkUserKill"/>
    /// before the kill, read by <see cref="Classify"/> and <see cref="ResolveExitReason"/> afterwards.
    /// </summary>
    private static long _userKillTicks;

    /// <summary>
    /// Stamps the moment the launcher starts closing AC, so the watcher classifies AC's resulting death as intentional rather than a crash.
    /// </summary>
    public static void MarkUserKill() => Volatile.Write(ref _userKillTicks, DateTime.UtcNow.Ticks);

    /// <summary>
    /// Waits for AC to exit, classifies the run from its log and Documents\Assetto Corsa state, then invokes <c>onExit</c> with a <c>CrashReport</c> and <c>onIdle</c>.
    /// </summary>
    public static async Task WatchAsync(Process proc, DateTime startTimeUtc, Action<CrashReport> onExit, Action onIdle)
    {
        try
        {
            // If waiting throws, classification still runs, so the caller always gets onExit and
            // onIdle.
            await proc.WaitForExitAsync();
        }
        catch (Exception e)
        {
            Trace.WriteLine("[crash] WaitForExitAsync threw: " + e.Message);
        }

        // Duration counts to when the exit was observed, which also covers a wait that failed
        // early.
        var duration = DateTime.UtcNow - startTimeUtc;
        int? exitCode = null;
        // ExitCode can throw when the process was not started here or has no exit recorded; null
        // then skips the exit-code checks.
        try { exitCode = proc.ExitCode; }
        catch (Exception e) { Trace.WriteLine("[crash] ExitCode unavailable: " + e.Message); }

        // The result is classified before onExit runs, because handlers may touch the files this
        // reads.
        var (kind, analysis) = Classify(startTimeUtc, exitCode);

        if (kind == "crash")
        {
            Trace.WriteLine(analysis is null
                ? "[crash] no log pattern matched - surfacing as unexpected"
                : $"[crash] matched pattern: {analysis.Category}");
        }

        Trace.WriteLine($"[crash] AC exited after {duration.TotalSeconds:F0}s (code {exitCode}) → {kind}");

        // Snapshot whatever the session left behind, before onExit's handler changes anything.
        var logFacts = GameLogFacts.Collect(
            startTimeUtc,
            kind == "crash",
            analysis?.Detail?.Split('\n').LastOrDefault(l => l.Trim().Length > 0));

        var report = new CrashReport
        {
            Kind = kind,
            Duration = duration,
            Analysis = analysis,
            ExitCode = exitCode,
            ExitReason = ResolveExitReason(kind, startTimeUtc, logFacts?.ReachedServer == true),
            LogFacts = logFacts,
        };

        // Each callback is guarded on its own, so a throwing onExit does not stop onIdle.
        try { onExit(report); }
        catch (Exception e) { Trace.WriteLine("[crash] onExit threw: " + e.Message); }

        // onIdle runs after onExit, so it sees whatever the exit handler changed.
        try { onIdle(); }
        catch (Exception e) { Trace.WriteLine("[crash] onIdle threw: " + e.Message); }
    }

    /// <summary>Which crash report globs count as fresh evidence; see <see cref="HasFreshCrashReport"/>.</summary>
    private static readonly string[] CrashReportGlobs = ["crash_*.report", "dmp-*.zip"];

    /// <summary>The data handed to <c>CrashWatcher.WatchAsync</c>'s <c>onExit</c> when the AC process ends.</summary>
    public sealed class CrashReport
    {
        /// <summary>How the session ended: "clean", "early-exit" or "crash".</summary>
        public string Kind { get; init; } = "clean";

        /// <summary>
        /// Why the session ended, read from AC's log where it says so; otherwise derived from
        /// <see cref="Kind"/>: "crash" / "quit-before-session" / "quit", or "closed-by-launcher".
        /// </summary>
        public string ExitReason { get; init; } = "quit";

        /// <summary>How long the game ran.</summary>
        public TimeSpan Duration { get; init; }

        /// <summary>The log analysis, if any.</summary>
        public CrashLogAnalyzer.Analysis? Analysis { get; init; }
        /// <summary>
        /// Null when the exit code could not be read.
        /// </summary>
        public int? ExitCode { get; init; }

        /// <summary>
        /// What the log, the results file and the network layer say about the session.
        /// Null when nothing could be read.
        /// </summary>
        public GameLogFacts.Facts? LogFacts { get; init; }
    }

    private static (string Kind, CrashLogAnalyzer.Analysis? Analysis) Classify(DateTime startTimeUtc, int? exitCode)
    {
        try
        {
            var resultsPath = Path.Combine(AcPaths.GetDocumentsAcFolder(), "out", "race_out.json");
            // The results file wins over every other sign, including a launcher kill or a crash
            // report written in the same session.
            if (File.Exists(resultsPath) && File.GetLastWriteTimeUtc(resultsPath) >= startTimeUtc)
            {
                return ("clean", null);
            }

            // the launcher stamps this before killing AC -
            // no log reading can tell that apart from a crash
            if (Volatile.Read(ref _userKillTicks) >= startTimeUtc.Ticks)
            {
                Trace.WriteLine("[crash] closed by the launcher - early exit");
                return ("early-exit", null);
            }

            // A connection rejected by the server is an early exit, whatever else the log says.
            var log = HasFreshLog(startTimeUtc) ? CrashLogAnalyzer.ReadLogTail() : null;
            if (log is not null && CrashLogAnalyzer.TryConnectRejection(log, out var rejection))
            {
                Trace.WriteLine($"[crash] connect rejection ({rejection.Category}) - early exit");
                return ("early-exit", rejection);
            }

            var analysis = log is null ? null : CrashLogAnalyzer.Analyze(log);

            // A Content Manager/CSP crash report is authoritative evidence. Surface it before the
            // generic early-exit checks so a clean process exit cannot mask a subsequent crash.
            if (HasFreshCrashReport(startTimeUtc))
            {
                Trace.WriteLine("[crash] fresh CSP crash report - crash");
                return ("crash", analysis);
            }

            // No report and an abnormal exit code, e.g. -1073741795 (0xC000001D ILLEGAL
            // INSTRUCTION) - unambiguous evidence the process died on its own. 0 is CM's
            // clean close, -1 is the kill-and-close path, neither is anomalous.
            if (IsAbnormalExitCode(exitCode))
            {
                Trace.WriteLine($"[crash] abnormal exit code 0x{exitCode:X8} - crash");
                return ("crash", analysis);
            }

            // A classified log with a clean process exit is an ordinary early exit. Keep the
            // category in the log for diagnostics, but do not present it as a crash.
            if (analysis is { Category: not ("unknown" or "unknown-error") } && exitCode == 0)
            {
                Trace.WriteLine($"[crash] log signature ({analysis.Category}) but exit code 0 - early exit");
                return ("early-exit", null);
            }

            if (analysis is { Category: not ("unknown" or "unknown-error") })
            {
                // A specific log category without a clean exit code is a crash, even when no
                // crash report is on disk.
                Trace.WriteLine($"[crash] log signature matched without a crash report - crash");
                return ("crash", analysis);
            }

            Trace.WriteLine("[crash] no race_out.json and no crash evidence - early exit");
            return ("early-exit", null);
        }
        catch (Exception e)
        {
            // An exception here usually means a file moved or a lock was held - unexpected
            // either way, so surface it like a crash.
            Trace.WriteLine("[crash] Classify threw: " + e.Message + " - flagged as crash");
            // The analysis is dropped here, so the caller logs that no pattern matched.
            return ("crash", null);
        }
    }

    /// <summary>
    /// Reads AC's own record of why the session ended - the one channel that tells a quit from a
    /// crash. The launcher's deliberate kill is stamped directly, since that kill is what closed the game.
    /// </summary>
    private static string ResolveExitReason(string kind, DateTime startTimeUtc, bool reachedServer)
    {
        // This check repeats the one in Classify, so a launcher kill is labelled the same way
        // whatever kind was chosen.
        if (Volatile.Read(ref _userKillTicks) >= startTimeUtc.Ticks)
        {
            return "closed-by-launcher";
        }

        try
        {
            if (HasFreshLog(startTimeUtc))
            {
                var log = CrashLogAnalyzer.ReadLogTail();
                if (log is not null)
                {
                    var reason = CrashLogAnalyzer.DetectExitReason(log);
                    if (reason is not null)
                    {
                        // A reason found in the log overrides the kind, so a crash kind can still
                        // carry a reason read from AC's log.
                        return reason;
                    }
                }
            }
        }
        catch (Exception e)
        {
            Trace.WriteLine("[crash] exit reason read failed: " + e.Message);
        }

        // No marker at all (a log without the stamp, or no log): fall back to what the process did.
        return kind switch
        {
            "crash" => "crash",
            "early-exit" when !reachedServer => "quit-before-session",
            "early-exit" => "quit",
            _ => "quit",
        };
    }

    /// <summary>True when AC wrote its log during the watched session, i.e. not a stale file.</summary>
    private static bool HasFreshLog(DateTime startTimeUtc)
    {
        var logPath = Path.Combine(AcPaths.GetDocumentsAcFolder(), "logs", "log.txt");
        return File.Exists(logPath) && File.GetLastWriteTimeUtc(logPath) >= startTimeUtc;
    }

    /// <summary>
    /// True when the exit code marks an abnormal termination - an NTSTATUS error code (0xC…).
    /// -1 is the kill path and 0/positive codes are normal exits, so those don't count.
    /// </summary>
    private static bool IsAbnormalExitCode(int? exitCode)
    {
        // The check requires both top bits, the NTSTATUS error severity; e.g. 0xC000001D passes,
        // while 0x80000003 and positive codes fail. -1 has those bits set, so it is excluded
        // explicitly.
        return exitCode is { } code && code != -1 && (code & unchecked((int)0xC0000000)) == unchecked((int)0xC0000000);
    }

    /// <summary>True if any CSP crash report was written during this session. Matches both the legacy single-file reports and the zipped in-process dump bundle.</summary>
    private static bool HasFreshCrashReport(DateTime startTimeUtc)
    {
        var logsDir = Path.Combine(AcPaths.GetDocumentsAcFolder(), "logs");
        if (!Directory.Exists(logsDir))
        {
            return false;
        }

        foreach (var pattern in CrashReportGlobs)
        {
            foreach (var file in Directory.EnumerateFiles(logsDir, pattern))
            {
                // Any one matching file is enough, and crash_*.report files are checked before the
                // zip bundles.
                if (File.GetLastWriteTimeUtc(file) >= startTimeUtc)
                {
                    return true;
                }
            }
        }

        return false;
    }
}
