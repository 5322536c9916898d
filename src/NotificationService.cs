using System;
using Microsoft.Toolkit.Uwp.Notifications;
using Windows.UI.Notifications;

namespace WelteVia.Services;

/// <summary>
/// Windows toast notifications. Everything here degrades gracefully - if registering
/// or showing a toast fails, the failure is traced and we keep running.
/// </summary>
internal static class NotificationService
{
    // Must match what ToastRegistration writes.
    private static string Aumid => "EvnoVia.Launcher." + ProductIdentity.LocalDataDirectoryName;

    /// <summary>Applies the toast registration for the AUMID.</summary>
    public static void EnsureRegistered()
    {
        // Registration failures are only traced, so a toast shown later may fail in the same way
        // and be traced too.
        try
        {
            ToastRegistration.Apply(Aumid);
        }
        catch (Exception e) { System.Diagnostics.Trace.WriteLine($"[toast] register failed: {e.Message}"); }
    }

    /// <summary>
    /// Registers the AUMID and hooks toast activation, so clicking a toast records the
    /// event and runs <paramref name="onActivated"/>.
    /// </summary>
    public static void Initialize(Action onActivated)
    {
        EnsureRegistered();
        try
        {
            // Each call adds another handler, so calling Initialize twice records the event and
            // runs the callback twice per click.
            ToastNotificationManagerCompat.OnActivated += e =>
            {
                var args = ToastArguments.Parse(e.Argument);
                // If the toast has no "kind" argument, kind stays null and is emitted as null.
                args.TryGetValue("kind", out var kind);
                AppTelemetry.Emit("notification_opened", 1, new { surface = "toast", kind });
                // Runs after telemetry, so a throwing callback never loses the recorded event.
                onActivated();
            };
        }
        catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"[toast] activation hook failed: {ex.Message}"); }
    }

    public const string UpdateKind = "update";

    /// <param name="kind">Stored as the toast's "kind" argument and read back on activation.</param>
    public static void Show(string kind, string title, string body)
    {
        try
        {
            var xml = new ToastContentBuilder()
                .AddArgument("kind", kind)
                .AddText(title)
                .AddText(body)
                .GetToastContent()
                .GetXml();
            // The notifier is created for the same AUMID that was registered. A toast sent under
            // any other ID would not be tied to this app's registration.
            ToastNotificationManager.CreateToastNotifier(Aumid).Show(new ToastNotification(xml));
        }
        catch (Exception e) { System.Diagnostics.Trace.WriteLine($"[toast] show failed: {e.Message}"); }
    }

    public const string FriendRequestKind = "friend_request";
}
