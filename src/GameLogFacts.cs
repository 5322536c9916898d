using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace WelteVia.Services;

/// <summary>
/// Facts about ONE run, read from AC's own logs, for the anonymous error
/// telemetry. AC leaves two files in Documents\Assetto Corsa\logs: log.txt
/// and custom_shaders_patch.log (CSP's). Only bounded facts are reported:
/// a capped list of recent distinct error lines, counts of known warning
/// shapes, the log size, whether a remote session started, the last server
/// reject line and a checksum-failed file name. Error lines are trimmed to
/// 200 chars; the crash signature hashes the masked full line.
/// Best-effort: any failure to read or parse yields null, and the report
/// simply omits that layer.
/// </summary>
public static partial class GameLogFacts
{
    // Lines that mark a server reject: the crash analyzer's exit markers plus
    // the server's own refusal messages.
    private static readonly string[] RejectMarkers =
    [
        .. CrashLogAnalyzer.ExitMarkers.Select(m => m.Item1),
        "Access denied: SteamID", "ACP_AUTH_FAILED", "ACP_WRONG_PASSWORD",
        "ACP_NO_SLOTS_AVAILABLE", "Handshake FAILED",
    ];

    // Warning shapes a player actually hits: missing textures, shader
    // failures, broken KN5s, late physics, out-of-memory. Case-insensitive,
    // counted across both logs; the hit COUNT is all that is sent — never
    // the matched line.
    private static readonly (string Name, Regex Pattern)[] WarningPatterns =
    {
        ("missing_texture", Rx(@"texture.*(not found|cannot (find|load)|failed to load)|cannot find texture|missing texture")),
        ("shader_fail", Rx(@"shader.*(fail|error|cannot)")),
        ("kn5_error", Rx(@"\.kn5.*(error|fail|cannot|invalid|corrupt)")),
        ("physics_late", Rx(@"physics.*late")),
        ("out_of_memory", Rx(@"out of memory|e_outofmemory|bad_alloc|not enough memory")),
    };
    // File name named by a "Checksum failed" reject line.
    private static readonly Regex ChecksumFileRx = Rx(@"Checksum failed\W*([\w./\\-]+\.\w+)");
    /// <summary>
    /// Strips a leading number and one token from CSP lines so the same error de-duplicates across
    /// runs.
    /// </summary>
    private static readonly Regex CspPrefixRx = new(@"^\s*\d+\s+\S+\s+", RegexOptions.Compiled);
    /// <summary>
    /// Hex, digit runs and quoted text are masked so two crashes differing only in addresses or
    /// names share one signature.
    /// </summary>
    private static readonly Regex VolatileRx = new(
        @"0x[0-9a-f]+|\d+|'[^']*'|""[^""]*""|`[^`]*`", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Digit runs, masked for distinct-line de-dup.</summary>
    [GeneratedRegex(@"\d+")]
    private static partial Regex Digits();

    /// <summary>
    /// Facts for the run that started at <paramref name="startTimeUtc"/>, or
    /// null when log.txt is missing or stale. Best-effort, never throws.
    /// </summary>
    public static Facts? Collect(DateTime startTimeUtc, bool isCrash, string? crashLine = null)
    {
        try
        {
            var logs = Path.Combine(AcPaths.GetDocumentsAcFolder(), "logs");
            var acText = ReadIfFresh(Path.Combine(logs, "log.txt"), startTimeUtc);
            // Without a fresh log.txt there are no facts at all; a missing or stale CSP log just
            // gives an empty line set.
            if (acText == null) return null;
            var cspText = ReadIfFresh(Path.Combine(logs, "custom_shaders_patch.log"), startTimeUtc);
            var acLines = acText.Split('\n');
            var cspLines = cspText?.Split('\n') ?? Array.Empty<string>();
            // Only lines whose text starts with the case-sensitive word ERROR count as AC errors.
            var errs = acLines.Where(l => l.TrimStart().StartsWith("ERROR", StringComparison.Ordinal))
                              .Select(Clean).ToList();
            var cspErrs = cspLines.Where(l => l.Contains("🚨", StringComparison.Ordinal))
                .Select(l => Clean(CspPrefixRx.Replace(l, ""))).ToList();
            // The same pattern is counted over both logs, so a line present in each counts twice.
            var warningCounts = WarningPatterns.ToDictionary(p => p.Name,
                p => acLines.Count(p.Pattern.IsMatch) + cspLines.Count(p.Pattern.IsMatch));
            // csp_warning is added after the pattern counts and uses no regex.
            warningCounts["csp_warning"] = cspLines.Count(l => l.Contains("⚠️", StringComparison.Ordinal));
            // LastOrDefault keeps the newest reject when a log holds several.
            var reject = acLines.LastOrDefault(l => RejectMarkers.Any(
                m => l.Contains(m, StringComparison.OrdinalIgnoreCase)));
            var lastErrors = TakeErrorLines(LastDistinct(errs), LastDistinct(cspErrs));
            // The signature hashes the caller's crash line when it has one,
            // else AC's last ERROR line.
            string? crashSig = null; if (isCrash) crashSig = Signature(crashLine ?? errs.LastOrDefault());
            string? checksumFile = null;
            if (reject != null)
            {
                var m = ChecksumFileRx.Match(reject);
                checksumFile = m.Success ? m.Groups[1].Value : null;
            }
            // Size is counted in whole KB of the text read, so a tailed log reports at most about
            // 8192.
            return new Facts(lastErrors, crashSig, warningCounts, Encoding.UTF8.GetByteCount(acText) / 1024,
                acText.Contains(SessionStartMarker, StringComparison.Ordinal),
                reject == null ? null : Clean(reject), checksumFile);
        }
        catch (Exception ex) { Trace.WriteLine($"[crash] log facts failed: {ex.Message}"); return null; }
    }

    /// <summary>
    /// Up to <see cref="MaxErrorLines"/> distinct lines, newest kept,
    /// de-duplicated after masking digit runs; returned in log order.
    /// </summary>
    private static List<string> LastDistinct(List<string> lines)
    {
        var seen = new HashSet<string>();
        var picked = new List<string>();
        // Walks newest first, so the cap keeps the most recent lines; "err 12" and "err 7" count
        // as one line.
        for (var i = lines.Count - 1; i >= 0 && picked.Count < MaxErrorLines; i--)
            if (seen.Add(Digits().Replace(lines[i], "#"))) picked.Add(lines[i]);
        picked.Reverse();
        return picked;
    }

    /// <summary>
    /// Newest AC and CSP error lines within <see cref="MaxErrorLines"/>:
    /// CSP keeps at least 10 slots when it has them, AC gets the rest.
    /// </summary>
    private static List<string> TakeErrorLines(List<string> ac, List<string> csp)
    {
        // Example with MaxErrorLines 20: with 15 AC and 12 CSP lines, CSP takes 10 and AC takes
        // 10. With 3 AC, CSP can take up to 17.
        var cspTake = Math.Min(csp.Count, Math.Max(10, MaxErrorLines - ac.Count));
        var acTake = Math.Min(ac.Count, MaxErrorLines - cspTake);
        return ac.Skip(ac.Count - acTake).Select(l => "ac: " + l)
            .Concat(csp.Skip(csp.Count - cspTake).Select(l => "csp: " + l))
            .ToList();
    }

    /// <summary>
    /// First 8 bytes of the SHA-256 of the masked line (paths redacted,
    /// numbers and quoted strings replaced by #, lowercased), as 16 lowercase
    /// hex chars. The raw line never leaves the machine.
    /// </summary>
    internal static string? Signature(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        var masked = VolatileRx.Replace(TelemetrySanitizer.RedactPaths(line), "#").ToLowerInvariant();
        // Only 8 of the 32 hash bytes are kept, so the same masked line always yields the same
        // 16-character id.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(masked)), 0, 8).ToLowerInvariant();
    }

    /// <summary>Trim and cap; 200 chars caps the cost of a pathological line.</summary>
    private static string Clean(string line)
    {
        var t = line.Trim(); return t.Length <= MaxLineChars ? t : t[..MaxLineChars];
    }

    /// <summary>Null when the log is missing or untouched since this run began; tails big logs.</summary>
    private static string? ReadIfFresh(string path, DateTime startTimeUtc)
    {
        // A log older than the start time belongs to an earlier run.
        if (!File.Exists(path) || File.GetLastWriteTimeUtc(path) < startTimeUtc) return null;
        // FileShare.ReadWrite lets the game keep writing; without it, opening a log the game still
        // holds would throw.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Reads only the last 8 MiB; the first line read may start mid-line or mid-character.
        if (fs.Length > MaxReadBytes) fs.Seek(-MaxReadBytes, SeekOrigin.End);
        using var reader = new StreamReader(fs);
        return reader.ReadToEnd();
    }

    /// <summary>Case-insensitive compiled matcher.</summary>
    private static Regex Rx(string pattern) =>
        new(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private const int MaxErrorLines = 20;   // failure record, after de-dup
    private const int MaxLineChars = 200;   // per kept line
    private const long MaxReadBytes = 8 * 1024 * 1024; // tail cap on big logs
    private const string SessionStartMarker = "START NEW REMOTE SESSION";

    /// <summary>
    /// The collected facts. CrashSignature is set only for crashes. LogSizeKB
    /// is the size of the log text read.
    /// </summary>
    public sealed record Facts(List<string> ErrorLines, string? CrashSignature,
        Dictionary<string, int> WarningCounts, int LogSizeKB, bool ReachedServer,
        string? RejectReason, string? ChecksumFile);
}
