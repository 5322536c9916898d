/*
 * Caches lowercase-hex SHA-256 digests of files, both in memory and in a JSON file, keyed by the
 * lowercased full path. Each entry also stores the file's size and last-write ticks, so a file
 * whose size or timestamp has changed counts as a miss. The dictionary is loaded lazily under one
 * lock and is saved again after each miss is hashed and after each Remember call. GetSha256 checks
 * the cache under the lock, hashes outside it so a long read does not block other callers, then
 * stores and saves the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

namespace WelteVia.Services;

/// <summary>
/// Process-wide cache of archive SHA-256 digests, keyed on
/// (full path, size, mtime).
/// </summary>
public sealed class EntryListHashCache
{
    /// <summary>
    /// Size and MtimeTicks are compared against the file on every lookup; a difference in either
    /// one makes the stored digest stale.
    /// </summary>
    private sealed record Entry(long Size, long MtimeTicks, string Sha256);

    public static EntryListHashCache Shared { get; } = new EntryListHashCache(
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            ProductIdentity.WebViewDataDirectoryName, "entrylist-hash-cache.json"));

    /// <summary>Count of full-file SHA-256 passes on cache miss.</summary>
    public int HashesComputed { get; private set; }

    private readonly string? _persistPath;
    private readonly object _gate = new();
    private Dictionary<string, Entry>? _entries;

    public EntryListHashCache(string? persistPath)
    {
        _persistPath = persistPath;
    }

    /// <summary>
    /// Lowercase-hex SHA-256 of the file at <paramref name="path"/>.
    /// The digest is recomputed only when size or mtime has changed.
    /// </summary>
    public string GetSha256(string path, CancellationToken ct = default)
    {
        string fullPath = Path.GetFullPath(path);
        var info = new FileInfo(fullPath);
        long size = info.Length;
        long mtime = info.LastWriteTimeUtc.Ticks;
        // Lowercasing makes paths that differ only in case, such as C:\A.zip and c:\a.zip, share
        // one entry.
        string key = fullPath.ToLowerInvariant();

        lock (_gate)
        {
            Load();
            if (_entries!.TryGetValue(key, out var cached) &&
                cached.Size == size && cached.MtimeTicks == mtime)
            {
                return cached.Sha256;
            }
        }

        // Two concurrent misses on the same file can both hash it; the later write wins, and
        // HashesComputed counts both passes.
        string sha = ComputeSha256(fullPath, ct);

        lock (_gate)
        {
            HashesComputed++;
            _entries![key] = new Entry(size, mtime, sha);
            Save();
        }

        return sha;
    }

    /// <summary>
    /// Cached digest, or null when absent/stale. Does not hash.
    /// </summary>
    public string? TryGetKnown(string path)
    {
        string fullPath = Path.GetFullPath(path);
        var info = new FileInfo(fullPath);
        // A missing file returns null without loading the cache, whereas GetSha256 reads
        // info.Length and throws for a missing file.
        if (!info.Exists)
        {
            return null;
        }
        lock (_gate)
        {
            Load();
            if (_entries!.TryGetValue(fullPath.ToLowerInvariant(), out var cached) &&
                cached.Size == info.Length && cached.MtimeTicks == info.LastWriteTimeUtc.Ticks)
            {
                return cached.Sha256;
            }
        }
        return null;
    }

    /// <summary>Record a digest externally known to match the file on disk.</summary>
    public void Remember(string path, string sha256)
    {
        string fullPath = Path.GetFullPath(path);
        var info = new FileInfo(fullPath);
        lock (_gate)
        {
            Load();
            // The digest is lowercased so it compares equal to values produced by ComputeSha256.
            _entries![fullPath.ToLowerInvariant()] = new Entry(
                info.Length, info.LastWriteTimeUtc.Ticks, sha256.ToLowerInvariant());
            Save();
        }
    }

    /// <summary>Streaming SHA-256 with a 1 MiB buffer.</summary>
    public static string ComputeSha256(string path, CancellationToken ct = default)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, bufferSize: 1024 * 1024,
            FileOptions.SequentialScan);
        using var sha = SHA256.Create();
        var buffer = new byte[1024 * 1024];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Cancellation is checked after each read of up to 1 MiB, so a cancel takes effect
            // within one buffer.
            ct.ThrowIfCancellationRequested();
            sha.TransformBlock(buffer, 0, read, null, 0);
        }
        sha.TransformFinalBlock(System.Array.Empty<byte>(), 0, 0);
        return Convert.ToHexString(sha.Hash!).ToLowerInvariant();
    }

    private void Load()
    {
        // Loading happens once per instance, and callers already hold _gate. A null persist path
        // keeps the cache in memory only, and unreadable or corrupt JSON starts the cache empty.
        if (_entries != null) return;
        _entries = new Dictionary<string, Entry>();
        if (_persistPath == null) return;
        try
        {
            if (File.Exists(_persistPath))
            {
                _entries = JsonSerializer.Deserialize<Dictionary<string, Entry>>(
                    File.ReadAllText(_persistPath)) ?? new Dictionary<string, Entry>();
            }
        }
        catch
        {
            _entries = new Dictionary<string, Entry>();
        }
    }

    private void Save()
    {
        if (_persistPath == null) return;
        try
        {
            // Entries whose file no longer exists are pruned before writing, which keeps the
            // persisted file from growing with deleted archives.
            foreach (string stale in _entries!.Keys.Where(k => !File.Exists(k)).ToList())
            {
                _entries.Remove(stale);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_persistPath)!);
            // Writing to a temporary file and then moving it over the target means an interrupted
            // write leaves the previous cache file intact.
            string tempPath = _persistPath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(_entries));
            File.Move(tempPath, _persistPath, overwrite: true);
        }
        catch
        {
            // Best-effort: losing the cache only costs one re-hash.
        }
    }
}
