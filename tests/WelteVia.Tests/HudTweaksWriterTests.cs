/*
 * Checks that HudTweaksWriter.ApplyAll changes only the keys it owns in cfg files that already
 * exist and skips files that are missing. It also checks how pitstop.ini is seeded: from the
 * game's system/cfg copy when one exists, or as a small stub when it does not.
 */
using WelteVia.Services;

namespace WelteVia.Tests;

[Collection("Home")]
public sealed class HudTweaksWriterTests
{
    private static readonly string CfgDir = Path.Combine(AcPaths.GetDocumentsAcFolder(), "cfg");

    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts without a cfg folder and
    /// cannot see files left by another test.
    /// </summary>
    public HudTweaksWriterTests()
    {
        if (Directory.Exists(CfgDir)) Directory.Delete(CfgDir, true);
    }

    private static string Cfg(string name) => Path.Combine(CfgDir, name);

    [Fact]
    public void ApplyAllWritesIntoExistingCfgFilesAndSeedsPitstopFromTheGame()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Cfg("extension/config.ini"))!);
        File.WriteAllText(Cfg("gameplay.ini"), "[OVERLAY_LEADERBOARD]\nACTIVE=1\nMODE=2\n");
        File.WriteAllText(Cfg("extension/config.ini"), "[GUI:BASIC]\n");
        // A fake game folder under the test home supplies the game's default pitstop.ini.
        var ac = Path.Combine(HomeCollection.Home, "ac");
        Directory.CreateDirectory(Path.Combine(ac, "system", "cfg"));
        File.WriteAllText(Path.Combine(ac, "system", "cfg", "pitstop.ini"), "[SETTINGS]\nAUTO_APP_ON_PITLANE=1\nFUEL=5\n");

        HudTweaksWriter.ApplyAll(ac);

        // ACTIVE is switched off while MODE=2 in the same section stays as it was.
        Assert.Equal("0", IniPatcher.GetKey(Cfg("gameplay.ini"), "OVERLAY_LEADERBOARD", "ACTIVE"));
        Assert.Equal("2", IniPatcher.GetKey(Cfg("gameplay.ini"), "OVERLAY_LEADERBOARD", "MODE"));
        Assert.Equal("1", IniPatcher.GetKey(Cfg("extension/config.ini"), "GUI:BASIC", "CONTROLLER_INTEGRATION_PITS"));
        Assert.False(File.Exists(Cfg("controls.ini")));   // absent files are skipped, not created
        // The copied pitstop.ini gets AUTO_APP_ON_PITLANE=0, and FUEL=5 from the game's file is
        // kept.
        Assert.Equal("0", IniPatcher.GetKey(Cfg("pitstop.ini"), "SETTINGS", "AUTO_APP_ON_PITLANE"));
        Assert.Equal("5", IniPatcher.GetKey(Cfg("pitstop.ini"), "SETTINGS", "FUEL"));
    }

    [Fact]
    public void PitstopIsCreatedAsAStubWithoutTheGameDefault()
    {
        // No game folder exists at this path, so pitstop.ini can only come from the built-in stub.
        HudTweaksWriter.ApplyAll(Path.Combine(HomeCollection.Home, "no-ac"));

        Assert.Equal("0", IniPatcher.GetKey(Cfg("pitstop.ini"), "SETTINGS", "AUTO_APP_ON_PITLANE"));
    }
}
