/*
 * Applies the controller preset and then the wheel preset to controls.ini under the documents game
 * folder, and checks the written keys and the backup.
 */
using WelteVia.Services;
using static WelteVia.Services.ControlsIniWriter;

namespace WelteVia.Tests;

[Collection("Home")]
public sealed class ControlsIniWriterTests
{
    [Fact]
    public void PresetsWriteControlsIniAndKeepTheFormerFileAsBak()
    {
        var ini = Path.Combine(AcPaths.GetDocumentsAcFolder(), "cfg", "controls.ini");
        // Removing the cfg folder makes the first preset start from no file.
        if (Directory.Exists(Path.GetDirectoryName(ini))) Directory.Delete(Path.GetDirectoryName(ini)!, true);

        ApplyPreset(InputMethod.Controller);   // no file yet: created, nothing to back up
        Assert.Equal("X360", IniPatcher.GetKey(ini, "HEADER", "INPUT_METHOD"));
        Assert.Equal("RSHOULDER", IniPatcher.GetKey(ini, "GEARUP", "XBOXBUTTON"));
        Assert.False(File.Exists(ini + ".bak"));

        ApplyPreset(InputMethod.Wheel);        // header only; the pad bindings stay
        Assert.Equal("WHEEL", IniPatcher.GetKey(ini, "HEADER", "INPUT_METHOD"));
        Assert.Equal("3.01", IniPatcher.GetKey(ini, "X360", "STEER_GAMMA"));
        // The .bak holds the file as it was before the second write, still set to X360.
        Assert.Equal("X360", IniPatcher.GetKey(ini + ".bak", "HEADER", "INPUT_METHOD"));
    }
}
