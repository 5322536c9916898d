/*
 * Builds launcher telemetry events as JSON and POSTs them with a bearer token and an idempotency
 * key. The token comes from the provider given to Init, except for app_start, where SendOnce takes
 * the token as an argument. SendOnce sends the one app_start document. Emit and Error send
 * envelope events built by BuildEvent. StartHeartbeat runs a 60 s loop that flushes the offline
 * queue, emits heartbeats and emits API summaries, and SendClose blocks briefly at shutdown. Any
 * send that comes back retryable, other than a heartbeat, is appended to a JSON-lines queue file
 * capped at 2000 lines and replayed in order on later ticks. A 429 response sets a shared pause
 * that makes every send return Retry until it expires.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelteVia.Services;

/// <summary>
/// Launcher health tracking. One <c>app_start</c> per run, then
/// <c>heartbeat</c> events while the app is alive,
/// <c>app_close</c> on goodbye. Stitch a run timeline by <c>run.id</c>.
/// </summary>
public static class AppTelemetry
{
    /// <summary>
    /// Every event, queued or live, is posted to this single URL.
    /// </summary>
    private const string Endpoint = "https://api.launcher-telemetry.example/launcher/events";

    /// <summary>
    /// This folder holds both telemetry.log and the telemetry-queue.jsonl offline queue.
    /// </summary>
    internal static string DataDir() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductIdentity.WebViewDataDirectoryName);

    /// <summary>
    /// Set to true here. SendOnce, BuildEvent, the heartbeat loop and FlushQueueAsync all check it,
    /// so false would drop every event at build time.
    /// </summary>
    private static readonly bool Enabled = true;

    /// <summary>
    /// Writes each message to Trace first, then appends it with a local HH:mm:ss.fff stamp. File
    /// errors are swallowed so that logging cannot break a send path.
    /// </summary>
    private static void Log(string msg)
    {
        Trace.WriteLine("[telemetry] " + msg);
        try
        {
            var dir = DataDir();
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "telemetry.log"), $"{DateTime.Now:HH:mm:ss.fff} {msg}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>This process's run id.</summary>
    internal static string CurrentRunId => RunId;

    /// <summary>
    /// One shared client for all posts. When the 15 s timeout fires, the exception is caught in
    /// PostAsync and becomes Outcome.Retry.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Nulls are omitted and names are camelCased. The converter runs on every string value, so
    /// paths inside event data are redacted before the JSON is posted or queued.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new TelemetrySanitizer.PathRedactingStringConverter() }
    };

    /// <summary>
    /// Until this runs, _tokenProvider is null, so BuildEvent, the heartbeat body and the queue
    /// flush all treat the token as missing and do nothing.
    /// </summary>
    public static void Init(Func<string?> tokenProvider)
    {
        _tokenProvider = tokenProvider;
        Log("init channel=" + ProductIdentity.UpdateChannel + " exe=" + TelemetrySanitizer.RedactPaths(Environment.ProcessPath ?? "?"));
    }

    /// <summary>Sends the once-per-run <c>app_start</c> event. No-op without a token.</summary>
    public static void SendOnce(string? accessToken)
    {
        // With no token, the _sent gate is not touched, so a later call that has a token can still
        // send app_start.
        if (!Enabled || string.IsNullOrEmpty(accessToken)) return;
        // Exchange returns the old value, so only the first caller that sees 0 continues. Later
        // calls return at once.
        if (Interlocked.Exchange(ref _sent, 1) != 0) return;

        // Runs in the background because Build collects system and machine profiles, which can
        // take a while. The caller does not wait.
        _ = Task.Run(async () =>
        {
            try
            {
                var doc = Build();
                await SendAsync(JsonSerializer.Serialize(doc, JsonOpts), doc.EventId, "app_start", accessToken);
            }
            catch (Exception ex)
            {
                Log("app_start collect failed: " + ex.Message);
                // HTTP failures do not reach this catch, because PostAsync handles them and
                // SendAsync queues the event. The gate reopens only when building, serializing or
                // queueing throws.
                Interlocked.Exchange(ref _sent, 0); // allow retry
            }
        });
    }

    /// <summary>
    /// _sent, _heartbeatStarted and _closeSent are 0/1 gates flipped with Interlocked.Exchange.
    /// _seq is one counter shared by app_start and every Emit event, so the first event of a run
    /// gets seq 1.
    /// </summary>
    private static int _sent;
    private static Func<string?>? _tokenProvider;
    private static int _seq;
    private static int _heartbeatStarted;
    private static int _closeSent;

    /// <summary>False when the event was dropped rather than queued.</summary>
    public static bool Emit(string eventType, int version, object? data = null)
    {
        // True only means the event was built and handed to a background send. It returns false
        // when telemetry is disabled or the provider returns no token.
        if (BuildEvent(eventType, version, data) is not { } e) return false;
        _ = Task.Run(() => SendAsync(e.Json, e.Id, eventType, e.Token));
        return true;
    }

    /// <summary>
    /// Serializes right away, so data is captured as it is at call time. The token is captured with
    /// it, so a queued retry reuses the same token string.
    /// </summary>
    private static (string Json, string Id, string Token)? BuildEvent(string eventType, int version, object? data)
    {
        if (!Enabled) return null;
        var token = _tokenProvider?.Invoke();
        if (string.IsNullOrEmpty(token)) return null;
        // The same GUID becomes eventId in the body and the Idempotency-Key header, so a replay
        // from the queue carries the same key as the first attempt.
        var id = Guid.NewGuid().ToString();
        return (JsonSerializer.Serialize(new
        {
            eventId = id,
            @event = eventType,
            version,
            seq = Interlocked.Increment(ref _seq),
            uptimeSec = UptimeSeconds,
            sentAt = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture),
            app = new AppInfo { Version = AppVersion(), Channel = ProductIdentity.IsCanary ? "canary" : "production", InstallationId = LauncherSettings.GetOrCreateInstallationId() },
            run = new RunInfo { Id = RunId, StartedAt = RunStartedAt },
            data
        }, JsonOpts), id, token);
    }

    /// <summary>
    /// Enqueue keeps only the newest 2000 lines of the queue file.
    /// </summary>
    private const int QueueCap = 2000;
    /// <summary>
    /// Each tick starts FlushQueueAsync without awaiting it. This 0/1 gate stops a slow flush from
    /// overlapping the next one.
    /// </summary>
    private static int _flushing;

    // Tick 60 s (queue flush) · heartbeat open 5 m · tray 10 m ·
    // API summary every 30 m (skipped when idle) · close immediately.
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan HeartbeatOpenInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan HeartbeatTrayInterval = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ApiSummaryInterval = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Starts at class load, so the first api_summary comes on the first tick at least 30 min
    /// later.
    /// </summary>
    private static DateTime _lastApiSummaryAt = DateTime.UtcNow;
    /// <summary>
    /// Read only by SendClose. It stays "user" unless SetCloseReason overwrites it.
    /// </summary>
    private static string _closeReason = "user";

    /// <summary>Drives the heartbeat cadence; ticks every 60 s → heartbeat open 5 m · tray 10 m.</summary>
    public static void StartHeartbeat(Func<object> snapshot, Func<bool> inTray)
    {
        // A second call returns, so only one heartbeat loop and one timer ever run.
        if (Interlocked.Exchange(ref _heartbeatStarted, 1) != 0) return;
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TickInterval);
            // MinValue makes the first pass, which runs before the first wait, send a heartbeat at
            // once.
            var lastHeartbeat = DateTime.MinValue;
            do
            {
                // The queue flush is started before the token check because FlushQueueAsync checks
                // the token and the pause itself.
                _ = Task.Run(FlushQueueAsync);
                // The token is looked up on every tick. Ticks without a token skip the heartbeat
                // and the summary, but the loop keeps running.
                if (Enabled && !string.IsNullOrEmpty(_tokenProvider?.Invoke()))
                {
                    try
                    {
                        // The interval is chosen per tick against the same lastHeartbeat. If a
                        // heartbeat went out 6 min ago and the window moves to the tray, the 10
                        // min threshold means nothing is sent until 10 min have passed.
                        var interval = inTray() ? HeartbeatTrayInterval : HeartbeatOpenInterval;
                        if (DateTime.UtcNow - lastHeartbeat >= interval)
                        {
                            // The time is set before snapshot() runs. If the snapshot throws, the
                            // next attempt still waits a full interval instead of retrying every
                            // tick.
                            lastHeartbeat = DateTime.UtcNow;
                            Emit("heartbeat", 1, snapshot());
                        }
                        if (DateTime.UtcNow - _lastApiSummaryAt >= ApiSummaryInterval)
                            EmitApiSummary();
                    }
                    catch (Exception ex) { Log("heartbeat collect failed: " + ex.Message); }
                }
            }
            while (await timer.WaitForNextTickAsync());
        });
    }

    /// <summary>
    /// Moves the window forward before draining, so a 30 min window with no calls still starts the
    /// next window from now.
    /// </summary>
    private static void EmitApiSummary()
    {
        // Reset the window even when idle, so intervals don't stretch.
        _lastApiSummaryAt = DateTime.UtcNow;
        var data = ApiMetrics.DrainSummary();
        // A null drain result sends nothing.
        if (data != null) Emit("api_summary", 1, data);
    }

    public static void SetCloseReason(string reason) => _closeReason = reason;

    /// <summary>
    /// Blocks for up to 2 s at shutdown. If BuildEvent returns null, it returns before draining API
    /// metrics, so no final summary is taken. Sends still running after 2 s are left behind.
    /// Retryable ones that finish in time are queued for the next run's flush.
    /// </summary>
    public static void SendClose()
    {
        if (Interlocked.Exchange(ref _closeSent, 1) != 0) return;
        if (BuildEvent("app_close", 1, new { reason = _closeReason, uptimeSec = UptimeSeconds }) is not { } close) return;
        var tasks = new List<Task> { Task.Run(() => SendAsync(close.Json, close.Id, "app_close", close.Token)) };
        // Any API metrics left over are drained into a last api_summary, which is sent alongside
        // app_close.
        if (ApiMetrics.DrainSummary() is { } data)
        {
            if (BuildEvent("api_summary", 1, data) is { } s)
                tasks.Add(Task.Run(() => SendAsync(s.Json, s.Id, "api_summary", s.Token)));
        }
        try
        {
            // On timeout, WaitAll returns false without throwing. The catch handles the
            // AggregateException from a faulted task.
            Task.WaitAll(tasks.ToArray(), TimeSpan.FromSeconds(2));
        }
        catch (Exception ex) { Log("app_close wait failed: " + ex.Message); }
    }

    // ---------- Offline queue (heartbeat never queues; up to QueueCap) -------

    public static int UptimeSeconds => (int)(DateTime.UtcNow - ProcessStart).TotalSeconds;

    // Same (type, reason) reported again within the window bumps a counter
    // on the next emitted copy instead of flooding the queue.
    private static readonly TimeSpan ErrorRepeatWindow = TimeSpan.FromMinutes(5);
    /// <summary>
    /// The key is "type|reason". The value is the time this key was last emitted and how many
    /// repeats were suppressed since then.
    /// </summary>
    private static readonly Dictionary<string, (DateTime Sent, int Suppressed)> ErrorsSent = new();

    public static void Error(string type, string reason, string? endpoint = null, int? latencyMs = null)
    {
        // Truncating before building the key means two reasons that differ only after 300
        // characters count as the same error.
        var reasonSan = Truncate(reason, 300);
        Log("error raised: " + type + " | " + TelemetrySanitizer.RedactPaths(reasonSan));
        var key = type + "|" + reasonSan;
        var now = DateTime.UtcNow;
        int suppressed;
        lock (ErrorsSent)
        {
            // Example: an error is emitted at t=0, then repeats at 1 min and 3 min and is
            // suppressed twice, giving (t0, 2). At 6 min the window has passed, so it is emitted
            // with suppressedSinceLast=2 and reset to (6 min, 0).
            if (ErrorsSent.TryGetValue(key, out var prior) && now - prior.Sent < ErrorRepeatWindow)
            {
                ErrorsSent[key] = (prior.Sent, prior.Suppressed + 1);
                return;
            }
            // For a new key, prior is the default tuple, so suppressed is 0 and the payload field
            // is left null.
            suppressed = prior.Suppressed;
            // At 200 keys, only entries older than the window are pruned, and their suppressed
            // counts are dropped with them. Entries still inside the window stay.
            if (ErrorsSent.Count >= 200)
                foreach (var k in ErrorsSent.Where(p => now - p.Value.Sent >= ErrorRepeatWindow).Select(p => p.Key).ToList())
                    ErrorsSent.Remove(k);
            ErrorsSent[key] = (now, 0);
        }
        Emit("launcher_error", 1, new
        {
            type,
            reason = reasonSan,
            screen = RunMarker.CurrentPage,
            endpoint,
            latencyMs,
            suppressedSinceLast = suppressed > 0 ? suppressed : (int?)null
        });
    }

    /// <summary>
    /// Null or empty input is returned unchanged. Otherwise at most the first max characters are
    /// kept.
    /// </summary>
    private static string Truncate(string? s, int max) => string.IsNullOrEmpty(s) || s.Length <= max ? s! : s[..max];

    /// <summary>
    /// One queue-file line each. Json is the complete event body as it was first serialized.
    /// </summary>
    private sealed record QueuedEvent(string Type, string Id, string Json);

    private static string QueuePath => Path.Combine(DataDir(), "telemetry-queue.jsonl");
    /// <summary>
    /// Enqueue and the read-and-delete step in FlushQueueAsync take this lock, so neither sees a
    /// half-written file from the other within this process.
    /// </summary>
    private static readonly object QueueLock = new();

    /// <summary>
    /// Reads the whole file back after each append. Example: with 2000 lines on disk, the 2001st
    /// append rewrites the file without the oldest line.
    /// </summary>
    private static void Enqueue(QueuedEvent e)
    {
        lock (QueueLock)
        {
            try
            {
                File.AppendAllText(QueuePath, JsonSerializer.Serialize(e) + Environment.NewLine);
                var lines = File.ReadAllLines(QueuePath);
                if (lines.Length > QueueCap) File.WriteAllLines(QueuePath, lines[^QueueCap..]);
            }
            catch (Exception ex) { Log("queue write failed: " + ex.Message); }
        }
    }

    private static async Task FlushQueueAsync()
    {
        // Respect an honored Retry-After — don't start a flush run while paused.
        if (!Enabled || DateTime.UtcNow < _pausedUntil || Interlocked.Exchange(ref _flushing, 1) != 0)
            return;
        try
        {
            // The token is checked after the _flushing gate is taken. An early return still runs
            // the finally block, which releases the gate.
            var token = _tokenProvider?.Invoke();
            if (string.IsNullOrEmpty(token)) return;
            string[] lines;
            // The file is deleted inside the lock. Events enqueued while the flush sends go to a
            // new file rather than being read twice.
            lock (QueueLock)
            {
                if (!File.Exists(QueuePath)) return;
                lines = File.ReadAllLines(QueuePath);
                File.Delete(QueuePath);
            }
            Log($"flushing {lines.Length} queued event(s)");
            // Sends one at a time in file order, so at most one request is in flight and replay
            // order is kept.
            for (var i = 0; i < lines.Length; i++)
            {
                var q = TryParseQueued(lines[i]);
                // A malformed line is skipped. Because the file was already deleted, that line is
                // gone for good, and so is any event PostAsync rejects.
                if (q == null) continue;
                if (await PostAsync(q.Json, q.Id, q.Type, token) == Outcome.Retry)
                {
                    // Still offline — put this and the rest back, keep order.
                    foreach (var rest in lines[i..])
                    {
                        var r = TryParseQueued(rest);
                        if (r != null) Enqueue(r);
                    }
                    break;
                }
            }
        }
        catch (Exception ex) { Log("queue flush failed: " + ex.Message); }
        finally { Interlocked.Exchange(ref _flushing, 0); }
    }

    /// <summary>
    /// Returns null for a line that does not parse. A line of literal null also gives null.
    /// </summary>
    private static QueuedEvent? TryParseQueued(string line)
    {
        try { return JsonSerializer.Deserialize<QueuedEvent>(line); }
        catch { return null; }
    }

    // ---------- Transport (idempotent; honors Retry-After on 429) -----------

    private enum Outcome { Sent, Rejected, Retry }

    /// <summary>
    /// A retryable outcome queues the event for the next flush unless it is a heartbeat. Rejected
    /// events are only logged.
    /// </summary>
    private static async Task SendAsync(string json, string eventId, string eventType, string token)
    {
        var outcome = await PostAsync(json, eventId, eventType, token);
        if (outcome == Outcome.Retry && eventType != "heartbeat")
            Enqueue(new QueuedEvent(eventType, eventId, json));
    }

    private static readonly TimeSpan DefaultRateLimitPause = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan MaxRateLimitPause = TimeSpan.FromHours(1);
    /// <summary>
    /// Shared by every send and by FlushQueueAsync. Only PauseSending moves it forward.
    /// </summary>
    private static DateTime _pausedUntil = DateTime.MinValue;

    private static async Task<Outcome> PostAsync(string json, string eventId, string eventType, string token)
    {
        // While paused, it returns Retry without touching the network, so live events go to the
        // queue and a flush puts the rest back.
        if (DateTime.UtcNow < _pausedUntil) return Outcome.Retry;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, Endpoint)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            // TryAddWithoutValidation adds the header value without the parser checking it.
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            req.Headers.TryAddWithoutValidation("Idempotency-Key", eventId);

            using var resp = await Http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            // The body is read for every status so that DebugLog gets the status and body
            // together.
            DebugLog.Payload(eventType, json, (int)resp.StatusCode, body);

            if (resp.IsSuccessStatusCode)
            {
                Log($"{eventType} sent ({(int)resp.StatusCode})");
                return Outcome.Sent;
            }
            var snippet = body.Length > 200 ? body[..200] + "…" : body;
            Log($"{eventType} rejected {(int)resp.StatusCode}: {snippet}");
            var code = (int)resp.StatusCode;
            if (code == 429) PauseSending(resp.Headers.RetryAfter);
            // Example: 500 and 503 are Retry, and so are 401, 408 and 429. 400, 403 and 404 are
            // Rejected, and those events are dropped.
            return code >= 500 || code is 401 or 408 or 429 ? Outcome.Retry : Outcome.Rejected;
        }
        catch (Exception ex) // network/timeout — retryable
        {
            // A null status marks a failure with no HTTP response, such as DNS, connection or
            // timeout.
            DebugLog.Payload(eventType, json, null, ex.Message);
            Log(eventType + " send failed: " + ex.Message);
            return Outcome.Retry;
        }
    }

    /// <summary>
    /// Example: Retry-After: 120 pauses for 120 s. A date already past, or no header, gives 5 min.
    /// Retry-After: 7200 is capped at 1 h.
    /// </summary>
    private static void PauseSending(RetryConditionHeaderValue? retryAfter)
    {
        var wait = retryAfter?.Delta
                   ?? (retryAfter?.Date is { } date ? date - DateTimeOffset.UtcNow : DefaultRateLimitPause);
        if (wait <= TimeSpan.Zero) wait = DefaultRateLimitPause;
        if (wait > MaxRateLimitPause) wait = MaxRateLimitPause;
        _pausedUntil = DateTime.UtcNow + wait;
        Log($"rate limited; pausing sends for {(int)wait.TotalSeconds}s");
    }

    // ---------- Payload build --------------------------------------------

    private static TelemetryDoc Build() => new()
    {
        EventId = Guid.NewGuid().ToString(),
        Event = "app_start",
        Seq = Interlocked.Increment(ref _seq),
        UptimeSeconds = UptimeSeconds,
        SentAt = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture),
        App = new AppInfo { Version = AppVersion(), Channel = ProductIdentity.IsCanary ? "canary" : "production", InstallationId = LauncherSettings.GetOrCreateInstallationId() },
        Run = new RunInfo { Id = RunId, StartedAt = RunStartedAt },
        System = SystemProfiler.Collect(),
        Machine = SystemProfiler.CollectMachine(),
        Launcher = new LauncherInfo { PreviousVersion = _previousVersion, StartupMs = _startupMs, LaunchedBy = _launchedBy }
    };

    // ---------- Run info -------------------------------------------------

    private static readonly string RunId = Guid.NewGuid().ToString();
    /// <summary>
    /// If the process start time cannot be read, class-load time is used, so uptime is counted from
    /// then.
    /// </summary>
    private static readonly DateTime ProcessStart = ProcessStartTimeUtc();
    private static readonly string RunStartedAt = ProcessStart.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// These three feed the Launcher block of app_start. RecordStartup and MarkWindowShown must run
    /// before SendOnce's Build for their values to be included.
    /// </summary>
    private static string _launchedBy = "shortcut";
    private static string? _previousVersion;
    private static int? _startupMs;

    /// <summary>
    /// Passes the current version to SwapLastRunVersion and keeps what comes back as
    /// PreviousVersion.
    /// </summary>
    public static void RecordStartup(string launchedBy)
    {
        _launchedBy = launchedBy;
        _previousVersion = LauncherSettings.SwapLastRunVersion(AppVersion());
    }

    /// <summary>First main-window show; later calls are no-ops.</summary>
    public static void MarkWindowShown() => _startupMs ??= (int)(DateTime.UtcNow - ProcessStart).TotalMilliseconds;

    /// <summary>
    /// Falls back to the current UTC time when reading the process start time throws.
    /// </summary>
    private static DateTime ProcessStartTimeUtc()
    {
        try { return Process.GetCurrentProcess().StartTime.ToUniversalTime(); }
        catch { return DateTime.UtcNow; }
    }

    internal static string AppVersion()
    {
        var v = typeof(AppTelemetry).Assembly.GetName().Version;
        return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
    }

    /// <summary>
    /// The app_start body. It has the same envelope as BuildEvent, but here the uptime serializes
    /// as uptimeSeconds where the envelope uses uptimeSec, and system, machine and launcher fill
    /// the place of data.
    /// </summary>
    public sealed class TelemetryDoc
    {
        public string EventId { get; init; } = "";
        public string Event { get; init; } = "";
        public int Seq { get; init; }
        public int UptimeSeconds { get; init; }
        public string SentAt { get; init; } = "";
        public AppInfo App { get; init; } = new();
        public RunInfo Run { get; init; } = new();
        public SystemInfo System { get; init; } = new();
        /// <summary>
        /// When null, it is left out of the JSON under JsonOpts.
        /// </summary>
        public MachineInfo? Machine { get; init; }
        public LauncherInfo Launcher { get; init; } = new();
    }

    /// <summary>Launcher-app metadata.</summary>
    public sealed class LauncherInfo
    {
        public string LaunchedBy { get; init; } = "shortcut";
        public string? PreviousVersion { get; init; }
        public int? StartupMs { get; init; }
    }

    public sealed class RunInfo
    {
        public string Id { get; init; } = "";
        public string StartedAt { get; init; } = "";
    }

    public sealed class AppInfo
    {
        public string Version { get; init; } = "";
        public string Channel { get; init; } = "";
        public string InstallationId { get; init; } = "";
    }

    public sealed class SystemInfo
    {
        public OsInfo Os { get; init; } = new();
        public CpuInfo Cpu { get; init; } = new();
        public MemoryInfo Memory { get; init; } = new();
        public List<GpuInfo> Gpus { get; init; } = [];
        public List<StorageInfo> Storage { get; init; } = [];
        public List<DeviceInfoDto> Devices { get; init; } = [];
    }

    public sealed class MachineInfo
    {
        public MachineOsInfo Os { get; init; } = new();
        public LocaleInfo? Locale { get; init; }
        public DisplayInfo? Display { get; init; }
        public SetupInfo? Setup { get; init; }
    }

    public sealed class MachineOsInfo
    {
        public string? Edition { get; init; }
        public string? Build { get; init; }
        public bool IsWine { get; init; }
        public bool IsAdmin { get; init; }
    }

    public sealed class LocaleInfo
    {
        public string Language { get; init; } = "";
        public string? Country { get; init; }
        public int TimezoneOffset { get; init; }
    }

    public sealed class DisplayInfo
    {
        public int MonitorCount { get; init; }
        public string? PrimaryResolution { get; init; }
        public int? RefreshHz { get; init; }
        public int? Scaling { get; init; }
        public bool VrHeadset { get; init; }
    }

    public sealed class SetupInfo
    {
        public string DocumentsPathType { get; init; } = "local";
        public string? Antivirus { get; init; }
    }

    public sealed class OsInfo
    {
        public string Vendor { get; init; } = "Microsoft";
        public string Name { get; init; } = "";
        public string Version { get; init; } = "";
        public string Architecture { get; init; } = "";
    }

    public sealed class CpuInfo
    {
        public string Vendor { get; init; } = "";
        public string Name { get; init; } = "";
        public int PhysicalCores { get; init; }
        public int LogicalProcessors { get; init; }
    }

    public sealed class MemoryInfo
    {
        public long TotalBytes { get; init; }
    }

    public sealed class GpuInfo
    {
        public string Vendor { get; init; } = "";
        public string Name { get; init; } = "";
        public long VramBytes { get; init; }

        /// <summary>
        /// Never ignored, so this overrides WhenWritingNull and a missing value is written as an
        /// explicit null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public string? DriverVersion { get; init; }
    }

    public sealed class StorageInfo
    {
        public string Drive { get; init; } = "";
        public string MediaType { get; init; } = "unknown";
        public long TotalBytes { get; init; }
        public long FreeBytes { get; init; }
        public bool? HasGameInstall { get; init; }
    }

    public sealed class DeviceInfoDto
    {
        public string Name { get; init; } = "";
        public string VendorId { get; init; } = "";
        public string ProductId { get; init; } = "";
        public string Type { get; init; } = "other";

        /// <summary>
        /// Like the other Never-ignored fields below, this key is present even when its value is
        /// null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public string? InstanceGuid { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public string? ProductGuid { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public string? IdentifiedModel { get; init; }

        public bool GameControllerVisible { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public int? AxisCount { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public int? ButtonCount { get; init; }
    }
}
