/*
 * A data model for one message between a sender and a recipient, mapped from JSON by the property
 * names below. Its read state comes only from whether ReadAt is set. The display texts are built
 * from the WPF application resources, using the same key-fallback lookup as GameEvent.
 */
using System;
using System.Text.Json.Serialization;

namespace EvnoRex
{
    public class Message
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }
        
        [JsonPropertyName("sender_id")]
        public string SenderId { get; set; } = string.Empty;
        
        [JsonPropertyName("sender_name")]
        public string SenderName { get; set; } = string.Empty;
        
        [JsonPropertyName("recipient_id")]
        public string RecipientId { get; set; } = string.Empty;
        
        [JsonPropertyName("recipient_name")]
        public string RecipientName { get; set; } = string.Empty;
        
        [JsonPropertyName("subject")]
        public string Subject { get; set; } = string.Empty;
        
        [JsonPropertyName("content")]
        public string Content { get; set; } = string.Empty;
        
        [JsonPropertyName("message_type")]
        public string MessageType { get; set; } = "general";
        
        [JsonPropertyName("sent_at")]
        public DateTime SentAt { get; set; }
        
        /// <summary>
        /// Null means unread. IsRead and ReadStatus derive from this, and ReadAtFormatted prints it
        /// with the fixed pattern dd.MM.yyyy HH:mm, not the culture's own format.
        /// </summary>
        [JsonPropertyName("read_at")]
        public DateTime? ReadAt { get; set; }
        
        /// <summary>
        /// Проверяет, является ли сообщение прочитанным
        /// </summary>
        public bool IsRead => ReadAt.HasValue;
        
        /// <summary>
        /// Форматированное время прочтения
        /// </summary>
        public string ReadAtFormatted => ReadAt?.ToString("dd.MM.yyyy HH:mm") ?? GetLocalizedString("NotRead");
        
        /// <summary>
        /// Статус сообщения
        /// </summary>
        public string ReadStatus => IsRead ? GetLocalizedString("ReadStatus") : GetLocalizedString("UnreadStatus");
        
        /// <summary>
        /// Получает локализованную строку по ключу
        /// </summary>
        private string GetLocalizedString(string key)
        {
            try
            {
                // If there is no Application.Current, or the key is missing, the comparison is
                // false and the key is returned.
                if (System.Windows.Application.Current?.Resources.Contains(key) == true)
                {
                    // A non-string resource under the key also falls back to the key.
                    return System.Windows.Application.Current.Resources[key] as string ?? key;
                }
            }
            catch
            {
                // Fallback на английский язык
            }
            
            return key;
        }
    }
}
