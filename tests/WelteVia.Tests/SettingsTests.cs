/*
 * Checks that the launcher settings are stored independently of each other, and that a settings
 * snapshot taken before a graphics tier brings back every cfg file that tier changed.
 */
using WelteVia.Services;

namespace WelteVia.Tests;

[Collection("Home")]
public sealed class SettingsTests
{
    [Fact]
    public void EachSettingKeepsItsValueWhenTheOthersAreSet()
    {
        // The opposite of each default, so a setter that resets another shows.
        LauncherSettings.SetInstallerCompleted(true);
        LauncherSettings.SetManageOwnSettings(true);
        LauncherSettings.SetNotificationsEnabled(false);
        LauncherSettings.SetNotifyUpdates(false);
        LauncherSettings.SetNotifyFriendRequests(false);
        LauncherSettings.SetCloseToTray(false);

        Assert.Equal(new[] { true, true, false, false, false, false }, new[]
        {
            LauncherSettings.GetInstallerCompleted(), LauncherSettings.GetManageOwnSettings(),
            LauncherSettings.GetNotificationsEnabled(), LauncherSettings.GetNotifyUpdates(),
            LauncherSettings.GetNotifyFriendRequests(), LauncherSettings.GetCloseToTray(),
        });
    }

    [Fact]
    public void ASnapshotTakenBeforeATierRestoresEveryFileTheTierWrote()
    {
        // The module files are seeded with ENABLED=mine so the tier's changes, and their undoing,
        // can be seen in the file text.
        var extension = Path.Combine(HomeCollection.AcDocuments, "cfg", "extension");
        Directory.CreateDirectory(extension);
        File.WriteAllText(Path.Combine(extension, "..", "video.ini"), "[VIDEO]\nSHADOW_MAP_SIZE=1\n");
        foreach (var name in new[] { "config", "extra_fx", "weather_fx", "rain_fx", "grass_fx", "particles_fx", "smart_mirror" })
            File.WriteAllText(Path.Combine(extension, name + ".ini"), "[BASIC]\nENABLED=mine\n");
        var before = Files();

        Settle(SettingsSnapshot.Capture);
        GraphicsPresetWriter.ApplyTier(GraphicsPresetWriter.GraphicsTier.High);
        // This proves the tier changed something; without it, the restore check would pass even if
        // nothing had been written.
        Assert.NotEqual(before, Files());
        Settle(SettingsSnapshot.Restore);

        Assert.Equal(before, Files());

        // Maps every .ini file path under cfg, including subfolders, to its full text, so the two
        // snapshots compare contents as well as file names.
        Dictionary<string, string> Files() => Directory.GetFiles(Path.Combine(HomeCollection.AcDocuments, "cfg"), "*.ini", SearchOption.AllDirectories)
            .ToDictionary(f => f, File.ReadAllText);
    }

    // The game's own system\cfg is found through Registry.CurrentUser, which is null off Windows:
    // the step throws there, after the Documents files are done.
    private static void Settle(Action snapshotStep)
    {
        // The filter catches only a NullReferenceException thrown from FindAcInstallPath; any
        // other failure still fails the test.
        try { snapshotStep(); }
        catch (NullReferenceException e) when (e.TargetSite?.Name == nameof(AcPaths.FindAcInstallPath)) { }
    }
}
