/*
 * Checks that ControllerMappings renames generic axis labels in place for a wheel base whose
 * product GUID it knows, and leaves them unchanged for an unknown one.
 */
using WelteVia.Services;

namespace WelteVia.Tests;

public sealed class ControllerMappingsTests
{
    private static string[] GenericAxes() =>
        new[] { "X Axis", "Y Axis", "Z Axis", "X Rotation", "Y Rotation", "Z Rotation", "Slider", "Slider 2" };

    [Fact]
    public void Apply_RenamesAxesOfKnownWheelBase()
    {
        var axes = GenericAxes();

        ControllerMappings.Apply(new Guid("00200EB7-0000-0000-0000-504944564944"), axes, new string[128], new string[4]);

        // Only the first four slots get wheel names; the rotation and slider labels keep their
        // generic text.
        Assert.Equal(new[] { "Steering", "Throttle", "Brake", "Clutch" }, axes[..4]);
        Assert.Equal(GenericAxes()[4..], axes[4..]);
    }

    [Fact]
    public void Apply_LeavesUnknownControllerAlone()
    {
        var axes = GenericAxes();

        ControllerMappings.Apply(new Guid("12345678-0000-0000-0000-504944564944"), axes, new string[128], new string[4]);

        Assert.Equal(GenericAxes(), axes);
    }
}
