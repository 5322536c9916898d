using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;

namespace WelteVia.Services;

/// <summary>
/// Self-update. The components manifest names the current build per channel; a newer one is
/// downloaded into a stage folder and checked against the manifest's SHA-256, then a small
/// hand-over script swaps it in after this process exits. The new build proves a healthy start by
/// answering the script's token; without that answer the script puts the old build back.
/// </summary>
public static class UpdateService
{
    public sealed record Stage(string StageId);

    private const string HealthTokenArg = "--update-health-token";

    // Canary and production builds are published under separate manifest keys.
    private static string ManifestKey => "launcher-" + ProductIdentity.UpdateChannel;

    // The download can take minutes; the caller's token is what ends it.
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    // Stage id -> (staged file, file it replaces). Only stages made by this process can be applied.
    private static readonly ConcurrentDictionary<string, (string File, string Target)> Staged = new();

    private static string UpdatesDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductIdentity.LocalDataDirectoryName, "updates");

    /// <summary>
    /// The manifest's version when it is newer than <paramref name="currentVersion"/>, else null.
    /// Throws when the manifest has no entry for this channel (offline, or nothing published).
    /// </summary>
    public static async Task<string?> CheckAsync(string currentVersion)
    {
        var comp = await ComponentsManifest.GetAsync(ManifestKey)
            ?? throw new InvalidOperationException("Update information is unavailable.");
        return IsNewer(comp.Version, currentVersion) ? comp.Version : null;
    }

    public static async Task<Stage> StageAsync(string targetPath, string currentVersion, CancellationToken ct, Action<double> onProgress)
    {
        var comp = await ComponentsManifest.GetAsync(ManifestKey);
        // A build without a hash is never staged unverified.
        if (comp is not { Url.Length: > 0, Sha256.Length: > 0 } || !IsNewer(comp.Version, currentVersion))
            throw new InvalidOperationException("No newer launcher build is available.");
        return await StageAsync(comp, targetPath, ct, onProgress);
    }

    internal static async Task<Stage> StageAsync(ComponentsManifest.Component comp, string targetPath, CancellationToken ct, Action<double> onProgress)
    {
        var id = Guid.NewGuid().ToString("N");
        var dir = Path.Combine(UpdatesDir, id);
        var file = Path.Combine(dir, Path.GetFileName(targetPath));
        Directory.CreateDirectory(dir);
        try
        {
            Trace.WriteLine($"[update] downloading {comp.Version} into {dir}");
            using var resp = await Http.GetAsync(comp.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            var total = resp.Content.Headers.ContentLength ?? -1;
            string actual;
            await using (var net = await resp.Content.ReadAsStreamAsync(ct))
            await using (var fs = new FileStream(file, FileMode.CreateNew, FileAccess.Write))
            {
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81920];
                long received = 0;
                var lastPercent = -1;
                int read;
                while ((read = await net.ReadAsync(buffer, ct)) > 0)
                {
                    await fs.WriteAsync(buffer.AsMemory(0, read), ct);
                    hash.AppendData(buffer, 0, read);
                    received += read;
                    // Reported on whole-percent steps only: the splash updates through a
                    // synchronous dispatcher call.
                    var percent = total > 0 ? (int)(received * 100 / total) : -1;
                    if (percent > lastPercent)
                    {
                        lastPercent = percent;
                        onProgress(Math.Min(percent, 100));
                    }
                }
                actual = Convert.ToHexString(hash.GetHashAndReset());
            }

            if (!string.Equals(actual, comp.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Update failed verification (expected sha256 {comp.Sha256}, got {actual.ToLowerInvariant()}).");

            Staged[id] = (file, targetPath);
            Trace.WriteLine($"[update] staged {comp.Version} as {id}");
            return new Stage(id);
        }
        catch
        {
            try { Directory.Delete(dir, recursive: true); }
            catch (Exception ex) { Trace.WriteLine("[update] stage cleanup failed: " + ex.Message); }
            throw;
        }
    }

    /// <summary>
    /// Starts the hand-over for a stage and shuts the app down. Called on the UI thread.
    /// </summary>
    public static void ApplyAndExit(string stageId)
    {
        if (!Staged.TryGetValue(stageId, out var stage))
            throw new InvalidOperationException("Unknown update stage " + stageId);

        var token = Guid.NewGuid().ToString("N");
        var script = Path.Combine(Path.GetDirectoryName(stage.File)!, "apply.ps1");
        File.WriteAllText(script, HandOverScript);

        var psi = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in new[]
                 {
                     "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden", "-File", script,
                     "-ProcessId", Environment.ProcessId.ToString(), "-Staged", stage.File, "-Target", stage.Target,
                     "-Token", token, "-HealthFile", HealthFile(token),
                 })
            psi.ArgumentList.Add(a);
        Process.Start(psi);

        Trace.WriteLine($"[update] hand-over started for {stageId}; shutting down");
        System.Windows.Application.Current?.Shutdown();
    }

    /// <summary>
    /// Answers the hand-over's token, if this start came from it. Never throws.
    /// </summary>
    public static void ReportHealthyStartup(string[] args)
    {
        try
        {
            var i = Array.IndexOf(args, HealthTokenArg);
            if (i < 0 || i + 1 >= args.Length) return;
            var token = args[i + 1];
            // The token becomes part of a file name.
            if (token.Length == 0 || !token.All(char.IsAsciiLetterOrDigit)) return;
            Directory.CreateDirectory(UpdatesDir);
            File.WriteAllText(HealthFile(token), token);
            Trace.WriteLine("[update] healthy start reported");
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[update] health report failed: " + ex.Message);
        }
    }

    private static string HealthFile(string token) => Path.Combine(UpdatesDir, "healthy-" + token);

    // The project's one version rule: numeric segments, a leading 'v' ignored.
    private static bool IsNewer(string? candidate, string current) =>
        ContentVerifier.IsServerVersionNewer(candidate, current);

    // Waits for the launcher to exit, swaps the staged build in and starts it with the health
    // token. No answer within two minutes: the new build is stopped and the old one restored.
    private const string HandOverScript = """
        param([int]$ProcessId, [string]$Staged, [string]$Target, [string]$Token, [string]$HealthFile)
        Wait-Process -Id $ProcessId -Timeout 60 -ErrorAction SilentlyContinue
        $backup = "$Target.old"
        for ($i = 0; $i -lt 10; $i++) {
            try { Move-Item -LiteralPath $Target -Destination $backup -Force -ErrorAction Stop; break }
            catch { Start-Sleep -Seconds 1 }
        }
        if (Test-Path -LiteralPath $Target) { Start-Process -FilePath $Target; exit 1 }
        try { Copy-Item -LiteralPath $Staged -Destination $Target -Force -ErrorAction Stop }
        catch { Move-Item -LiteralPath $backup -Destination $Target -Force; Start-Process -FilePath $Target; exit 1 }
        Start-Process -FilePath $Target -ArgumentList '--update-health-token', $Token
        $deadline = (Get-Date).AddMinutes(2)
        while ((Get-Date) -lt $deadline -and -not (Test-Path -LiteralPath $HealthFile)) { Start-Sleep -Seconds 1 }
        if (Test-Path -LiteralPath $HealthFile) {
            Remove-Item -LiteralPath $HealthFile, $backup -Force -ErrorAction SilentlyContinue
            Remove-Item -LiteralPath (Split-Path -Parent $Staged) -Recurse -Force -ErrorAction SilentlyContinue
            exit 0
        }
        Get-Process | Where-Object { $_.Path -eq $Target } | Stop-Process -Force -ErrorAction SilentlyContinue
        Start-Sleep -Seconds 1
        Move-Item -LiteralPath $backup -Destination $Target -Force
        Start-Process -FilePath $Target
        exit 1
        """;
}
