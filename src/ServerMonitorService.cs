/*
 * Polls a status API for each game server listed in the remote config and mirrors the results into
 * an observable collection for the UI. The constructor builds a name-to-endpoint map from the
 * config and seeds Servers with placeholder entries so bindings have rows before any data arrives.
 * StartMonitoring starts a 20-second timer and also triggers an immediate refresh. Each refresh
 * queries the servers one after another, deserializes JSON into ServerInfo or substitutes a
 * placeholder on any failure, then replaces the collection contents on the dispatcher thread and
 * raises ServersUpdated. Errors are reported through ErrorOccurred instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;

namespace EvnoRex
{
    public class ServerMonitorService : IDisposable
    {
        public ObservableCollection<ServerInfo> Servers { get; } = new();
        
        // Lấy URL từ RemoteConfigService thay vì hardcode
        private string ApiBaseUrl => RemoteConfigService.Current.Config.ServerListApiUrl;
        
        // Danh sách servers sẽ được khởi tạo từ config thông qua constructor
        private Dictionary<string, (string ip, int port)> _servers;

        /// <summary>
        /// Injected by the caller and used for every poll; this class never disposes it.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly System.Timers.Timer _updateTimer;

        /// <summary>
        /// Raised once per failing server per refresh, so one cycle can raise it several times.
        /// </summary>
        public event EventHandler<Exception>? ErrorOccurred;
        public event EventHandler<List<ServerInfo>>? ServersUpdated;

        public ServerMonitorService(HttpClient httpClient)
        {
            _httpClient = httpClient;
            // HttpClient throws InvalidOperationException if Timeout is changed after the instance
            // has sent a request, so the injected client must not have been used yet. A timed-out
            // request surfaces as an exception caught by the per-server handler.
            _httpClient.Timeout = TimeSpan.FromSeconds(10);
            
            // Khởi tạo danh sách servers từ cấu hình
            _servers = new Dictionary<string, (string ip, int port)>();
            foreach (var server in RemoteConfigService.Current.Config.GameServers)
            {
                // Indexer assignment means a duplicate server name in the config overwrites the
                // earlier entry, so only the last one is monitored.
                _servers[server.Name] = (server.Ip, server.Port);
            }
            
            // Initialize with placeholder servers
            foreach (var server in _servers)
            {
                // Placeholders follow the dictionary's enumeration order, the same order the
                // refresh uses to rebuild the list.
                Servers.Add(new ServerInfo
                {
                    Name = server.Key,
                    IP = server.Value.ip,
                    Port = server.Value.port,
                    NumPlayers = 0,
                    MaxPlayers = 64,
                    MapName = "Unknown",
                    GameType = "Unknown",
                    Teams = new List<Team>(),
                    Players = new List<Player>()
                });
            }
            
            _updateTimer = new System.Timers.Timer(20000); // 20 seconds
            // Elapsed fires on a thread-pool thread and repeats every 20 s, which is why the
            // refresh touches Servers only through the dispatcher.
            _updateTimer.Elapsed += async (s, e) => await UpdateServersAsync();
        }

        public void StartMonitoring()
        {
            _updateTimer.Start();
            // Not awaited, so StartMonitoring returns at once and the first data does not wait for
            // the first 20-second tick.
            _ = UpdateServersAsync();
        }

        public void StopMonitoring()
        {
            // Only future ticks stop; a refresh already in flight still finishes and updates the
            // collection.
            _updateTimer.Stop();
        }

        private async Task UpdateServersAsync()
        {
            var updatedServers = new List<ServerInfo>();
            
            foreach (var server in _servers)
            {
                try
                {
                    // The endpoint is appended as a path segment, giving "<base>/<ip>:<port>".
                    var url = $"{ApiBaseUrl}/{server.Value.ip}:{server.Value.port}";
                    
                    using var request = new HttpRequestMessage(HttpMethod.Get, url);
                    request.Headers.Add("User-Agent", "EvnoRex/1.0");
                    request.Headers.Add("Accept", "application/json");
                    
                    // Servers are queried sequentially, so a cycle where N servers time out can
                    // take up to N × 10 s.
                    using var response = await _httpClient.SendAsync(request);
                    
                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        
                        try
                        {
                            var options = new JsonSerializerOptions
                            {
                                PropertyNameCaseInsensitive = true,
                                AllowTrailingCommas = true,
                                ReadCommentHandling = JsonCommentHandling.Skip
                            };
                            
                            // Deserialize returns null when the body is the JSON literal null,
                            // which leads to the fallback below. IP and Port in the result come
                            // from the response, not from the dictionary.
                            var serverInfo = JsonSerializer.Deserialize<ServerInfo>(content, options);
                            if (serverInfo != null)
                            {
                                // Đảm bảo Name được set từ dictionary khóa
                                if (string.IsNullOrEmpty(serverInfo.Name))
                                {
                                    // Keeps the entry identifiable when the payload has no name.
                                    serverInfo.Name = server.Key;
                                }
                                
                                // Đảm bảo các collections không null
                                serverInfo.Teams ??= new List<Team>();
                                serverInfo.Players ??= new List<Player>();
                                
                                updatedServers.Add(serverInfo);
                            }
                            else
                            {
                                // Fallback nếu deserialize trả về null
                                updatedServers.Add(new ServerInfo
                                {
                                    Name = server.Key,
                                    IP = server.Value.ip,
                                    Port = server.Value.port,
                                    NumPlayers = 0,
                                    MaxPlayers = 64,
                                    MapName = "Unknown",
                                    GameType = "Unknown"
                                });
                            }
                        }
                        catch (JsonException jsonEx)
                        {
                            // A malformed body is reported and the server still appears in the
                            // list as a placeholder.
                            ErrorOccurred?.Invoke(this, jsonEx);
                            
                            // Add a placeholder server info on parse error
                            updatedServers.Add(new ServerInfo
                            {
                                Name = server.Key,
                                IP = server.Value.ip,
                                Port = server.Value.port,
                                NumPlayers = 0,
                                MaxPlayers = 64,
                                MapName = "Unknown",
                                GameType = "Unknown"
                            });
                        }
                    }
                    else
                    {
                        // Handle non-success status codes by adding a placeholder server info
                        updatedServers.Add(new ServerInfo
                        {
                            Name = server.Key,
                            IP = server.Value.ip,
                            Port = server.Value.port,
                            NumPlayers = 0,
                            MaxPlayers = 64,
                            MapName = "Unknown",
                            GameType = "Unknown"
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Catches network failures, timeouts and read errors for this server only; the
                    // loop continues with the next server.
                    ErrorOccurred?.Invoke(this, ex);
                    
                    // Add a placeholder server info on error
                    updatedServers.Add(new ServerInfo
                    {
                        Name = server.Key,
                        IP = server.Value.ip,
                        Port = server.Value.port,
                        NumPlayers = 0,
                        MaxPlayers = 64,
                        MapName = "Unknown",
                        GameType = "Unknown"
                    });
                }
            }

            // Update ObservableCollection on UI thread
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Every branch above adds exactly one entry per configured server, so after this
                // swap the collection holds one row per server in dictionary order.
                Servers.Clear();
                foreach (var server in updatedServers)
                {
                    Servers.Add(server);
                }
            });

            // Runs on whatever thread finished the refresh, not necessarily the UI thread, and
            // only after the collection has been replaced.
            ServersUpdated?.Invoke(this, updatedServers);
        }

        /// <summary>
        /// ToList returns a copy, so later refreshes do not change the list a caller already holds.
        /// </summary>
        public List<ServerInfo> GetCurrentServers() => 
            this.Servers.ToList();

        /// <summary>
        /// Only the timer is released; the injected HttpClient stays the caller's to dispose.
        /// </summary>
        public void Dispose()
        {
            _updateTimer.Dispose();
        }
    }
}
