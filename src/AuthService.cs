using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelteVia.Services;

/// <summary>
/// Browser-redirect SSO against the launcher auth endpoints.
///
///   1. Generate PKCE code_verifier/challenge (S256).
///   2. POST /auth/challenge  → { challenge_id, poll_secret }.
///   3. Open Site + "/sign-in?auth_device=launcher&auth_challenge=" + challenge_id
///      in the user's default browser.
///   4. Poll /auth/challenge/{id}/status with `Authorization: Bearer {poll_secret}`
///      while it answers 202, until a 200 response carries exchange_code.
///   5. POST /auth/token { grant_type: "exchange_code", exchange_code,
///                          code_verifier, challenge_id } → { access_token, refresh_token }.
///   6. Fetch /user-details (falling back to /get-user-info) and populate [State.Profile].
///   7. Schedule a background refresh timer for `expires_in − 5 min` so the
///      access token never dies during a play session.
///
/// State is published as plain properties + the [StateChanged] event so the
/// WPF UI just re-reads fields in its handler — no dependency on CommunityToolkit.MVVM.
/// </summary>
public sealed class AuthService
{
    private const string Backend = "https://api.evnovia.gg";
    private const string Site = "https://evnovia.gg";

    private readonly object _lock = new();
    private State _state = new() { Status = Status.Idle };
    private string? _accessToken;
    private string? _refreshToken;
    private long? _accessExpiresAtUtcMs;
    private CancellationTokenSource? _flightCts;
    private Timer? _refreshTimer;

    // Dedup concurrent refresh callers (proactive timer, pre-flight, retry, token)
    // onto a single redemption — concurrent refreshes cross-invalidate each other.
    private readonly object _refreshLock = new();
    /// <summary>
    /// Holds the single shared refresh task while it is pending; it is set and cleared only under
    /// _refreshLock.
    /// </summary>
    private Task<bool>? _inFlightRefresh;

    // Bumped by SignOut(); a refresh that captured an epoch may not save or publish
    // after SignOut landed (the pre-await CTS gate can't catch an in-flight call).
    private long _sessionEpoch;

    // Shared /auth/* client — PostAsJsonAsync/ReadFromJsonAsync don't take per-call HttpClient.
    private static readonly HttpClient Http = ApiMetrics.Client(TimeSpan.FromSeconds(20));

    /// <summary>
    /// Case-insensitive matching lets untagged properties such as Data and Status bind to lowercase
    /// JSON keys. Null fields are left out of request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public enum Status
    {
        Idle,
        AwaitingBrowser,
        SignedIn,
        Error,
    }

    public sealed class State
    {
        public Status Status { get; init; } = Status.Idle;
        public string? UserId { get; init; }
        public string? Tier { get; init; }
        public Profile? Profile { get; init; }
        public string? Error { get; init; }
    }

    /// <summary>Rich profile payload from `/user-details`. All optional.</summary>
    public sealed class Profile
    {
        /// <summary>
        /// These fields are excluded from JSON, so serializing a Profile never writes the email,
        /// Discord id or creation date.
        /// </summary>
        [JsonIgnore] public string? Email { get; init; }
        [JsonIgnore] public string? DiscordId { get; init; }
        [JsonIgnore] public DateTimeOffset? AccountCreatedAt { get; init; }
        public string? Name { get; init; }
        public string? Avatar { get; init; }
        public string? Banner { get; init; }
        public string? PrimaryColor { get; init; }
        public string? SecondaryColor { get; init; }
        public string? Country { get; init; }
        public string? CountryCode { get; init; }
        public string? LinkedSteamId { get; init; }
        public string? LinkedSteamUsername { get; init; }
        public IReadOnlyList<string>? Roles { get; init; }
    }

    // ---- DTOs ------------------------------------------------------------

    private sealed class ChallengeEnvelope
    {
        public ChallengeData? Data { get; set; }
    }

    private sealed class ChallengeData
    {
        [JsonPropertyName("challenge_id")] public string? ChallengeId { get; set; }
        [JsonPropertyName("poll_secret")] public string? PollSecret { get; set; }
    }

    private sealed class StatusEnvelope
    {
        public string? Status { get; set; }
        [JsonPropertyName("exchange_code")] public string? ExchangeCode { get; set; }
    }

    private sealed class TokenEnvelope
    {
        public TokenData? Data { get; set; }
    }

    private sealed class TokenData
    {
        [JsonPropertyName("access_token")] public string? AccessToken { get; set; }
        [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
        [JsonPropertyName("expires_in")] public int? ExpiresIn { get; set; }
    }

    private sealed class UserDetailsEnvelope
    {
        public UserDetailsData? Data { get; set; }
    }

    private sealed class UserInfoEnvelope
    {
        public UserInfoData? Data { get; set; }
    }

    /// <summary>Subset of `/get-user-info`. Numeric-or-string id/tier.</summary>
    public sealed class UserInfoData
    {
        [JsonPropertyName("userId")]
        public JsonElement UserIdRaw { get; set; }

        [JsonPropertyName("tier")]
        public JsonElement TierRaw { get; set; }

        [JsonIgnore]
        public string? UserId => Stringify(UserIdRaw);

        [JsonIgnore]
        public string? Tier => Stringify(TierRaw);
    }

    /// <summary>Subset of `/user-details`. Numeric-or-string id/tier.</summary>
    public sealed class UserDetailsData
    {
        [JsonPropertyName("id")]
        public JsonElement IdRaw { get; set; }

        [JsonPropertyName("tier")]
        public JsonElement TierRaw { get; set; }

        [JsonPropertyName("email")] public string? Email { get; set; }
        [JsonPropertyName("discord_uid")] public string? DiscordId { get; set; }
        [JsonPropertyName("accountCreatedAt")] public DateTimeOffset? AccountCreatedAt { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("avatar")] public string? Avatar { get; set; }
        [JsonPropertyName("banner")] public string? Banner { get; set; }
        [JsonPropertyName("profile_primary_color")] public string? ProfilePrimaryColor { get; set; }
        [JsonPropertyName("profile_secondary_color")] public string? ProfileSecondaryColor { get; set; }
        [JsonPropertyName("country")] public string? Country { get; set; }
        [JsonPropertyName("countryCode")] public string? CountryCode { get; set; }
        [JsonPropertyName("connected_providers")] public List<ConnectedProvider>? ConnectedProviders { get; set; }
        [JsonPropertyName("roles")] public List<string>? Roles { get; set; }

        [JsonIgnore]
        public string? Id => Stringify(IdRaw);

        [JsonIgnore]
        public string? Tier => Stringify(TierRaw);

        [JsonIgnore]
        public string? LinkedSteamId =>
            ConnectedProviders?.FirstOrDefault(p => string.Equals(p.Provider, "steam", StringComparison.OrdinalIgnoreCase))?.Id;

        [JsonIgnore]
        public string? LinkedSteamUsername =>
            ConnectedProviders?.FirstOrDefault(p => string.Equals(p.Provider, "steam", StringComparison.OrdinalIgnoreCase))?.Username;
    }

    public sealed class ConnectedProvider
    {
        [JsonPropertyName("provider")] public string? Provider { get; set; }
        [JsonPropertyName("id")] public string? Id { get; set; }
        [JsonPropertyName("username")] public string? Username { get; set; }
    }

    /// <summary>
    /// Ids and tiers may arrive as JSON numbers or strings. A number such as 42 becomes the text
    /// "42", while an absent or null field becomes null.
    /// </summary>
    private static string? Stringify(JsonElement el) =>
        el.ValueKind switch
        {
            JsonValueKind.String => el.GetString(),
            JsonValueKind.Undefined or JsonValueKind.Null => null,
            _ => el.GetRawText(),
        };

    // ---- lifecycle -------------------------------------------------------

    public event Action<State>? StateChanged;

    /// <summary>Diagnostic stream for the UI's "Copy diagnostics" button. Mirrors every
    /// [Diag] line through Trace.WriteLine (so a debugger still sees it) AND raises this
    /// event so MainWindow can buffer the lines and surface them in a panel users can copy.</summary>
    public event Action<string>? DiagnosticLog;

    private void Diag(string msg)
    {
        Trace.WriteLine($"[auth] {msg}");
        // Every line also goes to Trace before the event is raised, so a throwing subscriber loses
        // nothing there.
        try { DiagnosticLog?.Invoke(msg); } catch { /* never let UI handler break sign-in */ }
    }

    public State CurrentState
    {
        get { lock (_lock) return _state; }
    }

    /// <summary>Live access token for HTTP calls. Returns null when not signed in.</summary>
    public string? AccessToken
    {
        get { lock (_lock) return _accessToken; }
    }

    /// <summary>
    /// Try to restore a signed-in state from the on-disk token cache. The stored access token
    /// is checked against the profile endpoints; if it is rejected and a refresh_token is
    /// stored, a refresh is attempted. On success → go SignedIn. On failure → clear and
    /// return false.
    /// </summary>
    public async Task<bool> TryRestoreAsync(CancellationToken ct = default)
    {
        var stored = TokenStore.Load();
        if (stored is null) return false;

        // The refresh token and expiry are loaded into memory before validation so that
        // RefreshAsync can redeem the token if the stored access token is rejected.
        lock (_lock)
        {
            _refreshToken = stored.Refresh;
            _accessExpiresAtUtcMs = stored.ExpiresAtUtcMs;
        }

        try
        {
            var resolved = await ResolveSignedInStateAsync(stored.Access, ct);
            if (resolved is not null)
            {
                SetState(resolved, stored.Access);
                // A successful restore writes the same stored values back unchanged.
                TokenStore.Save(stored.Access, stored.Refresh, stored.ExpiresAtUtcMs);
                ScheduleProactiveRefresh();
                return true;
            }
            // Stored access token expired — if we still hold a refresh_token, try
            // redeeming it server-side before giving up. Worst case (refresh also
            // dead) the user gets a clean sign-in prompt; nothing else changes.
            if (!string.IsNullOrEmpty(stored.Refresh))
            {
                Diag("stored access token rejected - attempting refresh");
                var refreshed = await RefreshAsync(ct);
                // A true result means the refresh published a SignedIn state; the status is read
                // again rather than assumed.
                if (refreshed) return CurrentState.Status == Status.SignedIn;
                Diag("refresh failed - clearing stored tokens");
            }
            TokenStore.Clear();
            lock (_lock) { _refreshToken = null; _accessExpiresAtUtcMs = null; }
            return false;
        }
        catch
        {
            // Any exception ends the restore as not signed in. The stored tokens stay on disk in
            // this case; they are cleared only when both the profile check and the refresh have
            // failed.
            return false;
        }
    }

    /// <summary>
    /// Fetch a rich profile from the best endpoint we can hit with this access
    /// token. Tries `/user-details` first and falls back to `/get-user-info`
    /// when that fails. Returns null only when neither endpoint accepts the
    /// stored access token, which in practice means it has expired and the
    /// caller should fall through to a fresh sign-in.
    /// </summary>
    private async Task<State?> ResolveSignedInStateAsync(string token, CancellationToken ct)
    {
        Diag("resolving profile with stored access_token");
        try
        {
            Diag("→ GET /user-details (Authorization: Bearer access_token)");
            var details = await FetchUserDetailsAsync(token, ct);
            if (details is not null)
            {
                Diag("/user-details OK - populating rich profile");
                // A successful /user-details call returns the full profile; the fallback path
                // below yields a state with no Profile.
                return StateFromDetails(details);
            }
            Diag("/user-details returned null body - falling back");
        }
        catch (Exception ex)
        {
            Diag($"/user-details FAILED: {ex.Message}");
            Diag("falling back to /get-user-info…");
        }

        Diag("→ GET /get-user-info (Authorization: Bearer access_token)");
        var info = await FetchUserInfoAsync(token, ct);
        if (info is null)
        {
            Diag("/get-user-info also failed - treating session as expired");
            return null;
        }
        Diag($"/get-user-info OK - userId={info.UserId} tier={info.Tier} (no profile)");
        return new State
        {
            Status = Status.SignedIn,
            UserId = info.UserId,
            Tier = info.Tier,
        };
    }

    private static State StateFromDetails(UserDetailsData d) => new()
    {
        Status = Status.SignedIn,
        UserId = d.Id,
        Tier = d.Tier,
        Profile = new Profile
        {
            Email = d.Email,
            DiscordId = d.DiscordId,
            AccountCreatedAt = d.AccountCreatedAt,
            Name = d.Name,
            Avatar = d.Avatar,
            Banner = d.Banner,
            PrimaryColor = d.ProfilePrimaryColor,
            SecondaryColor = d.ProfileSecondaryColor,
            Country = d.Country,
            CountryCode = d.CountryCode,
            LinkedSteamId = d.LinkedSteamId,
            LinkedSteamUsername = d.LinkedSteamUsername,
            Roles = d.Roles,
        },
    };

    /// <summary>Kick off the browser flow in the background. Returns a locally generated id right away.</summary>
    public string Start()
    {
        CancellationTokenSource cts;
        lock (_lock)
        {
            // A new click cancels the previous flow's token. That flow then ends through its
            // OperationCanceledException handler without changing state.
            _flightCts?.Cancel();
            _flightCts = new CancellationTokenSource();
            cts = _flightCts;
        }
        var (verifier, challenge) = GeneratePkce();
        var challengeId = Guid.NewGuid().ToString("N");

        _ = Task.Run(async () =>
        {
            try
            {
                Diag("→ POST /auth/challenge");
                var (id, pollSecret) = await CreateChallengeAsync(challenge, cts.Token);
                // This assignment happens on the background task after the id has already been
                // returned to the caller.
                challengeId = id;
                // Only the first eight characters (or fewer for a short id) are logged.
                Diag($"/auth/challenge OK - challenge_id={id[..Math.Min(8, id.Length)]}…");

                var url = $"{Site}/sign-in?auth_device=launcher&auth_challenge={Uri.EscapeDataString(id)}";
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                Diag($"opened browser → polling /auth/challenge/{{id}}/status with Bearer poll_secret");
                // The current access token is passed through so that publishing AwaitingBrowser
                // does not drop an existing session's token.
                SetState(new State { Status = Status.AwaitingBrowser }, token: _accessToken);

                var exchangeCode = await PollForExchangeCodeAsync(id, pollSecret, cts.Token);
                Diag("poll OK - got exchange_code");
                Diag("→ POST /auth/token { grant_type:'exchange_code', exchange_code, code_verifier, challenge_id }");
                var tokens = await ExchangeCodeForTokenAsync(exchangeCode, verifier, id, cts.Token);
                Diag($"/auth/token OK - got access_token" +
                     (string.IsNullOrEmpty(tokens.RefreshToken) ? "" : " + refresh_token") +
                     (tokens.ExpiresIn is { } ttl ? $" (expires_in={ttl}s)" : ""));

                // Rich profile via /user-details; ResolveSignedInStateAsync falls back to
                // the narrower /get-user-info { userId, tier } when that fails.
                var resolved = await ResolveSignedInStateAsync(tokens.AccessToken!, cts.Token)
                    ?? throw new InvalidOperationException("neither /user-details nor /get-user-info returned a payload");

                var expiresAt = ComputeExpiresAtUtcMs(tokens.ExpiresIn);
                // Memory is updated before the state is saved and published, so a refresh
                // triggered by a StateChanged handler sees the new refresh token.
                lock (_lock) { _refreshToken = tokens.RefreshToken; _accessExpiresAtUtcMs = expiresAt; }
                TokenStore.Save(tokens.AccessToken!, tokens.RefreshToken, expiresAt);
                SetState(resolved, tokens.AccessToken);
                ScheduleProactiveRefresh();
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested) { /* user cancelled or new click superseded */ }
            catch (Exception ex)
            {
                // Errors keep the current access token but replace the whole state, including any
                // profile.
                SetState(new State { Status = Status.Error, Error = ex.Message }, token: _accessToken);
            }
        });

        return challengeId;
    }

    /// <summary>Cancel an in-flight flow without clearing tokens.</summary>
    public void Cancel()
    {
        CancellationTokenSource? cts;
        // The source is swapped out under the lock, so the same flow is never cancelled twice and
        // a later Start creates a new source.
        lock (_lock) { cts = _flightCts; _flightCts = null; }
        cts?.Cancel();
        if (_state.Status != Status.SignedIn)
            SetState(new State { Status = Status.Idle }, token: _accessToken);
    }

    public void SignOut()
    {
        Cancel();
        TokenStore.Clear();
        lock (_lock)
        {
            // SignOut clears the refresh token and timer under the same lock that the refresh
            // epoch check uses.
            _sessionEpoch++;          // invalidate any in-flight RefreshAsync result
            _refreshToken = null;
            _accessExpiresAtUtcMs = null;
            _refreshTimer?.Dispose();
            _refreshTimer = null;
        }
        SetState(new State { Status = Status.Idle }, token: null);
    }

    private void SetState(State next, string? token)
    {
        // Handlers are invoked outside the lock, so a handler may read CurrentState or AccessToken
        // without deadlocking.
        lock (_lock) { _state = next; _accessToken = token; }
        // The state and token are already committed before handlers run, so a throwing handler
        // cannot roll them back.
        try { StateChanged?.Invoke(next); } catch { /* never let UI handler break state */ }
    }

    // ---- Refresh -----------------------------------------------------------

    private static long? ComputeExpiresAtUtcMs(int? expiresInSeconds)
    {
        // Missing, zero or negative expires_in yields null. Null disables both the proactive timer
        // and the near-expiry check.
        if (expiresInSeconds is not > 0) return null;
        return DateTimeOffset.UtcNow.AddSeconds(expiresInSeconds.Value).ToUnixTimeMilliseconds();
    }

    public bool IsAccessTokenNearExpiry(long leadMs = 5 * 60 * 1000)
    {
        long? exp;
        lock (_lock) exp = _accessExpiresAtUtcMs;
        if (exp is null) return false;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Example: with 4 min left and the default 5 min lead this returns true. An already
        // expired token gives a negative difference and also returns true. An unknown expiry
        // always returns false.
        return (exp.Value - now) <= leadMs;
    }

    public Task<bool> RefreshAsync(CancellationToken ct = default)
    {
        lock (_refreshLock)
        {
            var existing = _inFlightRefresh;
            // Every concurrent caller gets the same pending task, so only one refresh_token
            // redemption is in flight at a time. A completed task is never handed out; a new call
            // after completion starts a fresh redemption.
            if (existing is not null && !existing.IsCompleted) return existing;
            _inFlightRefresh = RefreshAsyncCore(ct);
            return _inFlightRefresh;
        }
    }

    private async Task<bool> RefreshAsyncCore(CancellationToken ct)
    {
        string? rt;
        long startEpoch;
        // The refresh token and the epoch are captured together under one lock, so the epoch
        // compared later belongs to the same session as the token that was redeemed.
        lock (_lock) { rt = _refreshToken; startEpoch = _sessionEpoch; }
        if (string.IsNullOrEmpty(rt))
        {
            Diag("RefreshAsync skipped - no refresh_token in memory");
            return false;
        }
        try
        {
            Diag("→ POST /auth/token { grant_type:'refresh_token' }");
            var tokens = await RedeemRefreshTokenAsync(rt, ct);
            Diag("/auth/token refresh OK" + (tokens.ExpiresIn is { } ttl ? $" - new expires_in={ttl}s" : ""));

            var resolved = await ResolveSignedInStateAsync(tokens.AccessToken!, ct)
                ?? throw new InvalidOperationException("refresh produced an access token that neither profile endpoint accepted");

            var expiresAt = ComputeExpiresAtUtcMs(tokens.ExpiresIn);
            lock (_lock)
            {
                // The epoch check runs under the same lock that SignOut uses to bump it. A refresh
                // that started before SignOut therefore stores nothing, saves nothing and
                // publishes nothing, even though the network call itself was not cancelled.
                if (_sessionEpoch != startEpoch) { Diag("RefreshAsync result discarded - SignOut fired mid-flight"); return false; }
                _refreshToken = tokens.RefreshToken;
                _accessExpiresAtUtcMs = expiresAt;
            }
            TokenStore.Save(tokens.AccessToken!, tokens.RefreshToken, expiresAt);
            SetState(resolved, tokens.AccessToken);
            ScheduleProactiveRefresh();
            return true;
        }
        catch (Exception ex)
        {
            Diag($"RefreshAsync FAILED: {ex.Message}");
            return false;
        }
        finally
        {
            // This runs after the result is decided, so a caller arriving afterwards starts a new
            // refresh instead of receiving a finished one. It runs on success, failure and an
            // epoch discard alike.
            lock (_refreshLock) { _inFlightRefresh = null; }
        }
    }

    private void ScheduleProactiveRefresh()
    {
        long? exp;
        lock (_lock) exp = _accessExpiresAtUtcMs;
        // No known expiry (expires_in missing or not positive) means no proactive refresh is
        // scheduled at all.
        if (exp is null) return;

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        const long lead = 5 * 60 * 1000;
        // Floor at 30s so very-near-expiry tokens don't busy-loop, ceiling at
        // 2^30 - 1 ms (~12.4 days — well above any sane access-token TTL)
        // so the delay stays well inside the Timer's range.
        var delayMs = Math.Max(30_000, exp.Value - now - lead);
        delayMs = Math.Min(delayMs, 1_073_741_823L);

        lock (_lock)
        {
            _refreshTimer?.Dispose();
            // The timer is one-shot (period Infinite). The next timer is armed only when a refresh
            // succeeds and calls this method again, so a failed refresh leaves no timer running.
            // The old timer is disposed under the lock so only one is ever live.
            _refreshTimer = new Timer(_ => _ = RefreshAsync(), null, delayMs, Timeout.Infinite);
        }
        Diag($"proactive refresh scheduled in {delayMs / 1000}s");
    }

    // ---- PKCE ------------------------------------------------------------

    private static async Task<(string id, string pollSecret)> CreateChallengeAsync(string challenge, CancellationToken ct)
    {
        using var resp = await Http.PostAsJsonAsync($"{Backend}/auth/challenge", new { challenge, method = "S256" }, JsonOpts, ct);
        var env = await resp.Content.ReadFromJsonAsync<ChallengeEnvelope>(JsonOpts, ct);
        if (!resp.IsSuccessStatusCode || env?.Data is null
            || string.IsNullOrEmpty(env.Data.ChallengeId) || string.IsNullOrEmpty(env.Data.PollSecret))
        {
            throw new InvalidOperationException($"auth/challenge failed: {(int)resp.StatusCode}");
        }
        return (env.Data.ChallengeId, env.Data.PollSecret);
    }

    private static async Task<string> PollForExchangeCodeAsync(string challengeId, string pollSecret, CancellationToken ct)
    {
        // The wait between polls while the server answers 202 runs 1 s, 2 s, 4 s, 8 s, then 10 s
        // for every later poll.
        int[] delays = { 1000, 2000, 4000, 8000, 10000 };
        int n = 0;
        var deadline = DateTime.UtcNow + TimeSpan.FromMinutes(5);

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // The 5-minute deadline is checked only before each request. The final request or
            // delay can therefore finish a little past it.
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Sign-in timed out - the browser step wasn't completed in time.");

            using var req = new HttpRequestMessage(HttpMethod.Get, $"{Backend}/auth/challenge/{Uri.EscapeDataString(challengeId)}/status");
            req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {pollSecret}");
            using var resp = await Http.SendAsync(req, ct);

            if (resp.StatusCode == System.Net.HttpStatusCode.Accepted)
            {
                // The index is clamped to the last slot, so n can keep growing without running
                // past the array.
                await Task.Delay(delays[Math.Min(n++, delays.Length - 1)], ct);
                continue;
            }
            if (resp.IsSuccessStatusCode)
            {
                var env = await resp.Content.ReadFromJsonAsync<StatusEnvelope>(JsonOpts, ct);
                if (!string.IsNullOrEmpty(env?.ExchangeCode)) return env!.ExchangeCode!;
                throw new InvalidOperationException("auth/status: missing exchange_code in 200 response");
            }
            // Any status other than 202 or a 2xx ends polling at once; there is no retry on
            // errors.
            throw new InvalidOperationException($"auth/status: HTTP {(int)resp.StatusCode}");
        }
    }

    private static async Task<TokenData> ExchangeCodeForTokenAsync(string exchangeCode, string verifier, string challengeId, CancellationToken ct)
    {
        using var resp = await Http.PostAsJsonAsync($"{Backend}/auth/token", new
        {
            grant_type = "exchange_code",
            exchange_code = exchangeCode,
            code_verifier = verifier,
            challenge_id = challengeId,
        }, JsonOpts, ct);

        var env = await resp.Content.ReadFromJsonAsync<TokenEnvelope>(JsonOpts, ct);
        if (!resp.IsSuccessStatusCode || string.IsNullOrEmpty(env?.Data?.AccessToken))
            throw new InvalidOperationException($"auth/token failed: {(int)resp.StatusCode}");
        return env!.Data!;
    }

    private static async Task<TokenData> RedeemRefreshTokenAsync(string refreshToken, CancellationToken ct)
    {
        using var resp = await Http.PostAsJsonAsync($"{Backend}/auth/token", new
        {
            grant_type = "refresh_token",
            refresh_token = refreshToken,
        }, JsonOpts, ct);

        var env = await resp.Content.ReadFromJsonAsync<TokenEnvelope>(JsonOpts, ct);
        // A refresh response must carry a new refresh_token as well as an access token. The stored
        // refresh token is replaced by that new one, so a response without it is treated as
        // failure.
        if (!resp.IsSuccessStatusCode || string.IsNullOrEmpty(env?.Data?.AccessToken) || string.IsNullOrEmpty(env.Data.RefreshToken))
            throw new InvalidOperationException($"auth/token refresh failed: {(int)resp.StatusCode}");
        return env!.Data!;
    }

    /// <summary>
    /// Call the `/user-details` endpoint with just the access token —
    /// no API key, no HMAC. Throws on non-200 or an unparsable body so the caller
    /// can fall back to `/get-user-info`.
    /// </summary>
    private static async Task<UserDetailsData?> FetchUserDetailsAsync(string accessToken, CancellationToken ct)
    {
        // The request is disposed in finally, whether the call succeeds, throws on status, or
        // fails to parse.
        var req = new HttpRequestMessage(HttpMethod.Get, $"{Backend}/user-details");
        try
        {
            req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {accessToken}");
            using var resp = await Http.SendAsync(req, ct);
            // Read raw body once so we can log its size and still parse it.
            var raw = await resp.Content.ReadAsStringAsync(ct);
            Trace.WriteLine($"[auth] /user-details -> {(int)resp.StatusCode} {resp.ReasonPhrase} ({raw.Length} bytes)");
            // Non-success here throws, whereas /get-user-info returns null; the caller catches the
            // exception to fall back.
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"user-details: HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");

            UserDetailsEnvelope? env;
            try
            {
                env = System.Text.Json.JsonSerializer.Deserialize<UserDetailsEnvelope>(raw, JsonOpts);
            }
            catch (System.Text.Json.JsonException je)
            {
                throw new InvalidOperationException($"user-details: couldn't parse 200 body: {je.Message}");
            }
            if (env?.Data is null)
                throw new InvalidOperationException("user-details: 200 but no data envelope");
            return env.Data;
        }
        finally
        {
            req.Dispose();
        }
    }

    private static async Task<UserInfoData?> FetchUserInfoAsync(string accessToken, CancellationToken ct)
    {
        // `req` is owned by us (created locally, handed to SendAsync which borrows
        // it but doesn't dispose it). `resp` is owned too — `using var` covers both.
        using var req = new HttpRequestMessage(HttpMethod.Get, $"{Backend}/get-user-info");
        req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {accessToken}");
        using var resp = await Http.SendAsync(req, ct);
        Trace.WriteLine($"[auth] /get-user-info -> {(int)resp.StatusCode} {resp.ReasonPhrase}");
        // A non-success status yields null, which the caller treats as the session being rejected.
        if (!resp.IsSuccessStatusCode) return null;
        var env = await resp.Content.ReadFromJsonAsync<UserInfoEnvelope>(JsonOpts, ct);
        return env?.Data;
    }

    private static (string verifier, string challenge) GeneratePkce()
    {
        var bytes = RandomNumberGenerator.GetBytes(32);
        var verifier = Base64Url(bytes);
        // 32 random bytes give a 43-character verifier. The challenge is the SHA-256 of the
        // verifier's ASCII text, not of the raw bytes, which matches the S256 method sent to
        // /auth/challenge.
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        return (verifier, challenge);
    }

    /// <summary>
    /// URL-safe Base64 without '=' padding, as PKCE requires. For example, 32 bytes become 44
    /// standard characters and 43 after the padding is trimmed.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
}
