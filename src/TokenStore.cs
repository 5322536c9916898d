using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WelteVia.Services;

/// <summary>Persists the auth tokens encrypted with DPAPI (current user) so the session can be
/// carried over between runs. Never stored in plain text. The refresh token and its expiry are
/// kept alongside the access token.</summary>
public static class TokenStore
{
    /// <summary>On-disk JSON shape. Legacy files were a bare access-token string (not JSON), which
    /// we still read as "access only" so an existing user isn't logged out by the upgrade.</summary>
    private sealed class StoredBlob
    {
        public string? access { get; set; }
        public string? refresh { get; set; }
        /// <summary>
        /// Milliseconds since the Unix epoch, UTC.
        /// </summary>
        public long? expiresAtUtcMs { get; set; }
    }

    /// <summary>The session tokens read back from the DPAPI blob — the access token plus the
    /// (optional) refresh token and its UTC-ms expiry.</summary>
    public sealed record StoredTokens(string Access, string? Refresh, long? ExpiresAtUtcMs);

    private static string FilePath
    {
        get
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductIdentity.LocalDataDirectoryName);
            // Reading this property creates the data directory as a side effect, including on Load
            // and Clear.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "auth.dat");
        }
    }

    /// <summary>Returns the stored session (access + optional refresh/expiry), or null if missing /
    /// unreadable.</summary>
    public static StoredTokens? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            byte[] data = File.ReadAllBytes(FilePath);
            if (data.Length == 0) return null;
            // Only the same Windows user can decrypt; a blob from another user or machine throws
            // here and falls to the catch, which deletes the file.
            byte[] plain = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
            string text = Encoding.UTF8.GetString(plain);
            if (string.IsNullOrEmpty(text)) return null;

            // A leading '{' marks the JSON format; anything else is taken as a bare legacy access
            // token, so a legacy token that itself began with '{' would be parsed as JSON and
            // fail.
            if (text[0] == '{')
            {
                StoredBlob? blob = JsonSerializer.Deserialize<StoredBlob>(text);
                // A JSON blob without an access token counts as no session, even if a refresh
                // token is present.
                if (blob == null || string.IsNullOrEmpty(blob.access)) return null;
                return new StoredTokens(blob.access!, blob.refresh, blob.expiresAtUtcMs);
            }
            // Legacy plain access-token payload.
            return new StoredTokens(text, null, null);
        }
        catch { try { File.Delete(FilePath); } catch { } return null; }
    }

    public static void Save(string access, string? refresh, long? expiresAtUtcMs)
    {
        string plain = JsonSerializer.Serialize(new StoredBlob { access = access, refresh = refresh, expiresAtUtcMs = expiresAtUtcMs });
        byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser);
        // Write to a temp file and swap it in, so a crash / power cut mid-write can't wipe
        // the user's saved session (a truncated blob would just look "not logged in").
        string path = FilePath;
        string tmp = path + ".tmp";
        try
        {
            File.WriteAllBytes(tmp, protectedBytes);
            // File.Replace needs an existing destination, so the first save uses Move instead.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
        finally
        {
            // Runs even when the write or swap throws, so a half-written temp file is never left
            // beside the real one.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }

    /// <summary>
    /// Failures are swallowed; sign-out proceeds even if the file cannot be deleted.
    /// </summary>
    public static void Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
    }
}
