/*
 * Keeps launcher preferences, the last-run version and an installation ID in a JSON file under the
 * local application data folder. Nothing is cached in memory: each getter reads the file again,
 * and each setter loads, changes one field and writes the whole model back. Read and write errors
 * are swallowed, so a damaged or missing file yields the default values.
 */
using System;
using System.IO;
using System.Text.Json;

namespace WelteVia.Services
{
    public static class LauncherSettings
    {
        public static string SettingsDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductIdentity.LocalDataDirectoryName);
        private static string SettingsPath => Path.Combine(SettingsDir, "settings.json");

        /// <summary>
        /// The nullable flags tell "never set" apart from false, and their getters treat never set
        /// as true.
        /// </summary>
        private sealed class Model
        {
            public bool InstallerCompleted { get; set; } = false;
            public bool ManageOwnSettings { get; set; } = false;
            public bool? NotificationsEnabled { get; set; }
            public bool? NotifyUpdates { get; set; }
            public bool? NotifyFriendRequests { get; set; }
            public bool? CloseToTray { get; set; }
            public string? InstallationId { get; set; }
            public string? LastRunVersion { get; set; }
        }

        private static Model Load()
        {
            // A missing file, invalid JSON or a JSON null all produce a fresh default model.
            try { if (File.Exists(SettingsPath)) return JsonSerializer.Deserialize<Model>(File.ReadAllText(SettingsPath)) ?? new Model(); }
            catch { }
            return new Model();
        }

        private static void Save(Model m)
        {
            // A failed write is dropped silently, so the change is lost without any error.
            try { Directory.CreateDirectory(SettingsDir); File.WriteAllText(SettingsPath, JsonSerializer.Serialize(m)); }
            catch { }
        }

        public static bool GetInstallerCompleted() => Load().InstallerCompleted;
        public static void SetInstallerCompleted(bool value) { var m = Load(); m.InstallerCompleted = value; Save(m); }
        public static bool GetManageOwnSettings() => Load().ManageOwnSettings;
        public static void SetManageOwnSettings(bool value) { var m = Load(); m.ManageOwnSettings = value; Save(m); }
        public static bool GetNotificationsEnabled() => Load().NotificationsEnabled ?? true;
        public static void SetNotificationsEnabled(bool value) { var m = Load(); m.NotificationsEnabled = value; Save(m); }
        public static bool GetNotifyUpdates() => Load().NotifyUpdates ?? true;
        public static void SetNotifyUpdates(bool value) { var m = Load(); m.NotifyUpdates = value; Save(m); }
        public static bool GetNotifyFriendRequests() => Load().NotifyFriendRequests ?? true;
        public static void SetNotifyFriendRequests(bool value) { var m = Load(); m.NotifyFriendRequests = value; Save(m); }

        /// <summary>
        /// Returns the previous version only when it differs and a previous value exists, and
        /// records the current one. On the first run it saves the version and returns null, and it
        /// also returns null when the version is unchanged.
        /// </summary>
        public static string? SwapLastRunVersion(string current)
        {
            var m = Load();
            var last = m.LastRunVersion;
            if (last == current) return null;
            m.LastRunVersion = current;
            Save(m);
            return last;
        }
        public static bool GetCloseToTray() => Load().CloseToTray ?? true;
        public static void SetCloseToTray(bool value) { var m = Load(); m.CloseToTray = value; Save(m); }

        /// <summary>
        /// A stored ID is reused only if it parses as a GUID; otherwise a new one is created and
        /// saved. If saving fails, each call returns a different ID.
        /// </summary>
        public static string GetOrCreateInstallationId()
        {
            var m = Load();
            if (Guid.TryParse(m.InstallationId, out _)) return m.InstallationId!;
            var id = Guid.NewGuid().ToString();
            m.InstallationId = id;
            Save(m);
            return id;
        }
    }
}
