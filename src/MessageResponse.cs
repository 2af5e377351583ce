/*
 * A JSON response envelope and a set of message counters, both mapped by snake_case property
 * names.
 */
using System.Text.Json.Serialization;

namespace EvnoRex
{
    public class MessageResponse
    {
        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;
        
        [JsonPropertyName("message")]
        public string Message { get; set; } = string.Empty;
        
        /// <summary>
        /// Typed as object, so on deserialization System.Text.Json stores a JsonElement here and
        /// callers must read it themselves.
        /// </summary>
        [JsonPropertyName("data")]
        public object? Data { get; set; }
    }
    
    public class MessageStats
    {
        [JsonPropertyName("total_messages")]
        public int TotalMessages { get; set; }
        
        [JsonPropertyName("unread_messages")]
        public int UnreadMessages { get; set; }
        
        [JsonPropertyName("recent_messages_7_days")]
        public int RecentMessages7Days { get; set; }
        
        [JsonPropertyName("active_clients")]
        public int ActiveClients { get; set; }
    }
}
