using System;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using WelteVia.Services;

namespace WelteVia
{
    public partial class App : Application
    {
        private SplashWindow? _splash;
        private Mutex? _instanceMutex;
        private EventWaitHandle? _showExistingEvent;
        private RegisteredWaitHandle? _showExistingRegistration;
        /// <summary>
        /// Gates the teardown in OnExit, so a secondary instance, which never started services,
        /// only disposes its mutex handle.
        /// </summary>
        private bool _isPrimaryInstance;

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var deepLink = ExtractDeepLink(e.Args);

            // The creating process keeps ownership until OnExit releases it; when the name already
            // exists, isFirstInstance is false and this process gets no ownership.
            _instanceMutex = new Mutex(initiallyOwned: true, ProductIdentity.SingleInstanceName, out bool isFirstInstance);
            if (!isFirstInstance)
            {
                try
                {
                    // Protocol activation should not only focus the already-open launcher;
                    // forward the evnovia:// request to the primary instance first.
                    if (deepLink == null || !DeepLinkIpc.TrySend(deepLink))
                    {
                        if (EventWaitHandle.TryOpenExisting(ProductIdentity.ShowExistingEventName, out var showExisting))
                        {
                            showExisting.Set();
                            showExisting.Dispose();
                        }
                    }
                }
                catch { /* primary instance unavailable — just exit */ }

                // A secondary instance always exits here, whether or not forwarding worked.
                Shutdown();
                return;
            }

            _isPrimaryInstance = true;

            // Debug log must start before anything can fail (Discord/Steam bootstrap failures later in
            // startup would otherwise have nowhere to be captured).
            DebugLog.Start();

            RunMarker.Begin(Dispatcher);

            AppTelemetry.RecordStartup(deepLink != null ? "protocol_link" : e.Args.Contains("--update-health-token") ? "updater" : "shortcut");

            ProtocolRegistration.EnsureRegistered();

            // The callback is marshalled to the dispatcher, so its write to deepLink and the read
            // after the await both happen on the UI thread.
            DeepLinkIpc.StartServer(url =>
            {
                // While the splash is up MainWindow is the splash: the link is kept for the window made below.
                Dispatcher.BeginInvoke(() => { if (MainWindow is MainWindow window) window.DeliverDeepLink(url, "link"); else deepLink = url; });
            });

            NotificationService.EnsureRegistered();

            _showExistingEvent = new EventWaitHandle(
                false,
                EventResetMode.AutoReset,
                ProductIdentity.ShowExistingEventName);

            // With an AutoReset event and executeOnlyOnce false, each Set from a later launch
            // queues one BringToForeground call on the UI thread.
            _showExistingRegistration = ThreadPool.RegisterWaitForSingleObject(_showExistingEvent, (_, _) =>
            {
                Dispatcher.BeginInvoke(BringToForeground);
            }, null, Timeout.Infinite, executeOnlyOnce: false);

            // Auto-init is opt-in.
            if (Environment.GetEnvironmentVariable("EVNOVIA_STEAM_INIT") == "1")
            {
                SteamBootstrap.Initialize();
            }

            DiscordPresence.Initialize();

            _splash = new SplashWindow();
            _splash.Show();
            _splash.SetStatus("Starting…");

            var holdMs = 900;
            // A positive EVNOVIA_SPLASH_HOLD in seconds overrides the 900 ms default, e.g. 3 gives
            // 3000 ms.
            if (int.TryParse(Environment.GetEnvironmentVariable("EVNOVIA_SPLASH_HOLD"), out var holdSec) && holdSec > 0)
            {
                holdMs = holdSec * 1000;
                _splash.SetStatus("Splash preview");
            }

            // Awaiting yields the dispatcher, so the splash renders and queued link or show
            // callbacks can run during the hold.
            await Task.Delay(holdMs);

            var main = new MainWindow();
            MainWindow = main;
            if (deepLink != null)
            {
                // A link from the command line, or one piped in while the splash was up, is handed
                // to the window before it shows.
                main.SetPendingDeepLink(deepLink);
            }

            main.Show();
            AppTelemetry.MarkWindowShown();
            _splash.Close();
            _splash = null;

            UpdateService.ReportHealthyStartup(e.Args);
        }

        private static string? ExtractDeepLink(string[] args) =>
            args.FirstOrDefault(a => a.StartsWith("evnovia://",
                StringComparison.OrdinalIgnoreCase));

        private void BringToForeground()
        {
            // Falls back to the splash before the main window exists; with neither, there is
            // nothing to show.
            var window = MainWindow ?? _splash;
            if (window == null)
            {
                return;
            }

            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            window.Show();
            window.Activate();
            // Setting Topmost and clearing it raises the window above others without leaving it
            // pinned on top.
            window.Topmost = true;
            window.Topmost = false;
            window.Focus();
        }

        protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
        {
            AppTelemetry.SetCloseReason("os-session-end");
            AppTelemetry.SendClose();
            RunMarker.End();
            base.OnSessionEnding(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (_isPrimaryInstance)
            {
                AppTelemetry.SendClose();
                RunMarker.End();
                InputCapture.Shutdown();
                SteamBootstrap.Shutdown();
                DiscordPresence.Shutdown();
                _showExistingRegistration?.Unregister(null);
                _showExistingEvent?.Dispose();
                // ReleaseMutex throws if the calling thread does not own the mutex; that exception
                // is ignored so the rest of shutdown continues.
                try { _instanceMutex?.ReleaseMutex(); } catch { }
            }
            // Runs for every instance, so the handle opened at startup is always closed.
            _instanceMutex?.Dispose();
            base.OnExit(e);
        }
    }
}
