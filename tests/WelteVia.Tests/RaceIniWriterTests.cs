/*
 * Checks how race.ini is written for a join and how its launch id is cleared. It also checks that
 * a write failure under OneDrive, with no cloud-only file involved, keeps the exception's own
 * message.
 */
using WelteVia.Services;

namespace WelteVia.Tests;

[Collection("Home")]
public class RaceIniWriterTests
{
    [Fact]
    public void JoiningWritesRaceIni_AndClearingTheLaunchIdBlanksIt()
    {
        // The driver name contains CRLF and a bracketed word; the expected NAME=Ann[HACK] shows
        // the line breaks are removed, so the name cannot begin a new INI section.
        var request = new JoinRequest("127.0.0.1", 9600, 8081, "ks_a", "red", "monza", "", "76561198000000000",
            "Ann\r\n[HACK]", Password: "pw", ServerName: "Night Run", LaunchId: "launch-1");

        var path = RaceIniWriter.Write(request);

        var ini = File.ReadAllText(path);
        Assert.Equal(AcPaths.GetRaceIniPath(), path);
        Assert.Contains("SERVER_PORT=9600", ini);
        Assert.Contains("NAME=Ann[HACK]", ini);
        Assert.Contains("LAUNCH_ID=launch-1", ini);

        RaceIniWriter.ClearLaunchId();

        var cleared = File.ReadAllText(path);
        // Line endings are normalised, so the check holds whichever newline the writer used.
        Assert.Contains("LAUNCH_ID=" + Environment.NewLine, cleared.Replace("\r\n", Environment.NewLine));
        Assert.DoesNotContain("launch-1", cleared);
        Assert.Contains("SERVER_PORT=9600", cleared);
    }

    [Fact]
    public void AFailedWriteUnderOneDriveWithNoCloudOnlyFile_KeepsItsOwnText()
    {
        // Putting a directory where race.ini should be makes the write throw an IOException.
        var raceIni = AcPaths.GetRaceIniPath();
        if (File.Exists(raceIni)) File.Delete(raceIni);
        Directory.CreateDirectory(raceIni);
        Environment.SetEnvironmentVariable("OneDrive", HomeCollection.Documents);
        try
        {
            var request = new JoinRequest("127.0.0.1", 9600, 8081, "ks_a", "red", "monza", "", "76561198000000000", "Ann");
            Assert.Null(OneDriveService.PrepareForLaunch());
            // A null result from ExplainError means no OneDrive message replaces the exception's
            // text.
            Assert.Null(OneDriveService.ExplainError(Assert.ThrowsAny<IOException>(() => RaceIniWriter.Write(request))));
        }
        finally
        {
            Environment.SetEnvironmentVariable("OneDrive", null);
            Directory.Delete(raceIni);
        }
    }
}
