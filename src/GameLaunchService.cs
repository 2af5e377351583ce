/*
 * Builds command lines for the game executable and starts it, either in a windowed base mode or
 * joined to a chosen ServerInfo. BuildServerArguments picks the mod folder, window mode and join
 * target, and checks the host, port and password before they are put into the argument string. One
 * fixed server is matched by address and port and gets its own join host and port. Launching
 * resolves the executable inside the game folder first. The process is then started on a worker
 * thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace EvnoRex
{
    public class GameLaunchService
    {
        /// <summary>
        /// The pair of constants matched against ServerInfo to detect the partner server; the next
        /// two are the host and port actually joined.
        /// </summary>
        private const string PartnerServerIp = "203.0.113.10";
        private const int PartnerServerPort = 16569;
        private const string PartnerJoinHost = "bf2.partner.example";
        private const int PartnerJoinPort = 16567;

        /// <summary>
        /// Base safe mode uses the default mod folder and fullscreen 0, with no server to join.
        /// </summary>
        public Task LaunchBaseSafeModeAsync(string gamePath)
        {
            return LaunchAsync(gamePath, "+modPath mods/bf2 +menu 1 +fullscreen 0 +restart 1");
        }

        /// <summary>
        /// Argument errors from BuildServerArguments and path errors from GetExecutablePath are
        /// thrown straight to the caller, not through the returned task.
        /// </summary>
        public Task LaunchServerAsync(string gamePath, ServerInfo server, string password = null, bool safeMode = false)
        {
            if (server == null)
            {
                throw new ArgumentNullException(nameof(server));
            }

            string arguments = BuildServerArguments(server, password, safeMode);
            return LaunchAsync(gamePath, arguments);
        }

        public string BuildServerArguments(ServerInfo server, string password = null, bool safeMode = false)
        {
            if (server == null)
            {
                throw new ArgumentNullException(nameof(server));
            }

            // Safe mode gives fullscreen 0 (windowed); otherwise fullscreen 1.
            string videoMode = safeMode ? "0" : "1";
            // This check runs before validation, so the partner server skips the host, port and
            // password checks and gets no modPath and no password.
            if (IsPartnerServer(server))
            {
                return $"+menu 1 +fullscreen {videoMode} +restart 1 +joinServer {PartnerJoinHost} +port {PartnerJoinPort}";
            }

            // Accepts DNS names, IPv4 and IPv6; an empty or malformed value is Unknown and
            // rejected.
            if (Uri.CheckHostName(server.IP) == UriHostNameType.Unknown)
            {
                throw new ArgumentException("Server address is not a valid host name or IP address.", nameof(server));
            }

            if (server.Port < 1 || server.Port > 65535)
            {
                throw new ArgumentException("Server port is out of range.", nameof(server));
            }

            // The arguments are one space-separated string, so a space, control character or quote
            // in the password would split it or break quoting.
            if (!string.IsNullOrEmpty(password) && !IsSingleArgumentToken(password))
            {
                throw new ArgumentException("Password must not contain spaces or quotes.", nameof(password));
            }

            string mod = IsRealWar3Server(server) ? "mods/bf2rw" : "mods/bf2";
            // For example, a normal server with safeMode false gives "+modPath mods/bf2 +menu 1
            // +fullscreen 1 +restart 1 +joinServer host:port".
            string arguments = $"+modPath {mod} +menu 1 +fullscreen {videoMode} +restart 1 +joinServer {server.IP}:{server.Port}";

            if (!string.IsNullOrEmpty(password))
            {
                arguments += $" +password {password}";
            }

            return arguments;
        }

        /// <summary>
        /// Case-insensitive substring test on the server name or the game variant; the variant is
        /// checked against a shorter list.
        /// </summary>
        public bool IsRealWar3Server(ServerInfo server)
        {
            if (server == null)
            {
                return false;
            }

            return ContainsAny(server.Name, "real war", "rw3", "bf2rw", "realwar")
                || ContainsAny(server.GameVariant, "real war", "rw3", "bf2rw");
        }

        /// <summary>
        /// Same matching as IsRealWar3Server, with its own lists for name and variant.
        /// </summary>
        public bool IsRelaxServer(ServerInfo server)
        {
            if (server == null)
            {
                return false;
            }

            return ContainsAny(server.Name, "relax", "relaxdom", "custommaps")
                || ContainsAny(server.GameVariant, "relax", "custom");
        }

        /// <summary>
        /// Both address and port must match exactly; the same address on another port is treated as
        /// a normal server.
        /// </summary>
        private static bool IsPartnerServer(ServerInfo server)
        {
            return server.IP == PartnerServerIp && server.Port == PartnerServerPort;
        }

        private static bool IsSingleArgumentToken(string value)
        {
            foreach (char c in value)
            {
                if (char.IsWhiteSpace(c) || char.IsControl(c) || c == '"')
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Lowercases only the value, so needles must already be lowercase; a null or empty value
        /// never matches.
        /// </summary>
        private static bool ContainsAny(string value, params string[] needles)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            string normalized = value.ToLowerInvariant();
            foreach (string needle in needles)
            {
                if (normalized.Contains(needle))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The path is resolved before Task.Run, so a missing executable throws synchronously; only
        /// Process.Start itself runs on the thread pool.
        /// </summary>
        private static Task LaunchAsync(string gamePath, string arguments)
        {
            string bf2ExePath = GetExecutablePath(gamePath);

            return Task.Run(() =>
            {
                var processInfo = new ProcessStartInfo
                {
                    FileName = bf2ExePath,
                    Arguments = arguments,
                    WorkingDirectory = Path.GetDirectoryName(bf2ExePath),
                    UseShellExecute = true
                };

                Process.Start(processInfo);
            });
        }

        /// <summary>
        /// Expects the folder that holds the executable; a relative gamePath is resolved against
        /// the current directory by GetFullPath.
        /// </summary>
        private static string GetExecutablePath(string gamePath)
        {
            if (string.IsNullOrWhiteSpace(gamePath))
            {
                throw new ArgumentException("Game path is not specified.", nameof(gamePath));
            }

            string bf2ExePath = Path.GetFullPath(Path.Combine(gamePath, "BF2.exe"));
            if (!File.Exists(bf2ExePath))
            {
                throw new FileNotFoundException("BF2.exe was not found in the game folder.", bf2ExePath);
            }

            return bf2ExePath;
        }
    }
}
