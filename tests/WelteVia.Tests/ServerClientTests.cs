/*
 * Checks ServerClient against a local HTTP server. GetInfoAsync reads /INFO, and GetDetailsAsync
 * reads /api/details and adds a tier to each car from reservedSlots. When those endpoints return
 * 404, details come from the legacy JSON endpoint and the info result is null.
 */
using WelteVia.Services;

namespace WelteVia.Tests;

public class ServerClientTests
{
    [Fact]
    public async Task ReadsInfoAndDetailsFromTheHttpPort_WithTiersStamped()
    {
        // The server name has a trailing icon and port, which the client removes, so the expected
        // name is just "Night Run".
        using var server = new LocalServer(ctx => ctx.Request.Url!.AbsolutePath switch
        {
            "/INFO" => LocalServer.Write(ctx, """{"name":"Night Run ℹ️ 8081","cport":8081,"tport":9600,"cars":["ks_a"],"clients":1,"maxclients":8,"pass":true}"""),
            "/api/details" => LocalServer.Write(ctx, """
                {"players":{"Cars":[{"Model":"ks_a","IsConnected":true},{"Model":"ks_b"},{"Model":"ks_c"}]},
                 "extensions":{"reservedSlots":{"gold_t3":[1],"bad_t9":[2]}},
                 "features":["CSP"]}
                """),
            _ => LocalServer.Write(ctx, "{}", 404),
        });
        var client = new ServerClient();

        var info = await client.GetInfoAsync("127.0.0.1", server.Port);
        Assert.NotNull(info);
        Assert.Equal("Night Run", info!.Name);
        Assert.Equal(9600, info.TcpPort);
        Assert.True(info.Password);

        var details = await client.GetDetailsAsync("127.0.0.1", server.Port, "76561198000000000");
        Assert.NotNull(details);
        // Reserved slots list car indices. gold_t3 lists car 1, which gets tier 3. bad_t9 lists
        // car 2, which stays at 0, as does car 0, which is not listed.
        Assert.Equal(new[] { 0, 3, 0 }, details!.Cars.Select(c => c.Tier));
        Assert.True(details.Cars[0].IsConnected);
        Assert.Equal(new[] { "CSP" }, details.Features);
    }

    [Fact]
    public async Task FallsBackToTheLegacyJsonEndpoint_AndAFailingInfoIsNull()
    {
        // %7C is the URL-encoded "|", so this matches /JSON|<guid>; every other path, including
        // /INFO and /api/details, returns 404.
        using var server = new LocalServer(ctx => ctx.Request.RawUrl!.StartsWith("/JSON%7C7656")
            ? LocalServer.Write(ctx, """{"Cars":[{"Model":"ks_a","DriverName":"Ann","IsRequestedGUID":true}],"session":2,"pass":true}""")
            : LocalServer.Write(ctx, "nope", 404, "text/plain"));
        var client = new ServerClient();

        var details = await client.GetDetailsAsync("127.0.0.1", server.Port, "76561198000000000");
        Assert.Equal("Ann", Assert.Single(details!.Cars).DriverName);
        Assert.True(details.Cars[0].IsRequestedGuid);
        Assert.Equal(2, details.CurrentSessionIndex);
        Assert.True(details.Password);

        Assert.Null(await client.GetInfoAsync("127.0.0.1", server.Port));
    }
}
