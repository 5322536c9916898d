/*
 * Writes the per-user URL handler keys for ProductIdentity.UrlScheme on each call, pointing the
 * icon and the open command at the running executable's current path. Failures are only traced,
 * never thrown.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace WelteVia.Services
{
    /// <summary>
    /// Registers the launcher's URL scheme under HKCU so that links open the current executable.
    /// </summary>
    public static class ProtocolRegistration
    {
        public static void EnsureRegistered()
        {
            try
            {
                var exe = Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrEmpty(exe)) return;

                using var handler = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ProductIdentity.UrlScheme}");
                handler.SetValue(null, $"URL:{ProductIdentity.DisplayName} Protocol");
                // The empty "URL Protocol" value is what makes the shell treat this key as a URL
                // handler.
                handler.SetValue("URL Protocol", "");

                // ",0" selects the first icon resource in the executable.
                using (var icon = handler.CreateSubKey("DefaultIcon"))
                    icon.SetValue(null, $"\"{exe}\",0");

                using var command = handler.CreateSubKey(@"shell\open\command");
                // Quoting %1 passes the whole link to the executable as a single argument, even
                // when it contains spaces.
                command.SetValue(null, $"\"{exe}\" \"%1\"");
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[protocol] register failed: {ex.Message}");
            }
        }
    }
}
