/*
 * A data model for one scheduled event, filled from JSON through the System.Text.Json property
 * names below. Its computed properties compare EventDate with the local clock (DateTime.Now) each
 * time they are read, so their results change as time passes. The two text properties fetch words
 * from the WPF application resources through GetLocalizedString, which falls back to the key
 * itself.
 */
using System;
using System.Text.Json.Serialization;

namespace EvnoRex
{
    public class GameEvent
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }
        
        [JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;
        
        [JsonPropertyName("image_url")]
        public string ImageUrl { get; set; } = string.Empty;
        
        [JsonPropertyName("description")]
        public string Description { get; set; } = string.Empty;
        
        [JsonPropertyName("event_type")]
        public string EventType { get; set; } = "game";
        
        /// <summary>
        /// Every comparison below is against DateTime.Now, and DateTime comparisons ignore Kind, so
        /// a value deserialized as UTC is compared as if it were local time.
        /// </summary>
        [JsonPropertyName("event_date")]
        public DateTime EventDate { get; set; }
        
        [JsonPropertyName("server_name")]
        public string ServerName { get; set; } = string.Empty;
        
        [JsonPropertyName("max_players")]
        public int MaxPlayers { get; set; } = 64;
        
        [JsonPropertyName("is_active")]
        public bool IsActive { get; set; } = true;
        
        [JsonPropertyName("created_by")]
        public string CreatedBy { get; set; } = string.Empty;
        
        [JsonPropertyName("created_at")]
        public DateTime CreatedAt { get; set; }
        
        /// <summary>
        /// TimeUntilFormatted does not read this value; it works out the remaining time from
        /// EventDate on each read.
        /// </summary>
        [JsonPropertyName("time_until")]
        public double TimeUntil { get; set; }
        
        /// <summary>
        /// Проверяет, является ли событие предстоящим
        /// </summary>
        public bool IsUpcoming => EventDate > DateTime.Now;
        
        /// <summary>
        /// Проверяет, является ли событие сегодняшним
        /// </summary>
        public bool IsToday => EventDate.Date == DateTime.Now.Date;
        
        /// <summary>
        /// Проверяет, является ли событие завтрашним
        /// </summary>
        public bool IsTomorrow => EventDate.Date == DateTime.Now.Date.AddDays(1);
        
        /// <summary>
        /// Проверяет, является ли событие на этой неделе
        /// </summary>
        public bool IsThisWeek => EventDate.Date <= DateTime.Now.Date.AddDays(7) && EventDate.Date >= DateTime.Now.Date;
        
        /// <summary>
        /// Форматированное время до события
        /// </summary>
        public string TimeUntilFormatted
        {
            get
            {
                // An event whose date equals or precedes the current moment counts as started.
                if (!IsUpcoming)
                    return GetLocalizedString("AlreadyStarted");
                
                // Positive here because IsUpcoming held. The clock is read again, so the span is
                // measured slightly later than that check.
                var timeSpan = EventDate - DateTime.Now;
                
                if (timeSpan.TotalDays >= 1)
                {
                    // Whole days are truncated and the remainder's hour part is added, e.g. 1 day
                    // 5 h 30 m gives TotalDays 1.23, so days 1 and hours 5, and the 30 minutes are
                    // dropped.
                    var days = (int)timeSpan.TotalDays;
                    var hours = timeSpan.Hours;
                    return $"{days} {GetLocalizedString("DaysHours")} {hours} {GetLocalizedString("HoursMinutes")}";
                }
                else if (timeSpan.TotalHours >= 1)
                {
                    // For example, 2 h 45 m gives TotalHours 2.75, so hours 2 and minutes 45.
                    var hours = (int)timeSpan.TotalHours;
                    var minutes = timeSpan.Minutes;
                    return $"{hours} {GetLocalizedString("HoursMinutes")} {minutes} {GetLocalizedString("Minutes")}";
                }
                else
                {
                    // The value is truncated, so under one minute left shows as 0.
                    var minutes = (int)timeSpan.TotalMinutes;
                    return $"{minutes} {GetLocalizedString("Minutes")}";
                }
            }
        }
        
        /// <summary>
        /// Отображаемое имя типа события
        /// </summary>
        public string EventTypeDisplayName
        {
            get
            {
                // The match is exact and case-sensitive; any other value, such as "Game", is shown
                // unchanged.
                return EventType switch
                {
                    "game" => GetLocalizedString("EventTypeGame"),
                    "tournament" => GetLocalizedString("EventTypeTournament"),
                    "maintenance" => GetLocalizedString("EventTypeMaintenance"),
                    "announcement" => GetLocalizedString("EventTypeAnnouncement"),
                    _ => EventType
                };
            }
        }
        
        /// <summary>
        /// Получает локализованную строку по ключу
        /// </summary>
        private string GetLocalizedString(string key)
        {
            try
            {
                // Comparing with true also covers a null Application.Current, such as when there
                // is no running WPF application, and that case falls through to the key.
                if (System.Windows.Application.Current?.Resources.Contains(key) == true)
                {
                    // A resource that exists but is not a string also yields the key.
                    return System.Windows.Application.Current.Resources[key] as string ?? key;
                }
            }
            catch
            {
                // Fallback на английский язык
            }
            
            // A missing resource makes the UI show the raw key name.
            return key;
        }
    }
}
