using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using WelteVia.Services;
using Xunit;

namespace WelteVia.Tests;

// The stage folder lives under LocalAppData, i.e. $HOME/.local/share here.
[Collection("Home")]
public sealed class UpdateServiceTests : IDisposable
{
    private readonly string? _oldHome = Environment.GetEnvironmentVariable("HOME");
    private readonly string _home = Directory.CreateTempSubdirectory("update-home-").FullName;
    private readonly HttpListener _listener = new();
    private readonly byte[] _build = RandomNumberGenerator.GetBytes(300_000);
    private readonly string _url;

    public UpdateServiceTests()
    {
        Directory.CreateDirectory(Path.Combine(_home, ".local", "share"));
        Directory.CreateDirectory(Path.Combine(_home, "Documents"));
        Environment.SetEnvironmentVariable("HOME", _home);

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _url = $"http://127.0.0.1:{port}/WelteVia.exe";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var ctx = await _listener.GetContextAsync();
                ctx.Response.ContentLength64 = _build.Length;
                await ctx.Response.OutputStream.WriteAsync(_build);
                ctx.Response.Close();
            }
        });
    }

    public void Dispose()
    {
        _listener.Close();
        Environment.SetEnvironmentVariable("HOME", _oldHome);
        try { Directory.Delete(_home, true); } catch { }
    }

    private string UpdatesDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductIdentity.LocalDataDirectoryName, "updates");

    // The manifest itself comes from a fixed CDN address, so the test enters one level below
    // StageAsync(targetPath, …), with the manifest entry it would have read.
    private Task<UpdateService.Stage> Stage(string sha256, List<double> progress) =>
        UpdateService.StageAsync(
            new ComponentsManifest.Component(_url, sha256, "99.0.0"),
            Path.Combine(_home, "app", "WelteVia.exe"),
            CancellationToken.None,
            progress.Add);

    [Fact]
    public async Task Download_with_matching_sha256_is_staged_with_progress_to_100()
    {
        var progress = new List<double>();
        var stage = await Stage(Convert.ToHexString(SHA256.HashData(_build)), progress);

        Assert.Equal(_build, File.ReadAllBytes(Path.Combine(UpdatesDir, stage.StageId, "WelteVia.exe")));
        Assert.Equal(100, progress[^1]);
    }

    [Fact]
    public async Task Download_with_other_sha256_is_refused_and_leaves_no_stage()
    {
        var wrong = Convert.ToHexString(SHA256.HashData(new byte[] { 1 }));

        await Assert.ThrowsAsync<InvalidDataException>(() => Stage(wrong, new List<double>()));
        Assert.Empty(Directory.GetDirectories(UpdatesDir));
    }
}
