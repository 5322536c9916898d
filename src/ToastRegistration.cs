using System;
using Microsoft.Win32;

namespace WelteVia.Services;

/// <summary>
/// Registers the launcher's AppUserModelID under HKCU, so Windows shows its toasts with the
/// product name instead of dropping them.
/// </summary>
public static class ToastRegistration
{
    public static void Apply(string aumid)
    {
        if (!OperatingSystem.IsWindows()) return;
        using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\AppUserModelId\{aumid}");
        key.SetValue("DisplayName", ProductIdentity.DisplayName);
    }
}
