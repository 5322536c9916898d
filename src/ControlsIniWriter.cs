using System;
using System.Collections.Generic;
using System.IO;

namespace WelteVia.Services;

// Keeps controls.ini coherent with the launcher's input setup. AC reads the
// [HEADER] INPUT_METHOD key to know WHICH device to use.
public static class ControlsIniWriter
{
    /// <summary>
    /// The enum order matters only inside this file; the INI value for each member comes from
    /// MethodToHeaderValue.
    /// </summary>
    public enum InputMethod { Keyboard, Controller, Wheel }

    public static void SetInputMethod(InputMethod method)
    {
        var value = MethodToHeaderValue(method);
        // Only the HEADER/INPUT_METHOD key is changed; every other key and section stays as the
        // file has it.
        IniPatcher.SetKeyIfPresentAtomic(ControlsIniPath(), "HEADER", "INPUT_METHOD", value);
    }

    // Applies a sort-mode preset: INPUT_METHOD plus every known control key for
    // that device, over whatever is already in the file (other sections and
    // keys are untouched).
    // Keyboard pulls the stock binding keys from AC's own cfg/controls.ini.
    public static void ApplyPreset(InputMethod method)
    {
        // Wheel has no preset of its own and falls to HeaderOnly, so only INPUT_METHOD is written
        // for it.
        var preset = method switch
        {
            InputMethod.Keyboard => KeyboardPreset(),
            InputMethod.Controller => ControllerPreset(),
            _ => HeaderOnly(method),
        };

        var path = ControlsIniPath();
        var updates = new List<IniPatcher.KeyUpdate>();
        foreach (var (section, keys) in preset)
            foreach (var (key, value) in keys)
                updates.Add(new IniPatcher.KeyUpdate(section, key, value));
        // A failed write is traced and thrown, so the page learns the preset was not applied.
        if (IniPatcher.SetKeysAtomic(path, updates))
            System.Diagnostics.Trace.WriteLine($"[controls] applied {method} preset → {path}");
        else
        {
            System.Diagnostics.Trace.WriteLine($"[controls] failed to apply {method} preset → {path}");
            throw new IOException($"The {method} controls preset could not be written to controls.ini.");
        }
    }

    /// <summary>
    /// The HEADER value "X360" must stay equal to MethodToHeaderValue(Controller). Actions set to
    /// "-1" get no pad button.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> ControllerPreset() => new()
    {
        ["HEADER"] = new() { ["INPUT_METHOD"] = "X360" },
        ["X360"] = new()
        {
            ["STEER_THUMB"] = "LEFT", ["STEER_GAMMA"] = "3.01", ["STEER_FILTER"] = "0.60",
            ["SPEED_SENSITIVITY"] = "0.20", ["STEER_DEADZONE"] = "0.10", ["STEER_SPEED"] = "0.20",
            ["RUMBLE_INTENSITY"] = "0.30", ["JOYPAD_INDEX"] = "0",
        },
        ["GEARUP"] = new() { ["XBOXBUTTON"] = "RSHOULDER" },
        ["GEARDN"] = new() { ["XBOXBUTTON"] = "LSHOULDER" },
        ["HANDBRAKE"] = new() { ["XBOXBUTTON"] = "B" },
        ["ACTION_CHANGE_CAMERA"] = new() { ["XBOXBUTTON"] = "Y" },
        ["ACTION_HEADLIGHTS"] = new() { ["XBOXBUTTON"] = "DPAD_UP" },
        ["ACTION_HEADLIGHTS_FLASH"] = new() { ["XBOXBUTTON"] = "A" },
        ["ACTION_HORN"] = new() { ["XBOXBUTTON"] = "LEFT_THUMB" },
        ["GLANCELEFT"] = new() { ["XBOXBUTTON"] = "DPAD_LEFT" },
        ["GLANCERIGHT"] = new() { ["XBOXBUTTON"] = "DPAD_RIGHT" },
        ["GLANCEBACK"] = new() { ["XBOXBUTTON"] = "DPAD_DOWN" },
        ["ACTION_CLAIM"] = new() { ["XBOXBUTTON"] = "-1" },
        ["ACTION_CELEBRATE"] = new() { ["XBOXBUTTON"] = "-1" },
        ["__CM_TO_PITS"] = new() { ["XBOXBUTTON"] = "-1" },
    };

    private static Dictionary<string, Dictionary<string, string>> KeyboardPreset()
    {
        // Starts from the header entry so the method is still switched when the stock file cannot
        // be found.
        var preset = HeaderOnly(InputMethod.Keyboard);
        var acRoot = AcPaths.FindAcInstallPath();
        var stockPath = acRoot == null ? null : Path.Combine(acRoot, "cfg", "controls.ini");
        if (stockPath == null || !File.Exists(stockPath))
        {
            System.Diagnostics.Trace.WriteLine("[controls] stock controls.ini not found; keyboard preset sets the method only");
            return preset;
        }

        foreach (var (section, keys) in IniPatcher.ParseIniSnapshot(File.ReadAllText(stockPath)))
        {
            // The KEYBOARD section is copied whole. Other sections give only their KEY entry, and
            // sections without KEY are skipped. The section name keeps the stock file's casing.
            if (section.Equals("KEYBOARD", StringComparison.OrdinalIgnoreCase))
            {
                preset[section] = System.Linq.Enumerable.ToDictionary(keys, k => k.Key, k => StripComment(k.Value));
            }
            else if (keys.TryGetValue("KEY", out var keyBinding))
            {
                preset[section] = new Dictionary<string, string>
                {
                    ["KEY"] = StripComment(keyBinding)
                };
            }
        }
        return preset;
    }

    private static Dictionary<string, Dictionary<string, string>> HeaderOnly(InputMethod method) =>
        new()
        {
            ["HEADER"] = new() { ["INPUT_METHOD"] = MethodToHeaderValue(method) },
        };

    /// <summary>
    /// Drops everything from the first ';' and trims, e.g. " 87 ; W " becomes "87".
    /// </summary>
    private static string StripComment(string value)
    {
        int i = value.IndexOf(';');
        return (i >= 0 ? value[..i] : value).Trim();
    }

    /// <summary>
    /// Values outside the three members, such as a cast integer, throw here.
    /// </summary>
    private static string MethodToHeaderValue(InputMethod method) => method switch
    {
        InputMethod.Keyboard => "KEYBOARD",
        InputMethod.Controller => "X360",
        InputMethod.Wheel => "WHEEL",
        _ => throw new ArgumentOutOfRangeException(nameof(method)),
    };

    private static string ControlsIniPath() =>
        Path.Combine(AcPaths.GetDocumentsAcFolder(), "cfg", "controls.ini");

    // Merges section/key values into INI text: existing keys are replaced in
    // place, missing keys are added at the end of their section and missing
    // sections at the end of the file. All other lines are kept as they are.
    internal static string MergeIniSections(string existing, Dictionary<string, Dictionary<string, string>> sections)
    {
        // CRLF is folded to LF for the merge, and the result is joined with the file's own line
        // break, so a CRLF file comes back with CRLF line ends.
        var lines = string.IsNullOrEmpty(existing)
            ? new List<string>()
            : new List<string>(existing.Replace("\r\n", "\n").Split('\n'));
        var output = new List<string>(lines.Count + sections.Count * 8);
        var written = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        string? current = null;

        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            // The length of 3 or more keeps an empty "[]" from counting as a section header.
            if (trimmed.StartsWith("[") && trimmed.EndsWith("]") && trimmed.Length >= 3)
            {
                // Keys still missing from the section being left are flushed before the next
                // header is written, so they stay inside that section.
                FlushSection(output, current, sections, written);
                current = trimmed[1..^1];
                // A section is registered only at its first header. Keys from a repeated header
                // are matched, but missing keys are appended once.
                if (sections.ContainsKey(current) && !written.ContainsKey(current))
                    written[current] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                output.Add(line);
                continue;
            }

            // Comments, blank lines and lines that have no key before '=' pass through unchanged.
            if (current != null && sections.TryGetValue(current, out var values) &&
                trimmed.Length > 0 && trimmed[0] != ';' && trimmed[0] != '#')
            {
                int eq = trimmed.IndexOf('=');
                if (eq > 0)
                {
                    var key = trimmed[..eq].Trim();
                    if (values.TryGetValue(key, out var value))
                    {
                        // The line is rebuilt as key=value, so its original spacing and any
                        // trailing comment are lost.
                        output.Add(key + "=" + value);
                        written[current].Add(key);
                        continue;
                    }
                }
            }
            output.Add(line);
        }
        // The last section has no following header, so its missing keys are flushed here.
        FlushSection(output, current, sections, written);

        foreach (var (section, keys) in sections)
        {
            // Sections that were found in the file were already handled. Only absent ones are
            // appended, each set off by a blank line.
            if (written.ContainsKey(section))
                continue;
            if (output.Count > 0 && !string.IsNullOrWhiteSpace(output[^1]))
                output.Add("");
            output.Add("[" + section + "]");
            foreach (var (key, value) in keys)
                output.Add(key + "=" + value);
            output.Add("");
        }
        return string.Join(existing.Contains("\r\n") ? "\r\n" : "\n", output);
    }

    // Appends the keys of the section just left that the file did not contain.
    private static void FlushSection(
        List<string> output,
        string? sectionName,
        Dictionary<string, Dictionary<string, string>> sections,
        Dictionary<string, HashSet<string>> written)
    {
        if (sectionName == null) return;
        if (!sections.TryGetValue(sectionName, out var values)) return;
        // A section never seen in the file has no entry here and is written whole by the loop at
        // the end.
        if (!written.TryGetValue(sectionName, out var done)) return;

        foreach (var (key, value) in values)
        {
            if (!done.Contains(key))
            {
                output.Add(key + "=" + value);
                done.Add(key);
            }
        }
    }
}
