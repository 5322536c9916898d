using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Threading;

namespace WelteVia.Services;

/// <summary>
/// Turns a silent launcher death into a diagnosed one.
///
/// A run marker is written to disk at start, updated on every page change and deleted on a
/// clean exit. A marker left behind IS an unclean exit - it carries the page that was last
/// on screen and, when an unhandled exception was caught, its signature. The next run
/// reports it through the telemetry channel.
/// </summary>
public static class RunMarker
{
    private static readonly object Gate = new();
    private static Marker? _current;
    private static Marker? _previous;
    private static int _reported;

    /// <summary>The page on screen right now, as last passed to <see cref="SetPage"/>.</summary>
    public static string? CurrentPage => _current?.LastPage;

    private static string MarkerPath => System.IO.Path.Combine(AppTelemetry.DataDir(), "run-marker.json");

    public static void Begin(Dispatcher dispatcher)
    {
        lock (Gate)
        {
            // A marker that already exists at startup is the previous run dying before it could
            // clean up. Read it BEFORE overwriting.
            try
            {
                // Read before the overwrite in WriteLocked below; reversing the order would lose
                // the previous run's death.
                if (System.IO.File.Exists(MarkerPath))
                    _previous = JsonSerializer.Deserialize<Marker>(System.IO.File.ReadAllText(MarkerPath));
            }
            catch (Exception ex)
            {
                // An unreadable marker leaves _previous null, so that run is simply not reported
                // rather than failing startup.
                Trace.WriteLine("[run-marker] unreadable previous marker: " + ex.Message);
            }

            // Fresh marker for this run: no page and no exception yet. Its presence on disk is
            // what marks an unclean exit until End deletes it.
            _current = new Marker(AppTelemetry.CurrentRunId, DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture), AppTelemetry.AppVersion(), null, null, null);
            WriteLocked();
        }

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception fatal)
                RecordException(fatal);
        };

        dispatcher.UnhandledException += (_, e) =>
        {
            // The exception is not marked handled, so the dispatcher's normal crash behaviour
            // still follows after it is recorded.
            RecordException(e.Exception);
            // We only observe; the exception is not marked handled.
        };
    }

    /// <summary>Call on every page change - the marker's page is what tells you WHERE it died.</summary>
    public static void SetPage(string page)
    {
        lock (Gate)
        {
            // Skipping an unchanged page avoids a disk write on every repeat call; a null _current
            // means Begin has not run or End already has.
            if (_current is null || _current.LastPage == page) return;
            _current = _current with { LastPage = page };
            WriteLocked();
        }
    }

    /// <summary>Clean exit: no marker means no unclean-exit event.</summary>
    public static void End()
    {
        lock (Gate)
        {
            // Clearing _current first stops later SetPage or RecordException calls from writing
            // the marker back after deletion.
            _current = null;
            try
            {
                System.IO.File.Delete(MarkerPath);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[run-marker] delete failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Report last run's death. Call ONCE, from startup, AFTER <see cref="Begin"/>.
    /// </summary>
    public static void ReportPrevious()
    {
        var prev = _previous;
        // _previous is filled only by Begin, so calling before it reports nothing. The exchange
        // makes a second call a no-op even across threads.
        if (prev is null || Interlocked.Exchange(ref _reported, 1) != 0) return;

        AppTelemetry.Emit("launcher_unclean_exit", 1, new
        {
            runId = prev.RunId,
            startedAt = prev.StartedAt,
            version = prev.Version,
            lastPage = prev.LastPage,
            exceptionSignature = prev.ExceptionSignature,
            exceptionMessage = prev.ExceptionMessage
        });
    }

    private static void RecordException(Exception ex)
    {
        lock (Gate)
        {
            // First failure wins; a rendering bug often throws again one layer up.
            if (_current is null || _current.ExceptionSignature is not null) return;

            // Identify by exception type plus the INNERMOST launcher frame: "which .NET
            // failure" and "where in our code".
            var root = ex.GetBaseException();
            // Frames are searched innermost first; the first method whose namespace starts with
            // WelteVia is taken. Null when no launcher frame exists, giving a signature of type
            // only.
            var frame = new StackTrace(root, false).GetFrames()
                .Select(static f => f.GetMethod())
                .FirstOrDefault(static m => m?.DeclaringType?.Namespace?.StartsWith("WelteVia", StringComparison.Ordinal) == true);

            var raw = $"{root.GetType().FullName}|{frame?.DeclaringType?.FullName}.{frame?.Name}";
            // Same type and frame always hash to the same 16 lowercase hex characters, so repeat
            // crashes group together without sending a stack.
            var signature = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).Substring(0, 16).ToLowerInvariant();

            // Usernames live in paths.
            var message = TelemetrySanitizer.RedactPaths(root.GetType().Name + ": " + root.Message);

            // The message is capped at 300 characters after redaction.
            _current = _current with { ExceptionSignature = signature, ExceptionMessage = message.Length > 300 ? message[..300] : message };
            WriteLocked();
        }
    }

    // Caller holds Gate.
    private static void WriteLocked()
    {
        if (_current is null) return;
        try
        {
            System.IO.Directory.CreateDirectory(AppTelemetry.DataDir());
            System.IO.File.WriteAllText(MarkerPath, JsonSerializer.Serialize(_current));
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[run-marker] write failed: " + ex.Message);
        }
    }

    private sealed record Marker(string RunId, string StartedAt, string Version, string? LastPage, string? ExceptionSignature, string? ExceptionMessage);
}
