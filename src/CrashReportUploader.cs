using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace WelteVia.Services;

/// <summary>
/// Uploads a Content Manager crash report to the EvnoVia API, so admins don't have to ask
/// players for the files in Documents\Assetto Corsa\logs.
///
/// <para>The report is scrubbed before it leaves the machine. The upload itself is authenticated
/// as the signed-in user, so nothing reaches the endpoint without a login.</para>
/// </summary>
public static class CrashReportUploader
{
    public sealed record Result(bool Sent, string? ReportId, string? Error);

    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromSeconds(30);
    private const int MaxReportBytes = 2 * 1024 * 1024; // 2 MB
    private const int MaxAttempts = 3;

    // keyed by path, so a report already sent by this instance is not sent again.
    private static readonly ConcurrentDictionary<string, string> SentReports =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly HttpClient Http = new()
    {
        // per-attempt hard stop; a hung connection must not wedge the race flow.
        Timeout = TimeSpan.FromSeconds(60),
    };

    /// <summary>
    /// Declines with an error when there is no token.
    ///
    /// <paramref name="accessToken"/> reads the token at attempt time (it rotates on refresh);
    /// on 401 one refresh is attempted before the allowance is spent.
    /// </summary>
    public static Task<Result> SendAsync(string reportPath, Func<string?> accessToken, Func<Task<bool>> refreshToken)
        => SendAsync(reportPath, ApiBase(), accessToken, refreshToken, Http, delay => Task.Delay(delay));

    /// <summary>
    /// The overload with the API base, the HTTP client and the retry delay injected.
    /// </summary>
    internal static async Task<Result> SendAsync(
        string reportPath, string apiBase, Func<string?> accessToken, Func<Task<bool>> refreshToken,
        HttpClient http, Func<TimeSpan, Task> delay)
    {
        // A hit returns Sent with the cached id, which is an empty string when the service
        // answered 201 without a readable id; the key comparison ignores case.
        if (SentReports.TryGetValue(reportPath, out var existing))
        {
            return new Result(true, existing, null);
        }

        byte[] report;
        try
        {
            // keep reading and scrubbing the report off the caller's thread.
            report = await Task.Run(() => CrashReportScrubber.Scrub(File.ReadAllBytes(reportPath)));
        }
        catch (Exception e)
        {
            Trace.WriteLine("[crash-report] could not prepare report: " + e.GetType().Name);
            return new Result(false, null, "The crash report could not be read.");
        }

        // The limit applies to the scrubbed bytes, not the file on disk, so a large file that
        // scrubs down below 2 MB is still sent.
        if (report.Length > MaxReportBytes)
        {
            return new Result(false, null, "The crash report is too large to send.");
        }

        var refreshed = false;
        // The report bytes are read once and reused for every attempt, so each attempt sends the
        // same payload.
        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            // The token is read fresh on each pass, so after a successful refresh the retried
            // request carries the rotated token.
            var token = accessToken();
            if (string.IsNullOrEmpty(token))
            {
                return new Result(false, null, "Sign in to send crash reports.");
            }

            TimeSpan? retryAfter = null;
            try
            {
                using var request = BuildRequest(apiBase, report, Path.GetFileName(reportPath), token);
                using var response = await http.SendAsync(request);
                var status = (int)response.StatusCode;
                Trace.WriteLine($"[crash-report] attempt {attempt}: {status}");

                if (response.StatusCode == HttpStatusCode.Created)
                {
                    var id = ReadReportId(await response.Content.ReadAsStringAsync());
                    // Only a 201 marks the path as sent; any failure leaves it unmarked so a later
                    // call may try again.
                    SentReports[reportPath] = id ?? "";
                    return new Result(true, id, null);
                }

                // Only one refresh is allowed per call, so a second 401 falls through to the
                // rejection branch and returns the API's error.
                if (response.StatusCode == HttpStatusCode.Unauthorized && !refreshed)
                {
                    refreshed = true;
                    if (await refreshToken())
                    {
                        // Undoing the increment means a 401 plus refresh still leaves all three
                        // upload attempts; the continue also skips the backoff delay.
                        attempt--; // the refresh is not an attempt at the upload
                        continue;
                    }
                    return new Result(false, null, "Your session expired. Sign in again to send the report.");
                }

                // A 429 is final and not retried, even though other attempts remain.
                if (response.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    return new Result(false, null, "You've sent several reports recently. Try again later.");
                }

                // Only timeouts and gateway errors are retried; every other status, including 500,
                // ends the call with the server's error text or the status code.
                if (status == 408 || status is 502 or 503 or 504)
                {
                    // Only a relative Retry-After is used; an absolute date leaves this null, so
                    // the linear backoff applies.
                    retryAfter = response.Headers.RetryAfter?.Delta;
                }
                else
                {
                    var error = await ReadError(response);
                    return new Result(false, null, error ?? $"The report was rejected ({status}).");
                }
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                // Transport failures and timeouts fall through to the backoff below and count as a
                // spent attempt.
                Trace.WriteLine($"[crash-report] attempt {attempt} failed: {e.GetType().Name}");
            }

            if (attempt < MaxAttempts)
            {
                // Backoff is 5 s then 10 s unless the server asked otherwise; any wait is capped
                // at 30 s. No delay follows the last attempt.
                await delay(Min(retryAfter ?? TimeSpan.FromSeconds(5 * attempt), MaxRetryDelay));
            }
        }

        return new Result(false, null, "Couldn't reach EvnoVia right now. Try again in a few minutes.");
    }

    private static HttpRequestMessage BuildRequest(string apiBase, byte[] report, string fileName, string token)
    {
        var content = new ByteArrayContent(report);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

        // The part is named "report" and carries the original file name, not a path.
        var form = new MultipartFormDataContent { { content, "report", fileName } };
        return new HttpRequestMessage(HttpMethod.Post, apiBase + "/launcher/crash-reports")
        {
            Content = form,
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) },
        };
    }

    private static string? ReadReportId(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Any body without data.id as a string yields null, yet the upload still counts as
            // sent.
            return doc.RootElement.GetProperty("data").GetProperty("id").GetString();
        }
        catch (Exception) { return null; }
    }

    /// <summary>The API's own error message, when it sent one.</summary>
    private static async Task<string?> ReadError(HttpResponseMessage response)
    {
        try
        {
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null;
        }
        catch (Exception) { return null; }
    }

    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;

    private const string ProductionApiBase = "https://api.evnovia.example";

    /// <summary>
    /// Where the upload goes.
    ///
    /// A production build uploads to production, full stop. Only canary installs read
    /// <c>EVNOVIA_CRASH_REPORT_API</c>, which points the endpoint under test at its own deployment.
    ///
    /// The override is accepted only for https hosts under the production domain or for
    /// loopback hosts; anything else falls back to production.
    /// </summary>
    private const string ApiOverrideVariable = "EVNOVIA_CRASH_REPORT_API";

    private static string ApiBase()
    {
        if (!ProductIdentity.IsCanary)
        {
            return ProductionApiBase;
        }

        var raw = Environment.GetEnvironmentVariable(ApiOverrideVariable)?.Trim().TrimEnd('/');
        // An https host under the production domain is accepted, and so is a loopback host on any
        // scheme. The apex domain is matched exactly and subdomains by suffix, so a host merely
        // ending in the name without a dot is refused.
        if (string.IsNullOrEmpty(raw) || !Uri.TryCreate(raw, UriKind.Absolute, out var parsed)
            || (parsed.Scheme != Uri.UriSchemeHttps
                || (parsed.Host != "evnovia.example" && !parsed.Host.EndsWith(".evnovia.example"))) && !EntryListDevConfig.IsLoopbackHost(parsed))
        {
            return ProductionApiBase;
        }

        Trace.WriteLine($"[crash-report] using {raw} ({ApiOverrideVariable})");
        return raw;
    }

    // ---- CM report discovery ----

    /// <summary>
    /// The newest CM crash report produced since the given moment, if any.
    /// </summary>
    public static string? FindFreshReport(DateTime sinceUtc)
    {
        try
        {
            // Documents\Assetto Corsa\logs, via the shared path resolver.
            var folder = Path.Combine(AcPaths.GetDocumentsAcFolder(), "logs");
            if (!Directory.Exists(folder))
            {
                return null;
            }

            // Matching uses the file's last write time; when several reports qualify, the newest
            // wins. The boundary is inclusive.
            return new DirectoryInfo(folder)
                .EnumerateFiles("crash_*.report")
                .Where(f => f.LastWriteTimeUtc >= sinceUtc)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault()?.FullName;
        }
        catch (Exception e)
        {
            Trace.WriteLine("[crash-report] lookup failed: " + e.Message);
            return null;
        }
    }
}
