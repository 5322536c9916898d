using System;
using System.Collections.Generic;
using Timer = System.Threading.Timer;

namespace WelteVia.Services;

/// <summary>
/// Coalesced friend-request notifications. Within a short window a single new request
/// gets its own line, several get one summary, and nothing new while the launcher is
/// foreground. Toaster only knows (id, sender) pairs and a foreground flag.
/// </summary>
internal sealed class FriendRequestToaster
{
    private const int CoalesceMs = 3000;

    private readonly object _gate = new();
    private readonly HashSet<string> _toasted = new();
    private readonly List<string> _pendingNames = new();
    private Timer? _timer;
    private bool _summaryShown;

    public FriendRequestToaster(Func<bool> enabled, Func<bool> isForeground)
    {
        _enabled = enabled;
        _isForeground = isForeground;
    }

    /// <summary>Called after the pending list refreshed: fresh request ids + sender.</summary>
    public void OnNewRequest(string id, string senderName)
    {
        // Requests that arrive while the launcher is in the foreground or while toasts are
        // disabled are not recorded, so they can toast later if they arrive again.
        if (!_enabled() || _isForeground())
        {
            return;
        }

        lock (_gate)
        {
            // Ids already toasted or seeded are dropped, so a list refresh that repeats an id does
            // not toast it again.
            if (!_toasted.Add(id))
            {
                return;
            }
            _pendingNames.Add(string.IsNullOrWhiteSpace(senderName) ? "Someone" : senderName);
            _timer ??= new Timer(Flush, null, Timeout.Infinite, Timeout.Infinite);
            // Each new request resets the 3000 ms window. A steady stream keeps postponing the
            // flush until a 3 s gap occurs.
            _timer.Change(CoalesceMs, Timeout.Infinite);
        }
    }

    /// <summary>
    /// Marks every given notification id as already toasted so it cannot be toasted again.
    /// </summary>
    public void SeedSeen(IEnumerable<string> notificationIds)
    {
        lock (_gate)
        {
            foreach (var id in notificationIds)
            {
                _toasted.Add(id);
            }
        }
    }

    /// <summary>
    /// Single summary on launcher open per session (never per-request).
    /// </summary>
    public void ShowStartupSummary(IReadOnlyList<string> pendingSenderNames)
    {
        bool first;
        lock (_gate)
        {
            // The flag is set even when nothing is shown, so a later call in the same session
            // stays silent even if the first call had no names.
            first = !_summaryShown;
            _summaryShown = true;
        }

        if (!first || !_enabled() || pendingSenderNames.Count == 0)
        {
            return;
        }

        if (pendingSenderNames.Count == 1)
        {
            NotificationService.Show(
                "friend_request",
                "Friend request",
                Named(pendingSenderNames[0]) + " sent you a friend request.");
            return;
        }

        NotificationService.Show(
            "friend_request",
            "Friend requests",
            $"You have {pendingSenderNames.Count} friend requests.");
    }

    private void Flush(object? _)
    {
        List<string> names;
        lock (_gate)
        {
            names = new List<string>(_pendingNames);
            _pendingNames.Clear();
            // The timer is disposed inside its own callback and recreated on the next request, so
            // each batch uses a fresh timer.
            _timer?.Dispose();
            _timer = null;
        }

        if (names.Count == 0)
        {
            return;
        }

        if (names.Count == 1)
        {
            NotificationService.Show(
                "friend_request",
                "Friend request",
                names[0] + " sent you a friend request.");
        }
        else
        {
            NotificationService.Show(
                "friend_request",
                "Friend requests",
                $"You have {names.Count} new friend requests.");
        }
    }

    private static string Named(string name) =>
        string.IsNullOrWhiteSpace(name) ? "Someone" : name;

    private readonly Func<bool> _enabled;
    private readonly Func<bool> _isForeground;
}
