using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using WelteVia.Bridge;
using WelteVia.Services;
using Forms = System.Windows.Forms;

namespace WelteVia
{
    public partial class MainWindow : Window
    {
        private readonly Forms.NotifyIcon _tray;
        private CoreWebView2? _core;
        private HostBridge? _bridge;
        private string? _pendingDeepLink;
        private SplashWindow? _updateSplash;
        private bool _exiting;

        public MainWindow()
        {
            InitializeComponent();
            Title = ProductIdentity.DisplayName;
            _tray = CreateTrayIcon();
            // Capture and wheel reading need the window handle, which exists from here on.
            SourceInitialized += (_, _) => PrepareWheel();
            Loaded += async (_, _) => await StartPageAsync();
            Closing += OnClosing;
            Closed += (_, _) => _tray.Dispose();
            // A toast click arrives off the UI thread.
            NotificationService.Initialize(() => Dispatcher.BeginInvoke(() => RestoreFromTray()));
            // Start-up disk work stays off the UI thread.
            _ = Task.Run(SettingsBackup.EnsureCreated);
            _ = Task.Run(DropInstall.CleanupOrphans);
        }

        /// <summary>A link from the command line, handed over before the window shows.</summary>
        public void SetPendingDeepLink(string url) => _pendingDeepLink = url;

        /// <summary>Opens the page a evnovia:// link names and brings the window forward.</summary>
        public void DeliverDeepLink(string url, string source)
        {
            Trace.WriteLine("[deeplink] received from " + source);
            RestoreFromTray();
            if (_core == null)
            {
                // The page is not up yet: the first navigation takes the link.
                _pendingDeepLink = url;
                return;
            }
            _core.Navigate(SiteConfig.Url(RouteOf(url)));
        }

        /// <summary>
        /// A navigation the page may not make itself: site pages open in-app, evnovia:// links are
        /// delivered, anything else goes to the system browser through the bridge's scheme allowlist.
        /// </summary>
        public void HandleSiteFrameNavigation(string uri)
        {
            if (uri.StartsWith(ProductIdentity.UrlScheme + "://", StringComparison.OrdinalIgnoreCase))
                DeliverDeepLink(uri, "page");
            else if (HostBridge.IsSitePage(uri))
                _core?.Navigate(uri);
            else
                HostBridge.OpenExternal(uri);
        }

        public bool IsForeground() => IsVisible && IsActive && WindowState != WindowState.Minimized;

        /// <summary>Hides the window; the tray icon stays. A hint tells the user where it went.</summary>
        public void HideToTray(bool showHint)
        {
            Hide();
            if (showHint)
                _tray.ShowBalloonTip(3000, ProductIdentity.DisplayName, "Still running here. Right-click the icon to exit.", Forms.ToolTipIcon.None);
        }

        public void RestoreFromTray()
        {
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }

        /// <summary>While an update downloads and installs, a splash stands in for the window.</summary>
        public SplashWindow BeginUpdateUi(string status)
        {
            _updateSplash?.Close();
            _updateSplash = new SplashWindow();
            _updateSplash.Show();
            _updateSplash.SetStatus(status);
            Hide();
            return _updateSplash;
        }

        public void EndUpdateUi()
        {
            _updateSplash?.Close();
            _updateSplash = null;
            RestoreFromTray();
        }

        private async Task StartPageAsync()
        {
            try
            {
                var dataDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    ProductIdentity.WebViewDataDirectoryName);
                var env = await CoreWebView2Environment.CreateAsync(null, dataDir);
                await WebView.EnsureCoreWebView2Async(env);
                var core = WebView.CoreWebView2;
                _bridge = new HostBridge(core, this, new Uri(SiteConfig.Origin));
                _core = core;
                var link = _pendingDeepLink;
                _pendingDeepLink = null;
                core.Navigate(SiteConfig.Url(RouteOf(link)));
                await _bridge.RestoreSessionAsync();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[main] page start failed: " + ex.Message);
            }
        }

        // evnovia://<route>/…: the host part names the page; SiteConfig.Url falls back to the
        // default route for anything it does not know.
        private static string RouteOf(string? link)
            => link != null && Uri.TryCreate(link, UriKind.Absolute, out var u) ? u.Host : SiteConfig.DefaultRoute;

        private void PrepareWheel()
        {
            try { InputCapture.PrepareWheel(new WindowInteropHelper(this).Handle); }
            catch (Exception ex) { Trace.WriteLine("[input] prepare failed: " + ex.Message); }
        }

        private Forms.NotifyIcon CreateTrayIcon()
        {
            var menu = new Forms.ContextMenuStrip();
            menu.Items.Add("Open", null, (_, _) => RestoreFromTray());
            menu.Items.Add("Exit", null, (_, _) =>
            {
                _exiting = true;
                Application.Current.Shutdown();
            });
            var tray = new Forms.NotifyIcon
            {
                // The exe's own icon, the one the protocol registration names too.
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
                Text = ProductIdentity.DisplayName,
                ContextMenuStrip = menu,
                Visible = true,
            };
            tray.MouseClick += (_, e) =>
            {
                if (e.Button == Forms.MouseButtons.Left) RestoreFromTray();
            };
            return tray;
        }

        private void OnClosing(object? sender, CancelEventArgs e)
        {
            // With close-to-tray on, closing only hides; the tray's Exit quits.
            if (_exiting || !LauncherSettings.GetCloseToTray()) return;
            e.Cancel = true;
            HideToTray(true);
        }
    }
}
