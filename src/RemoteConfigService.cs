/*
 * Defines the remote launcher configuration with built-in defaults for every address, plus a
 * process-wide service that fills it at startup. LoadAsync tries each config URL in order, keeps
 * the first reply that deserializes, and saves its raw JSON to a per-user cache file. If every URL
 * fails it reads that cache, and if that also fails it falls back to a fresh default object.
 * Config holds defaults until LoadAsync finishes, so reads made earlier see the built-in values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvnoRex
{
    /// <summary>
    /// Deserialization target. Any key missing from the JSON keeps its initializer value, so a
    /// partial remote file overrides only the keys it names.
    /// </summary>
    public class RemoteConfig
    {
        [JsonPropertyName("mainServerUrl")]
        public string MainServerUrl { get; set; } = "http://203.0.113.10/playbf/";

        [JsonPropertyName("appUpdateUrl")]
        public string AppUpdateUrl { get; set; } = "http://203.0.113.10/playbf/app/EvnoRex.exe";

        [JsonPropertyName("appVersionUrl")]
        public string AppVersionUrl { get; set; } = "http://203.0.113.10/playbf/app/version.txt";

        [JsonPropertyName("appChangelogUrl")]
        public string AppChangelogUrl { get; set; } = "http://203.0.113.10/playbf/app/changelog.txt";

        [JsonPropertyName("webPanelUrl")]
        public string WebPanelUrl { get; set; } = "http://203.0.113.20:5000";

        /// <summary>
        /// Empty unless the JSON supplies entries. Absent names simply find nothing.
        /// </summary>
        [JsonPropertyName("p2pFiles")]
        public Dictionary<string, PeerFileConfig> P2pFiles { get; set; } = new Dictionary<string, PeerFileConfig>();

        [JsonPropertyName("gameInstallManifestUrl")]
        public string GameInstallManifestUrl { get; set; } = "http://203.0.113.20/manifest.json";

        [JsonPropertyName("gameInstallFilesBaseUrl")]
        public string GameInstallFilesBaseUrl { get; set; } = "http://203.0.113.20/bf2/";

        [JsonPropertyName("relaxModServerUrl")]
        public string RelaxModServerUrl { get; set; } = "relaxmod.example";

        [JsonPropertyName("serverListApiUrl")]
        public string ServerListApiUrl { get; set; } = "https://api.bflist.io/bf2/v1/servers";

        [JsonPropertyName("statsApiBaseUrl")]
        public string StatsApiBaseUrl { get; set; } = "https://api.statbits.io/chatmsg/bf2/stats/pelnerex/";

        [JsonPropertyName("playersDataUrl")]
        public string PlayersDataUrl { get; set; } = "https://opendata.example/bf2opendata/v_pelnerex.dat";

        [JsonPropertyName("statsWebUrl")]
        public string StatsWebUrl { get; set; } = "http://stats.example/stats/";

        [JsonPropertyName("hdHudVideoUrl")]
        public string HdHudVideoUrl { get; set; } = "http://203.0.113.10/playbf/HDhud.mp4";

        [JsonPropertyName("optionalFileSets")]
        public Dictionary<string, List<OptionalPackageFile>> OptionalFileSets { get; set; } = new Dictionary<string, List<OptionalPackageFile>>();

        [JsonPropertyName("appealSubmitUrl")]
        public string AppealSubmitUrl { get; set; } = "http://203.0.113.20:5000/api/launcher/appeal";

        [JsonPropertyName("appealStatusUrl")]
        public string AppealStatusUrl { get; set; } = "http://203.0.113.20:5000/api/launcher/appeal/status";

        [JsonPropertyName("launcherApiKey")]
        public string LauncherApiKey { get; set; } = "";

        /// <summary>
        /// Used when the JSON has no gameServers key. If the key is present, its list replaces this
        /// one entirely rather than being merged with it.
        /// </summary>
        [JsonPropertyName("gameServers")]
        public List<GameServerEntry> GameServers { get; set; } = new List<GameServerEntry>
        {
            new GameServerEntry { Name = "Allmaps",          Ip = "203.0.113.30", Port = 16567 },
            new GameServerEntry { Name = "Real War 2",       Ip = "203.0.113.30", Port = 17568 },
            new GameServerEntry { Name = "Real War 3",       Ip = "203.0.113.30", Port = 20567 },
            new GameServerEntry { Name = "RELAXDOM SKYNET",  Ip = "203.0.113.40",  Port = 16568 },
            new GameServerEntry { Name = "RELAXDOM CustomMaps", Ip = "203.0.113.40", Port = 16567 },
            new GameServerEntry { Name = "SF Partner Server", Ip = "203.0.113.50", Port = 16569 },
        };
    }

    /// <summary>
    /// One entry of the peer file map. Every field falls back to an empty string when absent from
    /// the JSON.
    /// </summary>
    public class PeerFileConfig
    {
        [JsonPropertyName("torrentUrl")]
        public string TorrentUrl { get; set; } = "";
        [JsonPropertyName("torrentSha256")]
        public string TorrentSha256 { get; set; } = "";
        [JsonPropertyName("gameRelativePath")]
        public string GameRelativePath { get; set; } = "";
    }

    /// <summary>
    /// One file of an optional set: source and target path, expected size and MD5 hash. The strings
    /// are null when missing from the JSON.
    /// </summary>
    public class OptionalPackageFile
    {
        [JsonPropertyName("sourcePath")]
        public string SourcePath { get; set; }

        [JsonPropertyName("targetPath")]
        public string TargetPath { get; set; }

        [JsonPropertyName("size")]
        public long Size { get; set; }

        [JsonPropertyName("md5")]
        public string Md5 { get; set; }
    }

    /// <summary>
    /// A named server endpoint. Port stays 0 if the JSON omits it.
    /// </summary>
    public class GameServerEntry
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonPropertyName("ip")]
        public string Ip { get; set; }
        [JsonPropertyName("port")]
        public int Port { get; set; } = 0;
    }

    public class RemoteConfigService
    {
        /// <summary>
        /// Lazy constructs the single instance once, thread-safely, on first access to Current.
        /// </summary>
        private static readonly Lazy<RemoteConfigService> _instance =
            new Lazy<RemoteConfigService>(() => new RemoteConfigService());

        public static RemoteConfigService Current => _instance.Value;

        /// <summary>
        /// Written after each successful remote load and read only when every URL fails.
        /// </summary>
        private static readonly string CacheFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "EvnoRex",
            "remote_config.json");

        // Порядок: сначала основной сервер, затем запасной вариант
        private static readonly string[] ConfigUrls = new[]
        {
            "http://203.0.113.10/playbf/app/config.json",
            "https://config.example/raw/config.json",
        };

        /// <summary>
        /// Shared by all requests with an 8-second limit each. With two URLs, the network phase
        /// lasts at most about 16 seconds before the cache is tried.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(8)
        };

        /// <summary>
        /// True after any path through LoadAsync, defaults included.
        /// </summary>
        public bool IsLoaded { get; private set; } = false;
        public RemoteConfig Config { get; private set; } = new RemoteConfig();
        public string LoadSource { get; private set; } = "defaults"; // URL | "cache" | "defaults"

        private RemoteConfigService() { }

        /// <summary>
        /// Three-stage fallback with early returns: remote URLs, then the cache file, then
        /// defaults. Each stage replaces Config only after a non-null deserialization, so a failed
        /// stage leaves the previous value in place until the final reset.
        /// </summary>
        public async Task LoadAsync()
        {
            // EVNOREX_CONFIG_URL, when set, replaces the built-in list (a local stand-in server).
            string? configUrl = Environment.GetEnvironmentVariable("EVNOREX_CONFIG_URL");
            foreach (string url in string.IsNullOrEmpty(configUrl) ? ConfigUrls : new[] { configUrl })
            {
                try
                {
                    HttpResponseMessage response = await _httpClient.GetAsync(url);
                    // A non-success status moves on to the next URL silently. So do timeouts,
                    // network errors and JSON that does not fit the shape, through the catch.
                    if (response.IsSuccessStatusCode)
                    {
                        string json = await response.Content.ReadAsStringAsync();
                        // Case-insensitive matching also accepts keys such as MainServerUrl
                        // against the camel-case attribute names.
                        var cfg = System.Text.Json.JsonSerializer.Deserialize<RemoteConfig>(json,
                            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        // The JSON literal null deserializes to null and is treated as a failure,
                        // so the next URL is tried.
                        if (cfg != null)
                        {
                            Config = cfg;
                            IsLoaded = true;
                            LoadSource = url;
                            // The raw response text is cached, not a re-serialization. A failed
                            // cache write is ignored and does not undo the load.
                            SaveCache(json);
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                    // Пробуем следующий URL
                }
            }

            // Все URL не сработали — читаем кэш предыдущего запуска
            try
            {
                // The cache is parsed with the same options. A corrupt or unreadable file lands in
                // the catch and falls through to defaults.
                if (File.Exists(CacheFilePath))
                {
                    string cached = File.ReadAllText(CacheFilePath);
                    var cfg = System.Text.Json.JsonSerializer.Deserialize<RemoteConfig>(cached,
                        new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (cfg != null)
                    {
                        Config = cfg;
                        IsLoaded = true;
                        LoadSource = "cache";
                        return;
                    }
                }
            }
            catch (Exception)
            {
            }

            // Кэша нет — defaults в C#-классе
            Config = new RemoteConfig();
            // Config has just been reset to a fresh instance, so no value from an earlier call
            // survives. LoadSource is what distinguishes this case from a real load.
            IsLoaded = true;
            LoadSource = "defaults";
        }

        /// <summary>
        /// Creates the folder when missing and overwrites any earlier cache with UTF-8 text. Every
        /// failure is swallowed, since the cache only matters when all URLs fail.
        /// </summary>
        private void SaveCache(string json)
        {
            try
            {
                string? dir = Path.GetDirectoryName(CacheFilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllText(CacheFilePath, json, System.Text.Encoding.UTF8);
            }
            catch (Exception)
            {
            }
        }
    }
}
