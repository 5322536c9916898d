/*
 * Runs EntryListJob end to end against a local server that serves a manifest, a native car zip and
 * a sound bank. It checks the installed files and the progress reports, and that the planner then
 * finds the car current. Other tests cover a manifest with nothing to install and how an HTTP
 * timeout is classified; Zip builds archives for other test classes too.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WelteVia.Services;

namespace WelteVia.Tests;

[Collection("Home")]
public class EntryListJobTests
{
    [Fact]
    public async Task InstallsANativeCarWithProgress_AndTheNextPlanFindsItCurrent()
    {
        // The archive holds the car files at its root; the nhel_gt folder they end up in comes
        // from the manifest's native block.
        var zip = Zip(("data.acd", "data"), ("nhel_gt.kn5", "body"), ("collider.kn5", "col"));
        var bank = Encoding.UTF8.GetBytes("fmod bank bytes");
        LocalServer? server = null;
        // The manifest is built on each request, by which time server is assigned and its URL can
        // go into the download links.
        string Manifest() => JsonSerializer.Serialize(new
        {
            success = true,
            data = new
            {
                server_id = "s1", pack_id = "p1", session_id = "x", pack_size = zip.Length + bank.Length,
                cars = new[]
                {
                    new
                    {
                        car_id = "gt", version = "3", file_size = zip.Length,
                        native = new
                        {
                            folder = "nhel_gt", version = "3", file_size = zip.Length, sha256 = Sha(zip),
                            download_url = server!.BaseUrl + "/car.zip",
                            sound = new { file = "sfx/nhel_gt.bank", sha256 = Sha(bank), file_size = bank.Length, download_url = server.BaseUrl + "/gt.bank" },
                        },
                    },
                },
            },
        });
        server = new LocalServer(ctx => ctx.Request.Url!.AbsolutePath switch
        {
            "/api/v2/manifest" => LocalServer.Write(ctx, Manifest()),
            "/car.zip" => ctx.Response.OutputStream.WriteAsync(zip).AsTask(),
            "/gt.bank" => ctx.Response.OutputStream.WriteAsync(bank).AsTask(),
            _ => LocalServer.Write(ctx, "{}", 404),
        });
        using var _ = server;
        var ac = Directory.CreateTempSubdirectory("wv-el-").FullName;
        try
        {
            var client = new EntryListClient(server.BaseUrl);
            var progress = new List<EntryListJob.Progress>();

            // Progress arrives through a callback, and the lock keeps the list consistent if
            // reports come from more than one thread.
            var result = await new EntryListJob(client, new EntryListDownloader(), ac)
                .RunAsync("127.0.0.1", 9600, p => { lock (progress) progress.Add(p); });

            Assert.True(result.Success, result.Failure?.Detail);
            Assert.Equal(1, result.Installed);
            var car = Path.Combine(ac, "content", "cars", "nhel_gt");
            Assert.True(File.Exists(Path.Combine(car, "data.acd")));
            // No .nhel-* folder is left beside the installed car.
            Assert.Empty(Directory.GetDirectories(Path.Combine(ac, "content", "cars"), ".nhel-*"));
            Assert.All(progress, p => Assert.InRange(p.Percent, 0, 100));
            Assert.Contains(progress, p => p.Stage == "downloading" && p.CarId == "gt");
            var last = progress[^1];
            // The last report is one of one cars done, at 100 percent.
            Assert.Equal((1, 1, 100.0), (last.Done, last.Count, last.Percent));

            // With a freshly fetched manifest and the shared hash cache, the planner sees the
            // installed car as current and has nothing left to install.
            var again = EntryListPlanner.Build(await client.GetManifestAsync("127.0.0.1", 9600), ac, EntryListHashCache.Shared);
            Assert.Equal(CarInstallState.Current, Assert.Single(again.Items).State);
            Assert.Empty(again.ToInstall);
        }
        finally { Directory.Delete(ac, true); }
    }

    [Theory]
    [InlineData(404, "not here")]
    [InlineData(200, """{"success":true,"data":{"server_id":"s1","cars":null}}""")]
    public async Task AManifest404OrWithoutCarsInstallsNothing(int status, string body)
    {
        using var server = new LocalServer(ctx => LocalServer.Write(ctx, body, status));
        var ac = Directory.CreateTempSubdirectory("wv-el-").FullName;
        try
        {
            var result = await new EntryListJob(new EntryListClient(server.BaseUrl), new EntryListDownloader(), ac)
                .RunAsync("127.0.0.1", 9600, null);

            Assert.True(result.Success);
            Assert.Equal(0, result.Installed);
            Assert.Null(result.Failure);
            // No content folder is created when there is nothing to install.
            Assert.False(Directory.Exists(Path.Combine(ac, "content")));
        }
        finally { Directory.Delete(ac, true); }
    }

    [Fact]
    public async Task AnHttpTimeoutIsReportedAsANetworkStall_NotAsACancel()
    {
        using var server = new LocalServer(_ => Task.Delay(2000));
        using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(200) };
        // HttpClient's timeout surfaces as an OperationCanceledException, the same type as a
        // cancel, so From has to tell the two apart and report a network failure.
        var error = await Assert.ThrowsAnyAsync<OperationCanceledException>(() => http.GetAsync(server.BaseUrl));

        Assert.Equal(InstallFailure.Network, InstallFailure.From(error).Code);
    }

    internal static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed, which writes the
        // central directory before ToArray.
        using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, text) in entries)
            {
                using var w = new StreamWriter(archive.CreateEntry(name).Open());
                w.Write(text);
            }
        return ms.ToArray();
    }

    private static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
