/*
 * Fetches one player's statistics from a stats web API and parses them out of plain-text responses
 * with regular expressions. Start first resolves the player's id by scanning a
 * whitespace-separated players list, then runs a loop that calls UpdateStatsAsync every 15 seconds
 * until Stop cancels its token. Each update requests a summary and a rank page built from the id
 * and name, extracts the values, stores them as the latest PlayerStats and raises StatsUpdated.
 * Failures are logged and that cycle is skipped; a 404 on the summary triggers a fresh id lookup
 * that takes effect on the next cycle.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Microsoft.Extensions.Logging;

namespace EvnoRex
{
    public class StatsService
    {
        // Lấy URL từ RemoteConfigService
        private string PlayersDataUrl => RemoteConfigService.Current.Config.PlayersDataUrl;
        
        private readonly System.Timers.Timer _updateTimer;
        private PlayerStats? _currentStats;
        /// <summary>
        /// Static, so every instance shares one HttpClient and its connection pool.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        private readonly string _playerName;
        /// <summary>
        /// Stays "0" when the lookup fails or finds no match, and that value is still used in the
        /// request URLs.
        /// </summary>
        private string _playerId;
        private readonly ILogger<StatsService> _logger;
        /// <summary>
        /// Set before any await in Start so a second Start during the id lookup is rejected.
        /// </summary>
        private bool _isRunning;
        private const int UpdateIntervalSeconds = 15;
        /// <summary>
        /// Recreated on each Start and nulled by Stop, which is what allows Start to run again
        /// after Stop.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;

        public event EventHandler<PlayerStats>? StatsUpdated;

        public StatsService(string playerName, ILogger<StatsService> logger)
        {
            _playerName = playerName ?? throw new ArgumentNullException(nameof(playerName));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            
            // Setup timer for periodic updates
            _updateTimer = new System.Timers.Timer(UpdateIntervalSeconds * 1000);
            _updateTimer.Elapsed += async (s, e) => await UpdateStatsAsync();
            
            _playerId = "0"; // Default player ID
            _logger.LogInformation($"Stats service initialized for player: {playerName}");
        }
        
        /// <summary>
        /// Example: the line "42 Sniper" splits into ["42", "Sniper"]; for player "sniper" the
        /// case-insensitive compare matches and "42" is returned. Only the second token is
        /// compared, so a name containing a space never matches, and the first matching line wins.
        /// </summary>
        private async Task<string> GetPlayerIdAsync()
        {
            try
            {
                var content = await _httpClient.GetStringAsync(PlayersDataUrl);
                var allLines = content.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                
                foreach (var line in allLines)
                {
                    var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2 && parts[1].Equals(_playerName, StringComparison.OrdinalIgnoreCase))
                    {
                        return parts[0];
                    }
                }
                return "0"; // Return default player ID if not found
            }
            catch (Exception)
            {
                // Network and parse failures return the same "0" as a missing name, so the caller
                // cannot tell them apart.
                return "0"; // Return default player ID on error
            }
        }

        /// <summary>
        /// Returns to the caller at the first await; the polling loop then runs in the background
        /// until Stop cancels it.
        /// </summary>
        public async void Start()
        {
            if (_isRunning)
            {
                _logger.LogWarning("Stats service is already running");
                return;
            }

            _isRunning = true;
            _cancellationTokenSource = new CancellationTokenSource();
            // Kept in a local so the loop keeps a valid token after Stop nulls the source.
            var cancellationToken = _cancellationTokenSource.Token;
            
            // Get player ID first
            _playerId = await GetPlayerIdAsync();
            // Stop may have been called during the lookup; its token is then already cancelled.
            if (cancellationToken.IsCancellationRequested)
                return;
            
            _logger.LogInformation($"Starting stats service for player: {_playerName} (PID: {_playerId})");
            
            // Start the update loop
            await Task.Run(async () => 
            {
                try
                {
                    // The first update runs immediately and the 15-second delay follows it.
                    // Cancellation is checked only between updates, so an update in progress
                    // finishes first.
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        await UpdateStatsAsync();
                        await Task.Delay(TimeSpan.FromSeconds(UpdateIntervalSeconds), cancellationToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancelling the token during Task.Delay throws here, which is the normal exit
                    // path after Stop.
                    _logger.LogInformation("Stats service stopped");
                }
                catch (Exception ex)
                {
                    _logger.LogError("Error in stats service: {Error}", ex.Message);
                }
            }, cancellationToken);
        }

        public void Stop()
        {
            if (!_isRunning)
                return;
                
            _logger.LogInformation($"Stopping stats service for player: {_playerName}");
            _isRunning = false;
            // Cancel wakes the pending delay so the loop exits without waiting out the rest of the
            // 15 s.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }

        private async Task UpdateStatsAsync()
        {
            if (string.IsNullOrEmpty(_playerName))
            {
                _logger.LogError("Cannot update stats: player name is empty");
                return;
            }

            try
            {
                _logger.LogDebug($"Updating stats for player: {_playerName}");
                
                // Construct API URLs using params
                string statsApiUrl = RemoteConfigService.Current.Config.StatsApiBaseUrl;
                // The base URL is joined without a separator, so it must end with "/"; e.g. id 42
                // and name Sniper give "<base>players/42:Sniper/summary-short-a?forceOk=1".
                string statsUrl = $"{statsApiUrl}players/{_playerId}:{_playerName}/summary-short-a?forceOk=1";
                string rankUrl = $"{statsApiUrl}players/{_playerId}:{_playerName}/rank?forceOk=1";
                _logger.LogDebug($"Fetching stats from: {statsUrl}");
                
                using var response = await _httpClient.GetAsync(statsUrl);
                // The rank request is sent only after the summary response arrives; both must
                // succeed for the cycle to continue.
                using var rankResponse = await _httpClient.GetAsync(rankUrl);
                
                if (!response.IsSuccessStatusCode || !rankResponse.IsSuccessStatusCode)
                {
                    _logger.LogWarning($"Error fetching stats: {response.StatusCode} - {response.ReasonPhrase}");
                    
                    // If the player ID might have changed, try to refresh it
                    if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        // Only a 404 on the summary triggers the lookup; the new id is used on the
                        // next cycle, not retried now.
                        var newPlayerId = await GetPlayerIdAsync();
                        if (newPlayerId != _playerId)
                        {
                            _playerId = newPlayerId;
                            // Don't immediately retry to avoid infinite loops
                            return;
                        }
                    }
                    return;
                }

                var statsText = await response.Content.ReadAsStringAsync();
                var rankText = await rankResponse.Content.ReadAsStringAsync();

                // Parse the stats from the text
                try
                {
                    // Extract values using regular expressions
                    var timeMatch = Regex.Match(statsText, @"(\d+,?\d*)h\s+(\d+)m\s+played");
                    if (!timeMatch.Success)
                    {
                        throw new FormatException($"Could not parse time played from: {statsText}");
                    }

                    // Example: "1,234h 56m played" captures "1,234" and "56"; removing the comma
                    // gives 1234 hours and 56 minutes.
                    var hours = int.Parse(timeMatch.Groups[1].Value.Replace(",", ""), CultureInfo.InvariantCulture);
                    var minutes = int.Parse(timeMatch.Groups[2].Value, CultureInfo.InvariantCulture);

                    // Each pattern takes the number right before its label, e.g. "1.52 K/D" yields
                    // 1.52; invariant culture keeps "." as the decimal separator on any machine
                    // locale.
                    var kdMatch = Regex.Match(statsText, @"(\d+\.?\d*)\s*K/D");
                    var spmMatch = Regex.Match(statsText, @"(\d+\.?\d*)\s*SPM");
                    var kpmMatch = Regex.Match(statsText, @"(\d+\.?\d*)\s*KPM");
                    var accMatch = Regex.Match(statsText, @"(\d+\.?\d*)%\s*accuracy");

                    // All four values are required; a missing one throws into the catch below, so
                    // no partial stats are stored and the previous _currentStats and event state
                    // stay unchanged.
                    if (!kdMatch.Success || !spmMatch.Success || !kpmMatch.Success || !accMatch.Success)
                    {
                        throw new FormatException("Could not parse one or more stat values");
                    }

                    var kdRatio = double.Parse(kdMatch.Groups[1].Value, CultureInfo.InvariantCulture);
                    var scorePerMinute = double.Parse(spmMatch.Groups[1].Value, CultureInfo.InvariantCulture);
                    var killsPerMinute = double.Parse(kpmMatch.Groups[1].Value, CultureInfo.InvariantCulture);
                    var accuracy = double.Parse(accMatch.Groups[1].Value, CultureInfo.InvariantCulture);

                    // Parse rank
                    var rankMatch = Regex.Match(rankText, @"rank is:\s*(.+)");
                    // "." does not match a newline, so the rank is the rest of the line after
                    // "rank is:", trimmed; without a match it becomes "Unknown".
                    string rank = rankMatch.Success ? rankMatch.Groups[1].Value.Trim() : "Unknown";
                    
                    _currentStats = new PlayerStats
                    {
                        Name = _playerName,
                        LastUpdate = DateTime.Now,
                        Rank = rank,
                        HoursPlayed = hours,
                        MinutesPlayed = minutes,
                        KdRatio = kdRatio,
                        ScorePerMinute = scorePerMinute,
                        KillsPerMinute = killsPerMinute,
                        Accuracy = accuracy,
                        StatsLink = $"{RemoteConfigService.Current.Config.StatsWebUrl}?pid={_playerId}" // Lưu URL trang web, không phải URL API
                    };
                    _logger.LogDebug($"Successfully updated stats for player: {_playerName}");
                    // Raised from the Task.Run loop on a thread-pool thread; subscribers that
                    // touch the UI must marshal themselves.
                    StatsUpdated?.Invoke(this, _currentStats);
                }
                catch (Exception ex)
                {
                    _logger.LogError("Error parsing stats response: {StatsText}", ex);
                    return;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Error updating stats for player {PlayerName}: {Error}", _playerName, ex.Message);
            }
        }
        
        /// <summary>
        /// Null until the first update parses successfully; afterwards it holds the last successful
        /// result.
        /// </summary>
        public PlayerStats? GetCurrentStats() => _currentStats;
    }
}
