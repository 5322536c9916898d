/*
 * Keeps one Socket.IO connection to the friends presence service, authenticated with an access
 * token. It forwards the raw JSON of three server events to subscribers. _lock guards the socket,
 * the last token and the cached snapshot with its arrival time. After each connect a background
 * loop re-requests the snapshot until one newer than the connection arrives. StopAsync clears all
 * cached state, ReconnectAsync rebuilds the socket with the remembered token, and DisposeAsync
 * simply stops.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using SocketIOClient;

namespace WelteVia.Services;

/// <summary>
/// Presence is server-authored. The launcher connects with its access token and
/// renders the latest authoritative friend snapshot plus one-off presence hints.
/// </summary>
public sealed class FriendsPresenceClient : IAsyncDisposable
{
    /// <summary>
    /// LastSnapshotAtMs is the Unix-millisecond time the last snapshot was received, or null if
    /// none has arrived since start or the last stop.
    /// </summary>
    public sealed record PresenceStatus(bool Connected, long? LastSnapshotAtMs);

    private const string EndpointUrl = "https://api.presence-service.example";
    private const string NamespacePath = "/friends";
    private const string SocketPath = "/ws";
    private const int ConnectTimeoutMs = 15_000;

    /// <summary>
    /// Guards _socket, _lastSnapshotAtUtc, _lastSnapshotJson and _lastAccessToken; events are
    /// raised and awaits happen outside it.
    /// </summary>
    private readonly object _lock = new();
    private SocketIOClient.SocketIO? _socket;
    private DateTime? _lastSnapshotAtUtc;
    private string? _lastSnapshotJson;
    /// <summary>
    /// Kept only so ReconnectAsync can restart without the caller passing the token again;
    /// StopAsync clears it.
    /// </summary>
    private string? _lastAccessToken;

    /// <summary>Raw JSON payload from the server's friends:snapshot event.</summary>
    public event Action<string>? SnapshotReceived;

    /// <summary>Raw JSON payload from friend:presence (one-off hint).</summary>
    public event Action<string>? PresenceUpdated;

    /// <summary>Raw JSON payload from friend:launcher-presence.</summary>
    public event Action<string>? LauncherPresenceUpdated;

    public event Action? Connected;

    public event Action<string?>? Disconnected;

    public event Action<string>? ErrorOccurred;

    /// <summary>Diagnostic hook; never shown in the UI.</summary>
    public event Action<string>? DiagnosticLog;

    /// <summary>
    /// Some paths write to Trace only and never reach DiagnosticLog subscribers.
    /// </summary>
    private void Log(string msg)
    {
        System.Diagnostics.Trace.WriteLine("[friends-presence] " + msg);
        DiagnosticLog?.Invoke(msg);
    }

    public bool IsConnected
    {
        get
        {
            lock (_lock)
            {
                return _socket?.Connected == true;
            }
        }
    }

    public async Task StartAsync(string? accessToken)
    {
        if (string.IsNullOrEmpty(accessToken))
        {
            System.Diagnostics.Trace.WriteLine("[friends-presence] StartAsync skipped - no access token");
            return;
        }

        SocketIOClient.SocketIO sock;
        lock (_lock)
        {
            // The token is stored even when the socket is already connected, so a later
            // ReconnectAsync uses the newest token.
            _lastAccessToken = accessToken;
            if (_socket is { Connected: true })
            {
                return;
            }

            // Only a socket that is not connected reaches this point; it is disposed before being
            // replaced.
            _socket?.Dispose();
            // The library retries dropped connections every 5 to 30 seconds with 50% jitter,
            // giving up after 60 attempts.
            var options = new SocketIOOptions
            {
                Path = SocketPath,
                Transport = SocketIOClient.Transport.TransportProtocol.WebSocket,
                Auth = new Dictionary<string, string> { ["token"] = accessToken },
                ConnectionTimeout = TimeSpan.FromMilliseconds(ConnectTimeoutMs),
                Reconnection = true,
                ReconnectionDelay = 5000,
                ReconnectionDelayMax = 30000,
                RandomizationFactor = 0.5,
                ReconnectionAttempts = 60,
            };
            sock = new SocketIOClient.SocketIO(EndpointUrl + NamespacePath, options);

            // The handler captures this exact socket, so its retry loop can tell when a newer
            // socket has replaced it; the task is not awaited.
            sock.OnConnected += (_, _) =>
            {
                Log("connected id=" + sock.Id);
                Connected?.Invoke();
                _ = RequestSnapshotWithRetryAsync(sock);
            };
            sock.OnDisconnected += (_, reason) =>
            {
                Log("disconnected: " + reason);
                Disconnected?.Invoke(reason);
            };
            sock.OnError += (_, err) =>
            {
                Log("error: " + err);
                ErrorOccurred?.Invoke(err);
            };
            sock.OnReconnectAttempt += (_, attempt) =>
            {
                System.Diagnostics.Trace.WriteLine($"[friends-presence] reconnect attempt {attempt}");
            };
            sock.On("friends:snapshot", res =>
            {
                var payload = res.GetValue<JsonElement>(0).GetRawText();
                lock (_lock)
                {
                    // Timestamp and payload are stored under the lock before the event fires, so
                    // the retry loop and ResendLastSnapshot see this snapshot.
                    _lastSnapshotAtUtc = DateTime.UtcNow;
                    _lastSnapshotJson = payload;
                }
                Log($"friends:snapshot received ({payload.Length} bytes)");
                SnapshotReceived?.Invoke(payload);
            });
            sock.On("friend:presence", res =>
            {
                var payload = res.GetValue<JsonElement>(0).GetRawText();
                System.Diagnostics.Trace.WriteLine($"[friends-presence] friend:presence ({payload.Length} bytes)");
                PresenceUpdated?.Invoke(payload);
            });
            sock.On("friend:launcher-presence", res =>
            {
                var payload = res.GetValue<JsonElement>(0).GetRawText();
                System.Diagnostics.Trace.WriteLine($"[friends-presence] friend:launcher-presence ({payload.Length} bytes)");
                LauncherPresenceUpdated?.Invoke(payload);
            });

            // The socket is published before ConnectAsync so other calls can see and stop it;
            // connecting happens outside the lock because it awaits.
            _socket = sock;
        }

        try
        {
            await sock.ConnectAsync();
        }
        catch (Exception ex)
        {
            // Initial connect failures are reported through ErrorOccurred instead of being thrown
            // to the caller.
            Log("initial connect failed: " + ex.Message);
            ErrorOccurred?.Invoke(ex.Message);
        }
    }

    /// <summary>
    /// Re-requests the snapshot after connecting, up to five times, until one arrives
    /// that is newer than this connection, or the socket is replaced or disconnected.
    /// </summary>
    private async Task RequestSnapshotWithRetryAsync(SocketIOClient.SocketIO sock)
    {
        // For example, after a connect at time T, up to five refreshes go out about 1.5 s apart,
        // so the loop gives up after roughly 7.5 s.
        var connectedAtUtc = DateTime.UtcNow;
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            try
            {
                await sock.EmitAsync("friends:refresh");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[friends-presence] friends:refresh emit failed: " + ex.Message);
            }

            await Task.Delay(1500);
            lock (_lock)
            {
                // A snapshot received before this connection's start does not count, since it may
                // belong to an earlier session.
                if (_lastSnapshotAtUtc is { } at && at >= connectedAtUtc)
                {
                    return;
                }
                // Stops retrying once StopAsync or ReconnectAsync has swapped out or cleared
                // _socket, or this socket has dropped.
                if (!ReferenceEquals(_socket, sock) || !sock.Connected)
                {
                    return;
                }
            }
        }

        Log("no snapshot after refresh retries - friends may show offline until next reconnect");
    }

    /// <summary>
    /// Asks the server to re-emit the friends snapshot, if connected.
    /// </summary>
    public async Task RequestRefreshAsync()
    {
        SocketIOClient.SocketIO? sock;
        lock (_lock)
        {
            sock = _socket;
        }

        // This pattern also fails for null, so calling before StartAsync or after StopAsync only
        // logs.
        if (sock is not { Connected: true })
        {
            System.Diagnostics.Trace.WriteLine("[friends-presence] friends:refresh skipped - not connected");
            return;
        }

        try
        {
            await sock.EmitAsync("friends:refresh");
            System.Diagnostics.Trace.WriteLine("[friends-presence] friends:refresh emitted");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine("[friends-presence] friends:refresh emit failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Raises SnapshotReceived again with the cached snapshot, if there is one.
    /// </summary>
    public void ResendLastSnapshot()
    {
        string? snapshot;
        lock (_lock)
        {
            snapshot = _lastSnapshotJson;
        }

        if (snapshot is not null)
        {
            // Raised outside the lock so handlers can call back into this client without blocking
            // on _lock.
            SnapshotReceived?.Invoke(snapshot);
        }
    }

    public async Task StopAsync()
    {
        SocketIOClient.SocketIO? sock;
        lock (_lock)
        {
            // The state is cleared under the lock first, so in-flight retry loops stop and
            // GetStatus reports no snapshot. The awaited disconnect happens afterwards.
            sock = _socket;
            _socket = null;
            _lastAccessToken = null;
            _lastSnapshotAtUtc = null;
            _lastSnapshotJson = null;
        }

        if (sock is null)
        {
            return;
        }

        try
        {
            await sock.DisconnectAsync();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine("[friends-presence] disconnect error: " + ex.Message);
        }

        // Disposed even when the disconnect threw.
        sock.Dispose();
    }

    /// <summary>
    /// User-driven rebuild: drops the current socket, even if connected, and starts
    /// again with the last access token.
    /// </summary>
    public async Task ReconnectAsync()
    {
        string? token;
        SocketIOClient.SocketIO? oldSock;
        lock (_lock)
        {
            token = _lastAccessToken;
            oldSock = _socket;
            _socket = null;   // must not early-return out of StartAsync below
        }

        System.Diagnostics.Trace.WriteLine("[friends-presence] reconnect requested");
        DiagnosticLog?.Invoke("reconnect requested");
        if (oldSock is not null)
        {
            try
            {
                await oldSock.DisconnectAsync();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[friends-presence] reconnect disconnect failed: " + ex.Message);
            }
            oldSock.Dispose();
        }

        // After StopAsync the token is null, so this only logs and does not connect.
        await StartAsync(token);
    }

    /// <summary>Snapshot for diagnostics (never shown in the UI).</summary>
    public PresenceStatus GetStatus()
    {
        lock (_lock)
        {
            return new PresenceStatus(
                Connected: _socket?.Connected == true,
                LastSnapshotAtMs: _lastSnapshotAtUtc is { } at ? new DateTimeOffset(at, TimeSpan.Zero).ToUnixTimeMilliseconds() : null);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }
}
