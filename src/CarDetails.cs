using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelteVia.Services;

public static class CarDetails
{
    // Reads the little card-details block out of an installed car's ui/ui_car.json (name,
    // brand, specs, tags) for the launcher's own info panel.
    // Offline, local read; Installed=false + empty otherwise.
    private static readonly string[] SpecKeys = { "bhp", "torque", "weight", "topspeed", "acceleration", "pwratio" };

    // ui_car.json files often carry trailing commas and comments; control characters inside
    // string values are blanked out before parsing.
    private static readonly JsonDocumentOptions ParseOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
    };

    public sealed class Result
    {
        public bool Installed { get; init; }
        public string? Name { get; init; }
        public string? Brand { get; init; }
        public string? Country { get; init; }
        public string? Year { get; init; }
        public List<string> Tags { get; init; } = [];
        public Dictionary<string, string> Specs { get; init; } = [];
    }

    /// <summary>Parses a ui_car.json / ui_track.json the lenient way these files need.</summary>
    internal static JsonDocument ParseUiJson(string path)
    {
        // Raw control characters (line breaks in descriptions) are blanked inside string
        // literals only, so a // comment still ends at its line; comments are matched too, so a
        // quote inside one opens no string.
        string json = Regex.Replace(File.ReadAllText(path), @"""(?:[^""\\]|\\[\s\S])*""|//[^\n]*|/\*[\s\S]*?\*/",
            m => m.Value[0] == '"' ? Regex.Replace(m.Value, @"[\u0000-\u001F]", " ") : m.Value);
        return JsonDocument.Parse(json, ParseOptions);
    }

    public static Result Read(string carId)
    {
        var install = AcPaths.FindAcInstallPath();
        if (string.IsNullOrEmpty(install) || string.IsNullOrWhiteSpace(carId))
            return new Result();
        string carsRoot = Path.Combine(install, "content", "cars");
        string carDir = Path.Combine(carsRoot, carId);
        string ui = Path.Combine(carDir, "ui", "ui_car.json");
        // The containment check keeps a carId holding ".." or a rooted path from reading outside
        // content/cars.
        if (!ContentVerifier.IsInsideDirectory(carDir, carsRoot) || !File.Exists(ui))
            return new Result();

        try
        {
            using var doc = ParseUiJson(ui);
            var root = doc.RootElement;
            return new Result
            {
                Installed = true,
                Name = Text(root, "name"),
                Brand = Text(root, "brand"),
                Country = Text(root, "country"),
                Year = Text(root, "year"),
                Tags = ReadTags(root),
                Specs = ReadSpecs(root),
            };
        }
        catch
        {
            // A file that exists but fails to read or parse still reports Installed=true, with
            // every field left empty.
            return new Result { Installed = true };
        }
    }

    private static string? Text(JsonElement obj, string key)
    {
        if (!obj.TryGetProperty(key, out var v)) return null;
        // Numbers keep their raw text, so a year of 1998 comes back as "1998" with no
        // reformatting.
        string? raw = v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.GetRawText(),
            _ => null,
        };
        raw = raw?.Trim();
        // Values made only of dashes, such as "-" or "---", are treated as absent.
        return string.IsNullOrEmpty(raw) || raw.Trim('-').Length == 0 ? null : raw;
    }

    private static List<string> ReadTags(JsonElement root)
    {
        var tags = new List<string>();
        if (!root.TryGetProperty("tags", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return tags;
        foreach (var el in arr.EnumerateArray())
        {
            if (el.ValueKind != JsonValueKind.String) continue;
            // "#Drift" and "drift" collapse to one tag, and the first spelling seen is kept.
            string? t = el.GetString()?.Trim().TrimStart('#');
            if (!string.IsNullOrEmpty(t) && !tags.Contains(t, StringComparer.OrdinalIgnoreCase))
                tags.Add(t);
        }
        return tags;
    }

    private static Dictionary<string, string> ReadSpecs(JsonElement root)
    {
        var specs = new Dictionary<string, string>();
        if (!root.TryGetProperty("specs", out var obj) || obj.ValueKind != JsonValueKind.Object)
            return specs;
        foreach (string k in SpecKeys)
        {
            string? val = Text(obj, k);
            // Specs with no digit at all, such as "N/A", are dropped; only the six SpecKeys are
            // ever read.
            if (val != null && val.Any(char.IsDigit))
                specs[k] = val;
        }
        return specs;
    }
}
