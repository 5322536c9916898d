using System.Diagnostics;
using WelteVia.Services;

namespace WelteVia.Tests;

// The record lives in the telemetry data folder under LocalAppData, i.e. the run's temp HOME.
[Collection("Home")]
public class UpdateTelemetryTests
{
    [Fact]
    public void RecordSavedByApplyingIsReportedOnceAtTheNextSignIn()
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
        try
        {
            UpdateTelemetry.ReportPending();
            Assert.Equal(0, emits);

            UpdateTelemetry.Applying("99.0.0");
            UpdateTelemetry.ReportPending();
            UpdateTelemetry.ReportPending();
            Assert.Equal(1, emits);
        }
        finally { AppTelemetry.Init(() => null); }
    }
}
