/*
 * Wraps outgoing HTTP calls to time them and gather per-endpoint call counts, failures and
 * duration samples, which DrainSummary hands out and resets. Each client made by Client sends its
 * requests through Handler. Handler turns the URL into an endpoint key, records the outcome under
 * Gate, and updates the CallTrace that BeginTrace placed in the current async flow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace WelteVia.Services
{
    public static partial class ApiMetrics
    {
        private const int MaxSamplesPerEndpoint = 500;
        private const int MaxEndpoints = 100;

        private static readonly object Gate = new();
        /// <summary>
        /// DrainSummary replaces this dictionary wholesale, so it is only read or written while
        /// Gate is held.
        /// </summary>
        private static Dictionary<string, Stats> _window = new();
        /// <summary>
        /// AsyncLocal makes a trace set by BeginTrace visible to requests awaited later in the same
        /// async flow, but not in unrelated flows.
        /// </summary>
        private static readonly AsyncLocal<CallTrace?> CurrentTrace = new();
        private static readonly HashSet<string> ParamParents = new() { "scores", "users", "user", "players", "player", "profile", "profiles" };

        public static HttpClient Client(TimeSpan timeout)
        {
            var client = new HttpClient(new Handler { InnerHandler = new HttpClientHandler() });
            client.Timeout = timeout;
            return client;
        }

        public static CallTrace BeginTrace()
        {
            var trace = new CallTrace();
            CurrentTrace.Value = trace;
            return trace;
        }

        public static object? DrainSummary()
        {
            Dictionary<string, Stats> snapshot;
            lock (Gate)
            {
                if (_window.Count == 0) return null;
                // Swapping in a fresh dictionary under the lock means Record never touches the
                // snapshot again, so the summary can be built outside the lock.
                snapshot = _window;
                _window = new Dictionary<string, Stats>();
            }

            return new
            {
                endpoints = snapshot
                    .OrderByDescending(kv => kv.Value.Calls)
                    .Select(kv => new
                    {
                        endpoint = kv.Key,
                        calls = kv.Value.Calls,
                        failures = kv.Value.Failures,
                        p95_ms = P95(kv.Value.Durations),
                    })
                    .ToList(),
            };
        }

        private static int? P95(List<int> durations)
        {
            if (durations.Count == 0) return null;
            var sorted = durations.OrderBy(d => d).ToList();
            // Nearest-rank percentile: with 20 samples, ceil(19) - 1 = 18 picks the 19th smallest;
            // with one sample it picks that sample.
            return sorted[(int)Math.Ceiling(sorted.Count * 0.95) - 1];
        }

        internal static string Normalize(Uri? uri)
        {
            if (uri is null) return "unknown";

            var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var normalized = new string[segments.Length];
            for (int i = 0; i < segments.Length; i++)
            {
                var seg = segments[i].ToLowerInvariant();
                var parent = i > 0 ? segments[i - 1].ToLowerInvariant() : null;
                // These segments become :id: all-digit segments, hex-like segments of 16 or more
                // characters, anything over 32 characters, and any segment after a listed parent
                // other than maps. A segment after maps, past the first position, becomes :map.
                // For /api/users/42/maps/spa this gives api/users/:id/maps/:map.
                normalized[i] = IdSegment().IsMatch(seg) || seg.Length > 32 ? ":id"
                    : parent != null && ParamParents.Contains(parent) && seg != "maps" ? ":id"
                    : parent == "maps" && i > 1 ? ":map"
                    : seg;
            }

            var hostType = uri.HostNameType;
            // Literal IP hosts collapse to a single key, so calls to different servers share one
            // set of stats.
            var host = hostType == UriHostNameType.IPv4 || hostType == UriHostNameType.IPv6 ? "game-server" : uri.Host.ToLowerInvariant();
            return host + "/" + string.Join('/', normalized);
        }

        [GeneratedRegex("^\\d+$|^[0-9a-f-]{16,}$", RegexOptions.IgnoreCase)]
        private static partial Regex IdSegment();

        private static void Record(string endpoint, int ms, bool failed)
        {
            lock (Gate)
            {
                if (!_window.TryGetValue(endpoint, out var stats))
                {
                    // Once 100 endpoints are tracked, calls to new endpoints are dropped until the
                    // next drain; endpoints already tracked still count.
                    if (_window.Count >= MaxEndpoints) return;
                    stats = _window[endpoint] = new Stats();
                }

                stats.Calls++;
                if (failed) stats.Failures++;

                if (stats.Durations.Count < MaxSamplesPerEndpoint)
                {
                    stats.Durations.Add(ms);
                    return;
                }
                // After 500 samples, each new duration overwrites a random slot. This keeps the
                // list bounded while later calls can still enter it.
                stats.Durations[Random.Shared.Next(MaxSamplesPerEndpoint)] = ms;
            }
        }

        private sealed class Stats
        {
            public int Calls;
            public int Failures;
            public readonly List<int> Durations = new();
        }

        public sealed class CallTrace
        {
            public string? Endpoint { get; set; }
            public int? LatencyMs { get; set; }
            public bool Failed { get; set; }
        }

        private sealed class Handler : DelegatingHandler
        {
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var endpoint = Normalize(request.RequestUri);
                var sw = Stopwatch.StartNew();
                // Starts true so that a thrown exception, such as a timeout or cancellation, is
                // recorded as a failure in finally.
                bool failed = true;
                try
                {
                    var response = await base.SendAsync(request, cancellationToken);
                    failed = !response.IsSuccessStatusCode;
                    return response;
                }
                finally
                {
                    int ms = (int)sw.ElapsedMilliseconds;
                    Record(endpoint, ms, failed);
                    var trace = CurrentTrace.Value;
                    // The trace keeps the most recent failing call, or the most recent call if
                    // none has failed; a later success never overwrites a recorded failure.
                    if (trace != null && (failed || !trace.Failed))
                    {
                        trace.Endpoint = endpoint;
                        trace.LatencyMs = ms;
                        trace.Failed |= failed;
                    }
                }
            }
        }
    }
}
