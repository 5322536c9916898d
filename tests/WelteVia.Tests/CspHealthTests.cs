/*
 * Checks how CspHealth reads a game folder: whether the dwrite.dll loader and the CSP manifest are
 * present decides the state and the message that blocks a launch.
 */
using WelteVia.Services;

namespace WelteVia.Tests;

public sealed class CspHealthTests : IDisposable
{
    private readonly string _ac = Directory.CreateTempSubdirectory("csp-ac").FullName;

    public void Dispose() => Directory.Delete(_ac, true);

    [Fact]
    public void LoaderDecidesWhetherTheLaunchIsBlocked()
    {
        Assert.Equal(CspHealth.Missing, CspHealth.Check(_ac).State);
        Assert.Contains("isn't installed", CspHealth.LaunchBlocker(_ac));

        // An empty dwrite.dll is enough for Ok.
        File.WriteAllText(Path.Combine(_ac, "dwrite.dll"), "");
        Assert.Equal(CspHealth.Ok, CspHealth.Check(_ac).State);
        Assert.Null(CspHealth.LaunchBlocker(_ac));
    }

    [Fact]
    public void ContentLeftWithoutTheLoaderIsLoaderMissing()
    {
        // CspVersions joins the manifest path with backslashes: one file name off Windows.
        var manifest = Path.Combine(_ac, @"extension\config\data_manifest.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(manifest)!);
        File.WriteAllText(manifest, "[VERSION]\nSHADERS_PATCH=0.2.3\nSHADERS_PATCH_BUILD=3001\n");

        var status = CspHealth.Check(_ac);
        // The version and build come from the manifest's VERSION section even when the loader is
        // missing.
        Assert.Equal((CspHealth.LoaderMissing, "0.2.3", "3001"), (status.State, status.Version, status.Build));
        Assert.Contains("loader (dwrite.dll) is missing", CspHealth.LaunchBlocker(_ac));
    }
}
