using System.Diagnostics;
using System.Runtime.InteropServices;

namespace WelteVia.Services;

/// <summary>
/// Opt-in Steamworks start-up (App runs it only with EVNOVIA_STEAM_INIT=1). The API is the Steam
/// client's steam_api64.dll, bound by DllImport; a missing DLL or a refused init is recorded in
/// <see cref="InitError"/> and never thrown.
/// </summary>
public static class SteamBootstrap
{
    [DllImport("steam_api64", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SteamAPI_Init();

    [DllImport("steam_api64", CallingConvention = CallingConvention.Cdecl)]
    private static extern void SteamAPI_Shutdown();

    public static bool Initialized { get; private set; }
    public static string? InitError { get; private set; }

    public static void Initialize()
    {
        if (Initialized) return;
        try
        {
            if (!OperatingSystem.IsWindows())
            {
                InitError = "Steamworks is only available on Windows";
                return;
            }
            Initialized = SteamAPI_Init();
            // False means the Steam client is not running or refused this app.
            InitError = Initialized ? null : "SteamAPI_Init failed (is Steam running?)";
        }
        catch (Exception ex)
        {
            // DllNotFoundException / EntryPointNotFoundException when steam_api64.dll is absent or
            // too new for these entry points.
            InitError = $"{ex.GetType().Name}: {ex.Message}";
        }
        Trace.WriteLine($"[steam] init {(Initialized ? "ok" : "failed: " + InitError)}");
    }

    public static void Shutdown()
    {
        if (!Initialized) return;
        Initialized = false;
        try { SteamAPI_Shutdown(); }
        catch (Exception ex) { Trace.WriteLine("[steam] shutdown failed: " + ex.Message); }
    }
}
