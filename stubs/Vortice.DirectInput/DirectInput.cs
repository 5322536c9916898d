// Stand-in for the Vortice.DirectInput package, which no registry here serves. It holds only the
// members InputCapture.cs and WheelInputMonitor.cs use, and behaves as a PC with no game controller
// attached: enumeration returns an empty list, so no device is ever created.
namespace Vortice.DirectInput;

public static class DInput
{
    public static IDirectInput8 DirectInput8Create() => new IDirectInput8();
}

public class IDirectInput8 : IDisposable
{
    /// <summary>
    /// Both arguments are ignored here; the real method limits DirectInput's device enumeration by
    /// them.
    /// </summary>
    public IList<DeviceInstance> GetDevices(DeviceClass deviceClass, DeviceEnumerationFlags flags) => new List<DeviceInstance>();

    /// <summary>
    /// Throws for every GUID in this stub, whereas the library creates a device object for an
    /// attached instance.
    /// </summary>
    public IDirectInputDevice8 CreateDevice(Guid instanceGuid) =>
        throw new InvalidOperationException($"Device {instanceGuid} is not attached.");

    /// <summary>
    /// Does nothing here; the library's Dispose releases the underlying COM object.
    /// </summary>
    public void Dispose() { }
}

/// <summary>An acquired device; none exists while nothing is attached.</summary>
public abstract class IDirectInputDevice8 : IDisposable
{
    public abstract DeviceProperties Properties { get; }
    public abstract Result SetDataFormat<T>() where T : unmanaged;
    public abstract Result SetCooperativeLevel(IntPtr windowHandle, CooperativeLevel level);
    public abstract Result Acquire();
    public abstract Result Poll();
    public abstract Result Unacquire();
    public abstract JoystickState GetCurrentJoystickState();
    public abstract IList<DeviceObjectInstance> GetObjects(DeviceObjectTypeFlags flags);
    public abstract ObjectProperties GetObjectPropertiesById(DeviceObjectId objectId);
    public abstract void Dispose();
}

public class DeviceInstance
{
    public Guid InstanceGuid { get; }
    public Guid ProductGuid { get; }
    public string InstanceName { get; } = "";
    public string ProductName { get; } = "";
    public DeviceType Type { get; }
}

public class DeviceObjectInstance
{
    public Guid ObjectType { get; }
    public string Name { get; } = "";
    public DeviceObjectId ObjectId { get; }
}

public class DeviceProperties
{
    public DeviceAxisMode AxisMode { get; set; }
}

public class ObjectProperties
{
    public InputRange Range { get; set; }
}

public class JoystickState
{
    public int X { get; }
    public int Y { get; }
    public int Z { get; }
    public int RotationX { get; }
    public int RotationY { get; }
    public int RotationZ { get; }
    public int[] Sliders { get; } = new int[2];
    public int[] PointOfViewControllers { get; } = new int[4];
    public bool[] Buttons { get; } = new bool[128];
}

public struct RawJoystickState { }

public readonly record struct InputRange(int Minimum, int Maximum);

public readonly record struct Result(int Code)
{
    public bool Failure => Code < 0;

    public void CheckError()
    {
        if (Failure) throw new InvalidOperationException($"DirectInput call failed: 0x{Code:X8}");
    }
}

public static class ObjectGuid
{
    public static readonly Guid XAxis = new("a36d02e0-c9f3-11cf-bfc7-444553540000");
    public static readonly Guid YAxis = new("a36d02e1-c9f3-11cf-bfc7-444553540000");
    public static readonly Guid ZAxis = new("a36d02e2-c9f3-11cf-bfc7-444553540000");
    public static readonly Guid RxAxis = new("a36d02f4-c9f3-11cf-bfc7-444553540000");
    public static readonly Guid RyAxis = new("a36d02f5-c9f3-11cf-bfc7-444553540000");
    public static readonly Guid RzAxis = new("a36d02e3-c9f3-11cf-bfc7-444553540000");
    public static readonly Guid Slider = new("a36d02e4-c9f3-11cf-bfc7-444553540000");
}

public enum DeviceClass { All = 0, GameControl = 4 }

[Flags]
public enum DeviceEnumerationFlags { AttachedOnly = 1 }

public enum DeviceType { Gamepad = 21 }

[Flags]
public enum CooperativeLevel { NonExclusive = 2, Background = 8 }

public enum DeviceAxisMode { Absolute = 0 }

[Flags]
public enum DeviceObjectTypeFlags { Axis = 3 }

public enum DeviceObjectId { }
