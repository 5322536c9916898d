using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelteVia.Services
{
    /// <summary>
    /// Written into each extracted car dir so the next sync can tell "already installed at
    /// this revision" from "needs (re)install" without re-extracting.
    ///
    /// `sha256` is the hash of the *archive*, not of the files inside the extracted directory.
    /// </summary>
    public sealed class EntryListMarker
    {
        /// <summary>
        /// Lives inside the extracted car dir, so a swap or delete of that dir carries the marker
        /// with it.
        /// </summary>
        public const string FileName = "entrylist.install.json";

        [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; } = 1;
        [JsonPropertyName("carId")] public string? CarId { get; set; }
        [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
        [JsonPropertyName("bytes")] public long Bytes { get; set; }
        [JsonPropertyName("version")] public string? Version { get; set; }
        [JsonPropertyName("installedAt")] public long InstalledAt { get; set; }

        private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

        /// <summary>Unreadable marker reads as `null` — "reinstall", never a crash.</summary>
        public static EntryListMarker? Read(string carDir)
        {
            try
            {
                var p = Path.Combine(carDir, FileName);
                if (!File.Exists(p)) return null;
                // A file holding the JSON literal null also reads as null here, so it counts as
                // missing too.
                return JsonSerializer.Deserialize<EntryListMarker>(File.ReadAllText(p), JsonOpts);
            }
            catch { return null; }
        }

        public static void Write(string carDir, EntryListMarker marker)
        {
            // Overwrites any earlier marker; unlike Read, a failure here is thrown to the caller.
            File.WriteAllText(Path.Combine(carDir, FileName), JsonSerializer.Serialize(marker, JsonOpts));
        }
    }
}
