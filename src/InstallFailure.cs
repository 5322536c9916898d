/*
 * Turns exceptions from install and download work into an InstallFailure record holding a short
 * code, a readable message, a diagnostic detail string, and drive and space figures. From walks
 * the InnerException chain and tests for the exception kinds in a fixed priority order, so the
 * first match decides the code. SystemText, ShortPath and EnglishSystemMessage build messages in
 * English from Windows error text, and DriveOf, FreeOn and SameDrive work on path roots. ToBridge
 * flattens a record into an anonymous object with lowercase member names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace WelteVia.Services
{
    public sealed record InstallFailure(
        string Code,
        string Message,
        string? Detail = null,
        string? Drive = null,
        long? FreeBytes = null,
        long? NeededBytes = null,
        int? HttpStatus = null,
        string? Hint = null)
    {
        /// <summary>
        /// These are the usual values of Code, but a coded exception's own code is passed through
        /// unchanged, so Code can hold other strings.
        /// </summary>
        public const string DiskFull      = "disk_full";
        public const string FileLocked    = "file_locked";
        public const string AccessDenied  = "access_denied";
        public const string GameRunning   = "game_running";
        public const string Network       = "network";
        public const string Verify        = "verify";
        public const string Cancelled     = "cancelled";
        public const string NotFound      = "not_found";
        public const string AcMissing     = "ac_missing";
        public const string Unknown       = "unknown";

        /// <summary>
        /// Win32 error numbers, compared against the low 16 bits that Win32Code takes from a
        /// 0x8007xxxx HRESULT.
        /// </summary>
        private const int ErrorAccessDenied      = 5;
        private const int ErrorSharingViolation  = 32;
        private const int ErrorLockViolation     = 33;
        private const int ErrorHandleDiskFull    = 39;
        private const int ErrorDiskFull          = 112;
        private const int ErrorUserMappedFile    = 1224;

        /// <summary>
        /// Every member is emitted, including nulls.
        /// </summary>
        public object ToBridge() => new { code = Code, message = Message, detail = Detail, drive = Drive, freeBytes = FreeBytes, neededBytes = NeededBytes, httpStatus = HttpStatus, hint = Hint };

        public static InstallFailure Of(string code, string message)
            => new(code, message);

        public static InstallFailure AcNotFound()
            => new(AcMissing, "Assetto Corsa installation not found.");

        public static InstallFailure AcRunning(string message)
            => new(GameRunning, message);

        public static InstallFailure From(Exception e, string? path = null)
        {
            // The order of these checks sets priority: a space exception anywhere in the chain
            // wins even when it is wrapped in a cancellation.
            if (Find<EntryListSpaceException>(e) is { } space)
                return NotEnoughSpace(space.Path, space.NeededBytes, space.FreeBytes, e.Message);
            // HttpClient's own timeout is a cancellation wrapping a TimeoutException: a stall, not
            // the user.
            if (Find<OperationCanceledException>(e) != null && Find<TimeoutException>(e) == null)
                return new InstallFailure(Cancelled, "Cancelled.", e.Message);
            // The coded exception supplies the code and message, while the detail still describes
            // the whole chain starting from the outer exception.
            if (Find<EntryListCodedException>(e) is { } coded)
                return new InstallFailure(coded.Code, coded.Message, Describe(e), HttpStatus: coded.HttpStatus);

            // For example, a sharing violation with HResult 0x80070020 gives 32, which maps to
            // FileLocked.
            var code = Win32Code(e);
            switch (code)
            {
                case ErrorHandleDiskFull:
                case ErrorDiskFull:
                    // The needed size is unknown here, so NotEnoughSpace uses its short message
                    // and queries the free space live, getting null when path is null or cannot be
                    // resolved.
                    return NotEnoughSpace(path, null, FreeOn(path), Describe(e));
                case ErrorSharingViolation:
                case ErrorLockViolation:
                case ErrorUserMappedFile:
                    return new InstallFailure(FileLocked, "A game file is in use by another program.", Describe(e), DriveOf(path), Hint: WriteAccess.DescribeLock(e, path));
                case ErrorAccessDenied:
                    return Denied(e, path);
            }
            // UnauthorizedAccessException does not derive from IOException, so Win32Code never
            // returns its code and it is caught here instead.
            if (Find<UnauthorizedAccessException>(e) != null) return Denied(e, path);

            if (Find<HttpRequestException>(e) is { } http)
            {
                // A status code means the server replied with an error, and no status means the
                // request never got a reply.
                var what = http.StatusCode is { } s ? $"The download server answered {(int)s}." : "Couldn't reach the download server.";
                return new InstallFailure(Network, what, Describe(e), HttpStatus: http.StatusCode is { } code2 ? (int)code2 : null);
            }
            // An HttpClient timeout skips the Cancelled branch above because a TimeoutException is
            // present, so it lands here unless an HttpRequestException matched first.
            if (Find<TimeoutException>(e) != null || Find<System.Net.Sockets.SocketException>(e) != null)
                return new InstallFailure(Network, "The download stalled or the connection dropped.", Describe(e));
            // NotAvailable maps to NotFound, and any other API failure counts as Network.
            if (Find<EntryListApiException>(e) is { } api)
                return new InstallFailure(api.NotAvailable ? NotFound : Network, api.Message, Describe(e), HttpStatus: api.StatusCode);

            return new InstallFailure(Unknown, SystemText(e), Describe(e), DriveOf(path));
        }

        private static InstallFailure Denied(Exception e, string? path)
            => new(AccessDenied, "Windows denied access to the game folder.", Describe(e), DriveOf(path), Hint: WriteAccess.DiagnoseException(e, "entrylist", path)?.Message);

        /// <summary>
        /// For example, "Access to the path 'C:\Games\x.ini' is denied." with HResult 0x80070005
        /// becomes the English system text, trimmed of its final period, then ": C:\Games\x.ini
        /// (0x80070005)". Off Windows, the runtime message is kept and only its quoted path is
        /// shortened.
        /// </summary>
        public static string SystemText(Exception e)
        {
            var t = Innermost(e);
            var rendered = EnglishSystemMessage(t.HResult);
            var runtime  = rendered ?? t.Message;
            if (rendered is not null)
            {
                var quoted = QuotedPath.Match(t.Message);
                if (quoted.Success) runtime = runtime.TrimEnd('.', ' ') + ": " + ShortPath(quoted.Groups[1].Value);
            }
            else if (QuotedPath.Match(t.Message) is { Success: true } q)
                runtime = runtime.Replace(q.Groups[1].Value, ShortPath(q.Groups[1].Value));
            return $"{runtime.Trim()} (0x{t.HResult:X8})";
        }

        /// <summary>
        /// Only coded and aggregate wrappers are unwrapped, so the walk stops at the first other
        /// type even if that type has an inner exception.
        /// </summary>
        private static Exception Innermost(Exception e)
        {
            var current = e;
            while (current.InnerException is { } next &&
                   (current is EntryListCodedException || current is AggregateException))
                current = next;
            return current;
        }

        /// <summary>
        /// Splits on backslashes only. If a staging or temp segment is found and is not the last
        /// segment, everything after it is kept, so "C:\a\.stage-1\cars\x.ini" becomes
        /// "...\cars\x.ini". Otherwise, paths of up to 70 characters or up to 4 segments are
        /// returned whole, and longer ones keep the first segment and the last three.
        /// </summary>
        public static string ShortPath(string path)
        {
            var parts = path.Split('\\');
            int i = Array.FindIndex(parts, p =>
                p.StartsWith(".evnovia-entrylist-", StringComparison.OrdinalIgnoreCase) ||
                p.StartsWith(".stage-", StringComparison.OrdinalIgnoreCase) ||
                p.StartsWith(".dl-", StringComparison.OrdinalIgnoreCase));
            if (i >= 0 && i < parts.Length - 1) return "...\\" + string.Join('\\', parts[(i + 1)..]);
            if (path.Length <= 70 || parts.Length <= 4) return path;
            return parts[0] + "\\...\\" + string.Join('\\', parts[^3..]);
        }

        /// <summary>
        /// US English first, then language-neutral English.
        /// </summary>
        static readonly uint[] EnglishLangIds = { 0x0409, 0x0009 };

        public static string? EnglishSystemMessage(int hresult)
        {
            if (!OperatingSystem.IsWindows()) return null;
            // A 0x8007xxxx HRESULT wraps a Win32 code in its low 16 bits, and FormatMessage needs
            // the bare code, so 0x80070070 becomes 112; any other HRESULT is passed whole.
            uint id = (hresult & 0xFFFF0000L) == 0x80070000L ? (uint)(hresult & 0xFFFF) : (uint)hresult;
            foreach (var lang in EnglishLangIds)
            {
                var buf = new StringBuilder(1024);
                // A return of 0 means no text was found for this language, so the loop tries the
                // next one.
                int chars = FormatMessage(FormatFromSystem | FormatIgnoreInserts, IntPtr.Zero, id, lang, buf, buf.Capacity, IntPtr.Zero);
                if (chars > 0) return buf.ToString(0, chars).Trim();
            }
            return null;
        }

        /// <summary>
        /// Matches a single-quoted drive-letter or UNC path; group 1 holds the path without the
        /// quotes.
        /// </summary>
        private static readonly Regex QuotedPath = new(@"'([A-Za-z]:\\[^']*|\\\\[^']*)'");

        [DllImport("kernel32.dll", EntryPoint = "FormatMessageW", CharSet = CharSet.Unicode)]
        private static extern int FormatMessage(uint flags, nint source, uint messageId, uint languageId, StringBuilder buffer, int size, nint arguments);
        private const uint FormatFromSystem    = 0x00001000;
        private const uint FormatIgnoreInserts = 0x00000200;

        /// <summary>
        /// With needed = 5368709120 and free = 1073741824, the message reads "need 5 GB, 1 GB
        /// free". A null free shows as 0 B, and detail falls back to the message.
        /// </summary>
        public static InstallFailure NotEnoughSpace(string? path, long? needed, long? free, string? detail = null)
        {
            var drive = DriveOf(path);
            var message = needed is { } n
                ? $"Not enough disk space on {drive ?? "the drive"}: need {Human(n)}, {Human(free ?? 0)} free."
                : $"Not enough disk space on {drive ?? "the drive"}.";
            return new(DiskFull, message, detail ?? message, drive, free, needed);
        }

        /// <summary>
        /// Uses the same Win32 codes as From's switch, plus access and space exceptions, so callers
        /// can tell local disk or permission trouble apart from network trouble.
        /// </summary>
        public static bool IsLocalIoFailure(Exception e)
        {
            var code = Win32Code(e);
            return code is ErrorAccessDenied or ErrorSharingViolation or ErrorLockViolation
                or ErrorHandleDiskFull or ErrorDiskFull or ErrorUserMappedFile
                || Find<UnauthorizedAccessException>(e) != null
                || Find<EntryListSpaceException>(e) != null;
        }

        /// <summary>
        /// Returns null for a null, empty or unresolvable path, and also when DriveInfo throws.
        /// </summary>
        public static long? FreeOn(string? path)
        {
            try { var r = RootOf(path); return r is null ? null : new System.IO.DriveInfo(r).AvailableFreeSpace; }
            catch { return null; }
        }

        /// <summary>
        /// "c:\games\ac" gives "C:", while a root without a drive letter, such as a UNC share root,
        /// is returned as is.
        /// </summary>
        public static string? DriveOf(string? path)
        {
            var r = RootOf(path);
            return r is { Length: >= 2 } && r[1] == ':' ? r[..2].ToUpperInvariant() : r;
        }

        public static bool SameDrive(string? a, string? b)
            => string.Equals(RootOf(a), RootOf(b), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// GetFullPath resolves relative paths against the current directory, and any exception
        /// from it yields null.
        /// </summary>
        static string? RootOf(string? path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            try { var r = Path.GetPathRoot(Path.GetFullPath(path)); return string.IsNullOrEmpty(r) ? null : r; }
            catch { return null; }
        }

        /// <summary>
        /// Takes the first IOException in the chain whose HRESULT has the 0x8007 prefix.
        /// </summary>
        private static int? Win32Code(Exception e)
        {
            for (Exception? c = e; c != null; c = c.InnerException)
                if (c is System.IO.IOException && (c.HResult & 0xFFFF0000L) == 0x80070000L)
                    return c.HResult & 0xFFFF;
            return null;
        }

        private static T? Find<T>(Exception e) where T : Exception
        {
            for (Exception? c = e; c != null; c = c.InnerException)
                if (c is T t) return t;
            return null;
        }

        /// <summary>
        /// Lists the chain from outermost to innermost joined by " &lt;- ", for example
        /// `IOException 0x80070020 path=C:\x "..."`. A message is quoted only when every character
        /// is printable ASCII.
        /// </summary>
        private static string Describe(Exception e)
        {
            var parts = new List<string>();
            for (Exception? c = e; c != null; c = c.InnerException)
            {
                var part = $"{c.GetType().Name} 0x{c.HResult:X8}";
                if (c is HttpRequestException { StatusCode: { } code }) part += $" HTTP {(int)code}";
                if (QuotedPath.Match(c.Message) is { Success: true } q) part += " path=" + q.Groups[1].Value;
                if (c.Message.All(ch => ch is >= ' ' and <= '~')) part += " \"" + c.Message + "\"";
                parts.Add(part);
            }
            return string.Join(" <- ", parts);
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or reaches TB, printing at most one
        /// decimal: 1536 gives "1.5 KB" and 1048576 gives "1 MB".
        /// </summary>
        public static string Human(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes;
            int i = 0;
            for (; v >= 1024 && i < units.Length - 1; v /= 1024, i++) { }
            return $"{v:0.#} {units[i]}";
        }
    }
}
