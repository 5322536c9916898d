using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace WelteVia.Services;

/// <summary>
/// Takes user names out of paths before text leaves the machine: the name in <c>X:\Users\name</c>
/// and <c>/home/name</c>, and the server and share of <c>\\server\share</c>. The result is
/// deterministic (GameLogFacts hashes it) and a second pass changes nothing, because the tokens
/// hold characters the patterns never match. Text that is not such a path is left alone.
/// </summary>
public static partial class TelemetrySanitizer
{
    public static string RedactPaths(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        text = WindowsProfile().Replace(text, "${prefix}<user>");
        text = HomeDir().Replace(text, "${prefix}<user>");
        return UncShare().Replace(text, "${prefix}<share>");
    }

    /// <summary>Redacts every string AppTelemetry serialises, dictionary keys included.</summary>
    public sealed class PathRedactingStringConverter : JsonConverter<string>
    {
        public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => reader.GetString();

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) => writer.WriteStringValue(RedactPaths(value));

        public override void WriteAsPropertyName(Utf8JsonWriter writer, string value, JsonSerializerOptions options) => writer.WritePropertyName(RedactPaths(value));
    }

    // A name may hold spaces when a separator follows it; a last segment ends at a space or quote,
    // so the text after it stays. A drive letter keeps URLs like /api/users/ out.
    [GeneratedRegex(@"(?<prefix>\b[A-Za-z]:[\\/]+Users[\\/]+)(?<name>[^\\/""\x00-\x1F<>|:*?]{1,64}(?=[\\/])|[^\\/""'\s\x00-\x1F<>|:*?]{1,64})", RegexOptions.IgnoreCase)]
    private static partial Regex WindowsProfile();

    // Not after a word character or dot, so the /home/ inside a URL is not a path. Z:\home\ is Wine's.
    [GeneratedRegex(@"(?<prefix>(?<![\w.~-])[\\/]home[\\/]+)(?<name>[^\\/""\x00-\x1F<>|:*?]{1,64}(?=[\\/])|[^\\/""'\s\x00-\x1F<>|:*?]{1,64})")]
    private static partial Regex HomeDir();

    // \\?\ and \\.\ are local device prefixes, not servers.
    [GeneratedRegex(@"(?<prefix>(?<![\\\w])\\\\)(?![?.]\\)(?<name>[^\\/""\x00-\x1F<>|:*?\s]{1,64}\\[^\\/""\x00-\x1F<>|:*?]{1,64})")]
    private static partial Regex UncShare();
}
