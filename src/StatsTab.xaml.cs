using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Navigation;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;

namespace EvnoRex
{
    /// <summary>
    /// Логика взаимодействия для StatsTab.xaml
    /// </summary>
    public partial class StatsTab : UserControl
    {
        private readonly ILogger<StatsTab> _logger;
        private StatsService? _statsService;
        private bool _isInitialized;
        
        /// <summary>
        /// Конструктор по умолчанию для XAML
        /// </summary>
        public StatsTab()
        {
            InitializeComponent();
            // Without a logger argument, one is built from a console-only factory, so this path
            // never uses the application's logging setup.
            _logger = LoggerFactory.Create(builder => builder.AddConsole()).CreateLogger<StatsTab>();
            // The service stays null until SetPlayerName or Start creates it; Stop tolerates that
            // with a null-conditional call.
            _statsService = null; // Будет создан при установке имени игрока
            _isInitialized = false;
        }
        
        /// <summary>
        /// Конструктор с параметрами
        /// </summary>
        public StatsTab(string playerName, ILogger<StatsTab> logger)
        {
            InitializeComponent();
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            
            // The logger is checked before the name, so a null logger is reported even when the
            // name is also blank.
            if (string.IsNullOrWhiteSpace(playerName))
            {
                throw new ArgumentException("Player name cannot be empty", nameof(playerName));
            }
            
            // Create logger factory for StatsService
            var serviceLoggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
            var statsServiceLogger = serviceLoggerFactory.CreateLogger<StatsService>();
            _statsService = new StatsService(playerName, statsServiceLogger);
            // Each service created in this class gets the same handler subscription; only
            // SetPlayerName unsubscribes it, from the service it replaces.
            _statsService.StatsUpdated += OnStatsUpdated;
            
            // Set initial player name
            PlayerNameText.Text = playerName;
        }
        
        /// <summary>
        /// Start the stats service
        /// </summary>
        public void Start()
        {
            // Start is idempotent: a second call while running only logs and does not restart the
            // service.
            if (_isInitialized)
            {
                _logger.LogDebug("Stats service is already running");
                return;
            }
            
            _logger.LogInformation("Starting stats service for player statistics tab");
            
            // Если _statsService является null, создаем его здесь
            if (_statsService == null)
            {
                var serviceLoggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
                var statsServiceLogger = serviceLoggerFactory.CreateLogger<StatsService>();
                
                // Если имя игрока не установлено (null), используем имя по умолчанию
                string playerName = PlayerNameText.Text;
                if (string.IsNullOrWhiteSpace(playerName))
                {
                    // Blank or empty text falls back to this placeholder, so Start always has a
                    // non-empty name.
                    playerName = "Unknown Player";
                }
                
                _statsService = new StatsService(playerName, statsServiceLogger);
                _statsService.StatsUpdated += OnStatsUpdated;
            }
            
            _statsService.Start();
            // The flag is set only after the service starts; if Start throws, the tab stays marked
            // as not running.
            _isInitialized = true;
        }
        
        /// <summary>
        /// Stop the stats service
        /// </summary>
        public void Stop()
        {
            if (!_isInitialized)
            {
                _logger.LogDebug("Stats service is not running");
                return;
            }
            
            _logger.LogInformation("Stopping stats service for player statistics tab");
            _statsService?.Stop();
            // Clearing the flag lets a later Start run again on the same service instance.
            _isInitialized = false;
        }
        
        /// <summary>
        /// Update player name
        /// </summary>
        public void SetPlayerName(string playerName)
        {
            if (string.IsNullOrWhiteSpace(playerName))
            {
                _logger.LogWarning("Player name cannot be empty");
                return;
            }
            
            // A service keeps the name it was created with, so an existing one is replaced below.
            PlayerNameText.Text = playerName;
            
            // If _statsService is null, create it now
            if (_statsService == null)
            {
                var serviceLoggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
                var statsServiceLogger = serviceLoggerFactory.CreateLogger<StatsService>();
                _statsService = new StatsService(playerName, statsServiceLogger);
                _statsService.StatsUpdated += OnStatsUpdated;
                _logger.LogInformation($"Stats service created for player: {playerName}");
            }
            else
            {
                bool wasRunning = _isInitialized;
                Stop();
                _statsService.StatsUpdated -= OnStatsUpdated;
                _statsService = new StatsService(playerName, LoggerFactory.Create(builder => builder.AddConsole()).CreateLogger<StatsService>());
                _statsService.StatsUpdated += OnStatsUpdated;
                if (wasRunning)
                    Start();
                _logger.LogInformation($"Player name updated to: {playerName}");
            }
        }
        
        /// <summary>
        /// Handle stats updated event
        /// </summary>
        private void OnStatsUpdated(object? sender, PlayerStats? stats)
        {
            // A null update is dropped with a warning and leaves the previous values on screen.
            if (stats == null)
            {
                _logger.LogWarning("Received null stats update");
                return;
            }
                
            // Запускаем обновление UI в основном потоке
            Dispatcher.Invoke(() => 
            {
                try
                {
                    // Обновляем базовую информацию
                    PlayerNameText.Text = stats.Name;
                    RankText.Text = stats.Rank;
                    RankLabelText.Text = stats.RankLabel;
                    
                    // Обновляем время в игре
                    string timeText = stats.HoursPlayed > 0 
                        ? $"{stats.HoursPlayed}h {stats.MinutesPlayed}m"
                        : $"{stats.MinutesPlayed}m";
                    TimePlayedText.Text = timeText;
                    
                    // Обновляем игровые показатели
                    KdRatioText.Text = $"{stats.KdRatio:N2}";
                    TotalKillsText.Text = $"{stats.TotalKills:N0}";
                    KillsPerMinuteText.Text = $"{stats.KillsPerMinute:N2}";
                    AccuracyText.Text = $"{stats.Accuracy:N1}%";
                    ScorePerMinuteText.Text = $"{stats.ScorePerMinute:N1}";
                    
                    // Обновляем информацию о последнем обновлении
                    LastUpdateText.Text = stats.LastUpdate.ToString("g");
                    
                    // Обновляем ссылку статистики
                    StatsLink.NavigateUri = new Uri(stats.StatsLink);
                    
                    _logger.LogDebug($"Updated UI with stats for player {stats.Name}");
                }
                catch (Exception ex)
                {
                    _logger.LogError("Error updating stats UI: {Error}", ex.Message);
                }
            });
        }
        
        /// <summary>
        /// Обработка нажатия на ссылку
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // Открыть ссылку в браузере
                Process.Start(new ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                });
                // Handled is set only on success, so a failed launch leaves the event unhandled.
                e.Handled = true;
            }
            catch (Exception ex)
            {
                _logger.LogError("Error opening stats link: {Error}", ex.Message);
                // The dialog is shown as well as the log entry because console logging is not
                // visible to the user.
                MessageBox.Show("Could not open the stats link. Please try copying it manually.", 
                                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
