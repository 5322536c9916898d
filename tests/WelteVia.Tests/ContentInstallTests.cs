/*
 * Drives a full content install against a local server that imitates a game server's info and
 * details endpoints and serves a car archive. The tests check four things: the installed car reads
 * back as healthy at the advertised version, a damaged mod list is left alone, archive entries
 * pointing outside the stage are dropped, and a cancelled download leaves no temporary file
 * behind.
 */
using WelteVia.Services;

namespace WelteVia.Tests;

/// <summary>
/// Tests in the same xUnit collection never run in parallel, so these don't race the other Home
/// tests over files under the run's home folder, such as the mod registry.
/// </summary>
[Collection("Home")]
public class ContentInstallTests
{
    /// <summary>
    /// A minimal car under a top-level rally_one folder: a data file, a model named after the
    /// folder, a collider, and a ui_car.json carrying version 1.4.
    /// </summary>
    private static readonly (string, string)[] Car =
    {
        ("rally_one/data.acd", "data"),
        ("rally_one/rally_one.kn5", "body"),
        ("rally_one/collider.kn5", "col"),
        ("rally_one/ui/ui_car.json", """{ "name": "Rally One", "version": "1.4" }"""),
    };

    [Fact]
    public async Task InstallsTheCarAServerAdvertises_AndReadLocalFindsItHealthyAtThatVersion()
    {
        var ac = Directory.CreateTempSubdirectory("wv-ci-").FullName;
        using var server = Serve(EntryListJobTests.Zip(Car));
        try
        {
            // The URL and version are read from the server, so the install below uses exactly what
            // it advertised.
            var details = await ContentVerifier.GetExtendedDetailsAsync("127.0.0.1", server.Port, null);
            var item = details!.Content!.Cars!["rally_one"];
            var progress = new List<InstallActions.InstallProgress>();

            var result = await InstallActions.InstallContentAsync(InstallActions.ContentKind.Car, "rally_one",
                item.Url!, item.Version, ac, progress.Add);

            Assert.True(result.Success, result.Error);
            var local = ContentVerifier.ReadLocal(new[] { "rally_one" }, null, ac).Cars["rally_one"];
            Assert.True(local.Found && local.Healthy);
            Assert.Equal(item.Version, local.Version);
            Assert.Contains(progress, p => p.Key == "rally_one" && p.Stage == "downloading");
            Assert.Contains(progress, p => p.Key == "rally_one" && p.Stage == "extracting");
            // Only the content folder may remain in the game folder; no download or stage is left
            // beside it.
            Assert.Equal(new[] { "content" }, Directory.GetFileSystemEntries(ac).Select(Path.GetFileName));
            // The install is recorded in the mod registry with the car folder as its single path.
            Assert.Contains(ModRegistry.Load(), m => m.Paths.SequenceEqual(new[] { "content/cars/rally_one" }));
        }
        finally { Directory.Delete(ac, true); }
    }

    [Fact]
    public async Task AnUnreadableModListIsNotOverwrittenByTheNextInstall()
    {
        var ac = Directory.CreateTempSubdirectory("wv-ci-").FullName;
        var registry = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ProductIdentity.LocalDataDirectoryName, "mods.json");
        Directory.CreateDirectory(Path.GetDirectoryName(registry)!);
        // The current registry, or an empty list if there is none, is saved here and written back
        // in finally, so later tests see the earlier list.
        var before = File.Exists(registry) ? File.ReadAllText(registry) : "[]";
        // A JSON array cut off before its closing brackets, which no parser accepts.
        const string cutShort = """[{"id":"earlier","paths":["content/cars/earlier"]""";
        File.WriteAllText(registry, cutShort);
        using var server = Serve(EntryListJobTests.Zip(Car));
        try
        {
            var result = await InstallActions.InstallContentAsync(InstallActions.ContentKind.Car, "rally_one",
                server.BaseUrl + "/rally_one.zip", "1.4", ac, null);

            Assert.False(result.Success);
            Assert.Equal(cutShort, File.ReadAllText(registry));
        }
        finally
        {
            File.WriteAllText(registry, before);
            Directory.Delete(ac, true);
        }
    }

    [Fact]
    public async Task AnEntryEscapingTheStageIsRefused()
    {
        var root = Directory.CreateTempSubdirectory("wv-ci-").FullName;
        var ac = Path.Combine(root, "ac");
        Directory.CreateDirectory(ac);
        // Two extra entries climb out with ../ segments. The install must still succeed, and no
        // escaped.txt may appear anywhere under root, the folder that holds ac.
        using var server = Serve(EntryListJobTests.Zip(Car.Append(("../../escaped.txt", "x")).Append(("../escaped.txt", "x")).ToArray()));
        try
        {
            var result = await InstallActions.InstallContentAsync(InstallActions.ContentKind.Car, "rally_one",
                server.BaseUrl + "/rally_one.zip", "1.4", ac, null);

            Assert.True(result.Success, result.Error);
            Assert.Empty(Directory.GetFiles(root, "escaped.txt", SearchOption.AllDirectories));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task ACancelledDownloadLeavesNoPartialInTheTempFolder()
    {
        var ac = Directory.CreateTempSubdirectory("wv-ci-").FullName;
        var pattern = ProductIdentity.TemporaryFilePrefix + "-content-*";
        // Files already matching the pattern are noted first, so leftovers from other runs don't
        // fail the check.
        var before = Directory.GetFiles(Path.GetTempPath(), pattern);
        using var server = new LocalServer(async ctx =>
        {
            // The server announces 1 MiB, sends 1 KiB and then stalls for 2 s, so the 500 ms token
            // fires in the middle of the download.
            ctx.Response.ContentLength64 = 1 << 20;
            await ctx.Response.OutputStream.WriteAsync(new byte[1024]);
            await ctx.Response.OutputStream.FlushAsync();
            await Task.Delay(2000);
        });
        try
        {
            using var cts = new CancellationTokenSource(500);
            var result = await InstallActions.InstallContentAsync(InstallActions.ContentKind.Car, "rally_one",
                server.BaseUrl + "/rally_one.zip", "1.4", ac, null, cts.Token);

            Assert.False(result.Success);
            Assert.Empty(Directory.GetFiles(Path.GetTempPath(), pattern).Except(before));
        }
        finally { Directory.Delete(ac, true); }
    }

    /// <summary>An AssettoServer-style host: /INFO names the details port, /api/details lists the car.</summary>
    private static LocalServer Serve(byte[] zip)
    {
        // server is declared before the handler so the lambdas can put its own port and URL into
        // replies. They run only on requests, which come after the assignment.
        LocalServer? server = null;
        server = new LocalServer(ctx => ctx.Request.Url!.AbsolutePath switch
        {
            "/INFO" => LocalServer.Write(ctx, $$"""{"name":"Rally","wrappedPort":{{server!.Port}}}"""),
            "/api/details" => LocalServer.Write(ctx,
                """{"content":{"cars":{"rally_one":{"version":"1.4","url":"URL"}}}}""".Replace("URL", server!.BaseUrl + "/rally_one.zip")),
            "/rally_one.zip" => ctx.Response.OutputStream.WriteAsync(zip).AsTask(),
            _ => LocalServer.Write(ctx, "{}", 404),
        });
        return server;
    }
}
