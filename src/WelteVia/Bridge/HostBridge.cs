/*
 * Bridges the WebView2 page and the host process. It filters main-frame, frame and popup
 * navigations, adds a bearer token to site requests, reads JSON RPC messages from the page and
 * posts one response per parsed request. Host events reach the page through guarded window
 * callbacks that run on the UI thread. Auth state changes go to four handlers in subscription
 * order: the page auth event, the presence socket, the notification socket and telemetry.
 * LaunchGame writes config, starts the game, records the pid and session under _gameStateLock, and
 * hands the process to a crash watcher whose exit callback clears that state and tells the page.
 * Telemetry fields sent by the page are checked against UiSlugRx or clamped before they are
 * emitted.
 */
using Microsoft.Web.WebView2.Core;
using WelteVia.Models;
using WelteVia.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace WelteVia.Bridge;

public sealed partial class HostBridge
{
    /// <summary>
    /// Shell interop used by OpenAndSelect: ILCreateFromPath builds an item ID list for a path,
    /// SHOpenFolderAndSelectItems shows it selected in its folder, and ILFree releases the list,
    /// which the caller owns.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint ILCreateFromPath(string path);
    [DllImport("shell32.dll")]
    private static extern int SHOpenFolderAndSelectItems(nint pidl, int cidl, nint apidl, int flags);
    [DllImport("shell32.dll")]
    private static extern void ILFree(nint pidl);

    /// <summary>
    /// Every script injection and PostWebMessageAsJson goes through this WebView, and
    /// ExecuteScriptAsync is always marshalled onto the window dispatcher first.
    /// </summary>
    private readonly CoreWebView2 _webView;
    private readonly MainWindow _window;
    private readonly SupportChatService _support;
    private CancellationTokenSource? _cspCts;      // one CSP operation at a time
    /// <summary>
    /// Static, so the once-per-version rule in MaybeNotifyUpdate covers every bridge instance in
    /// the process, not just this one.
    /// </summary>
    private static string? _lastNotifiedUpdateVersion;

    /// <summary>
    /// Only scheme and host are stored; IsOurOrigin ignores port and path, so any page on the
    /// expected host passes.
    /// </summary>
    private readonly string _expectedOriginScheme;
    private readonly string _expectedOriginHost;
    private CancellationTokenSource? _entrylistCts;
    private CancellationTokenSource? _entrylistBundleCts;
    private readonly ServerClient _serverClient = new();
    private readonly HubClient _hub = new();
    private readonly EntryListClient _entryList = new();
    private readonly EntryListDownloader _entryListDownloader = new();

    private readonly ApiClient _devApi      = new("https://api.racing-portal.example");
    private readonly ApiClient _csuApi      = new("https://csuapi.racing-portal.example/api/v1");
    private readonly ApiClient _leaderboard = new("https://leaderboard.racing-portal.example");
    private readonly ApiClient _cdn         = new("https://cdn.racing-portal.example");
    private readonly ApiClient _notif       = new("https://notification.racing-portal.example/production");
    private readonly ApiClient _cms         = new("https://cms.racing-portal.example");
    private readonly AuthService _auth = new();
    private readonly FriendsPresenceClient _presence = new();
    private readonly NotificationsSocketClient _notifSocket = new();
    /// <summary>
    /// Fixed CMS posts query string, kept as one constant so the request path is never built from
    /// page input.
    /// </summary>
    private const string NewsQuery =
        "/api/posts"
        + "?where%5B_status%5D%5Bequals%5D=published"
        + "&sort=-publishedAt&limit=30&depth=1"
        + "&select%5Btitle%5D=true"
        + "&select%5Bslug%5D=true"
        + "&select%5BpublicId%5D=true"
        + "&select%5BpublishedAt%5D=true"
        + "&select%5BcoverImage%5D=true"
        + "&select%5Bmeta%5D=true";
    private FriendRequestToaster? _friendToaster;

    /// <summary>
    /// Shared by responses and most page events: camelCase property names, and null properties are
    /// dropped. An RpcResponse with no error therefore carries no error key at all.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Guards _runningGamePid and _gameSession, which are written by LaunchGame, KillRunningGame
    /// and the crash watcher's exit callback on different threads, and read by the heartbeat.
    /// </summary>
    private readonly object _gameStateLock = new();
    private readonly HashSet<string> _reportedProblems = new();
    private int? _runningGamePid;
    private GameSession? _gameSession;
    /// <summary>
    /// Written through Volatile.Write in EmitGameExit from the watcher thread, so another thread
    /// reading it sees the latest path.
    /// </summary>
    private string? _lastCrashReportPath;

    private CancellationTokenSource? _installCts;
    private long _lastPresenceRecoverMs;
    private string? _latestUpdateVersion;
    private AuthService.Status _lastAuthStatus = AuthService.Status.Idle;
    /// <summary>
    /// Holds up to ten queued login-failure payloads until the next sign-in. The list also serves
    /// as the lock object for _lastAuthStatus.
    /// </summary>
    private readonly List<object> _pendingLoginFailures = new();
    /// <summary>
    /// A 0/1 flag flipped with Interlocked.Exchange so the readiness snapshot is sent only once per
    /// bridge.
    /// </summary>
    private int _readinessSent;

    public HostBridge(CoreWebView2 webView, MainWindow window, Uri expectedOrigin)
    {
        _webView = webView;
        _window = window;
        // The support chat service gets the same auth instance and expected origin, so its iframe
        // origin check and token match this bridge's.
        _support = new SupportChatService(_webView, _auth, expectedOrigin);
        _expectedOriginScheme = expectedOrigin.Scheme;
        _expectedOriginHost = expectedOrigin.Host;
        // Each page message goes through OnMessage, which checks its origin before anything is
        // parsed.
        _webView.WebMessageReceived += OnMessage;

        // In-app site pages are just navigations — only off-site URLs open system-wide.
        _webView.NavigationStarting += OnNavigationStarting;
        // Sub-frame navigations are decided here: a blank frame, the current support-chat origin
        // and site-origin frames load in place, and every other URL is cancelled and passed to the
        // window.
        _webView.FrameNavigationStarting += (_, e) =>
        {
            if (e.Uri == "about:blank" || _support.IsCurrentOrigin(e.Uri))
                return;                                            // support-chat iframe
            if (IsSiteOrigin(e.Uri))
                return;                                            // front end may iframe api/console
            e.Cancel = true;                                       // everything else: in-app site page
            _window.HandleSiteFrameNavigation(e.Uri);
        };
        _webView.NewWindowRequested += OnNewWindowRequested;
        // A request filter is registered for each token path so WebResourceRequested fires for
        // them. The handler below then adds the header only when the URL is on the site origin.
        foreach (var path in SiteConfig.TokenPaths(SiteConfig.Origin))
            _webView.AddWebResourceRequestedFilter(path, CoreWebView2WebResourceContext.All);
        // Runs for each filtered request. Billing POSTs are counted before the header is set, and
        // when no token is held the request goes out unchanged.
        _webView.WebResourceRequested += (_, e) =>
        {
            if (!IsSiteOrigin(e.Request.Uri)) return;
            TrackBillingRequest(e.Request.Method, e.Request.Uri);
            var token = _auth.AccessToken;
            // The token is read at request time, so a refreshed token applies to the next request
            // without any re-registration.
            if (!string.IsNullOrEmpty(token))
                e.Request.Headers.SetHeader("Authorization", $"Bearer {token}");
        };

        // Multicast handlers run in the order they were added, so the page auth event fires before
        // the presence, notification and telemetry reactions to the same state change.
        _auth.StateChanged += EmitAuthState;
        _auth.DiagnosticLog += EmitAuthLog;
        // A static hook, so the most recently constructed bridge receives every ApiClient log
        // line.
        ApiClient.Log = EmitApiLog;
        // A lambda rather than the token value is passed, so each call reads whatever token _auth
        // holds at that moment.
        AppTelemetry.Init(() => _auth.AccessToken);

        _presence.SnapshotReceived += json => EmitPresenceEvent("snapshot", json);
        _presence.PresenceUpdated += json => EmitPresenceEvent("delta", json);
        _presence.LauncherPresenceUpdated += json => EmitPresenceEvent("launcher", json);
        _presence.DiagnosticLog += EmitPresenceLog;
        _auth.StateChanged += OnAuthChangedForPresence;

        // Both predicates are evaluated on demand: the first reads the two notification settings,
        // and the second asks the window on its dispatcher whether it is in the foreground.
        _friendToaster = new FriendRequestToaster(
            () => LauncherSettings.GetNotificationsEnabled() && LauncherSettings.GetNotifyFriendRequests(),
            () => _window.Dispatcher.Invoke(_window.IsForeground));

        _notifSocket.ListReceived += OnNotifList;
        _notifSocket.NewNotification += OnNotifNew;
        _notifSocket.NotificationUpdated += json => EmitNotificationEvent("update", json);
        _notifSocket.NotificationDeleted += json => EmitNotificationEvent("deleted", json);
        _notifSocket.DiagnosticLog += EmitNotifLog;
        _auth.StateChanged += OnAuthChangedForNotifications;
        _auth.StateChanged += OnAuthChangedForTelemetry;

        // Recovery acts only on the server-initiated "io server disconnect" reason. Any other
        // reason is left to the client's own reconnect.
        _presence.Disconnected += async reason =>
        {
            if (reason != "io server disconnect") return;                   // ambient error wobbles reconnect on their own
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Example: a kick at t=100,000 ms sets the marker; a second kick at t=130,000 ms is
            // 30,000 ms later, under the 60,000 limit, so it only logs and returns.
            if (now - _lastPresenceRecoverMs < 60_000)                      // kick loop guard
            {
                Trace.WriteLine("[friends-presence] kicked again within 60s - backing off");
                return;
            }
            // The marker is set before the outcome is known, so a failed refresh or reconnect
            // still starts the 60 s back-off.
            _lastPresenceRecoverMs = now;

            // Stale-token kick: refresh is the fix. Fresh-worker kick: reconnect with what we have.
            if (_auth.IsAccessTokenNearExpiry(300_000))
            {
                Trace.WriteLine("[friends-presence] kicked + token near expiry - refreshing");
                if (await _auth.RefreshAsync()) return;                     // StateChanged → fresh socket
            }
            else
            {
                Trace.WriteLine("[friends-presence] kicked but token still fresh - reconnecting once");
            }

            try { await _presence.StartAsync(_auth.AccessToken); }
            catch (Exception ex) { Trace.WriteLine($"[friends-presence] reconnect failed: {ex.Message}"); }
        };
    }

    /// <summary>
    /// async void event handler. Every failure after parsing is caught and becomes an error
    /// response, so no exception escapes to WebView2.
    /// </summary>
    private async void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages whose source is off the expected scheme and host are dropped without a reply.
        if (!IsOurOrigin(e.Source)) {
            Trace.WriteLine($"[HostBridge] dropping message from foreign origin: {e.Source}");
            return;
        }

        var raw = e.WebMessageAsJson;
        Trace.WriteLine($"[HostBridge] <- ({raw.Length} bytes)");
        RpcRequest? req;
        // A body that fails to parse, or parses to null, gets no response, because there is no Id
        // to reply to. The page's pending call for it is never settled.
        try { req = JsonSerializer.Deserialize<RpcRequest>(raw, JsonOpts); }
        catch (Exception ex) { Trace.WriteLine($"[HostBridge] deserialize failed: {ex.Message}"); return; }
        if (req is null) { Trace.WriteLine("[HostBridge] request null after deserialize"); return; }

        // The trace starts before Dispatch so that, on failure, the endpoint and latency it
        // recorded go into the error telemetry.
        var callTrace = Services.ApiMetrics.BeginTrace();
        try
        {
            var result = await Dispatch(req);
            Respond(new RpcResponse { Id = req.Id, Result = result });
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[HostBridge] dispatch {req.Method} failed: {ex}");
            // The exception message goes back to the page as the error text. Methods in
            // BenignBridgeErrors are still answered with the error but are kept out of error
            // telemetry.
            Respond(new RpcResponse { Id = req.Id, Error = ex.Message });
            if (!BenignBridgeErrors.Contains(req.Method))
            {
                Services.AppTelemetry.Error(req.Method, $"{ex.GetType().Name}: {ex.Message}", callTrace.Endpoint, callTrace.LatencyMs);
            }
        }
    }

    /// <summary>
    /// Main-frame navigations may stay only on the expected scheme and host. Anything else is
    /// cancelled here and not opened elsewhere.
    /// </summary>
    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (IsOurOrigin(e.Uri)) return;
        Trace.WriteLine($"[HostBridge] cancelling off-origin nav: {e.Uri}");
        e.Cancel = true;
    }

    /// <summary>
    /// Marking the request handled stops WebView2 from opening its own window. The target URL is
    /// then handled like a cancelled frame navigation.
    /// </summary>
    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // No popups at all; off-site links still go to the system browser.
        e.Handled = true;
        _window.HandleSiteFrameNavigation(e.Uri);
    }

    // Scheme allowlist so mailto: / https: page links open, but file:/javascript:/etc. dont.
    private static bool TryOpenExternal(string? url)
    {
        // Null, blank or relative URLs return false. Only parseable absolute URLs reach the scheme
        // check.
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u))
        {
            Trace.WriteLine($"[openExternal] rejected unparseable URL: {url}");
            return false;
        }
        var scheme = u.Scheme.ToLowerInvariant();
        if (scheme is not ("http" or "https" or "steam" or "mailto"))
        {
            Trace.WriteLine($"[openExternal] rejected scheme '{scheme}': {url}");
            return false;
        }
        // The shell opens the URL with the system handler for its scheme. If Process.Start throws,
        // the exception reaches the caller and no click telemetry is recorded.
        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        WelteVia.Services.BehaviourTelemetry.LinkClicked(url, "launcher");
        return true;
    }

    // Highlights in the existing window instead of launching another copy.
    private static void OpenAndSelect(string path)
    {
        try
        {
            // A zero PIDL means the path could not be resolved, and control skips to the fallback.
            var pidl = ILCreateFromPath(path);
            if (pidl != nint.Zero)
            {
                // cidl 0 with a full item PIDL selects that item in its parent folder. The return
                // runs whatever HRESULT the call gives, so the fallback runs only when the PIDL is
                // zero or an exception is thrown. The finally block frees the PIDL in both cases.
                try { SHOpenFolderAndSelectItems(pidl, 0, nint.Zero, 0); return; }
                finally { ILFree(pidl); }
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[mods] select-in-explorer failed: {ex.Message}");
        }
        try { Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true }); }
        catch { /* best-effort */ }
    }

    private bool IsOurOrigin(string? url)
    {
        if (string.IsNullOrEmpty(url)) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        return string.Equals(u.Scheme, _expectedOriginScheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(u.Host,   _expectedOriginHost,   StringComparison.OrdinalIgnoreCase);
    }

    // Prefix-matched on origin + "/" so look-alike hosts never qualify.
    private static bool IsSiteOrigin(string url) =>
        url.StartsWith(SiteConfig.Origin + "/", StringComparison.OrdinalIgnoreCase)
        || string.Equals(url, SiteConfig.Origin, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null in gives null out. The lower-case anonymous member names become the JSON property names
    /// the page reads.
    /// </summary>
    private static object? ToInfoDto(ServerInfo? i) => i is null ? null : new
    {
        name = i.Name,
        ip = i.Ip,
        port = i.Port,
        tcpPort = i.TcpPort,
        httpPort = i.HttpPort,
        clients = i.Clients,
        maxClients = i.MaxClients,
        track = i.Track,
        cars = i.Cars,
        timeOfDay = i.TimeOfDay,
        session = i.Session,
        sessionTypes = i.SessionTypes,
        durations = i.Durations,
        timeLeft = i.TimeLeft,
        country = i.Country,
        password = i.Password,
        pickup = i.Pickup,
        timed = i.Timed,
        pit = i.Pit,
        inverted = i.Inverted,
        poweredBy = i.PoweredBy,
    };

    /// <summary>
    /// cars is a lazy Select projection, so it is evaluated when the response is serialized, not
    /// when this method returns.
    /// </summary>
    private static object? ToDetailsDto(ServerDetails? d) => d is null ? null : new
    {
        cars = d.Cars.Select(c => new
        {
            model = c.Model,
            skin = c.Skin,
            driverName = c.DriverName,
            driverTeam = c.DriverTeam,
            isConnected = c.IsConnected,
            isRequestedGuid = c.IsRequestedGuid,
            isEntryList = c.IsEntryList,
            tier = c.Tier,
        }),
        features = d.Features,
        name = d.Name,
        track = d.Track,
        maxClients = d.MaxClients,
        currentSessionIndex = d.CurrentSessionIndex,
        sessionTypes = d.SessionTypes,
        durations = d.Durations,
        password = d.Password,
        timed = d.Timed,
        pit = d.Pit,
        inverted = d.Inverted,
        until = d.Until,
    };

    /// <summary>
    /// Maps each prerequisite to a found/path/detail triple and passes AllSatisfied through
    /// unchanged.
    /// </summary>
    private static object ToPrereqsDto(PrereqsService.Result r) => new
    {
        steam = ToItemDto(r.Steam),
        assettoCorsa = ToItemDto(r.AssettoCorsa),
        contentManager = ToItemDto(r.ContentManager),
        csp = ToItemDto(r.Csp),
        directX = ToItemDto(r.DirectX),
        vc2010 = ToItemDto(r.Vc2010),
        vc2012 = ToItemDto(r.Vc2012),
        vc2013 = ToItemDto(r.Vc2013),
        allSatisfied = r.AllSatisfied,
    };

    private static object ToItemDto(PrereqsService.ItemStatus s) => new
    {
        found = s.Found,
        path = s.Path,
        detail = s.Detail,
    };

    /// <summary>
    /// A point-in-time snapshot: each value is read from its helper when this method is called, so
    /// later changes need another call.
    /// </summary>
    private static object Bootstrap() => new
    {
        steamId64 = SteamHelper.GetCurrentSteamId64(),
        personaName = SteamHelper.GetPersonaName(),
        acPath = AcPaths.FindAcInstallPath(),
        docsPath = AcPaths.GetDocumentsAcFolder(),
        steamworksInitialized = SteamBootstrap.Initialized,
        steamworksError = SteamBootstrap.InitError,
        entrylistAvailable = EntrylistServerPassword.Available,
    };

    /// <summary>
    /// Shows at most one desktop toast per version, and only when notifications and update
    /// notifications are both enabled and the window is not in front.
    /// </summary>
    private void MaybeNotifyUpdate(string version)
    {
        if (string.IsNullOrWhiteSpace(version)) return;
        if (!LauncherSettings.GetNotificationsEnabled() || !LauncherSettings.GetNotifyUpdates()) return;
        // The comparison ignores case, so versions differing only in letter case count as already
        // notified.
        if (string.Equals(_lastNotifiedUpdateVersion, version, StringComparison.OrdinalIgnoreCase)) return;  // once per version per session
        // The foreground check runs on the UI thread through Invoke. Because the version is
        // recorded only after this check, an update seen while the window was in front can still
        // toast later.
        if (_window.Dispatcher.Invoke(_window.IsForeground)) return;  // already looking at it
        _lastNotifiedUpdateVersion = version;
        NotificationService.Show(
            "update",
            "Update available",
            $"Update v{version} is available.");
    }

    private static string AssemblyVersion()
    {
        var v = typeof(HostBridge).Assembly.GetName().Version;
        return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
    }

    /// <summary>
    /// Checks the tracked PID first, under the lock. If that process has exited or no longer
    /// exists, the tracker is cleared and the check falls back to any process named acs.
    /// </summary>
    public bool IsGameRunning()
    {
        lock (_gameStateLock)
        {
            if (_runningGamePid is { } trackedPid)
            {
                try
                {
                    // GetProcessById throws ArgumentException when no process has that ID, which
                    // the catch turns into clearing the tracker.
                    using var proc = Process.GetProcessById(trackedPid);
                    if (!proc.HasExited) return true;
                }
                catch (ArgumentException)
                {
                    // PID already gone — fall through to clear tracker.
                }
                // Reached when the tracked process has exited or vanished. Any of its other
                // outcomes returned true above.
                _runningGamePid = null;
            }
        }

        try
        {
            // The name search runs outside the lock, so a copy started outside the launcher also
            // counts as running. Any enumeration failure reports false.
            return Process.GetProcessesByName("acs").Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Kills every process named acs and returns how many Kill calls succeeded. It then clears the
    /// tracked PID, the session and the race launch ID whatever the count.
    /// </summary>
    private object KillRunningGame()
    {
        var killed = 0;
        // A user kill is not a crash; tell the crash watcher before the process goes.
        CrashWatcher.MarkUserKill();
        try
        {
            foreach (var proc in Process.GetProcessesByName("acs"))
            {
                try
                {
                    proc.Kill();
                    // Brief wait so the OS actually drains the terminated PID before we report.
                    proc.WaitForExit(3000);
                    killed++;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[game] kill failed: {ex.Message}");
                }
                finally
                {
                    // Each Process handle from GetProcessesByName is disposed whether or not its
                    // kill succeeded.
                    proc.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[game] kill enumerate failed: {ex.Message}");
        }

        lock (_gameStateLock)
        {
            _runningGamePid = null;
            _gameSession = null;
        }
        RaceIniWriter.ClearLaunchId();

        return new { killed };
    }

    /// <summary>
    /// Launch order matters: reject if the game is running, build the join request, check
    /// OneDriveService, write the race ini, apply input, graphics and HUD settings unless the user
    /// manages their own, check CSP, start the process, record state, then hand off to monitoring
    /// and the crash watcher.
    /// </summary>
    private object LaunchGame(JsonElement p)
    {
        if (IsGameRunning())
            throw new InvalidOperationException("Assetto Corsa is already running. Close it before joining a new server.");
        List<string>? featuresList = null;
        // Only non-empty string entries are kept. A missing or non-array features value leaves the
        // list null rather than empty.
        if (p.TryGetProperty("features", out var featuresArr) && featuresArr.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            featuresList = new List<string>(featuresArr.GetArrayLength());
            foreach (var el in featuresArr.EnumerateArray())
            {
                var s = el.GetString();
                if (!string.IsNullOrEmpty(s)) featuresList.Add(s);
            }
        }
        // One GUID ties the race ini, the session, the monitor and all telemetry events of this
        // launch together.
        var launchId = Guid.NewGuid().ToString();

        // GetProperty throws for a missing required key such as serverIp or carModel. OnMessage
        // turns that into an error response, and nothing has been written to disk at that point.
        var request = new JoinRequest(
            ServerIp: p.GetProperty("serverIp").GetString()!,
            ServerTcpPort: p.GetProperty("serverTcpPort").GetInt32(),
            ServerHttpPort: p.GetProperty("serverHttpPort").GetInt32(),
            CarModel: p.GetProperty("carModel").GetString()!,
            Skin: p.TryGetProperty("skin", out var sk) ? sk.GetString() ?? "" : "",
            Track: p.GetProperty("track").GetString()!,
            TrackLayout: p.TryGetProperty("trackLayout", out var tl) ? tl.GetString() ?? "" : "",
            SteamId64: SteamHelper.GetCurrentSteamId64() ?? p.GetProperty("steamId").GetString()!,
            DriverName: p.GetProperty("driverName").GetString()!,
            Password: p.TryGetProperty("useEntrylistPassword", out var useEl)
                             && useEl.ValueKind == JsonValueKind.True
                             && EntrylistServerPassword.Available
                ? EntrylistServerPassword.Value
                : (p.TryGetProperty("password", out var pw) ? pw.GetString() : null),
            ServerName: p.TryGetProperty("serverName", out var sn) ? sn.GetString() : null,
            Features: featuresList,
            LaunchId: launchId);

        // Bail early when OneDrive would block the config writes.
        var oneDriveBlocker = OneDriveService.PrepareForLaunch();
        if (oneDriveBlocker != null)
            throw new InvalidOperationException(oneDriveBlocker);

        string raceIniPath;
        try
        {
            raceIniPath = RaceIniWriter.Write(request);
        }
        catch (Exception ex) when (OneDriveService.ExplainError(ex) is { } oneDriveBlock)
        {
            throw new InvalidOperationException(oneDriveBlock, ex);
        }

        Services.DiscordPresence.SetDriving(
            request.ServerName ?? "Assetto Corsa server",
            request.CarModel,
            string.IsNullOrEmpty(request.TrackLayout)
                ? request.Track
                : request.Track + "/" + request.TrackLayout);

        // With manageOwn set, the control-method, mesh-optimization and HUD writes below are all
        // skipped.
        var manageOwn = LauncherSettings.GetManageOwnSettings();

        if (!manageOwn && p.TryGetProperty("controlMethod", out var cm) && cm.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            // Unrecognized strings map to null, which leaves the current input method untouched.
            var inputMethod = cm.GetString() switch
            {
                "wheel" => ControlsIniWriter.InputMethod.Wheel,
                "controller" => ControlsIniWriter.InputMethod.Controller,
                "keyboard" => ControlsIniWriter.InputMethod.Keyboard,
                _ => (ControlsIniWriter.InputMethod?)null,
            };
            if (inputMethod.HasValue)
                ControlsIniWriter.SetInputMethod(inputMethod.Value);
        }

        if (!manageOwn)
        {
            // Failures here and in the HUD tweaks are logged only, so a settings write never
            // blocks the launch.
            try { GraphicsPresetWriter.ForceDisableMeshOptimization(); }
            catch (Exception ex) { Trace.WriteLine($"[graphics] mesh toggle failed: {ex.Message}"); }
        }

        var acPath = AcPaths.FindAcInstallPath();
        if (string.IsNullOrEmpty(acPath))
            throw new InvalidOperationException("Assetto Corsa install path not found");

        // A non-null blocker message aborts the launch before the process is started.
        var cspBlocker = CspHealth.LaunchBlocker(acPath);
        if (cspBlocker is not null)
            throw new InvalidOperationException(cspBlocker);

        if (!manageOwn)
        {
            try { HudTweaksWriter.ApplyAll(acPath); }
            catch (Exception ex) { Trace.WriteLine($"[hud-tweaks] apply failed: {ex.Message}"); }
        }

        var session = new GameSession(
            LaunchId: launchId,
            SteamId: request.SteamId64,
            Server: new LaunchedServer(
                Name:   request.ServerName,
                Ip:     request.ServerIp,
                Port:   request.ServerTcpPort,
                Region: p.TryGetProperty("region", out var rg) && rg.GetString() is { Length: > 0 } region ? region : null),
            Car: request.CarModel,
            Track: request.Track,
            TrackLayout: string.IsNullOrEmpty(request.TrackLayout) ? null : request.TrackLayout,
            CspVersion: CspVersions.ReadInstalledVersion(acPath).Version);
        // Parsed before the process starts, so the background telemetry task works from an already
        // validated snapshot.
        var launchContext = LaunchContext.From(p);
        var startTimeUtc = DateTime.UtcNow;
        var proc = GameLauncher.LaunchDirect(acPath);

        // The PID and session are stored before any notification goes out, so IsGameRunning and
        // the heartbeat already see the new race.
        lock (_gameStateLock)
        {
            _runningGamePid = proc.Id;
            _gameSession = session;
        }

        EmitGameStart(proc.Id);
        EmitSessionSettings(acPath, session);
        // Launch telemetry, friend-join telemetry and the mod inventory run off the calling thread
        // so the response isn't delayed.
        _ = Task.Run(() =>
        {
            EmitGameLaunch(session, launchContext);
            if (launchContext.PickedVia == "friend")
                WelteVia.Services.BehaviourTelemetry.JoinedFriend();
            Services.ModInventory.ReportIfChanged();
        });

        var monitor = GameMonitor.Start(proc, launchId, startTimeUtc);

        try
        {
            // The window is hidden through its dispatcher, and a failure there is logged without
            // affecting the launch.
            _window.Dispatcher.Invoke(() =>
            {
                _window.HideToTray(false);                  // auto-hides the launcher so the user can focus on the game; tray icon stays
            });
        }
        catch (Exception ex) { Trace.WriteLine($"[tray] hide failed: {ex.Message}"); }

        // The watcher runs in the background. Its report callback stops the monitor and emits the
        // exit, with a fresh crash report path looked up only when the kind is "crash".
        _ = Task.Run(() => CrashWatcher.WatchAsync(proc, startTimeUtc,
            report =>
            {
                monitor.Stop();
                EmitGameExit(
                    report,
                    session,
                    report.Kind == "crash" ? CrashReportUploader.FindFreshReport(startTimeUtc) : null);
            },
            onIdle: () => Services.DiscordPresence.SetIdle()));

        // raceIniPath is the path returned by RaceIniWriter.Write. method is always "direct" here.
        return new
        {
            pid = proc.Id,
            raceIniPath,
            method = "direct",
        };
    }

    /// <summary>
    /// Staging can't be cancelled because it receives CancellationToken.None. Progress goes to the
    /// splash window, and the apply step runs on the UI thread.
    /// </summary>
    private async Task RunUpdateAsync(string targetPath)
    {
        // BeginUpdateUi runs on the UI thread and returns its splash window, which the progress
        // callbacks then update directly.
        SplashWindow splash = _window.Dispatcher.Invoke(() => _window.BeginUpdateUi("Downloading update…"));
        try
        {
            var staged = await UpdateService.StageAsync(
                targetPath,
                AssemblyVersion(),
                CancellationToken.None,
                p => splash.SetProgress(p));
            splash.SetStatus("Installing update…");
            // A null progress value is passed once staging is done, before the install status is
            // shown.
            splash.SetProgress(null);
            Services.UpdateTelemetry.Applying(_latestUpdateVersion);
            // ApplyAndExit receives the stage ID from StageAsync, so it must come after a
            // successful stage.
            _window.Dispatcher.Invoke(() => UpdateService.ApplyAndExit(staged.StageId));
        }
        catch (Exception ex)
        {
            Services.UpdateTelemetry.Failed(_latestUpdateVersion, ex);
            _window.Dispatcher.Invoke(() => _window.EndUpdateUi());
            // The update UI is closed first. The rethrow then lets the caller report the failure.
            throw;
        }
    }

    // Repeatable-key filters from the fleet UI -> querystring, allowlisted so values never enter the API path.
    private static string FleetQuery(JsonElement p)
    {
        // Only map, region, traffic and search are read, and every value is escaped. For example,
        // map ["a b"] and search "x" give "?map=a%20b&search=x", and no matching input gives an
        // empty string.
        var parts = new List<string>();
        foreach (var key in new[] { "map", "region", "traffic" })
            if (p.TryGetProperty(key, out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var v in arr.EnumerateArray())
                    if (v.ValueKind == JsonValueKind.String)
                        parts.Add(key + "=" + Uri.EscapeDataString(v.GetString()!));
        if (p.TryGetProperty("search", out var s) && s.ValueKind == JsonValueKind.String && s.GetString() is { Length: > 0 } q)
            parts.Add("search=" + Uri.EscapeDataString(q));
        return parts.Count > 0 ? "?" + string.Join("&", parts) : "";
    }

    /// <summary>
    /// Input is trimmed and upper-cased first, so " eu " and "oce" resolve. Any unlisted region
    /// gives null and no ping is made.
    /// </summary>
    private static string? RegionPingUrl(string region) => region.Trim().ToUpperInvariant() switch
    {
        "US" or "USA" => "https://us.ping.racing-portal.example/ping",
        "EU"          => "https://eu.ping.racing-portal.example/ping",
        "AU" or "OCE" or "AUS" => "https://au.ping.racing-portal.example/ping",
        "ASIA"        => "https://asia.ping.racing-portal.example/ping",
        _             => null,
    };

    /// <summary>
    /// One client shared by all region pings. Its 4 s timeout means a slow host yields null rather
    /// than blocking.
    /// </summary>
    private static readonly HttpClient _pingHttp = new() { Timeout = TimeSpan.FromSeconds(4) };

    /// <summary>
    /// Times a HEAD request up to the arrival of response headers and returns the milliseconds as a
    /// double. An unknown region, timeout or any other failure returns null, and the response
    /// status is not checked.
    /// </summary>
    private static async Task<object?> MeasureRegionLatencyAsync(string region)
    {
        var url = RegionPingUrl(region);
        if (url is null) return null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Head, url);
            var sw = Stopwatch.StartNew();
            using (await _pingHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead))
            {
                sw.Stop();
                return (double)sw.ElapsedMilliseconds;
            }
        }
        catch { return null; }
    }

    /// <summary>
    /// Only a kind of "track", in any letter case, selects Track. A missing kind or any other
    /// string falls back to Car.
    /// </summary>
    private static InstallActions.ContentKind ParseContentKind(JsonElement p)
        => p.TryGetProperty("kind", out var k)
           && string.Equals(k.GetString(), "track", StringComparison.OrdinalIgnoreCase)
            ? InstallActions.ContentKind.Track
            : InstallActions.ContentKind.Car;
    /// <summary>
    /// Builds the session_settings event from the video config, CSP module files and weather and
    /// post-processing selectors. Any exception while collecting drops the whole event, and the
    /// launch is not affected.
    /// </summary>
    private void EmitSessionSettings(string acRoot, GameSession session)
    {
        // Local parser that turns a missing or non-numeric key into null instead of 0.
        int? Int(string section, string key)
            => int.TryParse(ReadVideoKey(section, key), out var v) ? v : null;

        try
        {
            var csp = session.CspVersion;
            var (weatherFx, weatherFxSource) = GameContentSelectors.GetWeatherFx();
            var mode = ReadVideoKey("CAMERA", "MODE");

            AppTelemetry.Emit("session_settings", 3, new
            {
                launchId    = session.LaunchId,
                steamId     = session.SteamId,
                server      = session.Server.ForTelemetry(),
                car         = session.Car,
                track       = session.Track,
                trackLayout = session.TrackLayout,
                cspVersion  = csp,
                weatherFx,
                weatherFxSource,
                ppFilter    = GameContentSelectors.GetPpFilter(),

                resolution  = VideoKey("WIDTH") is { } w && VideoKey("HEIGHT") is { } h ? $"{w}x{h}" : null,
                aasamples   = VideoKey("AASAMPLES"),
                fullscreen  = VideoKey("FULLSCREEN") == "1",

                vrMode      = mode,
                vrOverride  = mode == "OCULUS" || mode == "OPENVR",

                vsync       = VideoKey("VSYNC") == "1",
                fpsCapMs    = double.TryParse(VideoKey("FPS_CAP_MS"),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var capMs) && capMs > 0
                    ? (int?)Math.Round(1000 / capMs) : null,
                refreshRate = Int("VIDEO", "REFRESH"),

                shadowMapSize    = Int("VIDEO", "SHADOW_MAP_SIZE"),
                anisotropic      = Int("VIDEO", "ANISOTROPIC"),
                cubemapSize      = Int("CUBEMAP", "SIZE"),
                cubemapFaces     = Int("CUBEMAP", "FACES_PER_FRAME"),
                mirrorSize       = Int("MIRROR", "SIZE"),
                worldDetail      = Int("ASSETTOCORSA", "WORLD_DETAIL"),
                smoke            = Int("EFFECTS", "SMOKE"),
                fxaa             = ReadVideoKey("EFFECTS", "FXAA") == "1",

                cspModules = new
                {
                    extraFx      = CspModuleEnabled(acRoot, "extra_fx"),
                    weatherFx    = CspModuleEnabled(acRoot, "weather_fx"),
                    rainFx       = CspModuleEnabled(acRoot, "rain_fx"),
                    grassFx      = CspModuleEnabled(acRoot, "grass_fx"),
                    particlesFx  = CspModuleEnabled(acRoot, "particles_fx"),
                    smartMirror  = CspModuleEnabled(acRoot, "smart_mirror"),
                },
            });
        }
        catch (Exception ex) { Trace.WriteLine($"[telemetry] session_settings collect failed: {ex.Message}"); }
    }

    // Per-user config wins over the install-level one.
    private static bool? CspModuleEnabled(string acRoot, string module)
    {
        var user = Path.Combine(AcPaths.GetDocumentsAcFolder(), "cfg", "extension", $"{module}.ini");
        var install = Path.Combine(acRoot, "extension", "config", $"{module}.ini");
        var raw = IniPatcher.GetKey(user, "BASIC", "ENABLED") ?? IniPatcher.GetKey(install, "BASIC", "ENABLED");
        var val = raw?.Split(';')[0].Trim();
        return val switch { "1" => true, "0" => false, _ => null };
    }

    /// <summary>
    /// Returns null when no video config path resolves, and otherwise whatever IniPatcher reads for
    /// that section and key.
    /// </summary>
    private static string? ReadVideoKey(string section, string key)
    {
        var cfg = IniPatcher.ResolveCfgPath("video");
        return cfg == null ? null : IniPatcher.GetKey(cfg, section, key);
    }
    /// <summary>
    /// The window callback is called only if the page has defined it. The script runs through the
    /// dispatcher because ExecuteScriptAsync must be called on the UI thread.
    /// </summary>
    private void EmitGameStart(int pid)
    {
        var payload = JsonSerializer.Serialize(new { pid }, JsonOpts);
        var script = $"window.__evnoviaGameStart && window.__evnoviaGameStart({payload})";
        _window.Dispatcher.InvokeAsync(() => _webView.ExecuteScriptAsync(script));
    }

    /// <summary>
    /// Called from the crash-watcher callback. It clears the game state and launch ID, notifies the
    /// page, restores the window and then emits the game_exit telemetry.
    /// </summary>
    private void EmitGameExit(CrashWatcher.CrashReport report, GameSession session, string? crashReportPath)
    {
        Volatile.Write(ref _lastCrashReportPath, crashReportPath);
        lock (_gameStateLock)
        {
            _runningGamePid = null;
            _gameSession = null;
        }
        RaceIniWriter.ClearLaunchId();

        // Duration is truncated, so 125.9 s is sent as 125. The analysis object is sent for any
        // exit kind that has one.
        var payload = JsonSerializer.Serialize(new
        {
            kind = report.Kind,
            durationSeconds = (int)report.Duration.TotalSeconds,
            server = session.Server,
            reportAvailable = crashReportPath != null,
            analysis = report.Analysis == null
                ? null
                : new { category = report.Analysis.Category, summary = report.Analysis.Summary, detail = report.Analysis.Detail },
        }, JsonOpts);
        var script = $"window.__evnoviaGameExit && window.__evnoviaGameExit({payload})";
        _window.Dispatcher.InvokeAsync(() =>
        {
            // Bring the launcher back if it was hidden at launch.
            _window.RestoreFromTray();
            _webView.ExecuteScriptAsync(script);
        });

        var isCrash = report.Kind == "crash";
        var f = report.LogFacts;
        // Unlike the page payload, category and summary are sent only for crashes. The log-fact
        // fields are null whenever LogFacts is null.
        AppTelemetry.Emit("game_exit", 3, new
        {
            launchId       = session.LaunchId,
            steamId        = session.SteamId,
            server         = session.Server.ForTelemetry(),
            car            = session.Car,
            track          = session.Track,
            trackLayout    = session.TrackLayout,
            cspVersion     = session.CspVersion,
            kind           = report.Kind,
            exitReason     = report.ExitReason,
            durationSeconds = (int)report.Duration.TotalSeconds,
            exitCode       = report.ExitCode,
            category       = isCrash ? report.Analysis?.Category : null,
            summary        = isCrash ? report.Analysis?.Summary : null,

            // Why a race ended -- the half a crash report alone hides.
            reachedServer  = f?.ReachedServer,
            rejectReason   = f?.RejectReason,
            checksumFile   = f?.ChecksumFile,
            errorLines     = f?.ErrorLines,
            crashSignature = f?.CrashSignature,
            machine        = Services.MachineSignal.Compact(),

            // AC.log health.
            log            = f == null ? null : new { warnings = f.WarningCounts, sizeKB = f.LogSizeKB },
        });
    }

    // Everything a launch looked like before anything could fail.
    private void EmitGameLaunch(GameSession session, LaunchContext ctx)
    {
        // A failure while collecting is logged, and the launch is unaffected because this runs on
        // a background task.
        try
        {
            AppTelemetry.Emit("game_launch", 1, new
            {
                launchId    = session.LaunchId,
                server      = new { name = session.Server.Name, ip = session.Server.Ip, tcpPort = session.Server.Port, type = ctx.ServerType, region = session.Server.Region },
                car         = session.Car,
                track       = session.Track,
                tier        = ctx.CarTier is > 0 ? "vip" : ctx.CarTier != null ? "free" : null,
                carTier     = ctx.CarTier,
                seatsFree   = ctx.SeatsFree,
                seatsTotal  = ctx.SeatsTotal,
                pickedVia   = ctx.PickedVia,
                cspVersion  = session.CspVersion,
                machine     = Services.MachineSignal.Compact(),
                environment = Services.MachineSignal.LaunchEnvironment(),
            });
        }
        catch (Exception ex) { Trace.WriteLine($"[telemetry] game_launch collect failed: {ex.Message}"); }
    }

    // Telemetry context sent by the page; every field is re-validated.
    private sealed record LaunchContext(string? ServerType, string? PickedVia, int? CarTier, int? SeatsFree, int? SeatsTotal)
    {
        /// <summary>
        /// With no telemetry object, every field is null. Strings must match UiSlugRx, and integers
        /// are clamped to 0 through 9999. For example, 12000 becomes 9999, -3 becomes 0, and 2.5
        /// fails TryGetInt32 and becomes null.
        /// </summary>
        public static LaunchContext From(JsonElement p)
        {
            if (!p.TryGetProperty("telemetry", out var t) || t.ValueKind != JsonValueKind.Object) return new(null, null, null, null, null);
            static string? Str(string prop, ref JsonElement t)
                => t.TryGetProperty(prop, out var el) && el.ValueKind == JsonValueKind.String
                   && el.GetString() is { } s && UiSlugRx.IsMatch(s) ? s : null;
            static int? Num(string prop, ref JsonElement t)
                => t.TryGetProperty(prop, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var n)
                    ? Math.Clamp(n, 0, 9999) : null;
            return new(Str("serverType", ref t), Str("pickedVia", ref t), Num("carTier", ref t), Num("seatsFree", ref t), Num("seatsTotal", ref t));
        }
    }

    /// <summary>
    /// ForTelemetry gives the same name/ip/tcpPort/region shape as the server object in
    /// game_launch.
    /// </summary>
    private sealed record LaunchedServer(string? Name, string Ip, int Port, string? Region)
    {
        public string Address => $"{Ip}:{Port}";
        public object ForTelemetry() => new { name = Name, ip = Ip, tcpPort = Port, region = Region };
    }

    /// <summary>
    /// Immutable per-launch record. It is stored under _gameStateLock and passed whole to the exit
    /// and settings events.
    /// </summary>
    private sealed record GameSession(string LaunchId, string SteamId, LaunchedServer Server, string? Car, string? Track, string? TrackLayout, string? CspVersion);

    /// <summary>
    /// The page sends id, method and params in camelCase. A missing params leaves Params as a
    /// default JsonElement whose ValueKind is Undefined.
    /// </summary>
    private sealed class RpcRequest
    {
        public string Id { get; set; } = "";
        public string Method { get; set; } = "";
        public JsonElement Params { get; set; }
    }

    /// <summary>
    /// With JsonOpts, a null Result or Error is left out, so a successful call with a null result
    /// sends only the id.
    /// </summary>
    private sealed class RpcResponse
    {
        public string Id { get; set; } = "";
        public object? Result { get; set; }
        public string? Error { get; set; }
    }

    public Task<bool> RestoreSessionAsync() => _auth.TryRestoreAsync();
    private string? GetAccessToken() => _auth.AccessToken;
    private Task<bool> RefreshSessionAsync() => _auth.RefreshAsync();

    /// <summary>
    /// Reconnect failures are logged and swallowed so callers never see them.
    /// </summary>
    private async Task ReconnectPresenceAsync()
    {
        try { await _presence.ReconnectAsync(); }
        catch (Exception ex) { Trace.WriteLine($"[friends-presence] reconnect failed: {ex.Message}"); }
    }

    /// <summary>
    /// Any unlisted status is reported as "idle". A null profile is sent as a null profile.
    /// </summary>
    private static object ToAuthStateDto(AuthService.State s) => new
    {
        status = s.Status switch
        {
            AuthService.Status.Idle => "idle",
            AuthService.Status.AwaitingBrowser => "awaiting-browser",
            AuthService.Status.SignedIn => "signed-in",
            AuthService.Status.Error => "error",
            _ => "idle",
        },
        userId = s.UserId,
        tier = s.Tier,
        profile = s.Profile == null ? null : new
        {
            name = s.Profile.Name,
            avatar = s.Profile.Avatar,
            banner = s.Profile.Banner,
            primaryColor = s.Profile.PrimaryColor,
            secondaryColor = s.Profile.SecondaryColor,
            country = s.Profile.Country,
            countryCode = s.Profile.CountryCode,
            linkedSteamId = s.Profile.LinkedSteamId,
            linkedSteamUsername = s.Profile.LinkedSteamUsername,
            roles = s.Profile.Roles,
        },
        error = s.Error,
    };

    private void EmitAuthState(AuthService.State s)
    {
        var payload = JsonSerializer.Serialize(ToAuthStateDto(s), JsonOpts);
        var script = $"window.__evnoviaAuthEvent && window.__evnoviaAuthEvent({payload})";
        _window.Dispatcher.InvokeAsync(() => _webView.ExecuteScriptAsync(script));
    }

    private void EmitAuthLog(string msg)
    {
        // Serializing the message as a JSON string yields a quoted, escaped literal, which
        // console.log receives as its single argument.
        var payload = JsonSerializer.Serialize("[auth-cs] " + msg);
        var script = $"console.log({payload})";
        _window.Dispatcher.InvokeAsync(() => _webView.ExecuteScriptAsync(script));
    }

    private void EmitPresenceLog(string msg)
    {
        var payload = JsonSerializer.Serialize("[friends-presence] " + msg);
        var script = $"console.log({payload})";
        _window.Dispatcher.InvokeAsync(() => _webView.ExecuteScriptAsync(script));
    }

    private void EmitApiLog(string msg)
    {
        var payload = JsonSerializer.Serialize("[api-cs] " + msg);
        var script = $"console.log({payload})";
        _window.Dispatcher.InvokeAsync(() => _webView.ExecuteScriptAsync(script));
    }

    /// <summary>
    /// The raw JSON is parsed first so that invalid payloads are dropped. Clone detaches the root
    /// from the document, which is disposed when the using block ends.
    /// </summary>
    private void EmitPresenceEvent(string kind, string rawJson)
    {
        JsonElement dataEl;
        try
        {
            using var doc = JsonDocument.Parse(rawJson);
            dataEl = doc.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            Trace.WriteLine($"[friends-presence] dropping unparseable {kind} payload: {ex.Message}");
            return;
        }

        var payload = JsonSerializer.Serialize(new { kind, data = dataEl }, JsonOpts);
        var script = $"window.__evnoviaFriendsPresence && window.__evnoviaFriendsPresence({payload})";
        _window.Dispatcher.InvokeAsync(() => _webView.ExecuteScriptAsync(script));
    }

    /// <summary>
    /// On sign-in, the token is read before Task.Run so the start uses the token that came with
    /// this state. Idle and Error stop the socket, and AwaitingBrowser changes nothing.
    /// </summary>
    private void OnAuthChangedForPresence(AuthService.State s)
    {
        if (s.Status == AuthService.Status.SignedIn)
        {
            var token = _auth.AccessToken;
            _ = Task.Run(async () =>
            {
                try { await _presence.StartAsync(token); }
                catch (Exception ex) { Trace.WriteLine($"[friends-presence] start failed: {ex.Message}"); }
            });
            return;
        }

        if (s.Status is AuthService.Status.Idle or AuthService.Status.Error)
        {
            _ = Task.Run(async () =>
            {
                try { await _presence.StopAsync(); }
                catch (Exception ex) { Trace.WriteLine($"[friends-presence] stop failed: {ex.Message}"); }
            });
        }
    }

    // Forwards the raw envelope.
    private void EmitNotificationEvent(string kind, string rawJson)
    {
        JsonElement dataEl;
        try
        {
            // Same parse-and-clone step as presence events; the raw envelope is forwarded under
            // data.
            using var doc = JsonDocument.Parse(rawJson);
            dataEl = doc.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            Trace.WriteLine($"[notif-socket] dropping unparseable {kind} payload: {ex.Message}");
            return;
        }

        var payload = JsonSerializer.Serialize(new { kind, data = dataEl }, JsonOpts);
        var script = $"window.__evnoviaNotifications && window.__evnoviaNotifications({payload})";
        _window.Dispatcher.InvokeAsync(() => _webView.ExecuteScriptAsync(script));
    }

    private void EmitNotifLog(string msg)
    {
        var payload = JsonSerializer.Serialize("[notif-socket] " + msg);
        var script = $"console.log({payload})";
        _window.Dispatcher.InvokeAsync(() => _webView.ExecuteScriptAsync(script));
    }

    /// <summary>
    /// The list is forwarded to the page before parsing. The IDs of request-type notifications are
    /// then passed to SeedSeen. A missing notifications key returns early, and a non-array value
    /// throws inside the try and is logged.
    /// </summary>
    private void OnNotifList(string json)
    {
        EmitNotificationEvent("list", json);
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("notifications", out var arr)) return;
            var unseenRequestIds = new List<string>();
            foreach (var n in arr.EnumerateArray())
            {
                if (OptStr(n, "type") != "request") continue;
                var id = OptStr(n, "id");
                if (!string.IsNullOrEmpty(id)) unseenRequestIds.Add(id);
            }
            _friendToaster?.SeedSeen(unseenRequestIds);
        }
        catch (Exception ex) { Trace.WriteLine($"[notif-socket] list parse failed: {ex.Message}"); }
    }

    /// <summary>
    /// Forwards every new notification. Only a request type with a non-empty id goes on to the
    /// toaster, with the sender name when user.name is a string.
    /// </summary>
    private void OnNotifNew(string json)
    {
        EmitNotificationEvent("new", json);
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("notification", out var n)) return;
            if (OptStr(n, "type") != "request") return;
            var id = OptStr(n, "id");
            if (string.IsNullOrEmpty(id)) return;
            var from = n.TryGetProperty("user", out var user) ? OptStr(user, "name") : null;
            _friendToaster?.OnNewRequest(id, from);
        }
        catch (Exception ex) { Trace.WriteLine($"[notif-socket] new parse failed: {ex.Message}"); }
    }

    /// <summary>
    /// Records login outcomes. Error states are queued, at most ten, until the next move into
    /// SignedIn from any other status, which sends the queued failures and then one success event.
    /// </summary>
    private void TrackLogin(AuthService.State s)
    {
        AuthService.Status previous;
        lock (_pendingLoginFailures)
        {
            previous = _lastAuthStatus;
            _lastAuthStatus = s.Status;

            if (s.Status == AuthService.Status.Error)
            {
                // Failures beyond ten are dropped, and the Error status is still recorded in
                // _lastAuthStatus.
                if (_pendingLoginFailures.Count < 10)
                {
                    _pendingLoginFailures.Add(new
                    {
                        result = "failed",
                        mode = "interactive",
                        failReason = LoginFailReason(s.Error),
                        time = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture),
                        steamId = Services.SteamHelper.GetCurrentSteamId64(),
                    });
                }
                return;
            }
        }

        // Repeated SignedIn states emit nothing, so only the move into SignedIn counts.
        if (s.Status != AuthService.Status.SignedIn || previous == AuthService.Status.SignedIn)
            return;

        List<object> failures;
        lock (_pendingLoginFailures)
        {
            // The queue is copied and cleared under the lock, and the events are emitted after the
            // lock is released.
            failures = new List<object>(_pendingLoginFailures);
            _pendingLoginFailures.Clear();
        }

        foreach (var f in failures)
            Services.AppTelemetry.Emit("login", 1, f);

        // A non-numeric tier is sent as null. Account age is truncated to whole days.
        var tier = int.TryParse(s.Tier, out var n) ? n : (int?)null;
        var accountAgeDays = s.Profile?.AccountCreatedAt is { } created
            ? (int?)(int)(DateTimeOffset.UtcNow - created).TotalDays
            : null;
        Services.AppTelemetry.Emit("login", 1, new
        {
            result = "success",
            mode = previous == AuthService.Status.AwaitingBrowser ? "interactive" : "restored",
            steamId = Services.SteamHelper.GetCurrentSteamId64(),
            linkedSteamId = s.Profile?.LinkedSteamId,
            linked = s.Profile == null ? (bool?)null : s.Profile.LinkedSteamId != null,
            discord = s.Profile == null ? (bool?)null : s.Profile.DiscordId != null,
            tier,
            accountAgeDays,
        });
    }

    // Classified, never raw: transport text stays out of product analytics.
    private static string LoginFailReason(string? error)
    {
        if (error == null) return "unknown";
        if (error.Contains("auth/challenge")) return "challenge_failed";
        if (error.Contains("auth/status")) return "status_poll_failed";
        if (error.Contains("auth/token")) return "token_exchange_failed";
        if (error.Contains("user-details") || error.Contains("get-user-info")) return "profile_failed";
        if (error.Contains("timed out", StringComparison.OrdinalIgnoreCase) ||
            error.Contains("timeout", StringComparison.OrdinalIgnoreCase)) return "timeout";
        return "other";
    }

    /// <summary>
    /// TrackLogin sees every state. The rest runs only on SignedIn, so it runs again after each
    /// sign-in except the readiness snapshot.
    /// </summary>
    private void OnAuthChangedForTelemetry(AuthService.State s)
    {
        TrackLogin(s);
        if (s.Status != AuthService.Status.SignedIn) return;
        AppTelemetry.SendOnce(_auth.AccessToken);
        Services.RunMarker.ReportPrevious();
        Services.UpdateTelemetry.ReportPending();
        _ = Task.Run(Services.ModInventory.ReportIfChanged);

        // The idle predicate reads window visibility on the UI thread; a hidden window counts as
        // idle.
        AppTelemetry.StartHeartbeat(HeartbeatSnapshot, () => _window.Dispatcher.Invoke(() => !_window.IsVisible));

        // Once per process, on the first successful sign-in.
        if (System.Threading.Interlocked.Exchange(ref _readinessSent, 1) == 0)
        {
            _ = Task.Run(() =>
            {
                try { AppTelemetry.Emit("readiness", 1, Services.ReadinessSnapshot.Collect()); }
                catch (Exception ex) { Trace.WriteLine("[telemetry] readiness collect failed: " + ex.Message); }
            });
        }
    }

    // Runs on the telemetry thread — the UI state has to be marshalled over.
    private object HeartbeatSnapshot()
    {
        // A hidden window is "tray". A visible window is "foreground" or "background" depending on
        // IsForeground.
        var foreground = _window.Dispatcher.Invoke(
            () => !_window.IsVisible ? "tray" : _window.IsForeground() ? "foreground" : "background");

        var inRace = IsGameRunning();
        string? launchId = null;
        if (inRace)
        {
            // Read under the lock because the crash-watcher thread can clear the session at the
            // same time.
            lock (_gameStateLock) launchId = _gameSession?.LaunchId;
        }

        return new
        {
            uptimeSeconds = AppTelemetry.UptimeSeconds,
            foreground,
            inRace,
            launchId,
        };
    }

    // Seconds since the previous page view.
    private static long _lastPageViewTicks;
    /// <summary>
    /// TickCount64 counts milliseconds. The first call returns null because the field starts at 0.
    /// For example, prev 10,000 and now 25,500 give 15. The field is static, so the timing spans
    /// all bridges.
    /// </summary>
    private static int? SecondsSinceLastPageView()
    {
        var now  = Environment.TickCount64;                       // no wall-clock steps
        var prev = Interlocked.Exchange(ref _lastPageViewTicks, now);
        return prev == 0 ? null : (int)((now - prev) / 1000);
    }

    // TryGetProperty, never indexer: a missing prop must drop silently, not throw.
    private static void TrackUiEvent(JsonElement p)
    {
        // A property counts only if it is a string that matches UiSlugRx. Otherwise it is null.
        string? Slug(string prop) => p.TryGetProperty(prop, out var el)
            && el.ValueKind == JsonValueKind.String && el.GetString() is { } s && UiSlugRx.IsMatch(s) ? s : null;

        // A break here means a known event failed validation. It falls through to the
        // unknown-event log line, just like an unrecognized event name.
        switch (p.TryGetProperty("event", out var ev) ? ev.GetString() : null)
        {
            case "page_view":
                if (Slug("page") is not { } page) break;
                // The page is recorded before the event is emitted, so a later error_shown can
                // report it through CurrentPage.
                Services.RunMarker.SetPage(page);
                AppTelemetry.Emit("page_view", 1, new Dictionary<string, object?>
                {
                    ["page"]        = page,
                    ["fromPage"]    = Slug("fromPage"),
                    ["secondsOnPrevious"] = SecondsSinceLastPageView(),
                });
                return;
            case "play_button_state":
                if (!(p.TryGetProperty("enabled", out var en)
                      && en.ValueKind is JsonValueKind.True or JsonValueKind.False))
                    break;
                AppTelemetry.Emit("play_button_state", 1, new
                {
                    enabled = en.GetBoolean(),
                    reasons = p.TryGetProperty("reasons", out var r) && r.ValueKind == JsonValueKind.Array
                        ? r.EnumerateArray()
                           .Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : null)
                           .Where(s => s != null && UiSlugRx.IsMatch(s!))
                           .Take(12).ToList()!
                        : new List<string>(),
                    page = Slug("page"),
                });
                return;

            case "install_step":
                if (Slug("step") is not { } step || Slug("result") is not { } result) break;
                // Clone gives the background task its own element, independent of the message's
                // JSON document. It also moves the prerequisite check in EmitInstallStep off this
                // call.
                _ = Task.Run(() => EmitInstallStep(step, result, p.Clone()));
                return;
            case "install_summary":
                if (Slug("result") is not { } summaryResult) break;
                AppTelemetry.Emit("install_summary", 1, new
                {
                    trigger = InstallTrigger(),
                    result = summaryResult,
                    stepFailed = Slug("stepFailed"),
                    totalSeconds = Int(p, "totalSeconds"),
                    attempts = Int(p, "attempts"),
                    installerCompleted = LauncherSettings.GetInstallerCompleted(),
                });
                return;

            case "error_shown":
                if (Slug("code") is not { } code) break;
                AppTelemetry.Emit("error_shown", 1, new
                {
                    code,
                    message = p.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                              && m.GetString() is { Length: > 0 } raw
                        ? TelemetrySanitizer.RedactPaths(raw.Length > 200 ? raw[..200] : raw) : null,
                    surface = Slug("surface"),
                    page    = Services.RunMarker.CurrentPage,
                });
                return;

            case "notification_opened":
                AppTelemetry.Emit("notification_opened", 1, new
                {
                    surface = "panel",
                    unread  = p.TryGetProperty("unread", out var u)
                              && u.ValueKind == JsonValueKind.Number && u.TryGetInt32(out var unread)
                        ? Math.Clamp(unread, 0, 999) : 0,
                });
                return;
        }
        Trace.WriteLine("[telemetry] ignoring unknown UI event");    // never echo renderer bytes
    }

    /// <summary>
    /// Missing or non-integer values give null. Others are clamped, so 2,000,000 becomes 1,000,000.
    /// </summary>
    private static int? Int(JsonElement p, string prop)
        => p.TryGetProperty(prop, out var el)
           && el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var n) ? Math.Clamp(n, 0, 1_000_000) : null;

    /// <summary>
    /// "repair" once the installer has completed, otherwise "setup".
    /// </summary>
    private static string InstallTrigger()
        => LauncherSettings.GetInstallerCompleted() ? "repair" : "setup";

    private static void EmitInstallStep(string step, string result, JsonElement p)
    {
        // Returns non-empty strings cut to max characters, for example a 350-character errorText
        // is sent as its first 300.
        string? Str(string prop, int max)
        {
            if (!p.TryGetProperty(prop, out var el) || el.ValueKind != JsonValueKind.String) return null;
            var s = el.GetString();
            if (s == null || s.Length <= 0) return null;
            return s.Length <= max ? s : s[..max];
        }
        string? Slug(string prop) => Str(prop, 40) is { } s && UiSlugRx.IsMatch(s) ? s : null;

        object? prereq = null;
        // Only the prerequisites step runs the full PrereqsService check and attaches machine
        // details. Other steps send a null prereq.
        if (step == "prerequisites")
        {
            // The full check classifies the AC path: 'steam_library' or 'custom'.
            var prereqs = PrereqsService.Check();
            var acPath  = prereqs.AssettoCorsa.Found ? prereqs.AssettoCorsa.Path : null;
            var setup   = Services.MachineSignal.Setup();
            prereq = new
            {
                isElevated         = Services.MachineSignal.IsElevated,
                steamRunning       = Services.SteamHelper.IsRunning(),
                acFound            = acPath != null,
                acPathKind         = acPath == null ? null
                                     : acPath.Contains(@"\steamapps\common\", StringComparison.OrdinalIgnoreCase)
                                         ? "steam_library" : "custom",
                docsPathType       = setup.DocumentsPathType,
                acFreeGb           = acPath != null ? FreeGb(acPath) : null,
                antivirus          = setup.Antivirus,
            };
        }

        AppTelemetry.Emit("install_step", 1, new
        {
            trigger = InstallTrigger(),       // 'setup' or 'repair', matching install_summary
            step,
            pack    = Slug("pack"),           // empty for the steps that precede the pack choice
            attempt = Int(p, "attempt"),
            result,
            seconds = Int(p, "seconds"),
            errorText = Str("errorText", 300),
            deviceType = Slug("deviceType"),
            prereq,
        });
    }

    /// <summary>
    /// Integer division gives whole gigabytes, rounded down. For example, 53,687,091,200 free bytes
    /// gives 50. An unresolvable drive gives null.
    /// </summary>
    private static long? FreeGb(string path)
    {
        try { return new DriveInfo(Path.GetPathRoot(path)!).AvailableFreeSpace / 1_073_741_824; }
        catch { return null; }
    }

    /// <summary>
    /// Only POSTs count. AbsolutePath excludes the query string and trailing slashes are trimmed,
    /// so "/subscribe/?x=1" still matches.
    /// </summary>
    private static void TrackBillingRequest(string method, string uri)
    {
        if (method != "POST" || !Uri.TryCreate(uri, UriKind.Absolute, out var u)) return;
        var kind = u.AbsolutePath.TrimEnd('/') switch
        {
            "/api/proxy/pricing/functions/subscribe"  => "subscription",
            "/api/proxy/pricing/gift-subscription"    => "gift",
            "/api/proxy/backend/credits/checkout"     => "credits",
            _ => null,
        };
        if (kind != null)
            AppTelemetry.Emit("subscribe_click", 1, new { kind });
    }

    private static string? OptStr(JsonElement e, string prop)
        => e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Mirrors the presence handler for the notification socket. Sign-in also starts the
    /// friend-request startup summary without awaiting it.
    /// </summary>
    private void OnAuthChangedForNotifications(AuthService.State s)
    {
        if (s.Status == AuthService.Status.SignedIn)
        {
            var token = _auth.AccessToken;
            _ = Task.Run(async () =>
            {
                try { await _notifSocket.StartAsync(token); }
                catch (Exception ex) { Trace.WriteLine($"[notif-socket] start failed: {ex.Message}"); }
            });
            _ = ShowFriendRequestStartupSummaryAsync();
            return;
        }

        if (s.Status is AuthService.Status.Idle or AuthService.Status.Error)
        {
            _ = Task.Run(async () =>
            {
                try { await _notifSocket.StopAsync(); }
                catch (Exception ex) { Trace.WriteLine($"[notif-socket] stop failed: {ex.Message}"); }
            });
        }
    }

    /// <summary>
    /// Fetches pending friend requests with the current token and passes the sender names to the
    /// toaster. A nameless sender is listed as "Someone", and any failure is logged.
    /// </summary>
    private async Task ShowFriendRequestStartupSummaryAsync()
    {
        try
        {
            var token = _auth.AccessToken;
            if (string.IsNullOrEmpty(token)) return;
            var doc = await _devApi.PostJsonAsync("/functions/friend-requests", token, null);
            if (!doc.TryGetProperty("data", out var arr) || arr.ValueKind != System.Text.Json.JsonValueKind.Array) return;

            var names = new System.Collections.Generic.List<string>();
            foreach (var item in arr.EnumerateArray())
            {
                var fromName = item.TryGetProperty("from", out var f) ? OptStr(f, "name") : null;
                names.Add(string.IsNullOrWhiteSpace(fromName) ? "Someone" : fromName!);
            }

            _friendToaster?.ShowStartupSummary(names);
        }
        catch (Exception ex) { Trace.WriteLine($"[notif] friend-request summary failed: {ex.Message}"); }
    }

    /// <summary>
    /// Every RPC reply goes through here: serialized with JsonOpts and posted as a web message, not
    /// run as a script.
    /// </summary>
    private void Respond(RpcResponse response)
    {
        var json = JsonSerializer.Serialize(response, JsonOpts);
        Trace.WriteLine($"[HostBridge] -> id={response.Id} ({json.Length} bytes)");
        _webView.PostWebMessageAsJson(json);
    }

    /// <summary>
    /// Percent is 0 when the total is unknown. For example, 25 MB of 100 MB gives 25.0.
    /// </summary>
    private void EmitInstallProgress(InstallActions.InstallProgress p)
    {
        var payload = JsonSerializer.Serialize(new
        {
            id = p.Key,
            stage = p.Stage,
            downloaded = p.BytesDownloaded,
            total = p.TotalBytes,
            percent = p.TotalBytes > 0 ? p.BytesDownloaded * 100.0 / p.TotalBytes : 0,
            speedBytesPerSec = p.SpeedBytesPerSecond,
        }, JsonOpts);
        var script = $"window.__evnoviaInstallProgress && window.__evnoviaInstallProgress({payload})";
        _window.Dispatcher.InvokeAsync(() => _webView.ExecuteScriptAsync(script));
    }

    private void EmitEntrylistProgress(EntryListJob.Progress p)
    {
        var payload = JsonSerializer.Serialize(new
        {
            carId = p.CarId,
            done = p.Done,
            count = p.Count,
            stage = p.Stage,
            downloaded = p.Bytes,
            total = p.Total,
            percent = p.Percent,
            speedBytesPerSec = p.BytesPerSecond,
            savedBytes = p.SavedBytes,
        }, JsonOpts);
        var script = $"window.__evnoviaEntrylistProgress && window.__evnoviaEntrylistProgress({payload})";
        _window.Dispatcher.InvokeAsync(() => _webView.ExecuteScriptAsync(script));
    }

    private void EmitEntrylistBundleProgress(InstallActions.InstallProgress p)
    {
        var payload = JsonSerializer.Serialize(new
        {
            stage = p.Stage,
            downloaded = p.BytesDownloaded,
            total = p.TotalBytes,
            percent = EntryListJob.StageFraction(p.Stage, p.BytesDownloaded, p.TotalBytes) * 100.0,
            speedBytesPerSec = p.SpeedBytesPerSecond,
        }, JsonOpts);
        var script = $"window.__evnoviaEntrylistBundleProgress && window.__evnoviaEntrylistBundleProgress({payload})";
        _window.Dispatcher.InvokeAsync(() => _webView.ExecuteScriptAsync(script));
    }

    private void EmitDropProgress(InstallActions.InstallProgress p)
    {
        var payload = JsonSerializer.Serialize(new
        {
            id = p.Key,
            stage = p.Stage,
            downloaded = p.BytesDownloaded,
            total = p.TotalBytes,
            percent = p.TotalBytes > 0 ? p.BytesDownloaded * 100.0 / p.TotalBytes : 0,
        }, JsonOpts);
        var script = $"window.__evnoviaDropProgress && window.__evnoviaDropProgress({payload})";
        _window.Dispatcher.InvokeAsync(() => _webView.ExecuteScriptAsync(script));
    }

    /// <summary>
    /// Cancels and disposes any running CSP operation before handing out a new token source, so a
    /// new request replaces the old one.
    /// </summary>
    private CancellationTokenSource StartCspOperation()
    {
        _cspCts?.Cancel();
        _cspCts?.Dispose();
        var cts = new CancellationTokenSource();
        _cspCts = cts;
        return cts;
    }

    private void EndCspOperation(CancellationTokenSource cts)
    {
        // The field is cleared only if it still holds this source, so a finishing old operation
        // never clears a newer one. Its own source is always disposed.
        if (ReferenceEquals(_cspCts, cts)) _cspCts = null;
        cts.Dispose();
    }

    private void EmitCspProgress(InstallActions.InstallProgress p)
    {
        var payload = JsonSerializer.Serialize(new
        {
            id = p.Key,
            stage = p.Stage,
            percent = p.TotalBytes > 0 ? p.BytesDownloaded * 100.0 / p.TotalBytes : 0,
        }, JsonOpts);
        var script = $"window.__evnoviaCspProgress && window.__evnoviaCspProgress({payload})";
        _window.Dispatcher.InvokeAsync(() => _webView.ExecuteScriptAsync(script));
    }
    /// <summary>
    /// Method names whose failures are answered normally but kept out of error telemetry. Matching
    /// is ordinal and case-sensitive.
    /// </summary>
    private static readonly HashSet<string> BenignBridgeErrors = new(StringComparer.Ordinal)
    {
        "app.checkForUpdate",
    };

    /// <summary>
    /// One lowercase letter followed by up to 39 of a-z, 0-9, '_' or '-', so 1 to 40 characters.
    /// "server_list" passes, while "Server" and "a b" fail.
    /// </summary>
    private static readonly Regex UiSlugRx = new("^[a-z][a-z0-9_-]{0,39}$", RegexOptions.Compiled);

    /// <summary>
    /// Shorthand for keys in the VIDEO section, and null whenever ReadVideoKey finds nothing.
    /// </summary>
    internal static string? VideoKey(string key) => ReadVideoKey("VIDEO", key);
}
