/*
 * Checks that an update is staged only when the downloaded file's SHA-256 matches the manifest
 * entry. The Stage helper serves a random build from LocalServer and calls StageAsync directly. A
 * matching hash leaves the bytes in a stage folder and reports progress up to 100. A mismatch
 * throws and adds no stage folder.
 */
using System.Security.Cryptography;
using WelteVia.Services;

namespace WelteVia.Tests;

// The stage folder lives under LocalAppData, i.e. the run's temp $HOME/.local/share.
[Collection("Home")]
public class UpdateServiceTests
{
    private static readonly byte[] Build = RandomNumberGenerator.GetBytes(300_000);

    private static string UpdatesDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductIdentity.LocalDataDirectoryName, "updates");

    // The manifest comes from a fixed CDN address, so the test enters one level below
    // StageAsync(targetPath, …), with the manifest entry it would have read.
    private static async Task<UpdateService.Stage> Stage(string sha256, List<double> progress)
    {
        using var server = new LocalServer(async ctx =>
        {
            // Setting the content length gives the download a known total size.
            ctx.Response.ContentLength64 = Build.Length;
            await ctx.Response.OutputStream.WriteAsync(Build);
        });
        return await UpdateService.StageAsync(
            new ComponentsManifest.Component(server.BaseUrl + "/WelteVia.exe", sha256, "99.0.0"),
            Path.Combine(HomeCollection.Home, "app", "WelteVia.exe"),
            CancellationToken.None,
            progress.Add);
    }

    [Fact]
    public async Task DownloadWithMatchingSha256IsStagedWithProgressTo100()
    {
        var progress = new List<double>();
        // Convert.ToHexString gives uppercase hex, the form this hash is passed in.
        var stage = await Stage(Convert.ToHexString(SHA256.HashData(Build)), progress);

        Assert.Equal(Build, File.ReadAllBytes(Path.Combine(UpdatesDir, stage.StageId, "WelteVia.exe")));
        Assert.Equal(100, progress[^1]);
    }

    [Fact]
    public async Task DownloadWithOtherSha256IsRefusedAndLeavesNoStage()
    {
        // Stage folders are counted before the attempt, because earlier tests in the collection
        // may already have left some.
        var before = Directory.Exists(UpdatesDir) ? Directory.GetDirectories(UpdatesDir).Length : 0;

        // The hash of a single byte cannot match the served build, so StageAsync must throw
        // InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => Stage(Convert.ToHexString(SHA256.HashData(new byte[] { 1 })), new List<double>()));
        Assert.Equal(before, Directory.GetDirectories(UpdatesDir).Length);
    }
}
