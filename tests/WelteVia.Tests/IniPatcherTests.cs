/*
 * Checks that IniPatcher.SetKey keeps CRLF line breaks and leaves untouched lines, such as
 * comments, exactly as they were.
 */
using WelteVia.Services;
using Xunit;

namespace WelteVia.Tests;

public class IniPatcherTests
{
    [Fact]
    public void SetKey_keeps_crlf_line_breaks()
    {
        var dir = Directory.CreateTempSubdirectory("wv-ini-").FullName;
        try
        {
            var path = Path.Combine(dir, "video.ini");
            File.WriteAllText(path, "[VIDEO]\r\nFULLSCREEN=0\r\n; keep\r\nVSYNC=1\r\n");

            Assert.True(IniPatcher.SetKey(path, "VIDEO", "FULLSCREEN", "1"));

            // Comparing the whole text byte for byte shows that only the value changed, with no LF
            // line breaks added.
            Assert.Equal("[VIDEO]\r\nFULLSCREEN=1\r\n; keep\r\nVSYNC=1\r\n", File.ReadAllText(path));
        }
        finally { Directory.Delete(dir, true); }
    }
}
