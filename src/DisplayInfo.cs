/*
 * Reads the current display mode's width, height and refresh rate through the Win32
 * EnumDisplaySettingsW call, which fills a sequential DevMode struct. GetCurrent returns null off
 * Windows, when the call fails, when it reports a zero width or height, or when anything throws,
 * in which case the error is also traced.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace WelteVia.Services;

/// <summary>The primary display's current mode, so a graphics tier keeps the user's own resolution.</summary>
public static class DisplayInfo
{
    public sealed record Mode(int Width, int Height, int Refresh);

    private const int EnumCurrentSettings = -1;

    /// <summary>Null where the display mode cannot be read.</summary>
    public static Mode? GetCurrent()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // dmSize must hold the struct's marshalled size before the call, because the API reads
            // it to know which layout it is filling.
            var dm = new DevMode { dmSize = (ushort)Marshal.SizeOf<DevMode>() };
            // A null device name targets the current display device, and even a successful call
            // that reports a zero width or height counts as unreadable.
            if (!EnumDisplaySettings(null, EnumCurrentSettings, ref dm) || dm.dmPelsWidth == 0 || dm.dmPelsHeight == 0)
                return null;
            return new Mode((int)dm.dmPelsWidth, (int)dm.dmPelsHeight, (int)dm.dmDisplayFrequency);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[display] mode unreadable: {ex.Message}");
            return null;
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "EnumDisplaySettingsW")]
    private static extern bool EnumDisplaySettings(string? deviceName, int modeNum, ref DevMode devMode);

    /// <summary>
    /// Field order and types follow the native layout field for field, so moving or retyping one
    /// shifts every later offset and garbles dmPelsWidth and the fields after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public ushort dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public uint dmFields;
        public int dmPositionX, dmPositionY;
        public uint dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public ushort dmLogPixels;
        public uint dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public uint dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }
}
