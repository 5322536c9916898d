/*
 * Stores a native car folder's install record as indented JSON. The installer writes it into the
 * staging folder before the swap, and the validation, classification and bank-reuse checks read it
 * back. A readable record makes an existing non-prefixed folder count as one this program
 * installed. Its sound size and mtime ticks let classification skip hashing the bank while both
 * still match the file.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelteVia.Services
{
    /// <summary>
    /// Written into each native car folder: which archive and sound bank it was installed from,
    /// and the bank's size and mtime at write time.
    /// </summary>
    public sealed class EntryListNativeMarker
    {
        public const string FileName = ".evnovia-native.json";

        public const string SourceLocal = "local";
        public const string SourceDownload = "download";

        [JsonPropertyName("car_id")] public string? CarId { get; set; }
        [JsonPropertyName("folder")] public string? Folder { get; set; }
        [JsonPropertyName("version")] public string? Version { get; set; }
        [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
        [JsonPropertyName("sound_sha256")] public string? SoundSha256 { get; set; }
        [JsonPropertyName("sound_source")] public string? SoundSource { get; set; }
        [JsonPropertyName("installed_at")] public long InstalledAt { get; set; }
        /// <summary>
        /// These are nullable, so a marker without them never equals a real length or tick count,
        /// and the bank is hashed instead.
        /// </summary>
        [JsonPropertyName("sound_size")] public long? SoundSize { get; set; }
        [JsonPropertyName("sound_mtime")] public long? SoundMtime { get; set; }

        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
        };

        /// <summary>Unreadable marker reads as `null`.</summary>
        public static EntryListNativeMarker? Read(string carDir)
        {
            // A missing file, an unreadable file or malformed JSON all give null, which Classify
            // reports as Missing.
            try
            {
                var p = Path.Combine(carDir, FileName);
                if (!File.Exists(p)) return null;
                return JsonSerializer.Deserialize<EntryListNativeMarker>(File.ReadAllText(p), JsonOpts);
            }
            catch { return null; }
        }

        public static void Write(string carDir, EntryListNativeMarker marker)
        {
            File.WriteAllText(Path.Combine(carDir, FileName), JsonSerializer.Serialize(marker, JsonOpts));
        }
    }
}
