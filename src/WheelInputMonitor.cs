/*
 * Runs one background thread that polls every attached DirectInput game controller about every 20
 * ms and publishes normalized axis readings, and resolves at most one pending capture request with
 * the first axis movement, button press or POV push it sees. Start launches the thread, and
 * CaptureNextAsync requires that it has already been called. ReadAxes reads the latest snapshot
 * without locking. _gate guards the pending request, the thread reference and the disposed flag,
 * which the caller, the polling thread and cancellation callbacks all touch. Dispose cancels the
 * loop, and the thread's finally block releases any waiting capture with null.
 */
using System.Linq;
using Vortice.DirectInput;
using static WelteVia.Services.InputCapture;

namespace WelteVia.Services;

/// <summary>
/// One dedicated background polling thread owned by the application
/// lifetime. WebView-driven capture borrows this current reading rather than
/// acquiring or polling DirectInput itself.
/// </summary>
internal sealed class WheelInputMonitor : IDisposable
{
    /// <summary>
    /// The eight slots are X, Y, Z, Rx, Ry, Rz and two sliders, in that order, matching both
    /// AxisSlotFromObjectType and AxisValue.
    /// </summary>
    private const int AxisSlotCount = 8;
    private const int AxisFullRange = 65535;
    // Raw-unit deadzone for capture-time change tracking (~1% of the full
    // range), large enough to reject typical idle jitter so a sitting-still
    // controller does not trip "changed" events.
    private const int AxisChangeThreshold = 656;

    // Minimum interval between DirectInput rescans. Device hotplug does not
    // deserve a full enumeration every 20ms poll cycle. 3 seconds is
    // responsive enough that unplug/replug feels immediate-ish to the user.
    private static readonly TimeSpan RescanPeriod = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Held only for short reads and writes of _request, _thread and _disposed, never while
    /// completing a task.
    /// </summary>
    private readonly object _gate = new();
    private readonly CancellationTokenSource _shutdown = new();
    private Thread? _thread;
    /// <summary>
    /// The single outstanding capture. A newer request replaces it, and a completed, cancelled or
    /// shut-down request clears it back to null.
    /// </summary>
    private CaptureRequest? _request;
    private IntPtr _windowHandle;
    private bool _disposed;
    /// <summary>
    /// Replaced wholesale each poll cycle rather than mutated, so a reader always gets one complete
    /// array from a single cycle.
    /// </summary>
    private volatile AxisReading[] _axisSnapshot = [];

    public AxisReading[] ReadAxes() => _axisSnapshot;

    /// <summary>
    /// A second call after the thread exists returns early and keeps the first window handle.
    /// </summary>
    public void Start(IntPtr windowHandle)
    {
        if (windowHandle == IntPtr.Zero)
        {
            throw new ArgumentException("A process-owned top-level window handle is required.", nameof(windowHandle));
        }

        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_thread is not null)
            {
                return;
            }

            _windowHandle = windowHandle;
            _thread = new Thread(Run)
            {
                IsBackground = true,
                Name = "EvnoVia wheel input",
                Priority = ThreadPriority.BelowNormal,
            };
            _thread.Start();
        }
    }

    /// <summary>
    /// Resolves with a CapturedAxis, CapturedJoyButton or CapturedPov, or with null when it is
    /// cancelled, superseded by a later call, or the monitor shuts down.
    /// </summary>
    public async Task<object?> CaptureNextAsync(WheelCaptureMode mode, CancellationToken cancellationToken)
    {
        var request = new CaptureRequest(mode);
        CaptureRequest? superseded;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_thread is null)
            {
                throw new InvalidOperationException("Wheel input monitor has not been prepared.");
            }
            superseded = _request;
            _request = request;
        }
        // The replaced waiter is completed outside the lock, so its continuation never runs while
        // _gate is held.
        superseded?.Completion.TrySetResult(null);

        // Disposing the registration after the await keeps a late cancellation from touching a
        // request that has already finished.
        using var registration = cancellationToken.Register(() => Cancel(request));
        return await request.Completion.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Clears _request only if it is still this request, so cancelling a superseded request cannot
    /// wipe out its replacement.
    /// </summary>
    private void Cancel(CaptureRequest request)
    {
        lock (_gate)
        {
            if (ReferenceEquals(_request, request))
            {
                _request = null;
            }
        }
        request.Completion.TrySetResult(null);
    }

    private CaptureRequest? CurrentRequest()
    {
        lock (_gate)
        {
            return _request;
        }
    }

    /// <summary>
    /// Returns false when another request has replaced this one, so the caller keeps scanning with
    /// its stale reference and nothing is recorded.
    /// </summary>
    private bool Complete(CaptureRequest request, object result)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(_request, request))
            {
                return false;
            }
            _request = null;
        }
        return request.Completion.TrySetResult(result);
    }

    /// <summary>
    /// DirectInput objects are created, used and disposed only on this thread.
    /// </summary>
    private void Run()
    {
        IDirectInput8? directInput = null;
        var devices = new List<DeviceContext>();
        try
        {
            // MinValue forces a device scan on the first loop pass.
            var nextRescan = DateTime.MinValue;
            while (!_shutdown.IsCancellationRequested)
            {
                if (DateTime.UtcNow >= nextRescan)
                {
                    try
                    {
                        directInput ??= DInput.DirectInput8Create();
                        RescanDevices(directInput, devices, _windowHandle);
                    }
                    catch
                    {
                        // Any failure during creation or scanning drops every device and the
                        // DirectInput instance, so the next pass three seconds later starts again
                        // from scratch.
                        DisposeDevices(devices);
                        directInput?.Dispose();
                        directInput = null;
                    }
                    nextRescan = DateTime.UtcNow + RescanPeriod;
                }

                foreach (var device in devices.ToArray())
                {
                    Poll(device);
                }
                // Built from the context list after polling, so a device that failed this poll
                // still reports its last values.
                _axisSnapshot = devices.Select(d => new AxisReading(d.Index, NormalizedAxes(d))).ToArray();
                // Waiting on the cancellation handle rather than sleeping lets Dispose wake the
                // loop at once.
                _shutdown.Token.WaitHandle.WaitOne(20);
            }
        }
        finally
        {
            DisposeDevices(devices);
            directInput?.Dispose();
            // Whatever request is still pending when the loop exits is taken and completed with
            // null, so no caller waits forever.
            CaptureRequest? request;
            lock (_gate)
            {
                request = _request;
                _request = null;
            }
            request?.Completion.TrySetResult(null);
        }
    }

    /// <summary>
    /// Index always follows the current enumeration order. For example, with devices at 0, 1 and 2,
    /// unplugging the one at 1 moves the last device to index 1 on the next scan.
    /// </summary>
    private static void RescanDevices(IDirectInput8 directInput, List<DeviceContext> devices, IntPtr windowHandle)
    {
        var connectedList = directInput.GetDevices(DeviceClass.GameControl, DeviceEnumerationFlags.AttachedOnly).ToList();
        var connected = connectedList.Select(x => x.InstanceGuid).ToHashSet();

        foreach (var removed in devices.Where(x => !connected.Contains(x.InstanceGuid)).ToList())
        {
            devices.Remove(removed);
            removed.Dispose();
        }

        for (var index = 0; index < connectedList.Count; index++)
        {
            var info = connectedList[index];
            var existing = devices.FirstOrDefault(x => x.InstanceGuid == info.InstanceGuid);
            if (existing is not null)
            {
                existing.Index = index;
                existing.Name = info.InstanceName;
                continue;
            }

            var opened = OpenDevice(directInput, info, index, windowHandle);
            if (opened is not null)
            {
                devices.Add(opened);
            }
        }
        // New devices are appended at the end, so sorting restores index order for snapshots and
        // polling.
        devices.Sort(static (a, b) => a.Index.CompareTo(b.Index));
    }

    /// <summary>
    /// Returns null when creation, setup or acquisition fails, and the device is then skipped until
    /// a later scan tries again.
    /// </summary>
    private static DeviceContext? OpenDevice(
        IDirectInput8 directInput,
        DeviceInstance info,
        int index,
        IntPtr windowHandle)
    {
        IDirectInputDevice8? device = null;
        try
        {
            device = directInput.CreateDevice(info.InstanceGuid);
            device.SetDataFormat<RawJoystickState>().CheckError();
            // Background and non-exclusive mode lets input be read while the window is unfocused
            // and alongside other programs.
            device.SetCooperativeLevel(windowHandle,
                CooperativeLevel.Background | CooperativeLevel.NonExclusive).CheckError();
            device.Properties.AxisMode = DeviceAxisMode.Absolute;

            var axisNames = new string[AxisSlotCount];
            var axisSlots = new List<int>();
            // Sliders take slots 6 and then 7 in the order they are enumerated. A third slider
            // gets -1 and is not tracked.
            var sliderSlot = 6;

            foreach (var axis in device.GetObjects(DeviceObjectTypeFlags.Axis))
            {
                var axisSlot = AxisSlotFromObjectType(axis.ObjectType, ref sliderSlot);
                if (axisSlot >= 0 && !axisSlots.Contains(axisSlot))
                {
                    axisSlots.Add(axisSlot);
                    axisNames[axisSlot] = axis.Name;
                }

                try
                {
                    // Asks for readings in 0..65535 to match AxisFullRange. A device that refuses
                    // keeps its own range, and the error is ignored.
                    device.GetObjectPropertiesById(axis.ObjectId).Range = new InputRange(0, AxisFullRange);
                }
                catch
                {
                }
            }

            var buttonNames = new string[128];
            var povNames = new string[4];

            // The name arrays are passed in by product GUID before the context stores them. Any
            // entry still null later falls back to a generic label in Poll.
            ControllerMappings.Apply(info.ProductGuid, axisNames,
                buttonNames, povNames);

            axisSlots.Sort();
            if (device.Acquire().Failure)
            {
                device.Dispose();
                return null;
            }
            var context = new DeviceContext
            {
                Index = index,
                InstanceGuid = info.InstanceGuid,
                ProductGuid = info.ProductGuid,
                Name = info.InstanceName,
                Device = device,
                AxisSlots = axisSlots.ToArray(),
                AxisNames = axisNames,
                ButtonNames = buttonNames,
                PovNames = povNames,
            };
            // Ownership passes to the context here, and clearing the local keeps the catch block
            // from disposing a device the context now holds.
            device = null;
            return context;
        }
        catch
        {
            device?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Every exception is swallowed, so one faulty device cannot stop the loop or affect the
    /// others.
    /// </summary>
    private void Poll(DeviceContext device)
    {
        try
        {
            // Acquiring again on every poll recovers a device that has lost acquisition, and a
            // failed step skips this device only for the current cycle.
            var status = device.Device.Acquire();
            if (status.Failure)
            {
                return;
            }
            status = device.Device.Poll();
            if (status.Failure)
            {
                return;
            }

            var state = device.Device.GetCurrentJoystickState();
            foreach (var slot in device.AxisSlots)
            {
                device.CurrentAxisValues[slot] = AxisValue(state, slot);
            }

            // The first successful poll only records baselines, so a held button, a centred axis
            // offset or a pushed POV already present at startup never counts as a capture.
            if (!device.Initialized)
            {
                foreach (var slot in device.AxisSlots)
                {
                    device.LastAxisValues[slot] = AxisValue(state, slot);
                }
                var initialButtons = state.Buttons;
                for (var index = 0; index < initialButtons.Length && index < device.Buttons.Length; index++)
                {
                    device.Buttons[index] = initialButtons[index];
                }
                var initialPovs = state.PointOfViewControllers;
                for (var index = 0; index < initialPovs.Length && index < device.PovArmed.Length; index++)
                {
                    device.PovArmed[index] = IsPovCentered(initialPovs[index]);
                }
                device.Initialized = true;
                return;
            }

            // Read once per poll. After a successful Complete it is set to null, so at most one
            // capture comes from a single poll.
            var request = CurrentRequest();
            foreach (var slot in device.AxisSlots)
            {
                var value = AxisValue(state, slot);
                var previous = device.LastAxisValues[slot];
                // The baseline moves only on a jump of at least the threshold, so slow drift below
                // it never registers, even across many polls.
                if (Math.Abs(value - previous) >= AxisChangeThreshold)
                {
                    device.LastAxisValues[slot] = value;
                    // Button mode ignores axes, Axis mode ignores buttons and POVs, and any other
                    // mode accepts all three.
                    if (request is not null && request.Mode != WheelCaptureMode.Button)
                    {
                        var capture = new CapturedAxis(
                            device.Index,
                            slot,
                            device.Name,
                            GuidString(device.ProductGuid),
                            GuidString(device.InstanceGuid),
                            device.AxisNames[slot] ?? $"Axis {slot}");
                        if (Complete(request, capture))
                        {
                            request = null;
                        }
                    }
                }
            }

            var buttons = state.Buttons;
            for (var slot = 0; slot < buttons.Length && slot < device.Buttons.Length; slot++)
            {
                var pressed = buttons[slot];
                // Only a released-to-pressed edge counts. A button held across several polls
                // triggers once.
                var justPressed = pressed && !device.Buttons[slot];
                device.Buttons[slot] = pressed;
                if (justPressed && request is not null && request.Mode != WheelCaptureMode.Axis)
                {
                    var capture = new CapturedJoyButton(
                        device.Index,
                        slot,
                        device.Name,
                        GuidString(device.ProductGuid),
                        GuidString(device.InstanceGuid),
                        device.ButtonNames[slot] ?? $"Button {slot}");
                    if (Complete(request, capture))
                    {
                        request = null;
                    }
                }
            }

            var povs = state.PointOfViewControllers;
            for (var index = 0; index < povs.Length && index < device.PovArmed.Length; index++)
            {
                var value = povs[index];
                // DirectInput reports POV angles in hundredths of a degree, and any value outside
                // 0..36000 is treated as centred, which re-arms that POV.
                if (IsPovCentered(value))
                {
                    device.PovArmed[index] = true;
                    continue;
                }

                var wasArmed = device.PovArmed[index];
                device.PovArmed[index] = false;
                // A POV must return to centre before another push can capture, so holding a
                // direction does not fire again.
                if (wasArmed && request is not null && request.Mode != WheelCaptureMode.Axis)
                {
                    var direction = PovToDirection(value);
                    if (direction >= 0)
                    {
                        Complete(request, new CapturedPov(
                            device.Index,
                            index,
                            direction,
                            device.Name,
                            GuidString(device.ProductGuid),
                            GuidString(device.InstanceGuid),
                            device.PovNames[index] ?? "D-Pad"));
                        // The request is dropped here whether or not Complete accepted it.
                        request = null;
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns -1 for axis types it does not map. Only the slider branch advances the shared slider
    /// counter.
    /// </summary>
    private static int AxisSlotFromObjectType(Guid objectType, ref int nextSliderSlot)
    {
        if (objectType == ObjectGuid.XAxis) return 0;
        if (objectType == ObjectGuid.YAxis) return 1;
        if (objectType == ObjectGuid.ZAxis) return 2;
        if (objectType == ObjectGuid.RxAxis) return 3;
        if (objectType == ObjectGuid.RyAxis) return 4;
        if (objectType == ObjectGuid.RzAxis) return 5;
        if (objectType == ObjectGuid.Slider && nextSliderSlot < AxisSlotCount)
        {
            return nextSliderSlot++;
        }
        return -1;
    }

    /// <summary>
    /// Slots the device lacks stay 0. For example, a raw 32767 gives about 0.49999, and the clamp
    /// only matters when a device kept its own range.
    /// </summary>
    private static float[] NormalizedAxes(DeviceContext device)
    {
        var axes = new float[AxisSlotCount];
        foreach (var slot in device.AxisSlots)
        {
            var raw = (float)device.CurrentAxisValues[slot] / AxisFullRange;
            axes[slot] = Math.Clamp(raw, 0f, 1f);
        }
        return axes;
    }

    private static int AxisValue(JoystickState state, int axis) => axis switch
    {
        0 => state.X,
        1 => state.Y,
        2 => state.Z,
        3 => state.RotationX,
        4 => state.RotationY,
        5 => state.RotationZ,
        6 => state.Sliders[0],
        7 => state.Sliders[1],
        _ => 0,
    };

    /// <summary>
    /// For example, -1 and 36001 are both centred, while 0 and 36000 are not.
    /// </summary>
    private static bool IsPovCentered(int pov) => pov < 0 || pov > 36000;

    /// <summary>
    /// Splits the circle into four quadrants centred on 0, 9000, 18000 and 27000. For example, 9000
    /// falls under the 13500 bound and returns 2, 20000 returns 3, 27000 returns 0, and 33000 wraps
    /// to 1.
    /// </summary>
    private static int PovToDirection(int pov)
    {
        if (IsPovCentered(pov))
        {
            return -1;
        }
        if (pov > 31500 || pov <= 4500)
        {
            return 1;
        }
        if (pov <= 13500)
        {
            return 2;
        }
        if (pov <= 22500)
        {
            return 3;
        }
        return 0;
    }

    /// <summary>
    /// Produces the hyphenated 8-4-4-4-12 form in uppercase, so the same GUID always yields the
    /// same string.
    /// </summary>
    private static string GuidString(Guid guid) => guid.ToString("D").ToUpperInvariant();

    private static void DisposeDevices(List<DeviceContext> devices)
    {
        foreach (var device in devices)
        {
            device.Dispose();
        }
        devices.Clear();
    }

    public void Dispose()
    {
        Thread? thread;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            thread = _thread;
        }

        _shutdown.Cancel();
        // Waits at most two seconds for the loop, which normally exits within one 20 ms wait, and
        // then disposes the token source regardless.
        thread?.Join(TimeSpan.FromSeconds(2));
        _shutdown.Dispose();
    }

    private sealed class CaptureRequest(WheelCaptureMode mode)
    {
        public WheelCaptureMode Mode { get; } = mode;
        /// <summary>
        /// Asynchronous continuations keep a waiter's code off the polling thread when Complete or
        /// Cancel sets the result.
        /// </summary>
        public TaskCompletionSource<object?> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Holds one opened device and its per-device tracking state. Index and Name can change on
    /// rescan, while everything else is fixed when the device is opened.
    /// </summary>
    private sealed class DeviceContext : IDisposable
    {
        public required int Index { get; set; }
        public required Guid InstanceGuid { get; init; }
        public required Guid ProductGuid { get; init; }
        public required string Name { get; set; }
        public required IDirectInputDevice8 Device { get; init; }
        public required int[] AxisSlots { get; init; }
        public required string[] AxisNames { get; init; }
        public required string[] ButtonNames { get; init; }
        public required string[] PovNames { get; init; }
        public bool Initialized { get; set; }
        /// <summary>
        /// LastAxisValues is the change-detection baseline, while CurrentAxisValues holds the
        /// latest reading and feeds the snapshot.
        /// </summary>
        public int[] LastAxisValues { get; } = new int[AxisSlotCount];
        public int[] CurrentAxisValues { get; } = new int[AxisSlotCount];
        public bool[] Buttons { get; } = new bool[128];
        public bool[] PovArmed { get; } = new bool[4];

        /// <summary>
        /// Unacquire errors are ignored so that the device is always disposed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Device.Unacquire();
            }
            catch
            {
            }
            Device.Dispose();
        }
    }

    /// <summary>
    /// Joy is the device's enumeration index, and Axes holds eight values in 0..1 indexed by slot.
    /// </summary>
    public readonly record struct AxisReading(int Joy, float[] Axes);
}
