/*
 * Installs CSP builds from small zips into a temporary game folder through CspVersions, then
 * lists, switches and removes them in its library. Each archive's marker file shows which build is
 * currently in the game folder.
 */
using System.Text.Json;
using WelteVia.Services;

namespace WelteVia.Tests;

// The library lives under LocalAppData, i.e. the run's temp HOME. CspVersions joins game paths
// with backslashes: one file name each off Windows, which the reads join the same way.
[Collection("Home")]
public sealed class CspVersionsTests : IDisposable
{
    private readonly string _ac = Directory.CreateTempSubdirectory("wv-csp-").FullName;

    public void Dispose() => Directory.Delete(_ac, true);

    /// <summary>
    /// Builds a zip with a manifest naming the version and build, plus one extension file whose
    /// name marks that build.
    /// </summary>
    private string Archive(string version, string build, string file)
    {
        var path = Path.Combine(_ac, $"csp-{version}.zip");
        File.WriteAllBytes(path, EntryListJobTests.Zip(
            ("extension/config/data_manifest.ini", $"[VERSION]\nSHADERS_PATCH={version}\nSHADERS_PATCH_BUILD={build}\n"),
            ("extension/" + file, version)));
        return path;
    }

    private CspVersions.InstallOutcome Install(string archive) =>
        CspVersions.InstallDropped(archive, _ac, "csp", null, CancellationToken.None);

    /// <summary>
    /// Reads the UI list through a JSON round trip, so fields are looked up by their C# property
    /// names.
    /// </summary>
    private JsonElement[] Versions() => JsonSerializer.SerializeToElement(CspVersions.ListForUi(_ac))
        .GetProperty("versions").EnumerateArray().ToArray();

    private string IdOf(string version) => Versions().Single(v => v.GetProperty("Version").GetString() == version)
        .GetProperty("Id").GetString()!;

    [Fact]
    public void TwoBuildsAreListed_SwitchingBackPutsTheFirstInPlace_AndRemoveDropsIt()
    {
        Assert.True(Install(Archive("0.2.0", "100", "first.ini")).Success);
        Assert.True(Install(Archive("0.2.1", "200", "second.ini")).Success);

        var listed = Versions();
        // The list is newest first, and the most recent install is the active one.
        Assert.Equal(new[] { "0.2.1", "0.2.0" }, listed.Select(v => v.GetProperty("Version").GetString()));
        Assert.Equal(new[] { true, false }, listed.Select(v => v.GetProperty("Active").GetBoolean()));

        var first = IdOf("0.2.0");
        Assert.True(CspVersions.SwitchTo(first, _ac, "csp", null, CancellationToken.None).Success);
        // Switching rewrites the game folder's manifest to the chosen build's version and build.
        Assert.Equal(("0.2.0", "100"), CspVersions.ReadInstalledVersion(_ac));
        Assert.True(File.Exists(Path.Combine(_ac, @"extension\first.ini")));
        // The other build's file is removed from the game folder rather than left beside the new
        // one.
        Assert.False(File.Exists(Path.Combine(_ac, @"extension\second.ini")));

        Assert.True(CspVersions.Remove(first));
        Assert.DoesNotContain(Versions(), v => v.GetProperty("Id").GetString() == first);
        // Removes the second build as well, so the shared library keeps nothing from this test.
        CspVersions.Remove(IdOf("0.2.1"));
    }

    [Fact]
    public void AReinstallWhoseExtractionFailsKeepsAUsableEntry()
    {
        var archive = Archive("0.3.0", "300", "held.ini");
        Assert.True(Install(archive).Success);

        // Holding the installed file open without sharing makes the second extraction fail.
        using (new FileStream(Path.Combine(_ac, @"extension\held.ini"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.False(Install(archive).Success);

        // The earlier entry can still be switched to after the failed reinstall.
        Assert.True(CspVersions.SwitchTo(IdOf("0.3.0"), _ac, "csp", null, CancellationToken.None).Success);
        CspVersions.Remove(IdOf("0.3.0"));
    }
}
