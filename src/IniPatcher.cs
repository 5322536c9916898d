/*
 * Reads single keys from INI files, writes batches of keys to them, and maps short logical names
 * to paths under a cfg folder. Reads scan the file line by line. Writes first check and group the
 * requested updates. Then, under a per-path lock, they read the target, merge the updates into its
 * text, re-parse the result to confirm each new value, write a temp file beside the target, and
 * swap it in only if the target still matches what was read, retrying up to three times. Path
 * lookup accepts only names made of letters, digits, underscores and hyphens, and rejects any path
 * that lands outside its root.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace WelteVia.Services;

/// <summary>
/// Surgical INI edits - only touches the exact key we're asked to set, leaves
/// every other byte of the file untouched. Section lookup is case-insensitive
/// (AC reads "[extension]", "[DATA]", etc. interchangeably in practice).
/// </summary>
public static class IniPatcher
{
    /// <summary>
    /// Lock objects keyed by full path, ignoring case, so writes to the same file from this process
    /// run one at a time while different files proceed in parallel. Entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> FileLocks =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each pass reads, merges, writes the temp file and compares the target again; between the
    /// three passes the code sleeps 10 ms, then 20 ms.
    /// </summary>
    private const int MaxSourceChangeAttempts = 3;

    public sealed record KeyUpdate(string Section, string Key, string Value);

    /// <summary>
    /// Target state at read time; a missing file is recorded as Exists false with empty text, so
    /// the merge starts from nothing.
    /// </summary>
    private sealed record SourceSnapshot(bool Exists, string Contents);

    /// <summary>
    /// Returns the trimmed value of the first matching key in file order, or null if the file is
    /// missing or has no match; e.g. the line "  Speed = 5 " under [Data] gives "5" for section
    /// "data" and key "SPEED".
    /// </summary>
    public static string? GetKey(string filePath, string section, string key)
    {
        if (!File.Exists(filePath)) return null;
        var lines = File.ReadAllLines(filePath, Encoding.UTF8);
        bool inSection = false;
        foreach (var raw in lines)
        {
            string trimmed = raw.Trim();
            // Every bracketed line resets the flag, so a section that appears twice is searched in
            // both places.
            if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
            {
                inSection = trimmed.Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!inSection || trimmed.Length == 0 || trimmed.StartsWith(";")) continue;
            int eq = trimmed.IndexOf('=');
            if (eq <= 0) continue;
            string k = trimmed[..eq].Trim();
            if (k.Equals(key, StringComparison.OrdinalIgnoreCase))
                return trimmed[(eq + 1)..].Trim();
        }
        return null;
    }

    /// <summary>
    /// Atomic single-key INI update: writes the updated file to a temp file then renames
    /// it into place, so a crash mid-write can never corrupt the target INI.
    /// Gated on the source not changing between read and swap so a concurrent reader
    /// never observes a half-updated snapshot.
    /// </summary>
    public static bool SetKey(string filePath, string section, string key, string value)
        => ApplyUpdatesAtomic(filePath, [new KeyUpdate(section, key, value)], createBackup: false, requireExistingKeys: false);

    /// <summary>
    /// Writes only when the file exists and already holds every key; otherwise returns true without
    /// writing, so true does not prove a write happened.
    /// </summary>
    internal static bool SetKeyIfPresentAtomic(string filePath, string section, string key, string value)
    => ApplyUpdatesAtomic(filePath, [new KeyUpdate(section, key, value)], createBackup: false, requireExistingKeys: true);

    /// <summary>
    /// Applies up to 64 updates in one swap and keeps the old contents as a ".bak" file when an
    /// existing file is replaced.
    /// </summary>
    public static bool SetKeysAtomic(string filePath, IReadOnlyList<KeyUpdate> updates)
    => ApplyUpdatesAtomic(filePath, updates, createBackup: true, requireExistingKeys: false);

    private static bool ApplyUpdatesAtomic(
    string filePath,
    IReadOnlyList<KeyUpdate> updates,
    bool createBackup,
    bool requireExistingKeys)
    {
        if (!TryBuildSections(updates, out var sections))
            return false;

        string? tempPath = null;

        try
        {
            // The full path serves as the lock key, so two spellings of one path share a lock. The
            // temp file sits in the same directory with a fresh GUID in its name, so the replace
            // or move stays on one volume.
            string fullPath = Path.GetFullPath(filePath);
            string dir = Path.GetDirectoryName(fullPath)!;
            tempPath = Path.Combine(dir, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");

            lock (FileLocks.GetOrAdd(fullPath, _ => new object()))
            {
                // Needed so the Move into a new file can succeed when the folder does not exist
                // yet.
                Directory.CreateDirectory(dir);

                for (int attempt = 0; attempt < MaxSourceChangeAttempts; attempt++)
                {
                    SourceSnapshot source = ReadSourceSnapshot(fullPath);

                    if (requireExistingKeys)
                    {
                        if (!source.Exists)
                            return true;

                        // Only checks that the keys exist, not their values; any missing key ends
                        // the call with true and no write.
                        var currentSnapshot = ParseIniSnapshot(source.Contents);
                        if (!SnapshotContainsUpdates(currentSnapshot, updates, compareValues: false))
                            return true;
                    }

                    string updated = ControlsIniWriter.MergeIniSections(source.Contents, sections);

                    // Defensive post-merge proof: validate the in-memory result before
                    // writing a temp file. This is stronger than only trusting the
                    // serializer and catches merge/parser regressions early.
                    var mergedSnapshot = ParseIniSnapshot(updated);
                    // ParseIniSnapshot keeps the raw text after '=', so a merged line "Key=5"
                    // passes for value "5" while "Key = 5" yields " 5" and fails.
                    if (!SnapshotContainsUpdates(mergedSnapshot, updates, compareValues: true))
                    {
                        Trace.WriteLine("[ini] merged snapshot validation failed for " + fullPath);
                        return false;
                    }

                    // The same temp path is reused on each pass, so this overwrites the previous
                    // pass's file.
                    File.WriteAllText(tempPath, updated);

                    // The lock only guards this process. If another writer changed, created or
                    // deleted the target since the snapshot, the merge is stale, and the loop
                    // reads and merges again.
                    if (!SourceMatches(fullPath, source))
                    {
                        Trace.WriteLine($"[ini] source changed while writing {fullPath}; retry {attempt + 1}/{MaxSourceChangeAttempts}");
                        if (attempt + 1 < MaxSourceChangeAttempts)
                            Thread.Sleep(10 * (attempt + 1));
                        continue;
                    }

                    try
                    {
                        // Replace swaps an existing file in one step; its last argument makes it
                        // ignore metadata merge errors. A new file is moved into place. Either way
                        // the temp file is gone on success.
                        if (source.Exists)
                            File.Replace(tempPath, fullPath, createBackup ? fullPath + ".bak" : null, true);
                        else
                            File.Move(tempPath, fullPath);
                        return true;
                    }
                    catch (IOException) when (attempt + 1 < MaxSourceChangeAttempts && !SourceMatches(fullPath, source))
                    {
                        Trace.WriteLine($"[ini] source changed during replacement of {fullPath}; retry {attempt + 1}/{MaxSourceChangeAttempts}");
                        Thread.Sleep(10 * (attempt + 1));
                    }
                }

                Trace.WriteLine($"[ini] atomic write abandoned after {MaxSourceChangeAttempts} source changes: {fullPath}");
                return false;
            }
        }
        catch (Exception ex)
        {
            // Any failure, such as denied access, is logged and turned into false, so callers
            // never see an exception from a write.
            Trace.WriteLine($"[ini] atomic write failed for {filePath}: {ex.Message}");
            return false;
        }
        finally
        {
            try
            {
                // Removes a leftover temp file after a failure or an abandoned retry. Errors are
                // swallowed so that cleanup cannot replace the method's result.
                if (tempPath is not null && File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch { }
        }
    }
    /// <summary>
    /// Builds section-to-key-to-value maps for MergeIniSections, both ignoring case. For example,
    /// "[Data] A=1" and "[data] a=2" collide, and the whole batch is rejected.
    /// </summary>
    private static bool TryBuildSections(
        IReadOnlyList<KeyUpdate> updates,
        out Dictionary<string, Dictionary<string, string>> sections)
    {
        sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        if (updates.Count == 0 || updates.Count > 64)
        {
            Trace.WriteLine("[ini] rejected invalid atomic update count");
            return false;
        }

        foreach (var update in updates)
        {
            // Control characters such as line breaks are refused in all three fields because they
            // would split or inject INI lines. HasControlChar returns false on null, so the null
            // and blank checks decide those cases.
            if (update is null ||
                update.Value is null ||
                HasControlChar(update.Section) ||
                HasControlChar(update.Key) ||
                HasControlChar(update.Value) ||
                string.IsNullOrWhiteSpace(update.Section) ||
                string.IsNullOrWhiteSpace(update.Key))
            {
                Trace.WriteLine("[ini] rejected invalid atomic update");
                return false;
            }

            if (!sections.TryGetValue(update.Section, out var pairs))
            {
                pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                sections.Add(update.Section, pairs);
            }

            if (!pairs.TryAdd(update.Key, update.Value))
            {
                Trace.WriteLine($"[ini] rejected duplicate atomic update for [{update.Section}] {update.Key}");
                return false;
            }
        }

        return true;
    }

    private static SourceSnapshot ReadSourceSnapshot(string filePath)
    {
        if (!File.Exists(filePath))
            return new SourceSnapshot(false, "");

        return new SourceSnapshot(true, File.ReadAllText(filePath, Encoding.UTF8));
    }

    private static bool SourceMatches(string filePath, SourceSnapshot source)
    {
        // Compares the full text ordinally, and a file that appeared or vanished also counts as a
        // change.
        if (!source.Exists)
            return !File.Exists(filePath);

        return File.Exists(filePath) &&
               string.Equals(File.ReadAllText(filePath, Encoding.UTF8), source.Contents, StringComparison.Ordinal);
    }

    /// <summary>
    /// Section and key lookups ignore case. A repeated section merges into one map, and a repeated
    /// key keeps its last value. Lines before the first header are ignored, and ';' or '#' lines
    /// are skipped. "[]" is not a header because it needs at least three characters.
    /// </summary>
    internal static Dictionary<string, Dictionary<string, string>> ParseIniSnapshot(string contents)
    {
        var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        string? current = null;

        foreach (string raw in contents.Replace("\r\n", "\n").Split('\n'))
        {
            string trimmed = raw.Trim();
            if (trimmed.StartsWith("[") && trimmed.EndsWith("]") && trimmed.Length >= 3)
            {
                current = trimmed[1..^1];
                if (!result.ContainsKey(current))
                    result.Add(current, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                continue;
            }

            if (current is null || trimmed.Length == 0 || trimmed[0] == ';' || trimmed[0] == '#')
                continue;

            // The '=' is found on the raw line, so "  =x" passes this check, and the empty-key
            // check below discards it.
            int eq = raw.IndexOf('=');
            if (eq <= 0)
                continue;

            string key = raw[..eq].Trim();
            if (key.Length == 0)
                continue;

            // The value is stored untrimmed, which lets the post-merge check compare exact text.
            result[current][key] = raw[(eq + 1)..];
        }

        return result;
    }

    /// <summary>
    /// Returns true only when each update's section and key exist and, if compareValues is set, the
    /// values match ordinally. An empty list returns true.
    /// </summary>
    private static bool SnapshotContainsUpdates(
        Dictionary<string, Dictionary<string, string>> snapshot,
        IReadOnlyList<KeyUpdate> updates,
        bool compareValues)
    {
        foreach (var update in updates)
        {
            if (!snapshot.TryGetValue(update.Section, out var keys) ||
                !keys.TryGetValue(update.Key, out string? actual))
            {
                return false;
            }

            if (compareValues && !string.Equals(actual, update.Value, StringComparison.Ordinal))
                return false;
        }

        return true;
    }

    private static bool HasControlChar(string s)
    {
        if (s is null) return false;
        foreach (char c in s) if (char.IsControl(c)) return true;
        return false;
    }

    /// <summary>
    /// Resolves a logical cfg name to an absolute path under Documents\Assetto Corsa\cfg,
    /// or under the install's system\cfg for "system/" names.
    /// </summary>
    public static string? ResolveCfgPath(string logical)
    {
        // Accepts three forms, e.g. "system/video" goes under the install's system\cfg,
        // "extension/foo" becomes cfg\extension\foo.ini under the documents folder from AcPaths,
        // and "race" becomes cfg\race.ini.
        if (logical.StartsWith("system/", StringComparison.OrdinalIgnoreCase))
        {
            string sysName = logical["system/".Length..];
            return ResolveSystemCfgPath(sysName);
        }

        string cfgRoot = Path.Combine(AcPaths.GetDocumentsAcFolder(), "cfg");
        string full;
        if (logical.StartsWith("extension/", StringComparison.OrdinalIgnoreCase))
        {
            string name = logical["extension/".Length..];
            if (!IsSafeIniName(name)) { Trace.WriteLine("[ini] rejected unsafe extension name: " + name); return null; }
            full = Path.Combine(cfgRoot, "extension", name + ".ini");
        }
        else
        {
            if (!IsSafeIniName(logical)) { Trace.WriteLine("[ini] rejected unsafe logical name: " + logical); return null; }
            full = Path.Combine(cfgRoot, logical + ".ini");
        }
        // Both paths are normalized before the root check, which backs up the name filter. The
        // unnormalized combined path is what gets returned.
        string fullAbs   = Path.GetFullPath(full);
        string cfgAbs    = Path.GetFullPath(cfgRoot);
        if (!fullAbs.StartsWith(cfgAbs + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(fullAbs, cfgAbs, StringComparison.OrdinalIgnoreCase))
        { Trace.WriteLine("[ini] resolved path escaped cfgRoot: " + fullAbs); return null; }
        return full;
    }

    private static string? ResolveSystemCfgPath(string name)
    {
        if (!IsSafeIniName(name)) { Trace.WriteLine("[ini] rejected unsafe system name: " + name); return null; }
        string? acInstall = AcPaths.FindAcInstallPath();
        // Returns null when no install path is found.
        if (string.IsNullOrEmpty(acInstall)) return null;
        string sysRoot = Path.Combine(acInstall, "system", "cfg");
        string full    = Path.Combine(sysRoot, name + ".ini");
        string fullAbs = Path.GetFullPath(full);
        string rootAbs = Path.GetFullPath(sysRoot);
        if (!fullAbs.StartsWith(rootAbs + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(fullAbs, rootAbs, StringComparison.OrdinalIgnoreCase))
        { Trace.WriteLine("[ini] system path escaped: " + fullAbs); return null; }
        return full;
    }

    /// <summary>
    /// Allows only ASCII letters, digits, '_' and '-', so "my-car_1" passes while "../x", "a.b",
    /// names with spaces and empty strings fail.
    /// </summary>
    private static bool IsSafeIniName(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        foreach (char c in name)
        {
            if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') ||
                  (c >= '0' && c <= '9') || c == '_' || c == '-'))
                return false;
        }
        return true;
    }
}
