/*
 * Captures one new press from a keyboard, a gamepad (XInput or DirectInput8) or a wheel, so that
 * it can be assigned to a control, and also offers a read-only diagnostic snapshot of the attached
 * devices. CaptureNextAsync is the entry point. It supersedes any capture already running, waits
 * briefly for that capture to stop, then starts a background poller whose result completes a
 * TaskCompletionSource the caller awaits. All shared static state is guarded by _gate.
 * PrepareWheel must supply a window handle before Controller or Wheel captures, and Shutdown ends
 * capturing permanently. The keyboard and controller pollers first record what is already held and
 * report only a change from released to pressed.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Vortice.DirectInput;

namespace WelteVia.Services;

/// <summary>
/// Captura de UNA pulsación para asignar un control.
///
/// Tres modos (DeviceType):
///  - Keyboard   -> key del GetAsyncKeyState(VK)
///  - Controller -> XInput (botones del pad + LT/RT) y gamepads DirectInput8
///    (botones + POV)
///  - Wheel      -> DirectInput8 vía WheelInputMonitor.
/// </summary>
public static class InputCapture
{
    /// <summary>
    /// Lock for every static field below; the polling tasks themselves never take it.
    /// </summary>
    private static readonly object _gate = new();
    /// <summary>
    /// One monitor for the life of the process; PrepareWheel starts it and only Shutdown disposes
    /// it.
    /// </summary>
    private static readonly WheelInputMonitor WheelMonitor = new();
    /// <summary>
    /// Token of the current capture; cancelling it makes the poll loop exit at its next check.
    /// </summary>
    private static System.Threading.CancellationTokenSource? _cts;
    /// <summary>
    /// Completing this with null releases the awaiting caller at once, even before the poll loop
    /// has noticed the cancellation.
    /// </summary>
    private static System.Threading.Tasks.TaskCompletionSource<object?>? _tcs;
    private static System.Threading.Tasks.Task? _runningTask;
    /// <summary>
    /// Zero until PrepareWheel runs; each capture copies it into its task when the task starts.
    /// </summary>
    private static nint _windowHandle;
    /// <summary>
    /// Once set it is never cleared, so every later capture returns null and PrepareWheel throws.
    /// </summary>
    private static bool _shutdown;

    public enum DeviceType { Keyboard, Controller, Wheel }

    public enum WheelCaptureMode { Any, Axis, Button }

    public sealed record CapturedKey(int Vk, string Label);

    /// <summary>Un botón/trigger de XInput.</summary>
    public sealed record CapturedButton(string Name);

    /// <summary>Botón de joystick DirectInput: id del panel + nº de botón + producto/instancia + etiqueta.</summary>
    public sealed record CapturedJoyButton(int Joy, int Button, string DeviceName,
        string ProductGuid, string InstanceGuid, string ButtonName);

    /// <summary>Eje analógico DirectInput (lX/lY/lRx/…): id del panel + nº de eje + producto/instancia + etiqueta.</summary>
    public sealed record CapturedAxis(int Joy, int Axle, string DeviceName,
        string ProductGuid, string InstanceGuid, string AxisName);

    /// <summary>Dirección del POV de un joystick.</summary>
    public sealed record CapturedPov(int Joy, int Pov, int Dir, string DeviceName,
        string ProductGuid, string InstanceGuid, string PovName);

    /// <summary>
    /// Stores the handle under the lock so later captures can read it, then starts the wheel
    /// monitor outside the lock.
    /// </summary>
    public static void PrepareWheel(nint windowHandle)
    {
        if (windowHandle == IntPtr.Zero)
            throw new ArgumentException("A process-owned top-level window handle is required.", nameof(windowHandle));
        lock (_gate)
        {
            if (_shutdown) throw new ObjectDisposedException(nameof(InputCapture));
            _windowHandle = windowHandle;
        }
        WheelMonitor.Start(windowHandle);
    }

    /// <summary>
    /// A second call returns immediately. The current capture is cancelled and detached under the
    /// lock. The wait of up to two seconds for its task happens outside the lock, so callers
    /// blocked on _gate are not held for that time, and a timeout or fault is ignored.
    /// </summary>
    public static void Shutdown()
    {
        Task? task;
        lock (_gate)
        {
            if (_shutdown) return;
            _shutdown = true;
            _cts?.Cancel();
            _tcs?.TrySetResult(null);
            _cts = null;
            _tcs = null;
            task = _runningTask;
        }
        if (task != null)
        {
            try { task.Wait(TimeSpan.FromSeconds(2)); } catch { }
        }
        WheelMonitor.Dispose();
        // Cleared last; because _shutdown is already set, no capture reads the handle after this.
        lock (_gate) _windowHandle = IntPtr.Zero;
    }

    /// <summary>
    /// Resolves to null when superseded, cancelled or shut down, and otherwise to the poller's
    /// record. A poller exception reaches the caller through TrySetException.
    /// </summary>
    public static async Task<object?> CaptureNextAsync(DeviceType type,
        WheelCaptureMode wheelMode = WheelCaptureMode.Any)
    {
        nint hwnd;
        Task? previous;
        lock (_gate)
        {
            if (_shutdown) return null;
            // The previous capture is signalled before the wait, so its awaiting caller gets null
            // straight away.
            _cts?.Cancel();
            _tcs?.TrySetResult(null);
            previous = _runningTask;
        }
        if (previous != null)
        {
            // Lets the old poll loop exit so that two pollers do not race for the same press; a
            // timeout is swallowed and the new capture starts anyway.
            try { await previous.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
        }
        var cts = new System.Threading.CancellationTokenSource();
        var tcs = new System.Threading.Tasks.TaskCompletionSource<object?>();
        lock (_gate)
        {
            // Checked again because Shutdown may have run during the wait above.
            if (_shutdown) return null;
            hwnd = _windowHandle;
            // Inside an async method this throw faults the returned task instead of throwing
            // synchronously.
            if ((type == DeviceType.Controller || type == DeviceType.Wheel) && hwnd == IntPtr.Zero)
                throw new InvalidOperationException("DirectInput capture requires the launcher window to be initialized.");
            // A capture that started during the wait above is superseded too, before its token
            // is overwritten and its poll loop would be out of reach.
            _cts?.Cancel();
            _tcs?.TrySetResult(null);
            _cts = cts;
            _tcs = tcs;
            // The lambda uses the local cts, tcs and hwnd, not the fields, so a later call
            // replacing the fields cannot redirect this poller's result.
            _runningTask = Task.Run(() =>
            {
                try
                {
                    // Espera 120ms para que el click de "escuchar" que disparó
                    // estos pollers se asiente.
                    if (type != DeviceType.Wheel) Thread.Sleep(120);
                    // Checked after the settle delay so a capture superseded during the sleep
                    // exits without polling.
                    if (cts.IsCancellationRequested) { tcs.TrySetResult(null); return; }
                    object? value = type switch
                    {
                        DeviceType.Keyboard => CaptureKeyboard(cts.Token),
                        DeviceType.Controller => CaptureController(hwnd, cts.Token),
                        DeviceType.Wheel => CaptureWheel(wheelMode, cts.Token),
                        _ => null,
                    };
                    // TrySetResult because Cancel or a newer call may already have completed this
                    // with null; in that case the earlier null stands and the captured value is
                    // dropped.
                    tcs.TrySetResult(value);
                }
                catch (Exception ex) { tcs.TrySetException(ex); }
            });
        }
        return await tcs.Task;
    }

    /// <summary>
    /// Unlike Shutdown, it does not wait and does not clear _runningTask, so the next
    /// CaptureNextAsync still waits for the cancelled poller to exit.
    /// </summary>
    public static void Cancel()
    {
        lock (_gate)
        {
            _cts?.Cancel();
            _tcs?.TrySetResult(null);
            _cts = null;
            _tcs = null;
        }
    }

    // ===================================================================
    // Diagnóstico de XInput / DirectInput
    // ===================================================================

    public sealed record DiagSlot(int Slot, bool Connected, ushort Buttons, byte LT, byte RT, uint PacketNumber);

    public sealed record DiagDevice(int Index, string Name, string Product, string Type, string Vid, string Pid, bool GameControl);

    public sealed record Diagnostics(System.Collections.Generic.IReadOnlyList<DiagSlot> XInput, System.Collections.Generic.IReadOnlyList<DiagDevice> DirectInput, string? DirectInputError);

    /// <summary>
    /// Takes the first four bytes of Guid.ToByteArray as two little-endian 16-bit words. For
    /// example, bytes 34 12 78 56 give ("1234", "5678").
    /// </summary>
    private static (string vid, string pid) VidPid(Guid g)
    {
        var b = g.ToByteArray();
        return ($"{(b[0] | (b[1] << 8)):X4}", $"{(b[2] | (b[3] << 8)):X4}");
    }

    /// <summary>
    /// XInput slots that fail, or whose call throws, are listed as disconnected with all values
    /// zero. DirectInput enumerates GameControl first, only to mark which devices are game
    /// controllers, and then All. TryAdd keeps each InstanceGuid once. A failing enumeration of one
    /// class is skipped. A failure creating DirectInput is reported in DirectInputError instead of
    /// being thrown.
    /// </summary>
    public static Diagnostics Diagnose()
    {
        var xi = new System.Collections.Generic.List<DiagSlot>();
        var st = new XINPUT_STATE();
        for (int i = 0; i < 4; i++)
        {
            try
            {
                // A return of 0 means success; any other code leaves the buttons, triggers and
                // packet number at zero.
                var ok = XInputGetState(i, ref st) == 0;
                xi.Add(new DiagSlot(i, ok, ok ? st.Gamepad.wButtons : (ushort)0,
                    ok ? st.Gamepad.bLeftTrigger : (byte)0, ok ? st.Gamepad.bRightTrigger : (byte)0,
                    ok ? st.dwPacketNumber : 0));
            }
            catch { xi.Add(new DiagSlot(i, false, 0, 0, 0, 0)); }
        }
        var diDevices = new System.Collections.Generic.List<DiagDevice>();
        string? dErr = null;
        try
        {
            using var dx = DInput.DirectInput8Create();
            var game = new System.Collections.Generic.HashSet<Guid>();
            var all = new System.Collections.Generic.Dictionary<Guid, DeviceInstance>();
            foreach (var (cls, isGame) in new[] { (DeviceClass.GameControl, true), (DeviceClass.All, false) })
            {
                try
                {
                    foreach (var inst in dx.GetDevices(cls, DeviceEnumerationFlags.AttachedOnly))
                    {
                        if (isGame) game.Add(inst.InstanceGuid);
                        all.TryAdd(inst.InstanceGuid, inst);
                    }
                }
                catch { /* ignoramos una enumeración que falle */ }
            }
            // This index is the position in the dictionary's enumeration, not a DirectInput
            // identifier.
            int idx = 0;
            foreach (var inst in all.Values)
            {
                var (vid, pid) = VidPid(inst.ProductGuid);
                diDevices.Add(new DiagDevice(idx++, inst.InstanceName, inst.ProductName, inst.Type.ToString(), vid, pid, game.Contains(inst.InstanceGuid)));
            }
        }
        catch (Exception ex) { dErr = ex.Message; }
        return new Diagnostics(xi, diDevices, dErr);
    }

    // ===================== Implementación =====================

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    private static extern int XInputGetState14(int dwUserIndex, ref XINPUT_STATE pState);

    [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")]
    private static extern int XInputGetState910(int dwUserIndex, ref XINPUT_STATE pState);

    /// <summary>
    /// Falls back to xinput9_1_0 only when xinput1_4 throws DllNotFoundException; any other
    /// exception propagates.
    /// </summary>
    private static int XInputGetState(int idx, ref XINPUT_STATE state)
    {
        try { return XInputGetState14(idx, ref state); }
        catch (DllNotFoundException) { return XInputGetState910(idx, ref state); }
    }

    /// <summary>
    /// Starts at 0x07, so codes 0x01 to 0x06, which include the mouse buttons, are never captured.
    /// The baseline means a key held when listening starts must be released and pressed again
    /// before it counts. Keys are scanned in ascending order, so when generic Shift (0x10) and L
    /// Shift (0xA0) go down together, "Shift" is returned.
    /// </summary>
    private static CapturedKey? CaptureKeyboard(System.Threading.CancellationToken ct)
    {
        var prev = new bool[256];
        for (int vk = 0x07; vk < 256; vk++) prev[vk] = (GetAsyncKeyState(vk) & 0x8000) != 0;
        while (!ct.IsCancellationRequested)
        {
            for (int vk = 0x07; vk < 256; vk++)
            {
                // The high bit of GetAsyncKeyState means the key is down right now.
                bool down = (GetAsyncKeyState(vk) & 0x8000) != 0;
                if (down && !prev[vk])
                    return new CapturedKey(vk, VkName(vk));
                // Only a release clears the baseline; a key that stays held is never reported
                // twice.
                if (!down) prev[vk] = false;
            }
            Thread.Sleep(20);
        }
        return null;
    }

    // Mapeo canónico DI8 button N -> nombre Xbox (botones estándar XInput).
    private static string MapDIButtonToXbox(int btn) => btn switch
    {
        0 => "X",
        1 => "A",
        2 => "B",
        3 => "Y",
        4 => "LB",
        5 => "RB",
        6 => "LT",
        7 => "RT",
        8 => "BACK",
        9 => "START",
        10 => "L_THUMB",
        11 => "R_THUMB",
        _ => $"BTN_{btn}",
    };

    /// <summary>
    /// Positions are hundredths of a degree, 0 to 36000; anything outside that range counts as
    /// centered, including the -1 from ReadPov.
    /// </summary>
    private static bool IsPovCentered(int pov) => pov < 0 || pov > 36000;

    /// <summary>
    /// Splits the circle into four 90-degree sectors centred on each direction. Boundaries go
    /// clockwise: 4500 gives DPAD_RIGHT, 13500 gives DPAD_DOWN and 31500 gives DPAD_UP.
    /// </summary>
    private static string? MapPovToXbox(int pov)
    {
        if (IsPovCentered(pov)) return null;
        if (pov >= 31500 || pov < 4500) return "DPAD_UP";
        if (pov < 13500) return "DPAD_RIGHT";
        if (pov < 22500) return "DPAD_DOWN";
        return "DPAD_LEFT";
    }

    private static int ReadPov(JoystickState s)
    {
        var povs = s.PointOfViewControllers;
        // Only the first POV hat is read; a device without one reads as centered.
        return povs is { Length: > 0 } ? povs[0] : -1;
    }

    // Nombre de una dirección de POV.
    public static string PovDirName(int dir) => dir switch
    {
        0 => "Left",
        1 => "Up",
        2 => "Right",
        3 => "Down",
        _ => "?",
    };

    /// <summary>
    /// Polls all four XInput slots and every attached DirectInput device of type Gamepad every 20
    /// ms. It returns the first newly pressed button, trigger or d-pad direction. If DirectInput
    /// setup fails, polling continues with XInput alone.
    /// </summary>
    private static CapturedButton? CaptureController(nint windowHandle, System.Threading.CancellationToken ct)
    {
        // XInput: seguimos TODOS los pads conectados para no malgastar
        // el click del usuario si su pad va en otro slot distinto al 0.
        var lastBtns = new ushort[4];
        var lastLt = new byte[4];
        var lastRt = new byte[4];
        var wasOk = new bool[4];
        var st = new XINPUT_STATE();
        for (int i = 0; i < 4; i++)
        {
            // Only connected slots get a baseline; the others are baselined when they first answer
            // in the loop.
            if (XInputGetState(i, ref st) == 0)
            {
                wasOk[i] = true;
                lastBtns[i] = st.Gamepad.wButtons;
                lastLt[i] = st.Gamepad.bLeftTrigger;
                lastRt[i] = st.Gamepad.bRightTrigger;
            }
        }

        // DirectInput8 (IDirectInputDevice8 via Vortice).
        IDirectInput8? dinput = null;
        // These three lists stay index-aligned: a device is added to all of them only after
        // Acquire and the first read succeed.
        var dinDevices = new System.Collections.Generic.List<IDirectInputDevice8>();
        var dinButtonsPrev = new System.Collections.Generic.List<bool[]>();
        var dinPovCentered = new System.Collections.Generic.List<bool>();
        try
        {
            dinput = DInput.DirectInput8Create();
            foreach (var inst in dinput.GetDevices(DeviceClass.GameControl, DeviceEnumerationFlags.AttachedOnly))
            {
                if (ct.IsCancellationRequested) break;
                // Other GameControl device types are skipped here.
                if (inst.Type != Vortice.DirectInput.DeviceType.Gamepad) continue;
                IDirectInputDevice8? device = null;
                try
                {
                    device = dinput.CreateDevice(inst.InstanceGuid);
                    device.SetDataFormat<RawJoystickState>();
                    // Background: siguen llegando eventos aunque la ventana no
                    // esté enfocada.
                    device.SetCooperativeLevel(windowHandle, CooperativeLevel.Background | CooperativeLevel.NonExclusive);
                    // A device that cannot be acquired is disposed at once and left out of
                    // polling.
                    var hr = device.Acquire();
                    if (hr.Failure)
                    {
                        device.Dispose();
                        continue;
                    }
                    device.Poll();
                    var js = device.GetCurrentJoystickState();
                    // At most 128 buttons are tracked per device.
                    var prev = new bool[128];
                    for (int i = 0; i < js.Buttons.Length && i < 128; i++) prev[i] = js.Buttons[i];
                    dinDevices.Add(device);
                    dinButtonsPrev.Add(prev);
                    // A hat already deflected at start must return to center before it can fire.
                    dinPovCentered.Add(IsPovCentered(ReadPov(js)));
                }
                catch
                {
                    device?.Dispose();
                }
            }
        }
        catch
        {
            // Si DirectInput falla, seguimos con XInput solo.
        }

        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Modo XInput — revisa los 4 slots.
                for (int x = 0; x < 4; x++)
                {
                    // A failed read marks the slot as disconnected, so a later reconnection is
                    // baselined instead of reported.
                    if (XInputGetState(x, ref st) != 0) { wasOk[x] = false; continue; }
                    if (!wasOk[x])
                    {
                        // Recién conectado sin contabilizar: rebaseline y sigue.
                        wasOk[x] = true;
                        lastBtns[x] = st.Gamepad.wButtons;
                        lastLt[x] = st.Gamepad.bLeftTrigger;
                        lastRt[x] = st.Gamepad.bRightTrigger;
                        continue;
                    }
                    // Keeps only the bits that are down now and were up before. For example, last
                    // 0x1000 (A) and now 0x3000 leave 0x2000, so "B" is returned.
                    var newBtns = (ushort)(st.Gamepad.wButtons & ~lastBtns[x]);
                    if (newBtns != 0)
                    {
                        // The table order decides the winner when several bits appear in one tick,
                        // so d-pad bits beat face buttons.
                        foreach (var (mask, name) in XBoxButtons)
                            if ((newBtns & mask) != 0)
                                return new CapturedButton(name);
                    }
                    // Fires only when the trigger crosses above 128 of 255. For example, 100 then
                    // 200 fires, but 200 then 250 does not.
                    if (st.Gamepad.bLeftTrigger > 128 && lastLt[x] <= 128) return new CapturedButton("LT");
                    if (st.Gamepad.bRightTrigger > 128 && lastRt[x] <= 128) return new CapturedButton("RT");
                    // The baseline advances only when nothing fired in this slot during the tick.
                    lastBtns[x] = st.Gamepad.wButtons;
                    lastLt[x] = st.Gamepad.bLeftTrigger;
                    lastRt[x] = st.Gamepad.bRightTrigger;
                }

                // Modo DirectInput8.
                for (int d = 0; d < dinDevices.Count; d++)
                {
                    try
                    {
                        dinDevices[d].Poll();
                        var js = dinDevices[d].GetCurrentJoystickState();
                        var btns = js.Buttons;
                        for (int b = 0; b < btns.Length && b < 128; b++)
                        {
                            bool pressed = btns[b];
                            // Same edge rule as the keyboard: a button clears its baseline only
                            // when released.
                            if (pressed && !dinButtonsPrev[d][b])
                                return new CapturedButton(MapDIButtonToXbox(b));
                            if (!pressed) dinButtonsPrev[d][b] = false;
                        }
                        int pov = ReadPov(js);
                        // The hat fires once per deflection; it must pass through center before
                        // the next direction can fire.
                        if (IsPovCentered(pov)) dinPovCentered[d] = true;
                        else if (dinPovCentered[d])
                        {
                            var dir = MapPovToXbox(pov);
                            if (dir != null) return new CapturedButton(dir);
                        }
                    }
                    catch
                    {
                        // Device puede haberse DC'd; lo ignoramos este tick.
                    }
                }

                Thread.Sleep(20);
            }
            return null;
        }
        finally
        {
            // Runs on every exit, including a return from inside the loop, so each acquired device
            // is released and disposed.
            foreach (var d in dinDevices)
            {
                try { d.Unacquire(); } catch { }
                try { d.Dispose(); } catch { }
            }
            dinput?.Dispose();
        }
    }

    /// <summary>
    /// Blocks the pool thread until the monitor yields a result; wheel captures skip the 120 ms
    /// settle delay.
    /// </summary>
    private static object? CaptureWheel(WheelCaptureMode mode, System.Threading.CancellationToken ct)
    {
        return WheelMonitor.CaptureNextAsync(mode, ct).GetAwaiter().GetResult();
    }

    internal static WheelInputMonitor.AxisReading[] ReadWheelAxes()
    {
        return WheelMonitor.ReadAxes();
    }

    /// <summary>
    /// Order sets priority when several buttons appear in the same tick. The triggers are analog,
    /// so they are handled separately with a threshold.
    /// </summary>
    private static readonly (ushort Mask, string Name)[] XBoxButtons =
    [
        (XInputMask.DPAD_UP, "DPAD_UP"), (XInputMask.DPAD_DOWN, "DPAD_DOWN"),
        (XInputMask.DPAD_LEFT, "DPAD_LEFT"), (XInputMask.DPAD_RIGHT, "DPAD_RIGHT"),
        (XInputMask.START, "START"), (XInputMask.BACK, "BACK"),
        (XInputMask.LEFT_THUMB, "L_THUMB"), (XInputMask.RIGHT_THUMB, "R_THUMB"),
        (XInputMask.LEFT_SHOULDER, "LB"), (XInputMask.RIGHT_SHOULDER, "RB"),
        (XInputMask.A, "A"), (XInputMask.B, "B"), (XInputMask.X, "X"), (XInputMask.Y, "Y"),
    ];

    /// <summary>
    /// Digit and letter codes equal their ASCII characters. 0x60 to 0x69 give "Numpad 0" to "Numpad
    /// 9", and 0x70 to 0x7B give F1 to F12, so 0x75 is "F6". Unlisted codes fall back to hex, for
    /// example "0xAD".
    /// </summary>
    public static string VkName(int vk) => vk switch
    {
        >= 0x30 and <= 0x39 => ((char)vk).ToString(),
        >= 0x41 and <= 0x5A => ((char)vk).ToString(),
        >= 0x60 and <= 0x69 => $"Numpad {vk - 0x60}",
        0x6A => "Num *", 0x6B => "Num +", 0x6D => "Num -", 0x6E => "Num .", 0x6F => "Num /",
        >= 0x70 and <= 0x7B => $"F{vk - 0x6F}",
        0x08 => "Backspace", 0x09 => "Tab", 0x0D => "Enter", 0x10 => "Shift", 0x11 => "Ctrl",
        0x12 => "Alt", 0x13 => "Pause", 0x14 => "Caps Lock", 0x1B => "Esc", 0x20 => "Space",
        0x21 => "Page Up", 0x22 => "Page Down", 0x23 => "End", 0x24 => "Home",
        0x25 => "Left", 0x26 => "Up", 0x27 => "Right", 0x28 => "Down",
        0x2D => "Insert", 0x2E => "Delete", 0x5B => "Win",
        0xA0 => "L Shift", 0xA1 => "R Shift", 0xA2 => "L Ctrl", 0xA3 => "R Ctrl",
        0xA4 => "L Alt", 0xA5 => "R Alt",
        0xBA => ";", 0xBB => "=", 0xBC => ",", 0xBD => "-", 0xBE => ".", 0xBF => "/",
        0xC0 => "`", 0xDB => "[", 0xDC => "\\", 0xDD => "]", 0xDE => "'",
        _ => $"0x{vk:X2}",
    };

    // Estructuras nativas de XInput. Vortice.DirectInput no incluye XInput, así que
    // mantenemos la interop P/Invoke manual aquí.
    private static class XInputMask
    {
        /// <summary>
        /// Bits of XINPUT_GAMEPAD.wButtons; 0x0400 and 0x0800 are not listed here and so are never
        /// reported.
        /// </summary>
        public const ushort DPAD_UP = 0x0001, DPAD_DOWN = 0x0002, DPAD_LEFT = 0x0004, DPAD_RIGHT = 0x0008;
        public const ushort START = 0x0010, BACK = 0x0020, LEFT_THUMB = 0x0040, RIGHT_THUMB = 0x0080;
        public const ushort LEFT_SHOULDER = 0x0100, RIGHT_SHOULDER = 0x0200;
        public const ushort A = 0x1000, B = 0x2000, X = 0x4000, Y = 0x8000;
    }

    /// <summary>
    /// Sequential layout must match the native struct: 2 + 1 + 1 + 4 × 2 = 12 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XINPUT_GAMEPAD
    {
        public ushort wButtons;
        public byte bLeftTrigger;
        public byte bRightTrigger;
        public short sThumbLX, sThumbLY, sThumbRX, sThumbRY;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XINPUT_STATE
    {
        /// <summary>
        /// Changes when the controller state changes; it is read only for diagnostics.
        /// </summary>
        public uint dwPacketNumber;
        public XINPUT_GAMEPAD Gamepad;
    }
}
