using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace WelteVia.Services;

/// <summary>
/// Opt-in verbose diagnostics for troubleshooting crashes. Disabled
/// unless the EVNOVIA_TELEMETRY_VERBOSE=1 environment variable is set.
///
/// When on it writes to telemetry-verbose.log:
///   - `payload` breadcrumbs: every telemetry event that is sent plus its HTTP status.
///   - exception traces: first-chance exceptions raised from the launcher's own code,
///     plus unhandled and unobserved task exceptions and Trace output.
///
/// The file is written into the launcher's data directory.
/// </summary>
public static class DebugLog
{
    /// <summary>True when the EVNOVIA_TELEMETRY_VERBOSE=1 env var is set.</summary>
    public static readonly bool Enabled =
        Environment.GetEnvironmentVariable("EVNOVIA_TELEMETRY_VERBOSE") == "1";

    static readonly object Gate = new();
    static string PathName =>
        System.IO.Path.Combine(AppTelemetry.DataDir(), "telemetry-verbose.log");

    /// <summary>Call once at startup. No-op when verbose mode is off.</summary>
    public static void Start()
    {
        if (!Enabled) return;

        // Written before the handlers are attached, so this line is the first entry of each
        // session.
        Write("start", $"pid={Environment.ProcessId} version={AppTelemetry.AppVersion()}");

        Trace.Listeners.Add(new Listener());
        AppDomain.CurrentDomain.FirstChanceException += OnFirstChance;
        AppDomain.CurrentDomain.UnhandledException +=
            (_, e) => Write("UNHANDLED", e.ExceptionObject?.ToString() ?? "null");
        TaskScheduler.UnobservedTaskException +=
            (_, e) => Write("UNOBSERVED-TASK", e.Exception.ToString());
    }

    /// <summary>Record one telemetry event and the proxy's response to it.</summary>
    public static void Payload(string eventType, string json, int? status, string body)
    {
        if (!Enabled) return;
        // A null status means no response arrived, logged as "no-response" instead of a number.
        Write($"event {eventType} -> {status?.ToString() ?? "no-response"}",
              json + "\n  response: " + body);
    }

    /// <summary>
    /// ThreadStatic means each thread starts with false and no lock is needed to test or set it.
    /// </summary>
    [ThreadStatic] static bool _inHandler;

    static void OnFirstChance(object? sender, FirstChanceExceptionEventArgs e)
    {
        // The flag is per thread, so an exception thrown while this handler runs on one thread is
        // skipped, while other threads still log their own.
        if (_inHandler) return;
        _inHandler = true;
        try
        {
            // Skipping one frame drops this handler; false omits file and line info, keeping the
            // capture cheap.
            var st = new System.Diagnostics.StackTrace(1, false).ToString();
            // Only trace our own code, and never this logger itself.
            if (st.Contains("WelteVia.") &&
                !st.Contains("WelteVia.Services.DebugLog"))
                Write("first-chance", $"{e.Exception.GetType().Name}: {e.Exception.Message}\n{st}");
        }
        catch { }
        finally { _inHandler = false; }
    }

    static void Write(string tag, string msg)
    {
        try
        {
            // Gate serialises appends from any thread, so concurrent lines never interleave within
            // the file.
            lock (Gate)
            {
                // Recreated on every write so the log survives the data directory being removed
                // while running.
                System.IO.Directory.CreateDirectory(AppTelemetry.DataDir());
                System.IO.File.AppendAllText(PathName,
                    $"{DateTime.Now:HH:mm:ss.fff} [{tag}] {msg}{Environment.NewLine}");
            }
        }
        catch { /* diagnostics must never throw */ }
    }

    /// <summary>Routes System.Diagnostics.Trace.WriteLine into the debug log.</summary>
    sealed class Listener : TraceListener
    {
        /// <summary>
        /// Write without a newline is dropped; only whole lines from WriteLine reach the file.
        /// </summary>
        public override void Write(string? message) { }
        public override void WriteLine(string? message) => DebugLog.Write("trace", message ?? "");
    }
}
