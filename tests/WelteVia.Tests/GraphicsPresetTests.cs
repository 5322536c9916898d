/*
 * Checks that each graphics tier writes its preset settings while keeping the user's own display
 * and filter settings. Each case seeds video.ini and a weather module file under the Documents cfg
 * folder, applies one tier, then reads keys back through IniPatcher. Two rules are checked: the
 * tier's shadow map size lands in video.ini, and the sections tagged in extension/config.ini are
 * merged into the module files without removing keys the user already had.
 */
using WelteVia.Services;

namespace WelteVia.Tests;

[Collection("Home")]
public sealed class GraphicsPresetTests
{
    [Theory]
    [InlineData(GraphicsPresetWriter.GraphicsTier.Potato, "512")]
    [InlineData(GraphicsPresetWriter.GraphicsTier.Low, "1024")]
    [InlineData(GraphicsPresetWriter.GraphicsTier.Mid, "2048")]
    [InlineData(GraphicsPresetWriter.GraphicsTier.High, "4096")]
    public void ApplyTier_WritesPresets_KeepingUsersResolutionFilterAndFpsCap(GraphicsPresetWriter.GraphicsTier tier, string shadowMap)
    {
        string cfg = Path.Combine(AcPaths.GetDocumentsAcFolder(), "cfg");
        // Creating the extension subfolder also creates cfg, so both seeded files have somewhere
        // to go.
        Directory.CreateDirectory(Path.Combine(cfg, "extension"));
        string video = Path.Combine(cfg, "video.ini");
        // The seed file uses LF line breaks and sets every key the tier must leave alone,
        // including an FPS cap written as a decimal string.
        File.WriteAllText(video, "[VIDEO]\nWIDTH=2560\nHEIGHT=1440\nREFRESH=144\nFULLSCREEN=0\nFPS_CAP_MS=8.33\n\n[POST_PROCESS]\nFILTER=mine\n");
        string weather = Path.Combine(cfg, "extension", "weather_fx.ini");
        File.WriteAllText(weather, "[BASIC]\nIMPLEMENTATION=sol\n");

        GraphicsPresetWriter.ApplyTier(tier);

        // The expected shadow map size doubles with each tier, from Potato at 512 up to High at
        // 4096.
        Assert.Equal(shadowMap, IniPatcher.GetKey(video, "VIDEO", "SHADOW_MAP_SIZE"));
        Assert.Equal("2560", IniPatcher.GetKey(video, "VIDEO", "WIDTH"));
        Assert.Equal("1440", IniPatcher.GetKey(video, "VIDEO", "HEIGHT"));
        Assert.Equal("144", IniPatcher.GetKey(video, "VIDEO", "REFRESH"));
        Assert.Equal("0", IniPatcher.GetKey(video, "VIDEO", "FULLSCREEN"));
        Assert.Equal("8.33", IniPatcher.GetKey(video, "VIDEO", "FPS_CAP_MS"));
        Assert.Equal("mine", IniPatcher.GetKey(video, "POST_PROCESS", "FILTER"));

        // config.ini is the tier's template; its tagged sections are merged into the module
        // files without dropping the user's own keys.
        Assert.NotNull(IniPatcher.GetKey(Path.Combine(cfg, "extension", "config.ini"), "WEATHER_FX:BASIC", "ENABLED"));
        Assert.NotNull(IniPatcher.GetKey(weather, "BASIC", "ENABLED"));
        // IMPLEMENTATION=sol was in the module file before the merge and must still be there after
        // ENABLED is added.
        Assert.Equal("sol", IniPatcher.GetKey(weather, "BASIC", "IMPLEMENTATION"));
    }
}
