/*
 * Finds the game's user config folder and install directory, and checks whether its process is
 * running. FindAcInstallPath first tries the registry install flag with the default Steam library,
 * then scans the library list file. The documents helpers build paths without checking that they
 * exist.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace WelteVia.Services
{
    public static class AcPaths
    {
        public const int AcAppId = 244210;

        public static string GetDocumentsAcFolder() => Path.Combine(GetDocumentsFolder(), "Assetto Corsa");

        /// <summary>
        /// DoNotVerify returns the Documents path even if the folder does not exist yet; an empty
        /// or relative result falls back to the profile's Documents subfolder.
        /// </summary>
        private static string GetDocumentsFolder()
        {
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify);
            if (!string.IsNullOrWhiteSpace(docs) && Path.IsPathFullyQualified(docs))
                return docs;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents");
        }

        public static string GetRaceIniPath() => Path.Combine(GetDocumentsAcFolder(), "cfg", "race.ini");

        public static string? FindAcInstallPath()
        {
            using (var key = Registry.CurrentUser.OpenSubKey("Software\\Valve\\Steam\\Apps\\244210"))
            {
                // A missing key, a missing value or a value that is not a DWORD all count as not
                // installed, so the search falls through to the library scan.
                if ((key?.GetValue("Installed") as int?).GetValueOrDefault() == 1)
                {
                    var steam = SteamHelper.GetSteamInstallPath();
                    if (!string.IsNullOrEmpty(steam))
                    {
                        var candidate = Path.Combine(steam, "steamapps", "common", "assettocorsa");
                        if (File.Exists(Path.Combine(candidate, "acs.exe")))
                            return candidate;
                    }
                }
            }

            var steamPath = SteamHelper.GetSteamInstallPath();
            if (!string.IsNullOrEmpty(steamPath))
            {
                var vdf = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
                if (File.Exists(vdf))
                {
                    foreach (var raw in File.ReadAllLines(vdf))
                    {
                        var line = raw.Trim();
                        if (!line.StartsWith("\"path\"", StringComparison.Ordinal)) continue;
                        // For a line of "path", then tabs, then "D:\\Lib", splitting on quotes
                        // keeps "path", the tabs and D:\\Lib. The last piece, with its doubled
                        // backslashes halved, gives D:\Lib.
                        var parts = line.Split('"', StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length < 2) continue;
                        var candidate = Path.Combine(parts[^1].Replace("\\\\", "\\"), "steamapps", "common", "assettocorsa");
                        if (File.Exists(Path.Combine(candidate, "acs.exe")))
                            return candidate;
                    }
                }
            }

            return null;
        }

        public static bool IsAcRunning()
        {
            try
            {
                // Process names omit the .exe extension; any failure to list processes is reported
                // as not running.
                return Process.GetProcessesByName("acs").Length != 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
