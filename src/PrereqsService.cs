/*
 * Runs pre-flight detection of the game's prerequisites and stores each outcome as an ItemStatus
 * on a Result, whose AllSatisfied is true only when all eight items are found. Check runs the
 * detections in dependency order. The Steam root read from the current-user registry seeds the
 * library scan for the game, and the game folder that scan returns seeds the Csp check. When an
 * earlier step fails, the later one is not probed and gets a fixed Detail instead. The other
 * detectors read the file system and local-machine registry on their own, and most of them turn
 * errors into a not-found status or false rather than throwing.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace WelteVia.Services
{
    /// <summary>Pre-flight checks for AC + CM + CSP dependencies.</summary>
    public static class PrereqsService
    {
        /// <summary>
        /// Bit masks tested against a manifest's StateFlags value; DetectAssettoCorsa needs
        /// StateFullyInstalled set and the other three clear.
        /// </summary>
        private const int StateUpdateRequired = 2;
        private const int StateFullyInstalled = 4;
        private const int StateFilesMissing = 32;
        private const int StateFilesCorrupt = 128;

        /// <summary>
        /// On success Path is set, except for DirectX and the VC items, which set only Found. On
        /// failure Detail carries the message shown to the user, and Path may still hold the game
        /// folder.
        /// </summary>
        public sealed class ItemStatus
        {
            public bool Found { get; init; }
            public string? Path { get; init; }
            public string? Detail { get; init; }
        }

        public sealed class Result
        {
            public ItemStatus Steam { get; init; } = new ItemStatus();
            public ItemStatus AssettoCorsa { get; init; } = new ItemStatus();
            public ItemStatus ContentManager { get; init; } = new ItemStatus();
            public ItemStatus Csp { get; init; } = new ItemStatus();
            public ItemStatus DirectX { get; init; } = new ItemStatus();
            public ItemStatus Vc2010 { get; init; } = new ItemStatus();
            public ItemStatus Vc2012 { get; init; } = new ItemStatus();
            public ItemStatus Vc2013 { get; init; } = new ItemStatus();
            /// <summary>
            /// A Result left with its defaults has every item not found, so this is false for it.
            /// </summary>
            public bool AllSatisfied =>
                Steam.Found && AssettoCorsa.Found && ContentManager.Found && Csp.Found
                && DirectX.Found && Vc2010.Found && Vc2012.Found && Vc2013.Found;
        }

        public static Result Check()
        {
            var steam = DetectSteam();
            // steam.Path is non-null here, because DetectSteam sets Path on every result with
            // Found true; the same holds for ac.Path below.
            var ac = steam.Found
                ? DetectAssettoCorsa(steam.Path!)
                : new ItemStatus { Found = false, Detail = "Steam required" };
            var cm = DetectContentManager();
            var csp = ac.Found
                ? DetectCsp(ac.Path!)
                : new ItemStatus { Found = false, Detail = "Assetto Corsa required" };

            // Each VC year counts as present if its registry flag is 1 or, failing that, its msvcr
            // DLL is in the x86 system folder; for example, 2012 passes with msvcr110.dll alone
            // and no registry entry.
            return new Result
            {
                Steam = steam,
                AssettoCorsa = ac,
                ContentManager = cm,
                Csp = csp,
                DirectX = DetectDirectX(),
                Vc2010 = new ItemStatus { Found = IsVc2010x86Installed() || Vc32DllPresent("msvcr100.dll") },
                Vc2012 = new ItemStatus { Found = IsVcInstalled("11.0") || Vc32DllPresent("msvcr110.dll") },
                Vc2013 = new ItemStatus { Found = IsVcInstalled("12.0") || Vc32DllPresent("msvcr120.dll") },
            };
        }

        private static ItemStatus DetectSteam()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Valve\Steam");
                var raw = key?.GetValue("SteamPath") as string;
                if (string.IsNullOrWhiteSpace(raw))
                    return new ItemStatus { Found = false, Detail = "Steam registry key missing" };

                // The registry value may use forward slashes, so "C:/Games/Steam" becomes
                // "C:\Games\Steam" before any file checks.
                var path = raw.Replace('/', '\\').Trim();
                // A registry value that points at a folder lacking steam.exe or steamapps fails
                // here, even though the key exists.
                if (!File.Exists(Path.Combine(path, "steam.exe")))
                    return new ItemStatus { Found = false, Detail = "steam.exe missing" };
                if (!Directory.Exists(Path.Combine(path, "steamapps")))
                    return new ItemStatus { Found = false, Detail = "steamapps folder missing" };
                return new ItemStatus { Found = true, Path = path };
            }
            catch (Exception ex)
            {
                // Registry and path errors become a not-found status carrying the exception
                // message, so Check gets a status instead of an exception.
                return new ItemStatus { Found = false, Detail = ex.Message };
            }
        }

        /// <summary>
        /// Locate a *fully installed* Assetto Corsa in any Steam library. A half-installed or mid-download game
        /// must not pass pre-flight, so we check Steam's own manifest (StateFlags) instead of just acs.exe existing.
        /// </summary>
        private static ItemStatus DetectAssettoCorsa(string steamRoot)
        {
            // The Steam root is always searched first, then the libraries listed in
            // libraryfolders.vdf. If the vdf also lists the root, that folder is checked twice
            // with the same outcome.
            var libraries = new List<string> { steamRoot };
            var vdf = Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdf))
            {
                try
                {
                    // Captures each quoted value after a "path" key. The file doubles its
                    // backslashes, so D:\\Library becomes D:\Library on the next line, and folders
                    // that no longer exist are skipped.
                    foreach (Match m in Regex.Matches(File.ReadAllText(vdf), @"""path""\s+""([^""]+)""", RegexOptions.IgnoreCase))
                    {
                        var lib = m.Groups[1].Value.Replace(@"\\", @"\");
                        if (Directory.Exists(lib)) libraries.Add(lib);
                    }
                }
                catch { /* ignore parse errors */ }
            }

            // Only the first failing library's problem is kept, but the loop still goes on so that
            // a later library can succeed.
            ItemStatus? firstProblem = null;
            foreach (var lib in libraries)
            {
                var manifest = Path.Combine(lib, "steamapps", "appmanifest_244210.acf");
                // A library without the manifest is skipped even if game files sit in its common
                // folder.
                if (!File.Exists(manifest)) continue;

                var acPath = Path.Combine(lib, "steamapps", "common", "assettocorsa");
                // File presence is checked apart from the manifest, so a fully installed state
                // over empty or partial folders still fails.
                bool filesPresent = Directory.Exists(acPath)
                    && File.Exists(Path.Combine(acPath, "acs.exe"))
                    && Directory.Exists(Path.Combine(acPath, "system"))
                    && Directory.Exists(Path.Combine(acPath, "content"));
                int flags = ReadManifestStateFlags(manifest);

                // Any of these bits fails the check even when bit 4 (fully installed) is also set.
                const int updateFlags = StateUpdateRequired | StateFilesMissing | StateFilesCorrupt;
                // For example, flags 4 with the files present passes, flags 36 (4 plus
                // StateFilesMissing) fails, and 0 from an unreadable manifest fails.
                if (filesPresent && (flags & StateFullyInstalled) != 0 && (flags & updateFlags) == 0)
                    return new ItemStatus { Found = true, Path = acPath };

                firstProblem ??= ClassifyAcProblem(acPath, filesPresent, flags);
            }

            // Reached with null only when no library has the manifest at all.
            return firstProblem ?? new ItemStatus
            {
                Found = false,
                Detail = "Assetto Corsa is not installed through Steam. Install it in Steam, then reopen the launcher.",
            };
        }

        /// <summary>
        /// The order of the checks decides which message wins. With the files present, flags 34
        /// (update plus missing) reports the update, while flags 0 means the fully-installed bit is
        /// clear and reports an install still finishing. Without the files, the flags are ignored
        /// and the result carries no Path.
        /// </summary>
        private static ItemStatus ClassifyAcProblem(string acPath, bool filesPresent, int flags)
        {
            if (filesPresent && (flags & StateUpdateRequired) != 0)
                return new ItemStatus { Found = false, Path = acPath, Detail = "Assetto Corsa has an update waiting in Steam. Open Steam, let the update finish, then reopen the launcher." };
            if (filesPresent && (flags & (StateFilesMissing | StateFilesCorrupt)) != 0)
                return new ItemStatus { Found = false, Path = acPath, Detail = "Assetto Corsa has missing or damaged files. In Steam, right-click Assetto Corsa, open Properties, then Installed Files, and choose Verify integrity of game files." };
            if (filesPresent)
                return new ItemStatus { Found = false, Path = acPath, Detail = "Assetto Corsa is still finishing its Steam install. Let it complete, then reopen the launcher." };
            return new ItemStatus { Found = false, Detail = "Assetto Corsa is not fully installed in Steam. Finish installing it in Steam, then reopen the launcher." };
        }

        /// <summary>
        /// Uses the first case-insensitive StateFlags match. An unreadable file, a missing key or a
        /// number too large for int gives 0, and 0 has StateFullyInstalled clear, so the game check
        /// fails.
        /// </summary>
        private static int ReadManifestStateFlags(string manifestPath)
        {
            try
            {
                var m = Regex.Match(File.ReadAllText(manifestPath), @"""StateFlags""\s+""(\d+)""", RegexOptions.IgnoreCase);
                return m.Success && int.TryParse(m.Groups[1].Value, out var flags) ? flags : 0;
            }
            catch { return 0; }
        }

        /// <summary>CM stores its settings under Local AppData\AcTools Content Manager by default.</summary>
        private static ItemStatus DetectContentManager()
        {
            // Searched in this order, and the first existing folder with either file wins. Path is
            // the exe in one case but the folder in the other, so it is not always a file.
            var candidates = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AcTools Content Manager"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Content Manager"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Content Manager"),
            };
            foreach (var dir in candidates)
            {
                if (!Directory.Exists(dir)) continue;
                var exe = Path.Combine(dir, "Content Manager.exe");
                if (File.Exists(exe)) return new ItemStatus { Found = true, Path = exe };
                if (File.Exists(Path.Combine(dir, "Values.data"))) return new ItemStatus { Found = true, Path = dir };
            }
            return new ItemStatus { Found = false, Detail = "Content Manager not installed" };
        }

        /// <summary>CSP needs both its loader in the AC root and the `extension/` folder; a present extension
        /// folder alone isn't enough, so we demand both.</summary>
        private static ItemStatus DetectCsp(string acPath)
        {
            var extDir = Path.Combine(acPath, "extension");
            // Both the extension folder and the loader check must pass.
            if (Directory.Exists(extDir) && CspHealth.IsLoaderPresent(acPath))
                return new ItemStatus { Found = true, Path = extDir };
            // When the folder exists, the failure can only come from the loader check, so Detail
            // names dwrite.dll; otherwise it names the folder, even if the loader is missing too.
            return new ItemStatus
            {
                Found = false,
                Detail = Directory.Exists(extDir)
                    ? "dwrite.dll (the CSP loader) missing in AC root"
                    : "extension folder missing in AC root",
            };
        }

        /// <summary>DirectX end-user runtime leaves a few known d3dx DLLs in System32 or SysWOW64.</summary>
        private static ItemStatus DetectDirectX()
        {
            try
            {
                // Any one of the three DLLs in either folder is enough, and success sets no Path.
                var names = new[] { "d3dx9_43.dll", "d3dx10_43.dll", "d3dx11_43.dll" };
                var sys32 = Environment.GetFolderPath(Environment.SpecialFolder.System);
                var sysWow = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
                foreach (var dir in new[] { sys32, sysWow })
                    foreach (var n in names)
                        if (File.Exists(Path.Combine(dir, n)))
                            return new ItemStatus { Found = true };
                return new ItemStatus { Found = false, Detail = "d3dx*_43.dll not present" };
            }
            catch (Exception ex)
            {
                return new ItemStatus { Found = false, Detail = ex.Message };
            }
        }

        /// <summary>
        /// Tries the native view and then the WOW6432Node view. It passes if any subkey under the
        /// servicing key has an Install DWORD of 1; the subkey names are not checked. An error in
        /// one root is swallowed and the next root is still tried.
        /// </summary>
        private static bool IsVc2010x86Installed()
        {
            foreach (var root in new[]
            {
                @"SOFTWARE\Microsoft\DevDiv\VC\Servicing\10.0",
                @"SOFTWARE\WOW6432Node\Microsoft\DevDiv\VC\Servicing\10.0",
            })
            {
                try
                {
                    using var k = Registry.LocalMachine.OpenSubKey(root);
                    if (k == null) continue;
                    foreach (var sub in k.GetSubKeyNames())
                        if (HasDwordEq1($@"{root}\{sub}", "Install"))
                            return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// vsVer picks the version folder; for example, "11.0" reads
        /// SOFTWARE\Microsoft\VisualStudio\11.0\VC\Runtimes\x86. Only the x86 runtime is checked,
        /// in both registry views.
        /// </summary>
        private static bool IsVcInstalled(string vsVer)
        {
            return HasDwordEq1($@"SOFTWARE\Microsoft\VisualStudio\{vsVer}\VC\Runtimes\x86", "Installed")
                || HasDwordEq1($@"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\{vsVer}\VC\Runtimes\x86", "Installed");
        }

        /// <summary>
        /// Only a DWORD read back as int 1 counts. A missing key or value, a string value, any
        /// other number or an access error all give false.
        /// </summary>
        private static bool HasDwordEq1(string subkey, string value)
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(subkey);
                return k?.GetValue(value) is int i && i == 1;
            }
            catch { return false; }
        }

        private static bool Vc32DllPresent(string dll)
        {
            // Looks only in the SystemX86 folder, and any error gives false.
            try { return File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), dll)); }
            catch { return false; }
        }
    }
}
