/*
 * Checks that diagnosing input on a machine with no controllers gives empty DirectInput results,
 * no error, and no connected XInput slots.
 */
using WelteVia.Services;

namespace WelteVia.Tests;

public class InputCaptureTests
{
    [Fact]
    public void DiagnoseReportsNoDevicesAndNoErrorOnAPcWithoutControllers()
    {
        var diag = InputCapture.Diagnose();

        Assert.Empty(diag.DirectInput);
        Assert.Null(diag.DirectInputError);
        Assert.All(diag.XInput, slot => Assert.False(slot.Connected));
    }
}
