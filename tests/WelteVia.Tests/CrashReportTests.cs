/*
 * Tests three things: the crash-report scrubber on an in-memory zip holding a log and a hand-built
 * minidump, the order of the log analyzer's rules, and path redaction for telemetry. The Zip
 * helper is shared with the uploader tests.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using WelteVia.Services;

namespace WelteVia.Tests;

public sealed class CrashReportTests
{
    /// <summary>
    /// The archive is disposed before ToArray so that its central directory is written; leaveOpen
    /// keeps the stream readable after that.
    /// </summary>
    internal static byte[] Zip(params (string Name, byte[] Data)[] entries)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (name, data) in entries)
                using (var s = zip.CreateEntry(name).Open()) s.Write(data);
        return ms.ToArray();
    }

    private static byte[] Entry(byte[] zip, string name)
    {
        using var archive = new ZipArchive(new MemoryStream(zip));
        using var s = archive.GetEntry(name)!.Open();
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>A minidump with a module list (one module under the user's folder) and a
    /// Memory64 list, which the trimmer drops.</summary>
    private static byte[] Minidump()
    {
        // Offsets follow the minidump layout: the stream count is at 8 and the directory offset at
        // 12, and each directory entry is 12 bytes of type, size and offset. The 112-byte module
        // stream is the 4-byte count plus one 108-byte module record.
        var d = new byte[400];
        void W(int at, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(at), v);
        var name = Encoding.Unicode.GetBytes(@"C:\Users\alice\ac\acs.exe");
        Encoding.ASCII.GetBytes("MDMP").CopyTo(d, 0);
        W(8, 2); W(12, 32);
        W(32, 4); W(36, 112); W(40, 56);   // module list at 56
        W(44, 9); W(48, 64); W(52, 300);   // Memory64 list at 300
        // The module's name offset sits 20 bytes into its record, after the base, size, checksum
        // and timestamp fields.
        W(56, 1); W(60 + 20, 168);         // one module, name string at 168
        // A minidump string is a byte length followed by UTF-16 text.
        W(168, (uint)name.Length); name.CopyTo(d, 172);
        Encoding.ASCII.GetBytes("full-memory").CopyTo(d, 300);
        return d;
    }

    [Fact]
    public void ScrubRemovesTheUsersNameFromTheLogAndTrimsTheDump()
    {
        var log = "Steam Name: Speedy Joe\nC:\\Users\\bob\\Documents\\Assetto Corsa\\cfg\nSpeedy Joe joined on alice's PC\n";
        // The Steam name is not in the identity, so the scrubber has to take it from the log's
        // Steam Name line.
        var identity = new CrashReportScrubber.Identity(["alice"], ["RIG-PC"], []);

        var zip = CrashReportScrubber.Scrub(Zip(("log.txt", Encoding.UTF8.GetBytes(log)), ("crash.dmp", Minidump())), identity);

        var text = Encoding.UTF8.GetString(Entry(zip, "log.txt"));
        // The folder name in a Users path is replaced even though it is not in the identity.
        Assert.Contains(@"C:\Users\<user>\Documents", text);
        Assert.Contains("<steam-name> joined on <user>'s PC", text);
        Assert.DoesNotContain("Speedy", text);
        var dump = Entry(zip, "crash.dmp");
        Assert.Equal(1u, BinaryPrimitives.ReadUInt32LittleEndian(dump.AsSpan(8)));   // only the module list is left
        var strings = Encoding.Unicode.GetString(dump);
        // In the dump the user folder name is overwritten with the same number of x characters, so
        // the string's length field and every other offset stay as they were.
        Assert.Contains(@"C:\Users\xxxxx\ac\acs.exe", strings);
        Assert.DoesNotContain("full-memory", Encoding.ASCII.GetString(dump));
    }

    /// <summary>
    /// A FAILED line that matches no rule gives unknown-error, while a log with no failure at all
    /// gives unknown.
    /// </summary>
    [Theory]
    [InlineData("[CSP SAYS] bad preset\nAccess denied: SteamID not in T2 whitelist", "not-whitelisted")]   // rejection first
    [InlineData("swapChain->Present failed\n[CSP SAYS] bad preset", "csp-error")]                          // CSP before GPU
    [InlineData("CRITICAL ERROR: x\nERROR: INIReader: content/cars/ks_bmw/ui/ui_car.json", "missing-car")]
    [InlineData("shader load FAILED\nquit", "unknown-error")]
    [InlineData("quit", "unknown")]
    public void AnalyzeTakesTheFirstRuleThatMatches(string log, string category) =>
        Assert.Equal(category, CrashLogAnalyzer.Analyze(log).Category);

    /// <summary>
    /// Null means the log held neither a rejection nor a marker.
    /// </summary>
    [Theory]
    [InlineData("You have been kicked\nACP_WRONG_PASSWORD", "wrong-password")]            // rejection before markers
    [InlineData("Kicked and put on blacklist\nYou have been kicked", "banned")]           // bans before kicks
    [InlineData("Handshake FAILED\nchecksum FAILED for car", "checksum-kick")]             // case-blind, handshake last
    [InlineData("Handshake FAILED", "handshake-failed")]
    [InlineData("session ended", null)]
    public void DetectExitReasonPrefersRejectionsThenTheMarkerTable(string log, string? reason) =>
        Assert.Equal(reason, CrashLogAnalyzer.DetectExitReason(log));

    /// <summary>
    /// Only the folder name after Users or /home is replaced, whatever its case or spaces; the rest
    /// of the message is unchanged.
    /// </summary>
    [Theory]
    [InlineData(@"Access to the path 'C:\Users\Alice' is denied.", @"Access to the path 'C:\Users\<user>' is denied.")]
    [InlineData("Could not open /home/bob because it is missing", "Could not open /home/<user> because it is missing")]
    [InlineData(@"C:\Users\John Smith\Documents\race.ini", @"C:\Users\<user>\Documents\race.ini")]
    public void TelemetryRedactsOnlyTheUsersFolderName(string text, string redacted) =>
        Assert.Equal(redacted, TelemetrySanitizer.RedactPaths(text));
}
