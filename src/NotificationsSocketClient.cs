/*
 * Keeps one Socket.IO connection to the notifications service and republishes its connection,
 * error and notification events as plain .NET events carrying strings. StartAsync builds and
 * connects a socket under a lock, replacing any previous socket that is not connected. StopAsync
 * detaches the socket under the same lock, then disconnects and disposes it outside the lock.
 * Notification handlers must be subscribed before StartAsync, because each forwarder keeps the
 * delegate present at setup.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using SocketIOClient;

namespace WelteVia.Services;

/// <summary>
/// Socket.IO connection to the notifications service. Incoming notification events
/// are forwarded raw to the matching events of this class.
/// </summary>
public sealed class NotificationsSocketClient : IAsyncDisposable
{
    /// <summary>
    /// Guards _socket; every read or swap of that field happens inside this lock.
    /// </summary>
    private readonly object _lock = new();
    private SocketIO? _socket;

    public event Action<string>? ListReceived;
    public event Action<string>? NewNotification;
    public event Action<string>? NotificationUpdated;
    public event Action<string>? NotificationDeleted;
    public event Action? Connected;
    public event Action<string>? Disconnected;
    public event Action<string>? ErrorOccurred;
    public event Action<string>? DiagnosticLog;

    private static string EndpointUrl
    {
        get
        {
            var url = Environment.GetEnvironmentVariable("EVNOVIA_NOTIFICATIONS_WS_URL");
            // An unset or empty variable falls back to the built-in endpoint.
            return string.IsNullOrEmpty(url) ? "https://notifications.launcher.example" : url;
        }
    }

    private const string SocketPath = "/socket.io/";
    private const int ConnectTimeoutMs = 15000;

    private void Log(string msg)
    {
        System.Diagnostics.Trace.WriteLine($"[notif-socket] {msg}");
        DiagnosticLog?.Invoke(msg);
    }

    public bool IsConnected
    {
        get { lock (_lock) { return _socket?.Connected ?? false; } }
    }

    public async Task StartAsync(string accessToken)
    {
        if (string.IsNullOrEmpty(accessToken))
        {
            System.Diagnostics.Trace.WriteLine("[notif-socket] StartAsync skipped - no access token");
            return;
        }

        SocketIO? socket;
        lock (_lock)
        {
            // A live connection is kept as is. Any other previous socket, such as one still
            // retrying, is disposed before a fresh one replaces it.
            if (_socket?.Connected == true) return;
            _socket?.Dispose();

            var uri = EndpointUrl;
            var options = new SocketIOOptions
            {
                Path = SocketPath,
                Transport = SocketIOClient.Transport.TransportProtocol.WebSocket,
                Auth = new Dictionary<string, string> { ["token"] = $"Bearer {accessToken}" },
                Query = new[] { new KeyValuePair<string, string>("env", "production") },
                ConnectionTimeout = TimeSpan.FromMilliseconds(ConnectTimeoutMs),
                Reconnection = true,
                ReconnectionDelay = 5000,
                ReconnectionDelayMax = 30000,
                RandomizationFactor = 0.5,
                ReconnectionAttempts = 60
            };

            socket = new SocketIO(uri, options);

            socket.OnConnected += (_, _) =>
            {
                // Refers to the captured local socket, so the handler keeps pointing at this
                // instance even after _socket changes.
                Log($"connected id={socket.Id}");
                Connected?.Invoke();
            };
            socket.OnDisconnected += (_, reason) =>
            {
                Log($"disconnected: {reason}");
                Disconnected?.Invoke(reason);
            };
            socket.OnError += (_, err) =>
            {
                Log($"error: {err}");
                ErrorOccurred?.Invoke(err);
            };

            // Payloads are forwarded raw; each consumer parses what it understands.
            Forward(socket, "notifications_list", ListReceived);
            Forward(socket, "new_notification", NewNotification);
            Forward(socket, "notification_update", NotificationUpdated);
            Forward(socket, "notification_deleted", NotificationDeleted);

            _socket = socket;
        }

        try
        {
            // Connecting happens after the lock is released, because a lock block cannot contain
            // an await; IsConnected and StopAsync are not blocked while the connection is being
            // made.
            await socket.ConnectAsync();
        }
        catch (Exception e)
        {
            // Reconnection is enabled, so the first failed attempt is not treated as fatal.
            Log($"initial connect failed: {e.Message}");
            ErrorOccurred?.Invoke(e.Message);
        }
    }

    private void Forward(SocketIO socket, string eventName, Action<string>? sink)
    {
        // The sink is the event's delegate as it was when StartAsync ran, so handlers added to the
        // event later are never invoked by this socket.
        socket.On(eventName, response =>
        {
            // Only the first event argument is forwarded, as its raw JSON text.
            var json = response.GetValue<JsonElement>(0).GetRawText();
            System.Diagnostics.Trace.WriteLine($"[notif-socket] {eventName} ({json.Length} bytes)");
            sink?.Invoke(json);
        });
    }

    public async Task StopAsync()
    {
        SocketIO? socket;
        // Taking the socket and nulling the field in one step means a second StopAsync, or
        // DisposeAsync after StopAsync, finds null and returns.
        lock (_lock)
        {
            socket = _socket;
            _socket = null;
        }
        if (socket == null) return;
        try { await socket.DisconnectAsync(); }
        catch (Exception e) { System.Diagnostics.Trace.WriteLine($"[notif-socket] disconnect error: {e.Message}"); }
        // Dispose still runs when DisconnectAsync threw, because that exception is caught above.
        socket.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }
}
