using System;
using System.Diagnostics;
using System.IO;

namespace WelteVia.Services
{
    /// <summary>
    /// The entry-list install path's log: every line goes to the trace and to entrylist.log.
    /// </summary>
    public static class EntryListLog
    {
        /// <summary>Replaces the log path when set.</summary>
        internal static string? PathOverride { get; set; }

        /// <summary>
        /// Defaults to entrylist.log under the per-user local app data folder, in the directory
        /// named by ProductIdentity.WebViewDataDirectoryName.
        /// </summary>
        public static string FilePath => PathOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ProductIdentity.WebViewDataDirectoryName, "entrylist.log");

        private static readonly object Gate = new();

        public static void Write(string msg)
        {
            Trace.WriteLine("[entrylist] " + msg);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // The lock keeps concurrent writers from interleaving appends; the trace line
                // above is written outside it and before any file failure.
                lock (Gate) File.AppendAllText(FilePath, $"{DateTime.Now:HH:mm:ss.fff} {msg}{Environment.NewLine}");
            }
            catch { /* the trace must never break the install path */ }
        }
    }
}
