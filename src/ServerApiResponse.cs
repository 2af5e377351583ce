/*
 * Data classes that System.Text.Json fills from a server-list API response, using the camelCase
 * keys given in the attributes. ServerApiResponse wraps one ServerInfo, which holds its team and
 * player lists. A few properties are computed, or set by the app, and are not read from JSON.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EvnoRex
{
    /// <summary>
    /// The API nests the server under a "result" key.
    /// </summary>
    public class ServerApiResponse
    {
        /// <summary>
        /// Null when the key is missing or null in the JSON.
        /// </summary>
        [JsonPropertyName("result")]
        public ServerInfo? Result { get; set; }
    }

    public class ServerInfo
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("ip")]
        public string IP { get; set; } = "";

        [JsonPropertyName("port")]
        public int Port { get; set; }

        [JsonPropertyName("queryPort")]
        public int QueryPort { get; set; }

        /// <summary>
        /// Strings without an initializer, such as Guid, GameVersion, GameVariant and OS, stay null
        /// when the key is absent.
        /// </summary>
        [JsonPropertyName("guid")]
        public string Guid { get; set; }

        [JsonPropertyName("numPlayers")]
        public int NumPlayers { get; set; }

        [JsonPropertyName("maxPlayers")]
        public int MaxPlayers { get; set; }

        /// <summary>
        /// Only a flag for whether the server requires a password; it is not the password itself.
        /// </summary>
        [JsonPropertyName("password")]
        public bool Password { get; set; }

        [JsonPropertyName("malicious")]
        public bool Malicious { get; set; }

        [JsonPropertyName("gameVersion")]
        public string GameVersion { get; set; }

        [JsonPropertyName("gameVariant")]
        public string GameVariant { get; set; }

        /// <summary>
        /// Absent keys leave empty lists, but an explicit JSON null replaces them with null.
        /// </summary>
        [JsonPropertyName("teams")]
        public List<Team> Teams { get; set; } = new();

        [JsonPropertyName("players")]
        public List<Player> Players { get; set; } = new();

        /// <summary>
        /// "Unknown" is kept only when the key is absent from the JSON.
        /// </summary>
        [JsonPropertyName("mapName")]
        public string MapName { get; set; } = "Unknown";

        [JsonPropertyName("mapSize")]
        public int MapSize { get; set; }

        [JsonPropertyName("gameType")]
        public string GameType { get; set; } = "Unknown";

        [JsonPropertyName("ranked")]
        public bool Ranked { get; set; }

        [JsonPropertyName("anticheat")]
        public bool Anticheat { get; set; }

        [JsonPropertyName("dedicated")]
        public bool Dedicated { get; set; }

        [JsonPropertyName("os")]
        public string OS { get; set; }

        [JsonPropertyName("fps")]
        public int FPS { get; set; }

        /// <summary>
        /// Address and Status have no setter, so deserialization never fills them; they are built
        /// from IP, Port and the player counts.
        /// </summary>
        public string Address => $"{IP}:{Port}";
        public string Status => $"{NumPlayers}/{MaxPlayers}";
        /// <summary>
        /// Set by application code, never read from or written to JSON.
        /// </summary>
        [JsonIgnore]
        public string? IconSource { get; set; }

        [JsonIgnore]
        public bool IsPartner { get; set; }
    }

    public class Team
    {
        [JsonPropertyName("index")]
        public int Index { get; set; }

        [JsonPropertyName("label")]
        public string Label { get; set; } = "";
    }

    public class Player
    {
        /// <summary>
        /// Player ids are read as 64-bit values.
        /// </summary>
        [JsonPropertyName("pid")]
        public long Pid { get; set; }

        [JsonPropertyName("score")]
        public int Score { get; set; }

        [JsonPropertyName("kills")]
        public int Kills { get; set; }

        [JsonPropertyName("deaths")]
        public int Deaths { get; set; }

        [JsonPropertyName("ping")]
        public int Ping { get; set; }

        [JsonPropertyName("team")]
        public int Team { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("tag")]
        public string Tag { get; set; } = "";

        [JsonPropertyName("aibot")]
        public bool Aibot { get; set; }

        [JsonPropertyName("teamLabel")]
        public string TeamLabel { get; set; } = "";
    }
}
