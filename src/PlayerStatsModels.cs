/*
 * Defines the shape of a player's statistics with display-ready defaults, and a small client that
 * looks up a player's ID by nickname from a web API. PlayerIdService uses a caller-supplied
 * HttpClient, builds a query with the escaped nickname, and deserializes the JSON reply into
 * PlayerPidResponse. Every failure becomes null instead of an exception.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Web;

namespace EvnoRex
{
    public class PlayerStats
    {
        public string Name { get; set; } = string.Empty;
        public string Rank { get; set; } = "Unranked";
        public string RankLabel { get; set; } = string.Empty;
        public int HoursPlayed { get; set; } = 0;
        public int MinutesPlayed { get; set; } = 0;
        public double KdRatio { get; set; } = 0;
        public int TotalKills { get; set; } = 0;
        public double Accuracy { get; set; } = 0;
        public double ScorePerMinute { get; set; } = 0;
        public double KillsPerMinute { get; set; } = 0;
        public string StatsLink { get; set; } = string.Empty;
        /// <summary>
        /// Local time taken when the object is constructed.
        /// </summary>
        public DateTime LastUpdate { get; set; } = DateTime.Now;
    }

    public class PlayerIdService
    {
        /// <summary>
        /// Supplied by the caller and never disposed here.
        /// </summary>
        private readonly HttpClient _httpClient;
        private const string API_URL = "https://api.cetteup.com/bf2/pid";
        
        public PlayerIdService(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }
        
        public async System.Threading.Tasks.Task<string?> GetPlayerPidAsync(string nickname)
        {
            try
            {
                // EscapeDataString keeps nicknames with spaces or symbols intact in the query,
                // e.g. "a b&c" becomes a%20b%26c.
                string url = $"{API_URL}?platform=pelnerex&nick={Uri.EscapeDataString(nickname)}";
                HttpResponseMessage response = await _httpClient.GetAsync(url);
                
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }
                
                string content = await response.Content.ReadAsStringAsync();
                // Default options are case-sensitive, so the reply's keys must match Pid, Nick and
                // Platform exactly. A null, empty or missing Pid yields null.
                PlayerPidResponse? data = System.Text.Json.JsonSerializer.Deserialize<PlayerPidResponse>(content);
                
                if (data != null && !string.IsNullOrEmpty(data.Pid))
                {
                    return data.Pid;
                }
                
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public class PlayerPidResponse
    {
        public string? Pid { get; set; }
        public string? Nick { get; set; }
        public string? Platform { get; set; }
    }
}
