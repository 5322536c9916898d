using System.Diagnostics;
using WelteVia.Services;
using Xunit;

namespace WelteVia.Tests;

// The record lives in the telemetry data folder under LocalAppData, i.e. $HOME/.local/share here.
[Collection("Home")]
public sealed class UpdateTelemetryTests : IDisposable
{
    private readonly string? _oldHome = Environment.GetEnvironmentVariable("HOME");
    private readonly string _home = Directory.CreateTempSubdirectory("update-telemetry-home-").FullName;

    public UpdateTelemetryTests()
    {
        Directory.CreateDirectory(Path.Combine(_home, ".local", "share"));
        Directory.CreateDirectory(Path.Combine(_home, "Documents"));
        Environment.SetEnvironmentVariable("HOME", _home);
    }

    public void Dispose()
    {
        AppTelemetry.Init(() => null);
        Environment.SetEnvironmentVariable("HOME", _oldHome);
        try { Directory.Delete(_home, true); } catch { }
    }

    [Fact]
    public void Record_saved_by_Applying_is_reported_once_at_the_next_sign_in()
    {
        // Every Emit asks the token provider first, on the emitting thread; counting the asks made
        // from UpdateTelemetry counts its events. Returning no token keeps them off the network.
        var emits = 0;
        AppTelemetry.Init(() =>
        {
            if (new StackTrace().GetFrames().Any(f => f.GetMethod()?.DeclaringType == typeof(UpdateTelemetry)))
                Interlocked.Increment(ref emits);
            return null;
        });

        UpdateTelemetry.ReportPending();
        Assert.Equal(0, emits);

        UpdateTelemetry.Applying("99.0.0");
        UpdateTelemetry.ReportPending();
        UpdateTelemetry.ReportPending();
        Assert.Equal(1, emits);
    }
}
