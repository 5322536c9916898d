/*
 * Builds a list of identity strings from the local machine and from the report's log.txt and
 * race.ini, then rewrites every entry of a crash-report zip so that those strings, user folders,
 * Steam IDs and SIDs become placeholders or filler. Scrub reads all entries into memory first and
 * builds one longest-first literal list with BuildLiterals. It then writes a fresh archive: .dmp
 * entries pass through CrashDumpTrimmer.Trim and ScrubDump, every other entry through ScrubText,
 * and the zip comment is scrubbed as text and reattached. Bytes are handled as Latin-1 chars, one
 * char per byte, so the dump can be overwritten in place while SymbolRanges marks the module and
 * PDB file names to keep.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace WelteVia.Services;

/// <summary>
/// Scrubs personal data out of a crash report zip.
///
/// Two phases. First every known identity literal is collected: the Steam display name from
/// <c>log.txt</c>, the driver name from <c>race.ini</c>, the Windows user, machine and user-domain
/// name, the local account's full name, Microsoft account names, and the value of every
/// secret-looking environment variable.
/// Then each entry is rewritten with those literals replaced.
///
/// Text entries are rewritten freely. The minidump is trimmed first (see
/// <see cref="CrashDumpTrimmer"/>), then overwritten in place so its length and every offset
/// inside it stay intact. The file names of loaded modules and their PDB records are spared so the
/// crash can still be symbolised; user folder names, Steam IDs, SIDs, identity literals and the
/// values of most environment variables are blanked.
/// </summary>
public static partial class CrashReportScrubber
{
    /// <summary>A shorter literal matches inside English and base64 text.</summary>
    private const int MinLiteralLength = 3;

    /// <summary>Shorter values of secret-looking environment variables are not collected.</summary>
    private const int MinSecretValueLength = 6;

    /// <summary>
    /// The fixed part of the zip end-of-central-directory record; its 16-bit comment length sits at
    /// offset 20, which ReadArchiveComment and WithArchiveComment read and write.
    /// </summary>
    private const int EndOfCentralDirectoryLength = 22;
    private const uint EndOfCentralDirectorySignature = 0x06054B50;
    /// <summary>
    /// Compared with the type field of each minidump stream directory entry in SymbolRanges.
    /// </summary>
    private const uint ModuleListStream = 4;
    private const uint UnloadedModuleListStream = 14;
    /// <summary>
    /// Expected in the first four bytes of a module's CodeView record before the PDB path is
    /// parsed.
    /// </summary>
    private const uint RsdsSignature = 0x53445352;

    // netapi32 holds the local account's full name.
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserGetInfo(string server, string user, int level, out nint info);

    /// <summary>
    /// Releases the buffer NetUserGetInfo allocated; FullName calls it in a finally block.
    /// </summary>
    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(nint buffer);

    /// <summary>The identity literals on the machine that produced the report, blanks and
    /// duplicates removed.</summary>
    public static Identity CurrentIdentity()
    {
        var environment = Environment.GetEnvironmentVariables();
        // The profile folder name is collected alongside the logon name because the two can
        // differ.
        string[] names =
        [
            Environment.UserName,
            Path.GetFileName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)),
        ];
        string[] machines = [Environment.MachineName, Environment.UserDomainName];
        // The variable name decides, not the value; a non-string value becomes "" and is then
        // dropped, like any value shorter than 6 characters.
        var secrets = environment
            .Cast<System.Collections.DictionaryEntry>()
            .Where(e => SecretName().IsMatch((string)e.Key))
            .Select(e => e.Value as string ?? "")
            .Where(v => v.Length >= MinSecretValueLength);
        // Clean trims each list, drops blanks and removes duplicates that differ only in case.
        return new Identity(Clean(names), Clean(machines), Clean(secrets), Clean(WindowsAccountNames()));
    }

    /// <summary>This user's full name and the Microsoft account names found in the registry;
    /// an email address is also returned without its domain.</summary>
    private static IEnumerable<string> WindowsAccountNames()
    {
        // On other systems the sequence is empty.
        if (!OperatingSystem.IsWindows()) yield break;
        var names = new List<string>();
        // Each source has its own try so a failed native call does not skip the registry lookups;
        // values already added to names are kept when a later step throws.
        try
        {
            var fullName = FullName(Environment.UserName);
            if (fullName is not null)
            {
                names.Add(fullName);
                // The words are added as well, so "abc def" yields "abc def", "abc" and "def";
                // words under three characters are later dropped by BuildLiterals.
                names.AddRange(fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            }
        }
        catch (Exception) { }
        try
        {
            using var accounts = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(@"Software\Microsoft\IdentityCRL\UserExtendedProperties");
            // The subkey names themselves are taken as account names.
            names.AddRange(accounts?.GetSubKeyNames() ?? []);
            // OneDrive keeps the email address of each signed-in account.
            using var oneDrive = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(@"Software\Microsoft\OneDrive\Accounts");
            foreach (var tenant in oneDrive?.GetSubKeyNames() ?? [])
            {
                // The null-forgiving operator holds because the loop only runs when oneDrive
                // produced subkey names.
                using var tenantKey = oneDrive!.OpenSubKey(tenant);
                if (tenantKey?.GetValue("UserEmail") is string email) names.Add(email);
            }
        }
        catch (Exception) { }
        // Names are gathered into a list first because C# does not allow yield return inside a try
        // block that has a catch clause.
        foreach (var name in names)
        {
            yield return name;
            var at = name.IndexOf('@');
            if (at > 0) yield return name[..at];
        }
    }

    private static string? FullName(string user)
    {
        // Level 10 asks for a USER_INFO_10 record; on a non-zero status nothing was allocated, so
        // null is returned without freeing.
        if (NetUserGetInfo(null, user, 10, out var info) != 0) return null;
        try
        {
            // USER_INFO_10: LPWSTR usri10_name, usri10_comment, usri10_usr_comment, usri10_full_name
            var full = Marshal.PtrToStringUni(Marshal.ReadIntPtr(info, 3 * nint.Size));
            return string.IsNullOrWhiteSpace(full) ? null : full;
        }
        finally
        {
            NetApiBufferFree(info);
        }
    }

    /// <summary>
    /// Scrubs with the identity of the machine running this code.
    /// </summary>
    public static byte[] Scrub(byte[] report) => Scrub(report, CurrentIdentity());

    public static byte[] Scrub(byte[] report, Identity identity)
    {
        // The archive comment sits outside the entries; it is scrubbed along with them.
        var comment = ReadArchiveComment(report);
        List<(string Name, DateTimeOffset Modified, byte[] Data)> entries;
        // Every entry is loaded and the source archive closed before rewriting, so BuildLiterals
        // sees log.txt and race.ini whatever their position in the archive.
        using (var source = new ZipArchive(new MemoryStream(report), ZipArchiveMode.Read))
        {
            entries = source.Entries
                .Select(e => (e.FullName, e.LastWriteTime, ReadAll(e)))
                .ToList();
        }

        // Built once and shared by every entry and by the comment.
        var literals = BuildLiterals(entries, identity);

        using var output = new MemoryStream();
        // leaveOpen keeps output usable after the archive is disposed; disposal writes the central
        // directory, so output.ToArray must come after this block.
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
        {
            foreach (var (name, modified, data) in entries)
            {
                // The extension test ignores case; the dump is trimmed before it is overwritten.
                var scrubbed = name.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase)
                    ? ScrubDump(CrashDumpTrimmer.Trim(data), literals)
                    : ScrubText(name, data, literals);
                // Keep the original timestamps.
                var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                entry.LastWriteTime = modified;
                using var writer = entry.Open();
                writer.Write(scrubbed);
            }
        }

        // The comment is scrubbed under the name "comment", so the race.ini key blanking never
        // applies to it.
        return WithArchiveComment(output.ToArray(), ScrubText("comment", comment, literals));
    }

    /// <summary>Every identity literal in the archive, longest first.</summary>
    private static List<Literal> BuildLiterals(
        IEnumerable<(string Name, DateTimeOffset Modified, byte[] Data)> entries, Identity identity)
    {
        List<Literal> literals = [];

        foreach (var (name, _, data) in entries)
        {
            // Decoded as UTF-8 here so literals are real text; LiteralPattern later re-encodes
            // them as UTF-8 or UTF-16LE bytes.
            var text = Encoding.UTF8.GetString(data);
            if (name.Equals("log.txt", StringComparison.OrdinalIgnoreCase))
            {
                // Each "Steam Name:" line contributes its trimmed value.
                foreach (Match match in SteamNameLine().Matches(text))
                    literals.Add(new Literal(match.Groups["value"].Value.Trim(), "<steam-name>"));
            }
            if (name.Equals("race.ini", StringComparison.OrdinalIgnoreCase))
            {
                // The driver name sits in NAME and DRIVER_NAME of the personal sections.
                foreach (var (key, value) in PersonalRaceIniValues(text))
                    if (key.Equals("NAME", StringComparison.OrdinalIgnoreCase)
                        || key.Equals("DRIVER_NAME", StringComparison.OrdinalIgnoreCase))
                        literals.Add(new Literal(value.Trim(), "<driver-name>"));
            }
        }

        literals.AddRange(identity.MachineNames.Select(v => new Literal(v, "<pc-name>")));
        literals.AddRange(identity.WindowsUsers.Select(v => new Literal(v, "<user>")));
        literals.AddRange(identity.SecretEnvironmentValues.Select(v => new Literal(v, "<secret>")));
        // AccountNames is optional and may be null.
        literals.AddRange((identity.AccountNames ?? []).Select(v => new Literal(v, "<account>")));

        // DistinctBy keeps the first literal of each case-insensitive value, so one found in
        // log.txt keeps <steam-name> over a later source. Longest first means "abc def" is
        // replaced before "abc"; in the other order the longer value would be broken up and never
        // match.
        return literals
            .Where(l => l.Value.Length >= MinLiteralLength && !GenericAccountNames.Contains(l.Value))
            .DistinctBy(l => l.Value.ToUpperInvariant())
            .OrderByDescending(l => l.Value.Length)
            .ToList();
    }

    private static byte[] ScrubText(string name, byte[] data, IReadOnlyList<Literal> literals)
    {
        // Latin-1 maps each byte to one char and back, so any bytes round-trip unchanged and a
        // UTF-8 character shows up as the byte sequence LiteralPattern matches.
        var text = Encoding.Latin1.GetString(data);
        if (name.Equals("race.ini", StringComparison.OrdinalIgnoreCase))
            text = BlankRaceIniKeys(text);
        // The fixed patterns run before the literals and keep their key or prefix groups,
        // replacing only the value.
        text = SteamNameLine().Replace(text, "${key}<steam-name>");
        text = HgmIdentityName().Replace(text, "${key}<driver-name>");
        text = UsersPathAscii().Replace(text, "${prefix}<user>");
        text = SteamIdAscii().Replace(text, "<steam-id>");
        text = SidAscii().Replace(text, "${prefix}<sid>");
        foreach (var literal in literals)
            text = LiteralPattern(literal.Value, false, true).Replace(text, literal.Placeholder);
        return Encoding.Latin1.GetBytes(text);
    }

    /// <summary>Overwrites personal data in the minidump byte for byte, so its length and all
    /// offsets stay the same. Bytes inside the module file-name ranges are left alone.</summary>
    private static byte[] ScrubDump(byte[] dump, IReadOnlyList<Literal> literals)
    {
        // With one char per byte, every match index is also a byte offset into the dump.
        var text = Encoding.Latin1.GetString(dump);
        var kept = new bool[dump.Length];
        foreach (var (rangeStart, rangeEnd) in SymbolRanges(dump))
            for (var i = rangeStart; i < Math.Min(rangeEnd, dump.Length); i++)
                kept[i] = true;
        // Edits go to buffer while every pattern matches the untouched text, so later passes still
        // see bytes that earlier passes overwrote.
        var buffer = text.ToCharArray();

        // In UTF-16 mode the loop steps two bytes, writing the filler to the low byte and NUL to
        // the high byte; E9 00 becomes 'x' 00. Each char still maps to one byte, so length is
        // unchanged.
        void Fill(int start, int length, char filler, bool utf16)
        {
            for (var i = start; i < start + length; i += utf16 ? 2 : 1)
            {
                if (kept[i]) continue;
                buffer[i] = filler;
                if (utf16 && i + 1 < start + length) buffer[i + 1] = '\0';
            }
        }

        // Only the folder name after the Users separator is filled; the prefix stays readable.
        foreach (Match match in UsersPathAscii().Matches(text))
            Fill(match.Groups["name"].Index, match.Groups["name"].Length, 'x', false);
        foreach (Match match in UsersPathUtf16().Matches(text))
            Fill(match.Groups["name"].Index, match.Groups["name"].Length, 'x', true);
        foreach (Match match in SteamIdAscii().Matches(text))
            Fill(match.Index, match.Length, 'x', false);
        foreach (Match match in SteamIdUtf16().Matches(text))
            Fill(match.Index, match.Length, 'x', true);
        foreach (Match match in SidAscii().Matches(text))
            Fill(match.Groups["id"].Index, match.Groups["id"].Length, 'x', false);
        foreach (Match match in SidUtf16().Matches(text))
            Fill(match.Groups["id"].Index, match.Groups["id"].Length, 'x', true);

        // Each literal is searched as UTF-8 and as UTF-16LE; literals under five characters must
        // stand as whole words.
        foreach (var literal in literals)
        {
            foreach (var utf16 in new[] { false, true })
            {
                foreach (Match match in LiteralPattern(literal.Value, utf16, DumpWholeWord(literal.Value)).Matches(text))
                    Fill(match.Index, match.Length, 'x', utf16);
            }
        }

        // Environment values are blanked unless the variable is known to be harmless.
        foreach (Match match in EnvironmentEntryAscii().Matches(text))
        {
            // The lookup ignores case; values get '*' rather than 'x', so blanked environment
            // values stay recognisable.
            if (!KeptEnvironmentVariables.Contains(match.Groups["name"].Value))
                Fill(match.Groups["value"].Index, match.Groups["value"].Length, '*', false);
        }
        foreach (Match match in EnvironmentEntryUtf16().Matches(text))
        {
            // The UTF-16 name group holds interleaved NUL chars; Utf16Name turns "O\0S\0" back
            // into "OS" for the lookup.
            if (!KeptEnvironmentVariables.Contains(Utf16Name(match.Groups["name"].Value)))
                Fill(match.Groups["value"].Index, match.Groups["value"].Length, '*', true);
        }

        // Every char in buffer came from Latin-1 or is 'x', '*' or NUL, so each encodes to one
        // byte; the check enforces that invariant.
        var scrubbed = Encoding.Latin1.GetBytes(buffer);
        if (scrubbed.Length != dump.Length)
            throw new InvalidOperationException("Minidump length changed while scrubbing");
        return scrubbed;
    }

    /// <summary>
    /// Splits on '\n' and strips a trailing '\r' from each value, which handles both line-ending
    /// styles.
    /// </summary>
    private static IEnumerable<(string Key, string Value)> PersonalRaceIniValues(string text) =>
        RaceIniLines(text.Split('\n'))
            .Where(l => l.Personal)
            .Select(l => (l.Key, l.Value.TrimEnd('\r')));

    /// <summary>Every key line of race.ini; personal when the key is a personal one inside the
    /// REMOTE section or a CAR_n section.</summary>
    private static IEnumerable<(int Index, string Key, string Value, bool Personal)> RaceIniLines(string[] lines)
    {
        // The section flag carries over from its header line until the next header; keys before
        // any header are never personal.
        var personalSection = false;
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].TrimEnd('\r');
            var trimmed = line.Trim();
            if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
            {
                var section = trimmed[1..^1];
                personalSection = section.Equals("REMOTE", StringComparison.OrdinalIgnoreCase)
                    || CarSection().IsMatch(section);
            }
            else
            {
                // Lines with no '=' or a leading '=' are skipped; the key is trimmed but the value
                // is kept whole, so "NAME = x" gives key "NAME" and value " x".
                var equals = line.IndexOf('=');
                if (equals > 0)
                {
                    var key = line[..equals].Trim();
                    // The line index lets BlankRaceIniKeys edit the same line in place.
                    yield return (i, key, line[(equals + 1)..], personalSection && RaceIniPersonalKeys.Contains(key));
                }
            }
        }
    }

    private static string BlankRaceIniKeys(string text)
    {
        var lines = text.Split('\n');
        // ToList finishes the scan before any line is replaced.
        foreach (var entry in RaceIniLines(lines).ToList())
        {
            if (!entry.Personal) continue;
            var line = lines[entry.Index];
            // Keeps "KEY=" and any trailing '\r', so "NAME=abc\r" becomes "NAME=\r".
            lines[entry.Index] = line[..(line.IndexOf('=') + 1)] + (line.EndsWith('\r') ? "\r" : "");
        }
        return string.Join('\n', lines);
    }

    /// <summary>The byte ranges of the minidump that hold module and PDB file names, which must
    /// survive for the crash to be symbolised. Directory parts of those paths are not included.</summary>
    private static List<(long Start, long End)> SymbolRanges(byte[] dump)
    {
        var ranges = new List<(long Start, long End)>();

        // A MINIDUMP_STRING: byte length, then UTF-16 text.
        void AddFileName(int nameRva)
        {
            // A MINIDUMP_STRING's length counts bytes and excludes the 4-byte length field itself.
            var length = (int)BitConverter.ToUInt32(dump, nameRva);
            var start = nameRva + 4;
            var path = Encoding.Unicode.GetString(dump, start, length);
            var separator = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
            // Only the part after the last separator is spared: for "C:\x\a.dll" the separator is
            // at char 4, so bytes start+10 to start+20 ("a.dll") are kept. A path without a
            // separator is kept whole.
            ranges.Add((start + (separator + 1) * 2, start + length));
        }

        try
        {
            // Minidump header fields: the stream count at offset 8, the stream directory RVA at
            // offset 12.
            var streamCount = BitConverter.ToUInt32(dump, 8);
            var directoryRva = BitConverter.ToUInt32(dump, 12);
            for (var i = 0; i < streamCount; i++)
            {
                // Directory entries are 12 bytes: stream type, data size, then the RVA at offset
                // 8.
                var directoryEntry = (int)directoryRva + i * 12;
                var streamType = BitConverter.ToUInt32(dump, directoryEntry);
                var streamRva = (int)BitConverter.ToUInt32(dump, directoryEntry + 8);
                if (streamType == ModuleListStream)
                {
                    var moduleCount = BitConverter.ToUInt32(dump, streamRva);
                    for (var m = 0; m < moduleCount; m++)
                    {
                        // A 4-byte count precedes 108-byte module records, each with the name RVA
                        // at +20 and the CodeView size and RVA at +76 and +80.
                        var module = streamRva + 4 + m * 108;
                        AddFileName((int)BitConverter.ToUInt32(dump, module + 20));
                        var cvSize = (int)BitConverter.ToUInt32(dump, module + 76);
                        var cvRva = (int)BitConverter.ToUInt32(dump, module + 80);
                        // A CodeView record of 24 bytes or less, or one without the RSDS
                        // signature, is kept whole.
                        if (cvSize <= 24 || BitConverter.ToUInt32(dump, cvRva) != RsdsSignature)
                        {
                            ranges.Add((cvRva, cvRva + cvSize));
                        }
                        else
                        {
                            // RSDS header (signature, GUID, age), then the PDB path.
                            var pdbPath = Encoding.Latin1.GetString(dump, cvRva + 24, cvSize - 24);
                            // The 24-byte header is kept so the GUID and age survive; with no
                            // slash (-1) the whole PDB path is kept.
                            var slash = Math.Max(pdbPath.LastIndexOf('\\'), pdbPath.LastIndexOf('/'));
                            ranges.Add((cvRva, cvRva + 24));
                            ranges.Add((cvRva + 24 + slash + 1, cvRva + cvSize));
                        }
                    }
                }
                else if (streamType == UnloadedModuleListStream)
                {
                    // The unloaded-module stream starts with its header size, entry size and entry
                    // count; each entry's name RVA sits at +20.
                    var headerSize = (int)BitConverter.ToUInt32(dump, streamRva);
                    var entrySize = (int)BitConverter.ToUInt32(dump, streamRva + 4);
                    var entryCount = BitConverter.ToUInt32(dump, streamRva + 8);
                    for (var u = 0; u < entryCount; u++)
                        AddFileName((int)BitConverter.ToUInt32(dump, streamRva + headerSize + u * entrySize + 20));
                }
            }
        }
        catch (ArgumentException)
        {
            // Any out-of-range read drops every range, including those already found, so nothing
            // in the dump is spared.
            Trace.WriteLine("[crash-report] module list unreadable; scrubbing the whole dump");
            return [];
        }
        return ranges;
    }

    /// <summary>Short literals are only matched as whole words inside the dump.</summary>
    private static bool DumpWholeWord(string value) => value.Length < 5;

    /// <summary>Matches the literal in any letter case, byte by byte as UTF-8 or UTF-16LE.</summary>
    private static Regex LiteralPattern(string value, bool utf16, bool wholeWord = true)
    {
        // A word character is an ASCII letter or digit, followed by NUL in UTF-16 mode.
        var wordChar = utf16 ? @"[A-Za-z0-9]\x00" : "[A-Za-z0-9]";
        var pattern = new StringBuilder(wholeWord ? $"(?<!{wordChar})" : "");
        foreach (var rune in value.EnumerateRunes())
        {
            // Each rune becomes its own, upper and lower invariant form as escaped bytes, so "a"
            // in UTF-8 gives (?:\x61|\x41) and in UTF-16 gives (?:\x61\x00|\x41\x00).
            var alternatives = new[] { rune, Rune.ToUpperInvariant(rune), Rune.ToLowerInvariant(rune) }
                .Distinct()
                .Select(r => (utf16 ? Encoding.Unicode : Encoding.UTF8).GetBytes(r.ToString()))
                .Select(bytes => string.Concat(bytes.Select(b => $@"\x{b:X2}")));
            pattern.Append("(?:").Append(string.Join('|', alternatives)).Append(')');
        }
        if (wholeWord)
            pattern.Append($"(?!{wordChar})");
        // A new Regex is built on every call, once per literal per entry.
        return new Regex(pattern.ToString(), RegexOptions.CultureInvariant);
    }

    private static string Utf16Name(string latin1) =>
        Encoding.Unicode.GetString(Encoding.Latin1.GetBytes(latin1));

    private static List<string> Clean(IEnumerable<string> values) =>
        values
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(v => v.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    private static byte[] ReadAll(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    private static byte[] ReadArchiveComment(byte[] zip)
    {
        var offset = FindEndOfCentralDirectory(zip);
        var length = BitConverter.ToUInt16(zip, offset + 20);
        // The slice is a copy; it is empty when the archive has no comment.
        return zip[(offset + EndOfCentralDirectoryLength)..(offset + EndOfCentralDirectoryLength + length)];
    }

    private static byte[] WithArchiveComment(byte[] zip, byte[] comment)
    {
        // An empty comment leaves the archive unchanged.
        if (comment.Length == 0) return zip;
        var offset = FindEndOfCentralDirectory(zip);
        // The result keeps the archive up to the end of the fixed record and appends at most 65535
        // comment bytes, the most the 16-bit length field holds.
        var result = new byte[offset + EndOfCentralDirectoryLength + Math.Min(comment.Length, ushort.MaxValue)];
        Array.Copy(zip, result, offset + EndOfCentralDirectoryLength);
        BitConverter.GetBytes((ushort)(result.Length - offset - EndOfCentralDirectoryLength)).CopyTo(result, offset + 20);
        Array.Copy(comment, 0, result, offset + EndOfCentralDirectoryLength, result.Length - offset - EndOfCentralDirectoryLength);
        return result;
    }

    private static int FindEndOfCentralDirectory(byte[] zip)
    {
        // Scans backward from the last place the record can start, at most 65535 bytes further,
        // the longest possible comment; a 100-byte zip without a comment matches at offset 78.
        for (var offset = zip.Length - EndOfCentralDirectoryLength;
             offset >= Math.Max(0, zip.Length - EndOfCentralDirectoryLength - ushort.MaxValue);
             offset--)
        {
            // A signature counts only when its comment length ends exactly at the end of the file,
            // so signature bytes inside a comment are not taken.
            if (BitConverter.ToUInt32(zip, offset) == EndOfCentralDirectorySignature
                && offset + EndOfCentralDirectoryLength + BitConverter.ToUInt16(zip, offset + 20) == zip.Length)
                return offset;
        }
        throw new InvalidDataException("Crash report is not a zip archive");
    }

    /// <summary>
    /// Multiline anchors ^ at each line start, and the key group is kept when the value is
    /// replaced.
    /// </summary>
    [GeneratedRegex(@"(?i)(?<key>^Steam Name:)(?<value>[^\r\n]*)", RegexOptions.Multiline)]
    private static partial Regex SteamNameLine();

    /// <summary>
    /// Replaces the name= value on an [HGM-MATCH] line, up to the next whitespace or comma.
    /// </summary>
    [GeneratedRegex(@"(?<key>\[HGM-MATCH\][^\r\n]*?\bname=)[^\s,]+")]
    private static partial Regex HgmIdentityName();

    [GeneratedRegex(@"^CAR_\d+$", RegexOptions.IgnoreCase)]
    private static partial Regex CarSection();

    /// <summary>
    /// Any name containing one of these words, such as MY_API_KEY, counts as secret.
    /// </summary>
    [GeneratedRegex("(?i)key|token|secret|pass|auth|cred|session|cookie|api|private|pwd")]
    private static partial Regex SecretName();

    /// <summary>
    /// Captures up to 64 name characters after a \Users\ or /users/ segment, stopping at path
    /// separators, quotes, control and reserved characters.
    /// </summary>
    [GeneratedRegex(@"(?<prefix>[\\/]+[Uu][Ss][Ee][Rr][Ss][\\/]+)(?<name>[^\\/""\x00-\x1F<>|:*?]{1,64})")]
    private static partial Regex UsersPathAscii();

    [GeneratedRegex(@"(?:[\\/]\x00)+[Uu]\x00[Ss]\x00[Ee]\x00[Rr]\x00[Ss]\x00(?:[\\/]\x00)+(?<name>(?:(?![\x00-\x1F\\/""<>|:*?]\x00)[\x00-\xFF]{2}){1,64})", RegexOptions.Singleline)]
    private static partial Regex UsersPathUtf16();

    /// <summary>
    /// Matches S-1-5-21- followed by three or four numbers; only the numbers are blanked.
    /// </summary>
    [GeneratedRegex(@"(?<prefix>[Ss]-1-5-21-)(?<id>[0-9]{1,10}(?:-[0-9]{1,10}){2,3})(?![0-9])")]
    private static partial Regex SidAscii();

    [GeneratedRegex(@"[Ss]\x00-\x001\x00-\x005\x00-\x002\x001\x00-\x00(?<id>(?:[0-9]\x00){1,10}(?:-\x00(?:[0-9]\x00){1,10}){2,3})(?![0-9]\x00)")]
    private static partial Regex SidUtf16();

    /// <summary>
    /// A 17-digit number starting 7656119 that is not part of a longer digit run.
    /// </summary>
    [GeneratedRegex(@"(?<![0-9])7656119[0-9]{10}(?![0-9])")]
    private static partial Regex SteamIdAscii();

    [GeneratedRegex(@"7\x006\x005\x006\x001\x001\x009\x00(?:[0-9]\x00){10}")]
    private static partial Regex SteamIdUtf16();

    /// <summary>
    /// A NAME=value pair ending at a NUL; the lazy value stops at the first NUL, and the lookbehind
    /// stops a match from starting mid-word.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9_])(?<name>[A-Za-z_][A-Za-z0-9_()]{2,63})=(?<value>[\x20-\xFF]{1,32767}?)(?=\x00)")]
    private static partial Regex EnvironmentEntryAscii();

    /// <summary>
    /// Value units are either a printable byte with a zero high byte or any unit with a non-zero
    /// high byte, ending before a NUL unit.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9_]\x00)(?<name>[A-Za-z_]\x00(?:[A-Za-z0-9_()]\x00){2,63})=\x00(?<value>(?:[\x20-\xFF]\x00|[\x00-\xFF][\x01-\xFF]){1,32767}?)(?=\x00\x00)", RegexOptions.Singleline)]
    private static partial Regex EnvironmentEntryUtf16();

    /// <summary>
    /// These names would replace common words throughout the report, so BuildLiterals drops them.
    /// </summary>
    private static readonly HashSet<string> GenericAccountNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "user", "admin", "administrator", "owner", "guest", "default", "public",
    };

    /// <summary>
    /// Only these variables keep their values in the dump; the lookup ignores case.
    /// </summary>
    private static readonly HashSet<string> KeptEnvironmentVariables = new(StringComparer.OrdinalIgnoreCase)
    {
        "NUMBER_OF_PROCESSORS", "OS", "PATHEXT", "PROCESSOR_ARCHITECTURE", "PROCESSOR_IDENTIFIER",
        "PROCESSOR_LEVEL", "PROCESSOR_REVISION", "SystemDrive", "SystemRoot", "windir", "ComSpec",
    };

    /// <summary>
    /// Keys blanked in the REMOTE and CAR_n sections; NAME and DRIVER_NAME also become literals.
    /// </summary>
    private static readonly HashSet<string> RaceIniPersonalKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "GUID", "NAME", "DRIVER_NAME", "NATIONALITY", "NATION_CODE", "PASSWORD", "TEAM",
    };

    /// <summary>
    /// Cleaned lists from CurrentIdentity; callers can pass their own to Scrub.
    /// </summary>
    public sealed record Identity(
        IReadOnlyList<string> WindowsUsers,
        IReadOnlyList<string> MachineNames,
        IReadOnlyList<string> SecretEnvironmentValues,
        IReadOnlyList<string>? AccountNames = null);

    /// <summary>
    /// A value to find and the placeholder that replaces it in text; in dumps the value is filled
    /// with 'x' instead.
    /// </summary>
    private sealed record Literal(string Value, string Placeholder);
}
