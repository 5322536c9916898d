using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace WelteVia.Services;

/// <summary>
/// Update outcomes. The process exits right after an update is applied, so <see cref="Applying"/>
/// only saves a record; the next run reports it once, after sign-in, when the running version
/// shows whether the new build took over.
/// </summary>
public static class UpdateTelemetry
{
    private static readonly object Gate = new();

    private static string PendingPath => Path.Combine(AppTelemetry.DataDir(), "update-pending.json");

    public static void Applying(string? version)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(AppTelemetry.DataDir());
                File.WriteAllText(PendingPath, JsonSerializer.Serialize(new Pending(
                    version, AppTelemetry.AppVersion(), DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture))));
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[update] pending record write failed: " + ex.Message);
            }
        }
    }

    public static void Failed(string? version, Exception ex)
    {
        // A record saved just before the hand-over failed to start must not be reported as applied.
        lock (Gate)
        {
            try { File.Delete(PendingPath); }
            catch (Exception e) { Trace.WriteLine("[update] pending record delete failed: " + e.Message); }
        }
        var error = $"{ex.GetType().Name}: {ex.Message}";
        AppTelemetry.Emit("update_failed", 1, new
        {
            version,
            fromVersion = AppTelemetry.AppVersion(),
            error = error.Length > 300 ? error[..300] : error,
        });
    }

    public static void ReportPending()
    {
        Pending? p;
        lock (Gate)
        {
            try
            {
                if (!File.Exists(PendingPath)) return;
                var json = File.ReadAllText(PendingPath);
                // Deleted before sending: every sign-in calls this, and the record goes out once.
                File.Delete(PendingPath);
                p = JsonSerializer.Deserialize<Pending>(json);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[update] pending record unreadable: " + ex.Message);
                return;
            }
        }
        if (p is null) return;
        AppTelemetry.Emit("update_applied", 1, new
        {
            version = p.Version,
            fromVersion = p.FromVersion,
            runningVersion = AppTelemetry.AppVersion(),
            appliedAt = p.At,
        });
    }

    private sealed record Pending(string? Version, string FromVersion, string At);
}
