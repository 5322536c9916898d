using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace WelteVia.Services;

/// Downloads one car archive with progress, SHA-256 verification, and resume.
/// Data is written to <destPath>.part and renamed to the final path once verified.
public sealed class EntryListDownloader
{
    private const int MaxAttempts = 5;
    private const int BufferSize = 81920;
    // No overall timeout: stalled transfers are caught per read by IdleTimeout.
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// Transient network failure, safe to retry by resuming the .part file.
    private static bool IsTransient(Exception e) =>
        (e is HttpRequestException || e is IOException || e is TimeoutException) && !InstallFailure.IsLocalIoFailure(e);
    /// URL expired mid-transfer; re-resolve a fresh URL and retry.
    private sealed class LinkExpiredException : Exception { }
    /// Local partial can't be used to resume; delete it and restart clean.
    private sealed class RestartException : Exception { }

    private static bool IsRetryable(Exception e) =>
        IsTransient(e) || e is LinkExpiredException || e is RestartException;

    /// A download is aborted after this long with no data received, so a stalled
    /// connection cannot hang an install indefinitely.
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(30);

    public sealed record Progress(string CarId, long Received, long Total, double BytesPerSecond);

    /// One car to <paramref name="destPath"/>; <paramref name="resolveUrl"/>
    /// supplies the signed download URL.
    public Task DownloadCarAsync(
        EntryListClient.Car car,
        Func<CancellationToken, Task<string>> resolveUrl,
        string destPath,
        Action<Progress>? onProgress,
        CancellationToken ct = default)
        => DownloadFileAsync(car.CarId ?? "", car.FileSize, car.Sha256, resolveUrl, destPath, onProgress, ct);

    /// Shared resumable downloader: retries with exponential backoff, resumes from
    /// the .part file via a Range request, aborts after IdleTimeout of no data, and
    /// re-resolves the URL after a SHA-256 mismatch. <paramref name="label"/> is the
    /// car id or a driver-facing name for logs and progress.
    public async Task DownloadFileAsync(
        string label,
        long expectedSize,
        string? expectedSha256,
        Func<CancellationToken, Task<string>> resolveUrl,
        string destPath,
        Action<Progress>? onProgress,
        CancellationToken ct = default)
    {
        var partPath = destPath + ".part";
        const int maxProtocolAttempts = 3;
        // Outer loop: each pass resolves a fresh URL and is repeated only after a SHA-256
        // mismatch. Inner loop: up to MaxAttempts tries, resuming the .part file; an expired link
        // is re-resolved.
        for (var protocolAttempt = 1; protocolAttempt <= maxProtocolAttempts; protocolAttempt++)
        {
            var url = await resolveUrl(ct);
            Exception? terminal = null;
            for (var attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    await DownloadAttemptAsync(label, url, partPath, expectedSize, onProgress, ct);
                    terminal = null;
                    break;
                }
                catch (Exception ex) when (IsRetryable(ex) && attempt < MaxAttempts && !ct.IsCancellationRequested)
                {
                    terminal = ex;
                    EntryListLog.Write($"Download {label} attempt {attempt}/{MaxAttempts} failed ({ex.GetType().Name}: {ex.Message}); retrying");
                    // Backoff is 2, 4, 8, 16 s after attempts 1 to 4; the fifth failure is not
                    // delayed.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)), ct);
                    if (ex is LinkExpiredException) url = await resolveUrl(ct);
                }
                catch (Exception ex) when (IsRetryable(ex) && !ct.IsCancellationRequested)
                {
                    terminal = ex;
                }
            }
            // A link expiry on the final attempt is rethrown too.
            if (terminal is not null) throw terminal;

            var fileLength = File.Exists(partPath) ? new FileInfo(partPath).Length : 0L;
            // Size is checked only when the manifest gives one above zero; a wrong size keeps the
            // .part file for a later resume.
            if (expectedSize > 0 && fileLength != expectedSize)
                throw new InvalidDataException($"Downloaded {label} has size {fileLength}; expected {expectedSize}.");

            var actualSha = await FileSha256Async(partPath, ct);
            // An empty expected hash skips verification, but the hash is still computed.
            if (!string.IsNullOrWhiteSpace(expectedSha256) && !string.Equals(actualSha, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                // The partial is deleted so the next pass starts from zero instead of resuming
                // corrupt data.
                TryDelete(partPath);
                if (protocolAttempt < maxProtocolAttempts)
                {
                    EntryListLog.Write($"Download {label} SHA-256 mismatch; re-resolving URL (protocol attempt {protocolAttempt}/{maxProtocolAttempts})");
                    continue;
                }
                throw new InvalidDataException($"Downloaded {label} failed SHA-256 verification after {maxProtocolAttempts} protocol attempts.");
            }

            // Delete then move replaces an older archive; the final path only ever receives a file
            // that passed the checks.
            if (File.Exists(destPath)) File.Delete(destPath);
            File.Move(partPath, destPath);
            return;
        }
        throw new InvalidDataException($"Downloaded {label} failed SHA-256 verification after {maxProtocolAttempts} protocol attempts.");
    }

    private static async Task DownloadAttemptAsync(string label, string url, string partPath, long expectedSize, Action<Progress>? onProgress, CancellationToken ct)
    {
        var resumeFrom = File.Exists(partPath) ? new FileInfo(partPath).Length : 0L;

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (resumeFrom > 0)
            req.Headers.Range = new RangeHeaderValue(resumeFrom, null);

        using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The same source covers the header wait and every read; each read pushes the deadline
        // back by IdleTimeout.
        idle.CancelAfter(IdleTimeout);

        using var resp = await WithIdleTimeout(
            () => Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, idle.Token), ct);

        // These statuses mean the signed URL is no longer accepted, so the retry loop treats them
        // as retryable.
        if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.Gone)
            throw new LinkExpiredException();
        // 416 means the partial no longer matches the server file; it is deleted so the retry
        // starts clean.
        if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        { TryDelete(partPath); throw new RestartException(); }

        var append = resp.StatusCode == HttpStatusCode.PartialContent;
        // A 200 to a Range request carries the whole file, so writing restarts at offset zero with
        // FileMode.Create.
        if (resumeFrom > 0 && !append) resumeFrom = 0; // server ignored Range; start over
        resp.EnsureSuccessStatusCode();

        var contentLength = resp.Content.Headers.ContentLength ?? -1;
        // Example: resuming from 40 MB with a 206 of 60 MB gives a total of 100 MB; without
        // Content-Length the manifest size is used.
        var total = contentLength < 0
            ? expectedSize
            : append ? resumeFrom + contentLength : contentLength;

        await using var netStream = await resp.Content.ReadAsStreamAsync(ct);
        await using var file = new FileStream(partPath, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);

        var buffer = new byte[BufferSize];
        var sw = Stopwatch.StartNew();
        var received = append ? resumeFrom : 0L;
        var lastReportMs = 0L;
        int read;
        while ((read = await ReadIdleAsync(netStream, buffer, idle, ct)) > 0)
        {
            await file.WriteAsync(buffer.AsMemory(0, read), ct);
            received += read;

            // Progress is throttled to about ten reports a second; the rate counts resumed bytes,
            // so it overstates speed after a resume.
            if (sw.ElapsedMilliseconds - lastReportMs >= 100)
            {
                var bps = received / Math.Max(0.001, sw.Elapsed.TotalSeconds);
                onProgress?.Invoke(new Progress(label, received, total, bps));
                lastReportMs = sw.ElapsedMilliseconds;
            }
        }

        await file.FlushAsync(ct);
    }

    public static async Task<int> ReadIdleAsync(Stream stream, Memory<byte> buffer, CancellationTokenSource idle, CancellationToken ct)
    {
        idle.CancelAfter(IdleTimeout);
        return await WithIdleTimeout(() => stream.ReadAsync(buffer, idle.Token).AsTask(), ct);
    }

    public static async Task<T> WithIdleTimeout<T>(Func<Task<T>> op, CancellationToken ct)
    {
        try
        {
            return await op();
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // idle.CancelAfter fired while the caller did not cancel
            throw new TimeoutException($"No data received for {IdleTimeout.TotalSeconds:0}s.");
        }
    }

    private static async Task<string> FileSha256Async(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(stream, ct);
        // Lowercase hex; the comparison above is case-insensitive anyway.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { /* best effort */ }
    }
}
