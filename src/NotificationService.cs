/*
 * Polls the events endpoint on a UI-thread timer, converts each event's times to local time and
 * replaces the bound Events collection with the result. It then raises EventsUpdated, shows a
 * Windows notification for each event id not yet seen in this process, and posts one delivery
 * record per returned event. Poll errors go to ErrorOccurred instead of propagating. A client id
 * is taken from app config or derived from a hash of machine and user name once in the
 * constructor, and sent with delivery records and launcher message calls. The remaining public
 * methods filter the current Events snapshot by date, or send, fetch and mark launcher messages,
 * reporting failure as false or an empty list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace EvnoRex
{
    public class NotificationService : IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly DispatcherTimer _updateTimer;
        private readonly WindowsNotificationService _windowsNotificationService;
        private const string API_BASE_URL = "api/events";
        private readonly string _clientId;
        
        public ObservableCollection<GameEvent> Events { get; } = new ObservableCollection<GameEvent>();
        /// <summary>
        /// Ids already shown as notifications. The set is only added to and lives in memory, so
        /// after a restart every current event is notified again.
        /// </summary>
        private readonly HashSet<int> _notifiedEventIds = new();
        
        public event EventHandler<List<GameEvent>>? EventsUpdated;
        public event EventHandler<Exception>? ErrorOccurred;
        
        public NotificationService(HttpClient httpClient)
        {
            _httpClient = httpClient;
            // HttpClient throws if Timeout or BaseAddress is changed after its first request, so
            // the client passed in must not have been used yet.
            _httpClient.Timeout = TimeSpan.FromSeconds(10);
            // TrimEnd then "/" gives a base ending in exactly one slash, so relative paths nest
            // under it: a setting of "host/panel/" becomes "host/panel/", and "api/events"
            // resolves to "host/panel/api/events".
            _httpClient.BaseAddress = new Uri(AppSettings.Default.WebPanelUrl?.TrimEnd('/') + "/");
            _windowsNotificationService = new WindowsNotificationService();
            _clientId = GetOrCreateClientId();
            
            _updateTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            // UpdateEventsAsync catches its own exceptions, so this async handler does not fault
            // the dispatcher. A tick does not wait for the previous poll, so with a 10 s timeout
            // and a 5 s interval two polls can be in flight at once.
            _updateTimer.Tick += async (s, e) => await UpdateEventsAsync();
        }
        
        public void StartMonitoring()
        {
            _updateTimer.Start();
            // The timer's first Tick comes only after one interval, so this call fetches events
            // right away.
            _ = UpdateEventsAsync(); // Fire and forget for initial call
        }
        
        public void StopMonitoring()
        {
            _updateTimer.Stop();
        }
        
        private async Task UpdateEventsAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync(API_BASE_URL);
                
                // A non-success status is dropped without raising ErrorOccurred, and Events keeps
                // its previous contents.
                if (response.IsSuccessStatusCode)
                {
                    var jsonContent = await response.Content.ReadAsStringAsync();
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var eventsResponse = JsonSerializer.Deserialize<EventsResponse>(jsonContent, options);
                    
                    // Status is compared ordinally and case-sensitively, so "Success" also leaves
                    // everything unchanged.
                    if (eventsResponse?.Status == "success" && eventsResponse.Events != null)
                    {
                        var updatedEvents = new List<GameEvent>();
                        
                        // Convert UTC times to local time
                        foreach (var gameEvent in eventsResponse.Events)
                        {
                            // Convert event times
                            gameEvent.EventDate = gameEvent.EventDate.ToLocalTime();
                            // ToLocalTime treats a DateTime of Unspecified kind as UTC and leaves
                            // a Local one unchanged.
                            gameEvent.CreatedAt = gameEvent.CreatedAt.ToLocalTime();
                            
                            updatedEvents.Add(gameEvent);
                        }
                        
                        // Update observable collection on UI thread
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Invoke blocks until the UI thread has run this. Clear then re-adding
                            // raises one Reset followed by one Add per event on the bound
                            // collection.
                            Events.Clear();
                            foreach (var gameEvent in updatedEvents)
                            {
                                Events.Add(gameEvent);
                            }
                        });
                        
                        // An exception thrown by a subscriber lands in the catch below and skips
                        // both the notification and the delivery steps for this poll.
                        EventsUpdated?.Invoke(this, updatedEvents);
                        CheckForNewEvents(updatedEvents);
                        await TrackNotificationsDelivery(updatedEvents);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, ex);
            }
        }
        
        private void CheckForNewEvents(List<GameEvent> events)
        {
            // Settings are read on every poll. Ids seen while notifications are off are not
            // recorded, so turning them on later notifies every event currently listed.
            if (!NotificationSettings.EnableNotifications || !NotificationSettings.ShowEventNotifications)
                return;
            
            try
            {
                foreach (var gameEvent in events)
                {
                    // The id is recorded before the toast is shown. If ShowEventNotification
                    // throws, that id is not retried, the loop stops, and the remaining unseen
                    // events get their turn on the next poll.
                    if (!_notifiedEventIds.Contains(gameEvent.Id))
                    {
                        _notifiedEventIds.Add(gameEvent.Id);
                        // A blank title falls back to the generic localized word. A blank
                        // description falls back to the type's display name.
                        var title = string.IsNullOrWhiteSpace(gameEvent.Title)
                            ? GetEventTitle(gameEvent.EventType)
                            : gameEvent.Title.Trim();
                        var description = string.IsNullOrWhiteSpace(gameEvent.Description)
                            ? gameEvent.EventTypeDisplayName
                            : gameEvent.Description.Trim();

                        _windowsNotificationService.ShowEventNotification(
                            title,
                            description,
                            gameEvent.EventType,
                            gameEvent.ImageUrl);
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail for notifications
            }
        }
        
        private string GetEventTitle(string eventType)
        {
            // "en" in any letter case gets the English word. Any other value, null included, gets
            // the Russian one.
            return string.Equals(AppSettings.Default.Language, "en", StringComparison.OrdinalIgnoreCase)
                ? "Notification"
                : "Уведомление";
        }

        private async Task TrackNotificationsDelivery(List<GameEvent> events)
        {
            try
            {
                var machineId = GetMachineId();
                
                foreach (var gameEvent in events)
                {
                    // Anonymous type property names are serialized as written, so these snake_case
                    // names are the JSON keys the server receives.
                    var deliveryData = new
                    {
                        notification_id = gameEvent.Id,
                        client_id = _clientId,
                        machine_id = machineId
                    };
                    
                    var json = JsonSerializer.Serialize(deliveryData);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    
                    // Track notification delivery
                    try
                    {
                        // Requests go out one at a time for every event on every poll, whether or
                        // not a toast was shown. Only thrown errors are caught; non-success
                        // statuses are not acted on.
                        var response = await _httpClient.PostAsync($"api/notifications/deliver", content);
                        var result = response.IsSuccessStatusCode;
                    }
                    catch (Exception)
                    {
                        // Silently fail
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail
            }
        }
        
        private string GetOrCreateClientId()
        {
            // A missing key gives null, which takes the derivation branch below.
            var clientId = System.Configuration.ConfigurationManager.AppSettings["ClientId"];
            
            if (string.IsNullOrEmpty(clientId))
            {
                // Generate unique client ID based on machine name and user
                var machineName = Environment.MachineName;
                var userName = Environment.UserName;
                // The same id MainWindow.GenerateClientId sends in the ping: SHA-256 of machine and
                // user name, so it is stable across runs even when the save below fails.
                var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(machineName + "_" + userName));
                // Only the first 8 of the 32 hash bytes are used, giving "launcher_" followed by
                // 16 lowercase hex digits.
                clientId = "launcher_" + Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
                
                // Save to app config (optional)
                try
                {
                    var configFile = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None);
                    configFile.AppSettings.Settings.Remove("ClientId");
                    configFile.AppSettings.Settings.Add("ClientId", clientId);
                    configFile.Save(System.Configuration.ConfigurationSaveMode.Modified);
                    // ConfigurationManager caches the section; refreshing it makes later reads of
                    // AppSettings see the saved id.
                    System.Configuration.ConfigurationManager.RefreshSection("appSettings");
                }
                catch (Exception)
                {
                    // Silently fail - the same client_id is derived again next session
                }
            }
            
            return clientId;
        }
        
        /// <summary>
        /// The same machine name is also part of the client id hash.
        /// </summary>
        private string GetMachineId()
        {
            // Use machine name as machine ID (simpler and more reliable)
            return Environment.MachineName;
        }
        
        // Statistics methods
        public List<GameEvent> GetUpcomingEvents()
        {
            // Reads Events, which the poll replaces on the UI thread. Calling this from another
            // thread could enumerate during a replacement, which throws. IsUpcoming and IsActive
            // are evaluated when this runs, not when events were fetched.
            var upcoming = new List<GameEvent>();
            foreach (var gameEvent in Events)
            {
                if (gameEvent.IsUpcoming && gameEvent.IsActive)
                {
                    upcoming.Add(gameEvent);
                }
            }
            // Earliest first; OrderBy is stable, so events with equal dates keep their server
            // order.
            return upcoming.OrderBy(e => e.EventDate).ToList();
        }
        
        public List<GameEvent> GetTodayEvents()
        {
            var today = new List<GameEvent>();
            foreach (var gameEvent in Events)
            {
                if (gameEvent.IsToday && gameEvent.IsActive)
                {
                    today.Add(gameEvent);
                }
            }
            return today.OrderBy(e => e.EventDate).ToList();
        }
        
        public List<GameEvent> GetThisWeekEvents()
        {
            var thisWeek = new List<GameEvent>();
            foreach (var gameEvent in Events)
            {
                if (gameEvent.IsThisWeek && gameEvent.IsActive)
                {
                    thisWeek.Add(gameEvent);
                }
            }
            return thisWeek.OrderBy(e => e.EventDate).ToList();
        }
        
        // Message management methods
        public async Task<bool> SendMessageAsync(string subject, string content, string messageType = "general")
        {
            try
            {
                
                // GetPlayerNickname swallows its own errors and returns a placeholder, so awaiting
                // it here does not reach the catch.
                var messageData = new
                {
                    client_id = _clientId,
                    player_nickname = await GetPlayerNickname(),
                    subject = subject,
                    content = content,
                    message_type = messageType
                };
                
                var json = JsonSerializer.Serialize(messageData);
                var httpContent = new StringContent(json, Encoding.UTF8, "application/json");
                
                // The result depends only on the status code: any 2xx gives true. Neither response
                // body is inspected.
                var response = await _httpClient.PostAsync($"api/launcher/messages", httpContent);
                
                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    return true;
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    return false;
                }
            }
            catch (Exception)
            {
                // Timeouts, network errors and serialization errors all give false, the same as a
                // server rejection.
                return false;
            }
        }
        
        public async Task<List<Message>> GetMessagesAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync($"api/launcher/messages?client_id={_clientId}");
                
                if (response.IsSuccessStatusCode)
                {
                    var jsonContent = await response.Content.ReadAsStringAsync();
                    
                    var messagesOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    // Values in an object dictionary come back as JsonElement. The "messages"
                    // value is therefore serialized again and read as List<Message>. The key
                    // lookup is case-sensitive despite the options.
                    var responseObj = JsonSerializer.Deserialize<Dictionary<string, object>>(jsonContent, messagesOptions);
                    
                    if (responseObj != null && responseObj.ContainsKey("messages"))
                    {
                        var messagesElement = responseObj["messages"];
                        // A JSON null under "messages" arrives as a null object and falls through
                        // to the empty list.
                        if (messagesElement != null)
                        {
                            var messagesJson = JsonSerializer.Serialize(messagesElement);
                            var messages = JsonSerializer.Deserialize<List<Message>>(messagesJson, messagesOptions);
                            
                            // Convert UTC times to local time
                            if (messages != null)
                            {
                                foreach (var message in messages)
                                {
                                    message.SentAt = message.SentAt.ToLocalTime();
                                    if (message.ReadAt.HasValue)
                                    {
                                        message.ReadAt = message.ReadAt.Value.ToLocalTime();
                                    }
                                }
                                return messages;
                            }
                        }
                    }
                }
                
                // The same empty list is returned for a missing key, an error status or a thrown
                // exception, so callers cannot tell these apart from having no messages.
                return new List<Message>();
            }
            catch (Exception)
            {
                return new List<Message>();
            }
        }
        
        public async Task<bool> MarkMessageAsReadAsync(int messageId)
        {
            try
            {
                var updateData = new
                {
                    client_id = _clientId
                };
                
                var json = JsonSerializer.Serialize(updateData);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                
                // The message id goes in the path, and the client id goes in the body.
                var response = await _httpClient.PostAsync($"api/launcher/messages/{messageId}/read", content);
                
                return response.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        private async Task<string> GetPlayerNickname()
        {
            try
            {
                // A new ProfileManager is created for each call. Null or empty results and any
                // exception both yield the placeholder name.
                var nickname = await new ProfileManager().GetPlayerNickname();
                return string.IsNullOrEmpty(nickname) ? "Unknown Player" : nickname;
            }
            catch
            {
                return "Unknown Player";
            }
        }
        
        /// <summary>
        /// Stops polling only. Event subscribers and the Events contents are left in place, and
        /// StartMonitoring would resume the same timer.
        /// </summary>
        public void Dispose()
        {
            _updateTimer?.Stop();
            // Don't dispose _httpClient here - it's injected and should be managed by DI container
        }
    }
    
    /// <summary>
    /// Wire shape of the events endpoint. A missing "status" leaves Status empty, which fails the
    /// "success" check, and a missing "events" leaves Events null.
    /// </summary>
    public class EventsResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("events")]
        public List<GameEvent>? Events { get; set; }
        
        [System.Text.Json.Serialization.JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;
    }
}
