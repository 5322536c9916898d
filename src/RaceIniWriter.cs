using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WelteVia.Services
{
    public sealed record JoinRequest(
        string ServerIp,
        int ServerTcpPort,
        int ServerHttpPort,
        string CarModel,
        string Skin,
        string Track,
        string TrackLayout,
        string SteamId64,
        string DriverName,
        string? Password = null,
        string? ServerName = null,
        IReadOnlyList<string>? Features = null,
        string? LaunchId = null);

    public static class RaceIniWriter
    {
        /// <summary>
        /// Character-strip sanitiser for race.ini fields: control characters are removed, everything
        /// else passes through verbatim, so a display name or password can't start a new line or forge
        /// a new [SECTION].
        /// </summary>
        private static string San(string value)
        {
            // Null or empty input becomes an empty value, so an absent password is written as
            // "PASSWORD=".
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var sb = new StringBuilder(value.Length);
            foreach (var ch in value)
                if (!char.IsControl(ch)) sb.Append(ch);
            return sb.ToString();
        }

        public static string Write(JoinRequest req)
        {
            // CarModel goes both into [REMOTE] REQUESTED_CAR and into [RACE] MODEL.
            var sb = new StringBuilder();
            sb.AppendLine("[HEADER]");
            sb.AppendLine("VERSION=2");
            sb.AppendLine();
            sb.AppendLine("[REMOTE]");
            sb.AppendLine($"SERVER_IP={San(req.ServerIp)}");
            sb.AppendLine($"SERVER_PORT={req.ServerTcpPort}");
            sb.AppendLine($"SERVER_HTTP_PORT={req.ServerHttpPort}");
            sb.AppendLine($"REQUESTED_CAR={San(req.CarModel)}");
            sb.AppendLine($"GUID={San(req.SteamId64)}");
            sb.AppendLine($"NAME={San(req.DriverName)}");
            sb.AppendLine($"PASSWORD={San(req.Password)}");
            sb.AppendLine("ACTIVE=1");
            // Optional keys are left out entirely rather than written with an empty value.
            if (!string.IsNullOrEmpty(req.ServerName))
                sb.AppendLine($"SERVER_NAME={San(req.ServerName)}");
            sb.AppendLine("__CM_EXTENDED=1");
            if (req.Features is { Count: > 0 })
                sb.AppendLine($"__FEATURES={San(string.Join(",", req.Features))}");
            sb.AppendLine();
            sb.AppendLine("[RACE]");
            sb.AppendLine($"MODEL={San(req.CarModel)}");
            // [RACE] MODEL_CONFIG is always written blank.
            sb.AppendLine("MODEL_CONFIG=");
            sb.AppendLine($"SKIN={San(req.Skin)}");
            sb.AppendLine($"TRACK={San(req.Track)}");
            sb.AppendLine($"CONFIG_TRACK={San(req.TrackLayout)}");
            sb.AppendLine("AI_LEVEL=100");
            sb.AppendLine("CARS=1");
            sb.AppendLine("DRIFT_MODE=0");
            sb.AppendLine("FIXED_SETUP=0");
            sb.AppendLine("PENALTIES=1");
            sb.AppendLine("JUMP_START_PENALTY=0");
            sb.AppendLine();
            sb.AppendLine("[CAR_0]");
            sb.AppendLine($"SETUP=");
            sb.AppendLine($"SKIN={San(req.Skin)}");
            // The [CAR_0] MODEL is written as "-" rather than the car, which is already given in
            // [RACE] MODEL.
            sb.AppendLine("MODEL=-");
            sb.AppendLine("MODEL_CONFIG=");
            sb.AppendLine("BALLAST=0");
            sb.AppendLine("RESTRICTOR=0");
            sb.AppendLine($"DRIVER_NAME={San(req.DriverName)}");
            sb.AppendLine("NATIONALITY=");
            sb.AppendLine("NATION_CODE=");
            sb.AppendLine();
            sb.AppendLine("[SESSION_0]");
            sb.AppendLine("NAME=Nothing");
            sb.AppendLine("TYPE=1");
            sb.AppendLine("DURATION_MINUTES=0");
            // No [EVNOVIA] section when no launch was bound.
            if (!string.IsNullOrEmpty(req.LaunchId))
            {
                sb.AppendLine();
                sb.AppendLine("[EVNOVIA]");
                sb.AppendLine($"LAUNCH_ID={San(req.LaunchId)}");
                sb.AppendLine($"LAUNCHER_VERSION={AppTelemetry.AppVersion()}");
            }
            var raceIni = AcPaths.GetRaceIniPath();
            var content = sb.ToString();
            WriteAccess.WriteAllText(raceIni, content);

            // Guard against another program managing the AC folder, which would otherwise hand the
            // launch a file that isn't what was just written.
            const string guard =
                "race.ini in {0} doesn't hold what the launcher just saved, so the game would not join " +
                "the server. Pause any sync or backup app that manages this folder, then try again.";
            // The file is read back and compared in full, so any change by another process, even a
            // single character, stops the launch.
            if (File.ReadAllText(raceIni) != content)
            {
                throw new IOException(string.Format(guard, Path.GetDirectoryName(raceIni)));
            }
            return raceIni;
        }

        /// <summary>
        /// Blanks LAUNCH_ID in race.ini's [EVNOVIA] section if it is there. A failure is ignored.
        /// </summary>
        public static void ClearLaunchId()
        {
            try
            {
                // This only changes the key if it is already present, so a race.ini without an
                // [EVNOVIA] section is left as it is.
                IniPatcher.SetKeyIfPresentAtomic(AcPaths.GetRaceIniPath(), "EVNOVIA", "LAUNCH_ID", "");
            }
            catch
            {
                // Clearing the token is best effort.
            }
        }
    }
}
