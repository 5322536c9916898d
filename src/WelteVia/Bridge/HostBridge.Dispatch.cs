/*
 * Routes each RPC request from the page to a handler by its method name. It returns an object that
 * goes back as the result, or null for commands that have none. Parameters are first normalized to
 * a JSON object. The Str, IntParam, StrList and EnumParam helpers throw ArgumentException for
 * missing or malformed values, which stops the request before its handler acts. Each long-running
 * install keeps a CancellationTokenSource field that the matching cancel method triggers: content
 * installs share one, entry-list jobs and bundle installs each replace and dispose their own, and
 * CSP changes go through StartCspOperation and EndCspOperation.
 */
using WelteVia.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WelteVia.Bridge;

public sealed partial class HostBridge
{
    /// <summary>
    /// One parsed empty object is shared by every request that has no params, so lookups find
    /// nothing and the required-parameter helpers can name what is missing.
    /// </summary>
    private static readonly JsonElement NoParams = JsonDocument.Parse("{}").RootElement;

    // Runs on the UI thread and stays there after each await (Respond posts to the WebView);
    // blocking disk, registry and process work goes through Task.Run.
    private async Task<object?> Dispatch(RpcRequest req)
    {
        // Absent or null params would make TryGetProperty throw.
        var p = req.Params.ValueKind == JsonValueKind.Object ? req.Params : NoParams;
        switch (req.Method)
        {
            // ---------------------------------------------------------------- app
            case "app.bootstrap":
                return Bootstrap();
            case "app.checkForUpdate":
            {
                // current is always returned. _latestUpdateVersion and the notification are only
                // touched when CheckAsync reports a newer version, so an up-to-date check leaves
                // any earlier stored version in place and returns available false with a null
                // version.
                var current = AssemblyVersion();
                var newer = await UpdateService.CheckAsync(current);
                if (newer != null)
                {
                    _latestUpdateVersion = newer;
                    MaybeNotifyUpdate(newer);
                }
                return new { current, available = newer != null, version = newer };
            }
            // The exception fires before RunUpdateAsync starts when the runtime cannot report the
            // process path.
            case "app.installUpdate":
                // The launcher's own executable, never a path from the page.
                await RunUpdateAsync(Environment.ProcessPath
                    ?? throw new InvalidOperationException("The launcher's own path is unknown."));
                return null;
            case "app.openExternal":
                // url goes through OptStr, so a missing one reaches TryOpenExternal as null
                // instead of failing as a missing parameter. TryOpenExternal's return value is the
                // result.
                return TryOpenExternal(OptStr(p, "url"));

            // ---------------------------------------------------------------- auth
            case "auth.getState":
                return ToAuthStateDto(_auth.CurrentState);
            case "auth.signIn":
                // Start's return value goes back as challengeId so the page can follow that
                // sign-in.
                return new { challengeId = _auth.Start() };
            case "auth.cancel":
                _auth.Cancel();
                return null;
            case "auth.signOut":
                _auth.SignOut();
                return null;

            // ---------------------------------------------------------------- game
            case "game.launch":
                return LaunchGame(p);
            case "game.kill":
                // Ending the process blocks, so it runs on the thread pool.
                return await Task.Run(KillRunningGame);
            case "game.isRunning":
                return IsGameRunning();
            case "game.launchViaSteam":
                GameLauncher.LaunchViaSteam();
                return null;
            case "game.cacheInfo":
                return await Task.Run(() =>
                {
                    // With no cache directory the size is reported as 0, and FolderSize is never
                    // called with null.
                    var path = GameFiles.CacheDir();
                    return new { path, bytes = path == null ? 0 : GameFiles.FolderSize(path) };
                });
            case "game.clearCache":
            {
                // ClearCache returns a tuple that is reshaped into named fields for the page.
                var (ok, message, deletedBytes) = await Task.Run(GameFiles.ClearCache);
                return new { ok, message, deletedBytes };
            }

            // ---------------------------------------------------------------- servers and web APIs
            case "servers.list":
                // The fleet query built from the params is appended to /servers, and the access
                // token may be null.
                return await _csuApi.GetJsonAsync("/servers" + FleetQuery(p), GetAccessToken());
            case "servers.info":
                return ToInfoDto(await _serverClient.GetInfoAsync(Str(p, "ip"), IntParam(p, "httpPort")));
            case "servers.details":
                // The ID from SteamHelper wins. Because ?? short-circuits, the page's steamId is
                // only read, and only required, when no local ID is found.
                return ToDetailsDto(await _serverClient.GetDetailsAsync(Str(p, "ip"), IntParam(p, "httpPort"),
                    SteamHelper.GetCurrentSteamId64() ?? Str(p, "steamId")));
            case "servers.pingRegion":
                return await MeasureRegionLatencyAsync(Str(p, "region"));
            case "hub.get":
                return await _hub.GetJsonAsync(Str(p, "path"), OptStr(p, "query"));
            case "news.list":
                return await _cms.GetJsonAsync(NewsQuery);
            case "leaderboard.get":
                return await _leaderboard.GetJsonAsync(Str(p, "path"), GetAccessToken());
            case "cdn.get":
                return await _cdn.GetJsonAsync(Str(p, "path"));
            case "notifications.get":
                return await _notif.GetJsonAsync(Str(p, "path"), GetAccessToken());
            case "notifications.post":
                // A null access token is sent as an empty string rather than omitted.
                return await _notif.PostJsonAsync(Str(p, "path"), GetAccessToken() ?? "", Body(p));
            case "notifications.status":
                return new { connected = _notifSocket.IsConnected };

            // ---------------------------------------------------------------- friends
            case "friends.call":
            {
                // The action becomes a path segment: slugs only.
                var action = Str(p, "action");
                // An action that fails the pattern is rejected before any request is built. The
                // API response then passes through BehaviourTelemetry.Friend together with the
                // action, and whatever that returns is the result.
                if (!UiSlugRx.IsMatch(action)) throw new ArgumentException("Invalid friends action.");
                return BehaviourTelemetry.Friend(action,
                    await _devApi.PostJsonAsync("/friends/" + action, GetAccessToken() ?? "", Body(p)));
            }
            case "friends.reconnect":
                await ReconnectPresenceAsync();
                return null;
            case "friends.refresh":
                await _presence.RequestRefreshAsync();
                return null;
            case "friends.resendSnapshot":
                _presence.ResendLastSnapshot();
                return null;
            case "friends.status":
                return _presence.GetStatus();

            // ---------------------------------------------------------------- server content
            case "content.check":
            {
                // carIds is required and trackId is optional. The server details and the local
                // scan run one after the other, and the scan runs on the thread pool.
                var carIds = StrList(p, "carIds");
                var trackId = OptStr(p, "trackId");
                var details = await ContentVerifier.GetExtendedDetailsAsync(Str(p, "ip"), IntParam(p, "httpPort"), OptStr(p, "steamId"));
                var local = await Task.Run(() => ContentVerifier.ReadLocal(carIds, trackId));
                // updateAvailable is true only for content found locally whose server version is
                // newer, so content missing locally shows as not found rather than as an update.
                object Item(ContentVerifier.LocalContentEntry? l, ContentVerifier.ContentItem? s) => new
                {
                    found = l?.Found ?? false,
                    healthy = l?.Healthy ?? false,
                    localVersion = l?.Version,
                    serverVersion = s?.Version,
                    url = s?.Url,
                    updateAvailable = l is { Found: true } && ContentVerifier.IsServerVersionNewer(s?.Version, l.Version),
                };
                // Distinct keeps ToDictionary from throwing on repeated ids: ["a","a","b"] yields
                // the keys a and b. Without server details, wrappedPort and the server versions
                // and urls are null, and track is null when no trackId was sent.
                return new
                {
                    wrappedPort = details?.WrappedPort,
                    cars = carIds.Distinct().ToDictionary(id => id,
                        id => Item(local.Cars.GetValueOrDefault(id), details?.Content?.Cars?.GetValueOrDefault(id))),
                    track = trackId == null ? null : Item(local.Track, details?.Content?.Track),
                };
            }
            case "content.install":
            {
                var kind = ParseContentKind(p);
                var id = Str(p, "id");
                var url = Str(p, "url");
                var version = OptStr(p, "version");
                // AcPath runs before the worker starts, so a missing install path fails the
                // request before any download begins.
                var ac = AcPath();
                // Installs running side by side share one token, so a cancel stops them all.
                var ct = (_installCts ??= new CancellationTokenSource()).Token;
                var r = await Task.Run(() => InstallActions.InstallContentAsync(kind, id, url, version, ac, EmitInstallProgress, ct));
                // Failure is converted with ToBridge only when it is present.
                return new { success = r.Success, error = r.Error, failure = r.Failure?.ToBridge() };
            }
            case "content.cancelInstall":
                // Cancelling drops the shared source, so the next install creates a fresh one
                // instead of reusing a cancelled token.
                _installCts?.Cancel();
                _installCts = null;
                return null;
            case "content.scanBrokenCars":
                return await Task.Run(ContentVerifier.ScanBrokenCars);
            case "content.carDetails":
                return CarDetails.Read(Str(p, "carId"));

            // ---------------------------------------------------------------- entry list
            case "entrylist.check":
            {
                // The current token is set on the shared client before each call, so a change of
                // sign-in reaches the next check.
                _entryList.AuthToken = GetAccessToken();
                var ac = AcPath();
                EntryListClient.Manifest manifest;
                // With an ip, the server's own manifest is fetched and tcpPort becomes required;
                // without one, the default manifest is used. Only errors flagged NotAvailable
                // become an empty manifest, and every other exception fails the request.
                try
                {
                    manifest = OptStr(p, "ip") is { } ip
                        ? await _entryList.GetManifestAsync(ip, IntParam(p, "tcpPort"))
                        : await _entryList.GetDefaultManifestAsync();
                }
                catch (EntryListApiException ex) when (ex.NotAvailable)
                {
                    manifest = new EntryListClient.Manifest();   // 404: nothing to install
                }
                // Planning reads local files against the shared hash cache, so it runs on the
                // thread pool. The plan is flattened into counts, sizes, disk checks and a per-car
                // item list that carries each state as its enum name.
                var plan = await Task.Run(() => EntryListPlanner.Build(manifest, ac, EntryListHashCache.Shared));
                return new
                {
                    toInstall = plan.ToInstall.Count,
                    downloadBytes = plan.DownloadBytes,
                    savedBytes = plan.SavedBytes,
                    localSoundCount = plan.LocalSoundCount,
                    isEmpty = plan.IsEmpty,
                    hasEnoughDisk = plan.HasEnoughDisk,
                    requiredFreeBytes = plan.RequiredFreeBytes,
                    freeBytes = plan.FreeBytes,
                    unsafeReason = plan.UnsafeReason,
                    items = plan.Items.Select(i => new { carId = i.Car.CarId, label = i.Label, state = i.State.ToString() }).ToList(),
                };
            }
            case "entrylist.install":
            {
                _entryList.AuthToken = GetAccessToken();
                var ip = OptStr(p, "ip");
                // tcpPort is only read, and only required, when an ip was given.
                int? tcpPort = ip == null ? null : IntParam(p, "tcpPort");
                var job = new EntryListJob(_entryList, _entryListDownloader, AcPath());
                // Starting a job cancels any job still running, so only the newest entry-list
                // install keeps going.
                _entrylistCts?.Cancel();
                var cts = _entrylistCts = new CancellationTokenSource();
                try
                {
                    var r = await Task.Run(() => job.RunAsync(ip, tcpPort, EmitEntrylistProgress, cts.Token));
                    return new { success = r.Success, installed = r.Installed, savedBytes = r.SavedBytes, failure = r.Failure?.ToBridge() };
                }
                finally
                {
                    // The field is cleared only if no newer job has replaced it, so an old job
                    // finishing late never drops the newer job's source. Each call disposes its
                    // own source either way.
                    if (ReferenceEquals(_entrylistCts, cts)) _entrylistCts = null;
                    cts.Dispose();
                }
            }
            case "entrylist.cancel":
                // Cancel leaves the field set, and the running job's finally block clears and
                // disposes it.
                _entrylistCts?.Cancel();
                return null;
            case "entrylist.bundleStatus":
                return await EntryListBundle.GetStatusAsync();
            case "entrylist.installBundle":
            {
                // Works the same way as entrylist.install: a new bundle install cancels the
                // previous one and owns the source it creates.
                _entrylistBundleCts?.Cancel();
                var cts = _entrylistBundleCts = new CancellationTokenSource();
                try
                {
                    var r = await Task.Run(() => EntryListBundle.InstallAsync(EmitEntrylistBundleProgress, cts.Token));
                    return new { success = r.Success, failure = r.Failure?.ToBridge() };
                }
                finally
                {
                    if (ReferenceEquals(_entrylistBundleCts, cts)) _entrylistBundleCts = null;
                    cts.Dispose();
                }
            }
            case "entrylist.cancelBundle":
                _entrylistBundleCts?.Cancel();
                return null;

            // ---------------------------------------------------------------- CSP
            case "csp.list":
            {
                var ac = AcPath();
                // The install path is resolved on the calling thread before the listing moves to
                // the thread pool.
                return await Task.Run(() => CspVersions.ListForUi(ac));
            }
            case "csp.install":
                // Install passes the requested version as the key, while switch passes the
                // installed id.
                return await CspOperationAsync(Str(p, "version"), CspVersions.DownloadAndInstall);
            case "csp.switch":
                return await CspOperationAsync(Str(p, "id"), CspVersions.SwitchTo);
            case "csp.remove":
            {
                var id = Str(p, "id");
                // Removal takes no token, so csp.cancel cannot stop it.
                return await Task.Run(() => CspVersions.Remove(id));
            }
            case "csp.cancel":
                _cspCts?.Cancel();
                return null;
            case "csp.health":
                return await Task.Run(CspHealth.Check);
            case "csp.openWindowsSecurity":
                CspHealth.OpenWindowsSecurity();
                return null;

            // ---------------------------------------------------------------- dropped archives
            case "drop.begin":
                // Dropped archives take three calls: begin returns an id, append is called for
                // each chunk under that id, and install is then called with the same id and a
                // name.
                return new { dropId = DropInstall.Begin() };
            case "drop.append":
                // Invalid base64 throws a FormatException from FromBase64String before Append is
                // reached.
                DropInstall.Append(Str(p, "dropId"), Convert.FromBase64String(Str(p, "chunk")));
                return null;
            case "drop.install":
                return await DropInstall.InstallAsync(Str(p, "dropId"), Str(p, "name"), EmitDropProgress);

            // ---------------------------------------------------------------- mods
            case "mods.list":
                return await Task.Run(ModRegistry.ListAll);
            case "mods.cardMeta":
            {
                var ids = StrList(p, "ids");
                var meta = await Task.Run(() => ModRegistry.CardMetaFor(ids));
                // Only id, size and preview are sent for each entry.
                return meta.Select(m => new { id = m.Id, size = m.Size, preview = m.Preview }).ToList();
            }
            case "mods.remove":
            {
                var id = Str(p, "id");
                return await Task.Run(() => ModRegistry.Remove(id));
            }
            case "mods.removePath":
            {
                var path = Str(p, "path");
                return await Task.Run(() => ModRegistry.RemovePath(path));
            }
            case "mods.reveal":
                // An id that does not resolve to a path returns null without opening anything.
                if (ModRegistry.ResolveAbsolute(Str(p, "id")) is { } modPath) OpenAndSelect(modPath);
                return null;

            // ---------------------------------------------------------------- settings
            case "settings.get":
                // Each flag is read from LauncherSettings again on every call.
                return new
                {
                    installerCompleted = LauncherSettings.GetInstallerCompleted(),
                    manageOwnSettings = LauncherSettings.GetManageOwnSettings(),
                    notificationsEnabled = LauncherSettings.GetNotificationsEnabled(),
                    notifyUpdates = LauncherSettings.GetNotifyUpdates(),
                    notifyFriendRequests = LauncherSettings.GetNotifyFriendRequests(),
                    closeToTray = LauncherSettings.GetCloseToTray(),
                };
            case "settings.set":
            {
                var key = Str(p, "key");
                // The key is checked before the value, so an unknown key throws even when the
                // value is valid. The value must be a JSON true or false, so a string "true" or
                // the number 1 is rejected.
                Action<bool> set = key switch
                {
                    "installerCompleted" => LauncherSettings.SetInstallerCompleted,
                    "manageOwnSettings" => LauncherSettings.SetManageOwnSettings,
                    "notificationsEnabled" => LauncherSettings.SetNotificationsEnabled,
                    "notifyUpdates" => LauncherSettings.SetNotifyUpdates,
                    "notifyFriendRequests" => LauncherSettings.SetNotifyFriendRequests,
                    "closeToTray" => LauncherSettings.SetCloseToTray,
                    _ => throw new ArgumentException("Unknown setting: " + key),
                };
                set(p.TryGetProperty("value", out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? v.GetBoolean()
                    : throw new ArgumentException("Missing parameter: value"));
                return null;
            }
            case "settings.backupInfo":
                // exists and createdAtUtc come from two separate SettingsBackup calls.
                return new { exists = SettingsBackup.Exists(), createdAtUtc = SettingsBackup.CreatedAtUtc() };
            case "settings.restoreBackup":
            {
                // Restore's (ok, error) tuple goes back as named fields.
                var (ok, error) = await Task.Run(SettingsBackup.Restore);
                return new { ok, error };
            }
            case "settings.captureSnapshot":
                // Snapshot capture and restore return nothing, so the page only learns that they
                // finished.
                await Task.Run(SettingsSnapshot.Capture);
                return null;
            case "settings.restoreSnapshot":
                await Task.Run(SettingsSnapshot.Restore);
                return null;

            // ---------------------------------------------------------------- graphics and controls
            case "graphics.applyTier":
                // tier must be a GraphicsTier name in any letter case; a number or an unknown name
                // throws through EnumParam.
                GraphicsPresetWriter.ApplyTier(EnumParam<GraphicsPresetWriter.GraphicsTier>(p, "tier"));
                return null;
            case "graphics.selectors":
            {
                // The weather style and controller arrive as one tuple and are nested under
                // weatherFx.
                var (style, controller) = GameContentSelectors.GetWeatherFx();
                return new
                {
                    ppFilters = GameContentSelectors.ListPpFilters(),
                    ppFilter = GameContentSelectors.GetPpFilter(),
                    cspInstalled = GameContentSelectors.CspInstalled(),
                    weatherStyles = GameContentSelectors.ListWeatherStyles(),
                    weatherControllers = GameContentSelectors.ListWeatherControllers(),
                    weatherFx = new { style, controller },
                };
            }
            case "graphics.setPpFilter":
                return GameContentSelectors.SetPpFilter(Str(p, "name"));
            case "graphics.setWeatherFx":
                return GameContentSelectors.SetWeatherFx(OptStr(p, "style"), OptStr(p, "controller"));
            case "controls.applyPreset":
                ControlsIniWriter.ApplyPreset(EnumParam<ControlsIniWriter.InputMethod>(p, "method"));
                return null;

            // ---------------------------------------------------------------- input
            case "input.capture":
            {
                var device = EnumParam<InputCapture.DeviceType>(p, "device");
                // An absent wheelMode means Any, while one that is present but not a mode name
                // throws.
                var mode = OptStr(p, "wheelMode") == null
                    ? InputCapture.WheelCaptureMode.Any
                    : EnumParam<InputCapture.WheelCaptureMode>(p, "wheelMode");
                var captured = await InputCapture.CaptureNextAsync(device, mode);
                // A null capture is returned as null. kind names the known captured types, and any
                // other type falls back to its class name.
                return captured == null ? null : new
                {
                    kind = captured switch
                    {
                        InputCapture.CapturedKey => "key",
                        InputCapture.CapturedButton => "button",
                        InputCapture.CapturedJoyButton => "joyButton",
                        InputCapture.CapturedAxis => "axis",
                        InputCapture.CapturedPov => "pov",
                        _ => captured.GetType().Name,
                    },
                    value = captured,
                };
            }
            case "input.cancel":
                InputCapture.Cancel();
                return null;
            case "input.diagnose":
                return await Task.Run(InputCapture.Diagnose);
            case "input.readWheelAxes":
                return InputCapture.ReadWheelAxes();

            // ---------------------------------------------------------------- diagnostics
            case "prereqs.check":
                return ToPrereqsDto(await Task.Run(PrereqsService.Check));
            case "crash.analyzeLastLog":
                return await Task.Run(CrashLogAnalyzer.AnalyzeFromDisk);
            case "crash.sendReport":
                // The report path is read with Volatile.Read so a value stored by another thread
                // is seen. The uploader receives GetAccessToken and RefreshSessionAsync as
                // delegates rather than a token. With no path, a failed Result comes back without
                // any upload.
                return Volatile.Read(ref _lastCrashReportPath) is { } reportPath
                    ? await CrashReportUploader.SendAsync(reportPath, GetAccessToken, RefreshSessionAsync)
                    : new CrashReportUploader.Result(false, null, "No crash report to send.");
            case "telemetry.track":
                TrackUiEvent(p);
                return null;
            case "discord.setBrowsing":
                // The server name, clients and maxClients are all required.
                DiscordPresence.SetBrowsing(Str(p, "serverName"), IntParam(p, "clients"), IntParam(p, "maxClients"));
                return null;

            default:
                // The message carries the method name, e.g. "Unknown method: foo.bar".
                throw new InvalidOperationException("Unknown method: " + req.Method);
        }
    }

    // One CSP change at a time; the key names both the version and its progress events.
    private async Task<CspVersions.InstallOutcome> CspOperationAsync(string key,
        Func<string, string, string, Action<InstallActions.InstallProgress>?, CancellationToken, CspVersions.InstallOutcome> operation)
    {
        // AcPath is read before StartCspOperation, so a missing install path throws before any
        // operation is registered. EndCspOperation runs in finally whether the operation succeeds,
        // fails or is cancelled.
        var ac = AcPath();
        var cts = StartCspOperation();
        try { return await Task.Run(() => operation(key, ac, key, EmitCspProgress, cts.Token)); }
        finally { EndCspOperation(cts); }
    }

    // LaunchGame's text when the game folder cannot be found.
    private static string AcPath()
    {
        // Both null and empty count as not found.
        var ac = AcPaths.FindAcInstallPath();
        return string.IsNullOrEmpty(ac) ? throw new InvalidOperationException("Assetto Corsa install path not found") : ac;
    }

    // OptStr and Int are the file's own optional readers; these two make a param required.
    private static string Str(JsonElement p, string name)
        => OptStr(p, name) ?? throw new ArgumentException("Missing parameter: " + name);

    /// <summary>
    /// Like Str, a null from Int throws with the parameter's name, e.g. "Missing parameter:
    /// httpPort".
    /// </summary>
    private static int IntParam(JsonElement p, string name)
        => Int(p, name) ?? throw new ArgumentException("Missing parameter: " + name);

    /// <summary>
    /// Non-string elements are dropped without error, so ["a", 1, null, "b"] gives ["a", "b"]. An
    /// empty array gives an empty list, while a missing name or a non-array value throws.
    /// </summary>
    private static List<string> StrList(JsonElement p, string name)
        => p.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Array
            ? el.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList()
            : throw new ArgumentException("Missing parameter: " + name);

    // A request body goes on as the JSON the page sent; absent means the client's default.
    private static string? Body(JsonElement p)
        => p.TryGetProperty("body", out var el) && el.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)
            ? el.GetRawText() : null;

    // Names only, case-insensitive: a number the page sends is no enum value.
    private static T EnumParam<T>(JsonElement p, string name) where T : struct, Enum
    {
        // A value that differs from a name only in letter case matches, and Enum.Parse then uses
        // the exact name found. No match throws with both the parameter name and the value that
        // was sent.
        var s = Str(p, name);
        return Enum.GetNames<T>().FirstOrDefault(n => n.Equals(s, StringComparison.OrdinalIgnoreCase)) is { } match
            ? Enum.Parse<T>(match)
            : throw new ArgumentException($"Invalid {name}: {s}");
    }

    // For MainWindow: the same origin test and scheme allowlist the bridge applies.
    internal static bool IsSitePage(string url) => IsSiteOrigin(url);
    internal static bool OpenExternal(string url) => TryOpenExternal(url);
}
