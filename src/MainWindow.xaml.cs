/*
 * Runs the launcher's main window. It connects its controls to services for server monitoring,
 * notifications, donations, mod downloads and game launching, and keeps persisted choices in
 * AppSettings.Default. The constructor creates one shared HttpClient and the services, hooks their
 * events onto the UI dispatcher, and resolves the game path. MainWindow_Loaded then passes the
 * first-run gate, starts monitoring and timers, and queues background mod checks, profile loading,
 * update checks and anti-cheat. Most handlers read the game path from settings; ApplyGamePath
 * derives _modPath and _relaxModPath from it and refreshes the status tile. Closing hides the
 * window to the tray unless _isClosing has been set by the exit or update paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using System.Reflection;
using System.Linq.Expressions;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using System.Collections.ObjectModel;
using Application = System.Windows.Application;
using System.Threading;
using Timer = System.Threading.Timer;
using System.Windows.Threading;
using System.Text.Json;
using System.Text.Json.Serialization;
using Brushes = System.Windows.Media.Brushes;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using System.Runtime.InteropServices;
using EvnoRex.Properties;
using EvnoRex.Models;
using EvnoRex.Services;
using System.Resources;
using Microsoft.Extensions.Logging;

namespace EvnoRex
{
    public partial class MainWindow : System.Windows.Window  // глобальный класс WPF Window
    {
        /// <summary>
        /// Game path for which the optional-content labels were last inspected; a null setting is
        /// stored as an empty string. RefreshOptionalContentAsync skips inspection when the current
        /// path equals this, unless it is called with force.
        /// </summary>
        private string? _optionalCheckedPath;
        /// <summary>
        /// Ticket counter for optional-content refreshes. Each refresh takes the next value and
        /// writes labels only if its value is still current. For example, refresh A takes 3 and
        /// refresh B takes 4 while A is awaiting; A's results are then dropped because 3 != 4.
        /// </summary>
        private int _optionalCheckVersion;
        /// <summary>
        /// Reentry guard for InstallOptionalContentAsync. It is only read and written on the UI
        /// thread, so a plain bool is enough. It is cleared in that method's finally block, even
        /// when the install fails.
        /// </summary>
        private bool _optionalInstalling;

        /// <summary>
        /// Inspects the "hdHud" and "commanderSpotOff" sets for the current game path and shows
        /// their state on the two labels. It is started fire-and-forget from UpdateGameFilesStatus,
        /// so it can run repeatedly. The path cache, the version ticket and the shared file gate
        /// keep overlapping calls from showing stale or half-written results.
        /// </summary>
        private async Task RefreshOptionalContentAsync(bool force = false)
        {
            // UpdateGameFilesStatus starts this refresh before it checks any controls, so a
            // missing label ends the call here without touching the path cache.
            if (HdHudState is null) return;
            var path = AppSettings.Default.GamePath ?? "";
            // An unchanged path is not re-inspected unless force is true.
            // InstallOptionalContentAsync and GameInstallButton_Click pass force because files can
            // change while the path stays the same.
            if (!force && path == _optionalCheckedPath) return;
            _optionalCheckedPath = path;
            var version = ++_optionalCheckVersion;
            // Placeholder text and gray color show that a check is in progress until
            // SetOptionalState replaces them.
            HdHudState.Text = CommanderSpotState.Text = "…";
            HdHudState.Foreground = CommanderSpotState.Foreground = System.Windows.Media.Brushes.Gray;
            // The same gate is held by InstallOptionalContentAsync, so an inspection waits until
            // an install has finished writing files rather than reading them midway.
            await OptionalContentService.FileGate.WaitAsync();
            try
            {
                var svc = new OptionalContentService(RemoteConfigService.Current.Config);
                // Both inspections run on the thread pool, one after the other; only the label
                // updates below need the UI thread, which the await resumes on.
                var hd = await Task.Run(() => svc.InspectAsync(path, "hdHud"));
                var m = await Task.Run(() => svc.InspectAsync(path, "commanderSpotOff"));
                // Discards results when a newer refresh has started or the game path changed
                // during the awaits. The finally block still releases the gate on this early
                // return.
                if (version != _optionalCheckVersion || path != (AppSettings.Default.GamePath ?? "")) return;
                SetOptionalState(HdHudState, hd);
                SetOptionalState(CommanderSpotState, m);
            }
            catch (Exception ex)
            {
                LauncherLogger.LogError("Optional file verification failed", ex);
                // Only the newest refresh may mark the labels as unknown; an older failing refresh
                // leaves the newer one's output alone.
                if (version == _optionalCheckVersion)
                {
                    SetOptionalState(HdHudState, OptionalContentState.Unknown);
                    SetOptionalState(CommanderSpotState, OptionalContentState.Unknown);
                }
            }
            finally { OptionalContentService.FileGate.Release(); }
        }

        /// <summary>
        /// Maps an inspection result to localized text and color. Language "ru" picks Russian and
        /// any other value English. Installed is green, Partial is orange, and every other state,
        /// including Original and Unknown, is gray.
        /// </summary>
        private static void SetOptionalState(System.Windows.Controls.TextBlock label, OptionalContentState state)
        {
            var ru = AppSettings.Default.Language == "ru";
            label.Text = state switch
            {
                OptionalContentState.Installed => ru ? "✓ Установлено" : "✓ Installed",
                OptionalContentState.Original => ru ? "Не установлено" : "Not installed",
                OptionalContentState.Partial => ru ? "● Требует восстановления" : "● Needs repair",
                _ => ru ? "Состояние неизвестно" : "State unknown",
            };
            label.Foreground = state == OptionalContentState.Installed
                ? System.Windows.Media.Brushes.ForestGreen
                : state == OptionalContentState.Partial ? System.Windows.Media.Brushes.DarkOrange : System.Windows.Media.Brushes.Gray;
        }

        /// <summary>
        /// Installs the optional file set named by set ("hdHud", "commanderSpotOff" or "original",
        /// as passed by the click handlers) after a confirmation dialog. It does nothing while
        /// another install runs or when ValidateGamePath fails. The three tiles stay disabled and
        /// the file gate stays held until the finally block.
        /// </summary>
        private async Task InstallOptionalContentAsync(string set)
        {
            if (_optionalInstalling || !ValidateGamePath()) return;
            var ru = AppSettings.Default.Language == "ru";
            // The "original" set gets a restore-specific question; every other set gets the
            // compatibility warning. Any answer other than Yes returns before any state is
            // changed.
            if (MessageBox.Show(set == "original"
                ? (ru ? "Восстановить оригинальные шрифты, меню и командирский спот? HD HUD будет отключён." : "Restore original fonts, menus and commander spot? HD HUD will be disabled.")
                : (ru ? "Установить выбранное дополнение? Изменённые файлы могут быть несовместимы с некоторыми серверами BF2HUB." : "Install this optional feature? Modified files may be incompatible with some BF2HUB servers."),
                "PelneRex", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
            // The path is captured before the gate is awaited, so the install uses the folder that
            // was validated even if the setting changes during the wait.
            var path = AppSettings.Default.GamePath;
            _optionalInstalling = true;
            HdHudTile.IsEnabled = CommanderSpotTile.IsEnabled = OriginalFilesTile.IsEnabled = false;
            await OptionalContentService.FileGate.WaitAsync();
            try
            {
                HdHudState.Text = CommanderSpotState.Text = "…";
                HdHudState.Foreground = CommanderSpotState.Foreground = System.Windows.Media.Brushes.Gray;
                DownloadProgressBar.Visibility = StatusTextBlock.Visibility = Visibility.Visible;
                DownloadProgressBar.IsIndeterminate = true;
                try
                {
                    var svc = new OptionalContentService(RemoteConfigService.Current.Config);
                    // Progress<string> is created on the UI thread, so status texts reported from
                    // inside InstallAsync are posted back to it and can set StatusTextBlock
                    // directly.
                    var progress = new System.Progress<string>(text => StatusTextBlock.Text = text);
                    // The returned count is the number of files downloaded; the message box shows
                    // it as is, including zero.
                    int downloaded = await svc.InstallAsync(_httpClient, path, set, progress);
                    MessageBox.Show(ru ? $"Файлы проверены. Загружено: {downloaded}." : $"Files verified. Downloaded: {downloaded}.", "PelneRex");
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, ru ? "Ошибка" : "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
            }
            finally
            {
                // The gate must be released before the refresh below, because that refresh waits
                // on the same gate and would otherwise block on this call's own hold.
                OptionalContentService.FileGate.Release();
                _optionalInstalling = false;
                HdHudTile.IsEnabled = CommanderSpotTile.IsEnabled = OriginalFilesTile.IsEnabled = true;
                DownloadProgressBar.Visibility = StatusTextBlock.Visibility = Visibility.Collapsed;
                DownloadProgressBar.IsIndeterminate = false;
                // The refresh is forced because the path did not change but the files on disk may
                // have.
                await RefreshOptionalContentAsync(force: true);
            }
        }

        /// <summary>
        /// The main server base URL, read from the remote config on every access. Callers append
        /// file names with no separator, for example SERVER_URL + "BF2.exe", so the configured
        /// value is expected to end with a slash.
        /// </summary>
        private static string SERVER_URL => RemoteConfigService.Current.Config.MainServerUrl;
        /// <summary>
        /// Web panel base URL from settings. SendPingToWebPanel appends "/api/launcher/ping" as is,
        /// while LoadInfraStatusAsync first trims a trailing slash.
        /// </summary>
        private string WEB_PANEL_URL => AppSettings.Default.WebPanelUrl;
        /// <summary>
        /// The single HttpClient shared by this window and the services built in the constructor.
        /// Its five-minute timeout therefore applies to every request they make through it.
        /// </summary>
        private System.Net.Http.HttpClient _httpClient;
        private readonly ProfileManager _profileManager;
        private readonly ServerMonitorService _serverMonitor;
        private readonly NotificationService _notificationService;
        private readonly DonationService _donationService;
        private readonly GameLaunchService _gameLaunchService;
        private ManifestData? _manifest;
        /// <summary>
        /// Folder of the mod checked by ModDownloadService. ApplyGamePath or BrowseButton_Click set
        /// it to &lt;game path&gt;\mods\bf2rw; it stays null until a game path is known.
        /// </summary>
        private string? _modPath;
        /// <summary>
        /// Folder of the mod checked by RelaxModDownloadService, &lt;game path&gt;\mods\bf2, set
        /// together with _modPath.
        /// </summary>
        private string? _relaxModPath;
        private StatsTab? _statsTab;
        /// <summary>
        /// Bound to ServersListView in the constructor. UpdateServerList clears and refills it on
        /// the UI thread each time the monitor reports.
        /// </summary>
        private readonly ObservableCollection<ServerInfo> _servers;
        /// <summary>
        /// The last filter button passed to FilterEvents_Click. UpdateEventsList replays it so a
        /// background events refresh keeps the user's chosen filter. While it is null, the
        /// unfiltered branch is used.
        /// </summary>
        private object? _eventsFilter;
        /// <summary>
        /// The UI dispatcher, captured in the constructor (which runs on the UI thread). It is used
        /// to marshal service events and list edits onto that thread.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher _dispatcher;
        /// <summary>
        /// The System.Threading timers below invoke their callbacks on thread-pool threads, not on
        /// the UI thread.
        /// </summary>
        private Timer? _pingTimer;
        private Timer? _infraStatusTimer;
        private Timer? _donationTimer;
        /// <summary>
        /// Identifier sent with each ping. InitializeWebPanelPing sets it from GenerateClientId
        /// before the ping timer starts.
        /// </summary>
        private string? _clientId;
        private Forms.NotifyIcon? _trayIcon;
        /// <summary>
        /// When false, MainWindow_Closing cancels the close and hides to the tray. Application
        /// exit, ExitApplication and a successful update set it so the window really closes.
        /// </summary>
        private bool _isClosing = false;
        /// <summary>
        /// Set while code assigns AutoVerifyGameFilesCheckBox.IsChecked, so
        /// AutoVerifyGameFilesCheckBox_Changed does not treat the assignment as a user choice and
        /// save it.
        /// </summary>
        private bool _isInitializingAutoVerifySetting;
        /// <summary>
        /// Process name without the ".exe" extension, as Process.GetProcessesByName expects.
        /// </summary>
        private const string Bf2ProcessName = "BF2";

        /// <summary>
        /// Builds the window and its services, subscribes to their events and window events,
        /// restores saved settings into controls, and creates a desktop shortcut on first start.
        /// Any exception is logged and rethrown, so the window is not created half-initialized.
        /// </summary>
        public MainWindow()
        {
            try
            {
                LauncherLogger.LogInfo("=== Начало инициализации MainWindow ===");
                
                // Инициализируем компоненты WPF UI
                LauncherLogger.LogInfo("Вызываем InitializeComponent()");
                // Must run first: every later step touches named controls such as ServersListView,
                // GamePathTextBox or the status tiles, which do not exist before it.
                InitializeComponent();
                LauncherLogger.LogInfo("InitializeComponent() завершен успешно");
                
                LauncherLogger.LogInfo("Создаем HTTP клиент");
                // This client is handed to ServerMonitorService and NotificationService below, so
                // they share its connection pool and timeout.
                _httpClient = new System.Net.Http.HttpClient
                {
                    Timeout = TimeSpan.FromMinutes(5)
                };
                LauncherLogger.LogInfo("HTTP клиент создан");
                
                LauncherLogger.LogInfo("Создаем ProfileManager");
                _profileManager = new ProfileManager();
                LauncherLogger.LogInfo("ProfileManager создан");
                
                LauncherLogger.LogInfo("Создаем ServerMonitorService");
                _serverMonitor = new ServerMonitorService(_httpClient);
                LauncherLogger.LogInfo("ServerMonitorService создан");
                
                LauncherLogger.LogInfo("Создаем NotificationService");
                _notificationService = new NotificationService(_httpClient);
                LauncherLogger.LogInfo("NotificationService создан");
                
                LauncherLogger.LogInfo("Создаем DonationService");
                _donationService = new DonationService();
                // DonationInfoUpdated is forwarded to the web panel by OnDonationInfoUpdated; the
                // handler itself does no UI work.
                _donationService.DonationInfoUpdated += OnDonationInfoUpdated;
                LauncherLogger.LogInfo("DonationService создан");
                
                LauncherLogger.LogInfo("Создаем GameLaunchService");
                _gameLaunchService = new GameLaunchService();
                LauncherLogger.LogInfo("GameLaunchService создан");
                
                LauncherLogger.LogInfo("Все сервисы созданы успешно");

                // Инициализируем коллекции и диспетчер
                _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                // The collection is attached to the list before monitoring starts, so the first
                // ServersUpdated event already has a bound target.
                _servers = new ObservableCollection<ServerInfo>();
                ServersListView.ItemsSource = _servers;

                // Подписываемся на события обновления серверов
                _serverMonitor.ServersUpdated += (s, servers) =>
                {
                    // Service events can come from background threads, so updates are marshalled
                    // with Invoke. UpdateServerList also invokes, but a nested Invoke on the UI
                    // thread runs at once.
                    _dispatcher.Invoke(new Action(() => UpdateServerList(servers)));
                };
                // Monitoring errors are only written to the console; nothing is shown to the user.
                _serverMonitor.ErrorOccurred += (s, ex) =>
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        System.Console.WriteLine("[Error] Server monitoring error: " + ex.Message);
                    }));
                };

                // Подписываемся на события обновления уведомлений
                _notificationService.EventsUpdated += (s, events) =>
                {
                    _dispatcher.Invoke(new Action(() => UpdateEventsList(events)));
                };
                _notificationService.ErrorOccurred += (s, ex) =>
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        System.Console.WriteLine("[Error] Notification service error: " + ex.Message);
                    }));
                };

                LauncherLogger.LogInfo("Загружаем путь к игре");
                // Resolves and persists a game path if none is saved, and through ApplyGamePath
                // sets the mod paths and status tile. It must run before InitializeLanguage and
                // the status update below, which read the resulting state.
                LoadGamePath();
                LauncherLogger.LogInfo("Путь к игре загружен");
                
                LauncherLogger.LogInfo("Подписываемся на события окна");
                Loaded += MainWindow_Loaded;
                StateChanged += MainWindow_StateChanged;
                Closing += MainWindow_Closing;
                LauncherLogger.LogInfo("События окна подключены");

                // Инициализируем выбранный язык после создания компонентов WPF UI
                LauncherLogger.LogInfo("Инициализируем язык");
                // Applies the saved language, or "ru" when unset, before the status texts are
                // built from localized resources.
                InitializeLanguage();
                LauncherLogger.LogInfo("Язык инициализирован");
                // The flag stops AutoVerifyGameFilesCheckBox_Changed from saving during this
                // assignment; without it, loading the window would mark the auto-verify prompt as
                // already shown.
                _isInitializingAutoVerifySetting = true;
                AutoVerifyGameFilesCheckBox.IsChecked = AppSettings.Default.AutoVerifyGameFiles;
                _isInitializingAutoVerifySetting = false;
                P2pSharingToggle.IsChecked = AppSettings.Default.P2pEnabled;
                // P2pEnabled can change outside this window, possibly off the UI thread, so the
                // toggle is resynchronized with BeginInvoke instead of being set directly.
                AppSettings.Default.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(AppSettings.P2pEnabled))
                        Dispatcher.BeginInvoke(new Action(() => P2pSharingToggle.IsChecked = AppSettings.Default.P2pEnabled));
                };
                UpdateGameFilesStatus();
                
                // The tray icon is created once the window reaches the Loaded dispatcher priority;
                // MainWindow_Loaded creates it itself if it is still missing or hidden by then.
                Dispatcher.BeginInvoke(new Action(() => InitializeTrayIcon()), System.Windows.Threading.DispatcherPriority.Loaded);
                
                LauncherLogger.LogInfo("Web panel ping waits for first-run consent");
                LauncherLogger.LogInfo("Подписываемся на событие выхода из приложения");
                // Setting _isClosing on application exit lets MainWindow_Closing run its dispose
                // branch instead of cancelling. Disposing the tray icon removes it from the
                // notification area.
                Application.Current.Exit += (s, e) =>
                {
                    _isClosing = true;
                    _trayIcon?.Dispose();
                };

                LauncherLogger.LogInfo("Проверяем необходимость создания ярлыка");
                // The flag is set and saved even when CreateShortcut fails, because that method
                // swallows its errors, so creation is attempted only once per settings store.
                if (!AppSettings.Default.ShortcutCreated)
                {
                    LauncherLogger.LogInfo("Создаем ярлык");
                    CreateShortcut();
                    AppSettings.Default.ShortcutCreated = true;
                    AppSettings.Default.Save();
                    LauncherLogger.LogInfo("Ярлык создан");
                }
                else
                {
                    LauncherLogger.LogInfo("Ярлык уже создан ранее");
                }
                
                LauncherLogger.LogInfo("=== MainWindow инициализирован успешно ===");
            }
            catch (Exception ex)
            {
                LauncherLogger.LogError("Критическая ошибка в конструкторе MainWindow", ex);
                throw; // Перебрасываем исключение дальше
            }
        }

        /// <summary>
        /// Turns a close request into hide-to-tray unless _isClosing is set. Without a visible tray
        /// icon the window is shown again with a warning, so it cannot become unreachable.
        /// </summary>
        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_isClosing)
            {
                // Отменяем закрытие и скрываем в трей
                e.Cancel = true;
                if (_trayIcon != null && _trayIcon.Visible)
                {
                    Hide();
                    _trayIcon.ShowBalloonTip(3000, "PelneRex Launcher", "Приложение свернуто в системный трей", Forms.ToolTipIcon.Info);
                }
                else
                {
                    Show();
                    MessageBox.Show("Ошибка: не удалось свернуть в системный трей. Приложение будет показано снова.", "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
            }
            else
            {
                // Освобождаем ресурсы при реальном закрытии
                _serverMonitor?.Dispose();
                // Disposing the monitors happens only on a real close; a hide to tray keeps them
                // running.
                _notificationService?.Dispose();
            }
        }

        /// <summary>
        /// Creates a desktop .lnk that points to the running executable, through PowerShell and the
        /// WScript.Shell COM object. Every failure is swallowed, and the UI thread blocks until
        /// PowerShell exits.
        /// </summary>
        private void CreateShortcut()
        {
            try
            {
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string shortcutPath = System.IO.Path.Combine(desktopPath, "PelneRex Launcher.lnk");
                // MainModule of the current process gives the full path of the running executable;
                // it is used both as the shortcut target and as its icon source.
                string exePath = Process.GetCurrentProcess().MainModule!.FileName!;

                // Апострофы в путях удваиваются для строк PowerShell в одинарных кавычках
                string quotedShortcutPath = shortcutPath.Replace("'", "''");
                // Inside a single-quoted PowerShell string an apostrophe is written twice. For
                // example, C:\Bob's\app.exe becomes 'C:\Bob''s\app.exe', which PowerShell reads
                // back as the original path.
                string quotedExePath = exePath.Replace("'", "''");
                string quotedWorkingDirectory = (System.IO.Path.GetDirectoryName(exePath) ?? string.Empty).Replace("'", "''");

                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Arguments = $"-Command \"$WshShell = New-Object -comObject WScript.Shell; " +
                                  $"$Shortcut = $WshShell.CreateShortcut('{quotedShortcutPath}'); " +
                                  $"$Shortcut.TargetPath = '{quotedExePath}'; " +
                                  $"$Shortcut.WorkingDirectory = '{quotedWorkingDirectory}'; " +
                                  $"$Shortcut.Description = 'PelneRex Launcher'; " +
                                  $"$Shortcut.IconLocation = '{quotedExePath}'; " +
                                  $"$Shortcut.Save()\"",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    
                    // WaitForExit keeps the constructor here until the shortcut is saved.
                    // Process.Start may return null, hence the null-conditional call.
                    using (Process? process = Process.Start(psi))
                    {
                        process?.WaitForExit();
                    }
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Startup sequence once the window is loaded. Order matters: the theme is applied first,
        /// the first-run gate can end the app, and everything after it assumes consents and a game
        /// path have been settled. Background work is queued without awaiting, except the startup
        /// file check. Any exception from this sequence is shown in one message box.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                App.ApplyTheme(AppSettings.Default.Theme ?? "Light");
                UpdateThemeButtonText();

                // A false result means the wizard was cancelled without the required consents, so
                // the launcher exits before any monitoring or network work starts.
                if (!EnsureFirstRunCompleted())
                {
                    ExitApplication();
                    return;
                }

                        // Asks once whether files should be verified at startup; the answer is
                        // saved and decides the branch just below.
                        PromptForAutomaticGameVerification();

                        if (AppSettings.Default.AutoVerifyGameFiles)
                        {
                            await RunStartupGameFileCheckAsync();
                        }
                        else
                        {
                            UpdateGameFilesStatus();
                        }

                        // Not awaited: P2P startup runs in the background while the window keeps
                        // loading.
                        PeerDownloadService.Instance.SetEnabledAsync(AppSettings.Default.P2pEnabled);
                        SharingReminder.OnLauncherLoaded(this);

                // The ping timer is started only with data-collection consent; SendPingToWebPanel
                // checks the consent again on every tick.
                if (AppSettings.Default.DataCollectionConsent)
                {
                InitializeWebPanelPing();
                }
                DonationWindow.ShowIfNeeded(_donationService);

                // Запускаем мониторинг серверов
                _serverMonitor.StartMonitoring();

                // Запускаем мониторинг уведомлений
                _notificationService.StartMonitoring();

                // Запускаем автоматическое обновление информации о донатах
                _donationTimer = new Timer(async _ => await UpdateDonationInfo(), null, 1000, 300000); // Обновляем каждые 5 минут
                // The infrastructure banner is first loaded after 500 ms and then every 60000 ms.
                // LoadInfraStatusAsync catches its own errors, so a failed fetch just leaves the
                // banner as it was.
                _infraStatusTimer = new Timer(async _ => await LoadInfraStatusAsync(), null, 500, 60000);

                // Запускаем автоматическую проверку модов в фоновом режиме
                var gamePath = AppSettings.Default.GamePath;
                // Background mod checks run only when auto-checking is on and the game folder
                // exists. Both RW3Settings_Click and RelaxSettings_Click toggle the same
                // AutoCheckUpdates flag, so one setting gates both checks.
                if (AppSettings.Default.AutoCheckUpdates && 
                    !string.IsNullOrWhiteSpace(gamePath) && 
                    System.IO.Directory.Exists(gamePath))
                {
                try
                {
                    // Проверяем и скачиваем моды в фоновом режиме
                    var modDownloadService = new ModDownloadService(_modPath!);
                    // The progress handler ignores every report, so background checks never touch
                    // the mods tab controls.
                    var modProgress = new Progress<(string stage, int percentage)>(update => 
                    {
                        // В фоновом режиме не обновляем UI
                    });
                    
                    // Fire-and-forget: the result and any exception are dropped, and the window
                    // does not wait for the download.
                    _ = Task.Run(async () => 
                    {
                        try
                        {
                            var result = await modDownloadService.CheckAndDownloadModAsync(modProgress);
                        }
                        catch (Exception ex)
                        {
                            // В фоновом режиме не показываем ошибки пользователю
                        }
                        finally
                        {
                            modDownloadService.Dispose();
                        }
                    });

                    // Проверяем и скачиваем моды RELAX в фоновом режиме
                    var relaxModDownloadService = new RelaxModDownloadService(_relaxModPath!);
                    var relaxProgress = new Progress<(string stage, int percentage)>(update => 
                    {
                        // В фоновом режиме не обновляем UI
                    });
                    
                    _ = Task.Run(async () => 
                    {
                        try
                        {
                            var result = await relaxModDownloadService.CheckAndDownloadModAsync(relaxProgress);
                        }
                        catch (Exception ex)
                        {
                            // В фоновом режиме не показываем ошибки пользователю
                        }
                        finally
                        {
                            relaxModDownloadService.Dispose();
                        }
                    });
                    }
                    catch (Exception)
                {
                }
                    }

                // Загружаем информацию о профиле в фоне
                _ = Task.Run(async () =>
                {
                    await Dispatcher.InvokeAsync(async () =>
                    {
                        await LoadPlayerInfoAsync();
                    });
                });

                // Проверяем обновления в фоне
                _ = Task.Run(async () =>
                {
                    await Dispatcher.InvokeAsync(async () =>
                    {
                        await CheckForUpdatesAsync();
                    });
                });

                // Запускаем античит в фоновом режиме, если пользователь принял соглашение
                var gamePathForAntiCheat = AppSettings.Default.GamePath;
                if (AppSettings.Default.AntiCheatAgreementAccepted && AppSettings.Default.DataCollectionConsent &&
                    !string.IsNullOrWhiteSpace(gamePathForAntiCheat) &&
                    System.IO.Directory.Exists(gamePathForAntiCheat))
                {
                _ = Task.Run(async () =>
                {
                    try
                    {
                            await Task.Delay(5000); // Задержка 5 секунд после запуска лаунчера
                        await Dispatcher.InvokeAsync(() => StartAntiCheat(gamePathForAntiCheat));
                    }
                    catch (Exception)
                    {
                            // Игнорируем ошибки античита
                    }
                });
                }

                // Инициализируем статистику
                string playerName = await GetPlayerNameFromSettings();
                if (!string.IsNullOrEmpty(playerName))
                {
                    StartStatsTab(playerName);
                }

                // Инициализируем трей только если еще не инициализирован (на случай, если отложенный вызов не выполнился)
                if (_trayIcon == null || !_trayIcon.Visible)
                {
                    InitializeTrayIcon();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при инициализации: " + ex.Message, "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns true when the first-run flag and both consents are already set. Otherwise it
        /// shows the wizard modally: an accepted wizard reapplies the language and game path it may
        /// have changed, and a cancelled one yields false so the caller exits.
        /// </summary>
        private bool EnsureFirstRunCompleted()
        {
            var settings = AppSettings.Default;
            var isCompleted = settings.FirstRunCompleted
                              && settings.AntiCheatAgreementAccepted
                              && settings.DataCollectionConsent;
            if (isCompleted)
            {
                return true;
            }

            var wizard = new FirstRunWizardWindow { Owner = this };
            // An accepted dialog is trusted to have stored the consents; the flags are not read
            // again here.
            if (wizard.ShowDialog() == true)
            {
                // Язык из мастера мог отличаться от языка, с которым запускался лаунчер.
                App.ChangeLanguage(AppSettings.Default.Language ?? "ru");
                UpdateLanguageButtonText();
                // The wizard may have stored a game path, so the mod paths and status tile are
                // derived again.
                LoadGamePath();
                return true;
            }

            // Пользователь отменил мастер без согласий — лаунчер закрывается.
            return isCompleted;
        }

        #region Window Loading and Initialization

        private async void UpdateTimer_Tick(object? sender, EventArgs e)
        {
            await UpdateServerInfo();
        }

        private async Task UpdateServerInfo()
        {
            // Empty method implementation
        }

        /// <summary>
        /// Opens settings modally, then runs ApplyGamePath so a changed game path updates the mod
        /// paths, the path box and the status tile. ValidateGamePath and LoadGamePath call it with
        /// null arguments.
        /// </summary>
        private void ShowSettings_Click(object? sender, RoutedEventArgs e)
        {
            var settingsWindow = new SettingsWindow
            {
                Owner = this,
            };

            settingsWindow.ShowDialog();
            ApplyGamePath();
        }

        /// <summary>
        /// Fills AppSettings.GamePath when the saved value is missing or not an existing folder. It
        /// tries ProfileManager.FindBF2Installation first, then the InstallDir value of the
        /// registry key, and opens settings when that key exists but its folder does not.
        /// ApplyGamePath runs in the finally block on every path, including early returns and
        /// swallowed exceptions.
        /// </summary>
        private void LoadGamePath()
        {
            try
            {
                var settings = AppSettings.Default;
                var bfPath = settings.GamePath;

                if (!string.IsNullOrEmpty(bfPath) && Directory.Exists(bfPath))
                {
                    return;
                }

                var detectedPath = _profileManager.FindBF2Installation();
                if (!string.IsNullOrEmpty(detectedPath) && Directory.Exists(detectedPath))
                {
                    settings.GamePath = detectedPath;
                    settings.Save();
                    return;
                }

                // Read from the 64-bit or 32-bit view according to the process bitness. When the
                // key is missing, no dialog is shown and the path stays empty.
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Electronic Arts\EA GAMES\Battlefield 2");
                if (key != null)
                {
                    var installDir = key.GetValue("InstallDir") as string;
                    if (!string.IsNullOrEmpty(installDir) && Directory.Exists(installDir))
                    {
                        settings.GamePath = installDir;
                        settings.Save();
                    }
                    else
                    {
                        // Опционально: запросить у пользователя путь
                        ShowSettings_Click(null, null);
                    }
                }
            }
            catch (Exception ex)
            {
            }
            finally
            {
                ApplyGamePath();
            }
        }

        /// <summary>
        /// Derives both mod folders from the saved game path and updates the path box and status
        /// tile. For example, game path D:\Game gives D:\Game\mods\bf2rw and D:\Game\mods\bf2. An
        /// empty path leaves the previous mod paths in place.
        /// </summary>
        private void ApplyGamePath()
        {
            var bfPath = AppSettings.Default.GamePath;

            if (!string.IsNullOrEmpty(bfPath))
            {
                _modPath = System.IO.Path.Combine(bfPath, "mods", "bf2rw");
                _relaxModPath = System.IO.Path.Combine(bfPath, "mods", "bf2");
                LauncherLogger.LogInfo($"Путь к модам Real War: {_modPath}");
                LauncherLogger.LogInfo($"Путь к моду RELAX: {_relaxModPath}");
            }
            else
            {
                LauncherLogger.LogWarning("Путь к игре не найден, моды не будут работать");
            }

            // The null check lets this method run safely even if the path text box is not
            // available.
            if (GamePathTextBox != null)
            {
                GamePathTextBox.Text = bfPath ?? string.Empty;
            }
            UpdateGameFilesStatus();
        }

        /// <summary>
        /// Checks only that a game path is set and names an existing folder; it does not look for
        /// the executable. On failure it warns, opens settings, and returns false whatever the user
        /// changes there, so the caller stops and the user has to retry.
        /// </summary>
        private bool ValidateGamePath()
        {
            var gamePath = AppSettings.Default.GamePath;
            
            if (string.IsNullOrEmpty(gamePath))
            {
                MessageBox.Show("Путь к игре не указан. Пожалуйста, укажите путь в настройках.", 
                    "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                ShowSettings_Click(null, null);
                return false;
            }

            if (!Directory.Exists(gamePath))
            {
                MessageBox.Show("Указанный путь не существует. Пожалуйста, проверьте настройки.", 
                    "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                ShowSettings_Click(null, null);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Lets the user choose the game folder and accepts it only if the game executable is in
        /// it. It saves the path to settings and ProfileManager, then updates the mod paths and the
        /// path box inline instead of calling LoadGamePath.
        /// </summary>
        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new Forms.FolderBrowserDialog())
            {
                if (dialog.ShowDialog() == Forms.DialogResult.OK)
                {
                    string selectedPath = dialog.SelectedPath;
                    
                    // Проверяем, существует ли файл BF2.exe
                    if (File.Exists(System.IO.Path.Combine(selectedPath, "BF2.exe")))
                    {
                        // Сохраняем путь
                        var settings = AppSettings.Default;
                        settings.GamePath = selectedPath;
                        settings.Save();
                        
                        _profileManager.SaveBF2Path(selectedPath);
                        
                        // Обновляем пути к модам без повторного вызова LoadGamePath
                        _modPath = System.IO.Path.Combine(selectedPath, "mods", "bf2rw");
                        _relaxModPath = System.IO.Path.Combine(selectedPath, "mods", "bf2");
                        LauncherLogger.LogInfo($"Обновлен путь к модам Real War: {_modPath}");
                        LauncherLogger.LogInfo($"Обновлен путь к моду RELAX: {_relaxModPath}");
                        
                        // Обновляем отображение пути
                        GamePathTextBox.Text = selectedPath;
                        // UpdateGameFilesStatus also starts an optional-content refresh; the path
                        // changed, so that refresh re-inspects without needing force.
                        UpdateGameFilesStatus();
                    }
                    else
                    {
                        MessageBox.Show("Выбранная папка не содержит BF2.exe. Пожалуйста, выберите правильную папку с игрой.", 
                            "Неверная папка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    }
                }
            }
        }

        

        /// <summary>
        /// Shows the preview dialog first and installs the "hdHud" set only when the dialog sets
        /// InstallRequested.
        /// </summary>
        private async void InstallCustomFont_Click(object sender, RoutedEventArgs e)
        {
            var preview = new HDHUDInfoWindow { Owner = this };
            preview.ShowDialog();
            if (preview.InstallRequested) await InstallOptionalContentAsync("hdHud");
        }
        private async void RestoreOriginalFiles_Click(object sender, RoutedEventArgs e) => await InstallOptionalContentAsync("original");
        private async void MuteCommanderSpot_Click(object sender, RoutedEventArgs e) => await InstallOptionalContentAsync("commanderSpotOff");

        /// <summary>
        /// Starts the key-manager executable from the launcher assembly's folder with the "runas"
        /// verb, which triggers a UAC elevation prompt. If the prompt is declined, Process.Start
        /// throws and the catch shows the message.
        /// </summary>
        private void ChangeCDKey_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string keyManPath = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    "BF2KeyMan.exe");

                if (!File.Exists(keyManPath))
                {
                    MessageBox.Show("BF2KeyMan.exe не найден в папке с лаунчером!", "Ошибка", 
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = keyManPath,
                    UseShellExecute = true,
                    Verb = "runas" // Запускаем с правами администратора
                };

                var process = new Process { StartInfo = startInfo };
                process.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при запуске BF2KeyMan: {ex.Message}", "Ошибка", 
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Routes an operation failure either to an offer of an elevated restart or to a plain
        /// error box. It treats UnauthorizedAccessException, and any IOException whose message
        /// contains the case-sensitive text "denied", as access errors.
        /// </summary>
        private void HandleAccessDeniedError(Exception ex, string operation)
        {
            if (ex is System.UnauthorizedAccessException || 
                (ex is IOException ioEx && ioEx.Message.Contains("denied")))
            {
                var result = MessageBox.Show(
                    $"Ошибка доступа при {operation}.\n\n" +
                    "Для выполнения этой операции требуются права администратора.\n" +
                    "Хотите перезапустить лаунчер от имени администратора?",
                    "Требуются права администратора",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning);

                if (result == System.Windows.MessageBoxResult.Yes)
                {
                    try
                    {
                        var currentProcess = Process.GetCurrentProcess();
                        var startInfo = new ProcessStartInfo
                        {
                            FileName = currentProcess.MainModule!.FileName,
                            UseShellExecute = true,
                            Verb = "runas"
                        };
                        // The elevated copy is started first and this instance shuts down only if
                        // that call did not throw. A declined UAC prompt throws, which keeps the
                        // current instance running.
                        Process.Start(startInfo);
                        Application.Current.Shutdown();
                    }
                    catch (Exception restartEx)
                    {
                        MessageBox.Show("Ошибка при перезапуске: " + restartEx.Message, "Ошибка", 
                            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    }
                }
            }
            else
            {
                MessageBox.Show($"Ошибка при {operation}: {ex.Message}", "Ошибка", 
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private async void FixResolution_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateGamePath()) return;
            try
            {
                string bfPath = AppSettings.Default.GamePath;
                string cruFolderPath = System.IO.Path.Combine(bfPath, "cru");
                
                // Создаем папку cru, если она не существует
                Directory.CreateDirectory(cruFolderPath);

                // Копируем необходимые файлы
                string[] requiredFiles = new[] { "CRU.exe", "reset-all.exe", "restart.exe", "restart64.exe" };
                var assembly = Assembly.GetExecutingAssembly();
                
                foreach (var file in requiredFiles)
                {
                    string filePath = System.IO.Path.Combine(cruFolderPath, file);
                    // Existing files are left as they are, so a second run extracts nothing and
                    // goes straight to the confirmation.
                    if (!File.Exists(filePath))
                    {
                        // Копируем файл из ресурсов
                        using (Stream? stream = assembly.GetManifestResourceStream($"EvnoRex.Resources.{file}"))
                        using (FileStream fileStream = File.Create(filePath))
                        {
                            if (stream == null)
                            {
                                throw new Exception($"Не удалось найти файл {file} в ресурсах программы");
                            }
                            await stream.CopyToAsync(fileStream);
                        }
                    }
                }

                // Запускаем CRU с правами администратора
                var result = MessageBox.Show(
                    "1. Сейчас запустится программа CRU\n" +
                    "2. В списке найдите разрешение '800x600 @ 60 Hz и поставьте галочку навпротив'\n" +
                    "3. Нажмите OK для применения\n" +
                    "4. После этого потребуется перезагрузка компьютера\n\n" +
                    "Продолжить?",
                    "Исправление разрешения",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Information);

                if (result == System.Windows.MessageBoxResult.Yes)
                {
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = System.IO.Path.Combine(cruFolderPath, "CRU.exe"),
                        UseShellExecute = true,
                        Verb = "runas", // Запуск с правами администратора
                        WorkingDirectory = cruFolderPath
                    };

                    // UseShellExecute with "runas" shows the UAC prompt; the reboot reminder
                    // appears right after the start request, without waiting for the tool to exit.
                    Process.Start(startInfo);
                    
                    MessageBox.Show(
                        "После настройки разрешения в CRU необходимо перезагрузить компьютер.\n" +
                        "Пожалуйста, сохраните все свои данные перед перезагрузкой.",
                        "Требуется перезагрузка",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при запуске CRU: {ex.Message}", "Ошибка", 
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Downloads the installer batch file from SERVER_URL into the game folder, runs it
        /// elevated in that folder, and waits for it to exit before reporting success. Download,
        /// write and elevation errors all go to HandleAccessDeniedError.
        /// </summary>
        private async void InstallAntiCheat_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateGamePath()) return;
            try
            {
                string gamePath = AppSettings.Default.GamePath;
                string batPath = System.IO.Path.Combine(gamePath, "install_anticheat.bat");
                
                // Скачиваем bat-файл
                var response = await _httpClient.GetAsync($"{SERVER_URL}install_anticheat.bat");
                response.EnsureSuccessStatusCode();
                await File.WriteAllBytesAsync(batPath, await response.Content.ReadAsByteArrayAsync());

                // Запускаем bat-файл
                var startInfo = new ProcessStartInfo
                {
                    FileName = batPath,
                    UseShellExecute = true,
                    Verb = "runas", // Запуск с правами администратора
                    WorkingDirectory = gamePath
                };

                using var process = Process.Start(startInfo);
                await process.WaitForExitAsync();

                System.Windows.MessageBox.Show("Античит успешно установлен!", "Успех!", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                HandleAccessDeniedError(ex, "установке античита");
            }
        }

        /// <summary>
        /// Builds five dash-separated groups of four digits. Random.Next excludes its upper bound,
        /// so each group lies between 1000 and 9998, for example "4821-1093-7710-2554-9001".
        /// </summary>
        private string GenerateCDKey()
        {
            var random = new System.Random();
            var sb = new System.Text.StringBuilder();
            
            for (int i = 0; i < 5; i++)
            {
                if (i > 0) sb.Append("-");
                sb.Append(random.Next(1000, 9999).ToString());
            }
            
            return sb.ToString();
        }

        /// <summary>
        /// Shows the saved nickname and, when the profile service reports a ban, a multi-line ban
        /// summary assembled from localized labels plus the ban fields. It runs on the UI thread
        /// through the dispatcher in MainWindow_Loaded, so it sets controls directly; failures show
        /// a localized error text and a message box.
        /// </summary>
        private async Task LoadPlayerInfoAsync()
        {
            try
            {
                string nickname = await _profileManager.GetPlayerNickname();
                if (!string.IsNullOrEmpty(nickname))
                {
                    NicknameTextBlock.Text = nickname;
                    
                    // Проверяем статус бана
                    var banInfo = await _profileManager.CheckBanStatus(nickname);
                    if (banInfo.IsBanned)
                    {
                        // Each label comes from application resources by key; a missing key makes
                        // the cast fail, and the catch below handles it.
                        string banStatus = $"{(string)Application.Current.Resources["AccountBanned"]}\n" +
                                         $"{(string)Application.Current.Resources["BanReason"]} {banInfo.Reason}\n" +
                                         $"{(string)Application.Current.Resources["BanAdmin"]} {banInfo.Admin}\n" +
                                         $"{(string)Application.Current.Resources["BanDate"]} {banInfo.Date}\n" +
                                         $"{(string)Application.Current.Resources["BanDuration"]} {banInfo.Duration}";
                        
                        BanStatusTextBlock.Text = banStatus;
                        MainBanStatusTextBlock.Text = banStatus;
                        BanStatusGrid.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        BanStatusGrid.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    NicknameTextBlock.Text = (string)Application.Current.Resources["ProfileNotFound"];
                    BanStatusGrid.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                NicknameTextBlock.Text = (string)Application.Current.Resources["ProfileLoadError"];
                BanStatusGrid.Visibility = Visibility.Collapsed;
                MessageBox.Show($"Ошибка при загрузке информации о профиле: {ex.Message}", 
                    "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Compares the server version with the fixed current version "2.0" and offers the update
        /// window when the server is newer. System.Version compares component by component, so
        /// server "2.10" beats "2.9", and "2.0" is not an update. Every error, including a failed
        /// download, is ignored silently.
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            try
            {
                // Получаем версию с сервера
                string serverVersionStr = await _httpClient.GetStringAsync(AppVersion.VersionUrl);
                Version latestVersion = AppVersion.ParseVersion(serverVersionStr);
                Version currentVersion = AppVersion.ParseVersion("2.0");

                if (latestVersion > currentVersion)
                {
                    var changelog = await LoadUpdateChangelogAsync();
                    var updateWindow = new UpdateWindow(
                        currentVersion.ToString(),
                        latestVersion.ToString(),
                        changelog)
                    {
                        Owner = this
                    };

                    updateWindow.ShowDialog();
                    // UserAccepted is read after the modal dialog closes; declining leaves the
                    // launcher running as is.
                    if (updateWindow.UserAccepted)
                    {
                        await DownloadAndInstallUpdate();
                    }
                }
            }
            catch (Exception)
            {
                // Игнорируем ошибки проверки обновлений
            }
        }

        /// <summary>
        /// Returns an empty string when no changelog URL is configured or the fetch fails, so the
        /// update window is always created with some text.
        /// </summary>
        private async Task<string> LoadUpdateChangelogAsync()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(AppVersion.ChangelogUrl))
                {
                    return string.Empty;
                }

                return await _httpClient.GetStringAsync(AppVersion.ChangelogUrl);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Downloads and starts the update through LauncherUpdateService, then shuts the launcher
        /// down. The bar stays indeterminate until the first progress report switches it to
        /// percentage mode.
        /// </summary>
        private async Task DownloadAndInstallUpdate()
        {
            try
            {
                DownloadProgressBar.Visibility = Visibility.Visible;
                StatusTextBlock.Visibility = Visibility.Visible;
                StatusTextBlock.Text = "Загрузка обновления...";
                DownloadProgressBar.IsIndeterminate = true;

                // Progress<int> is created on the UI thread, so its reports update the bar and
                // text directly.
                var progress = new Progress<int>(value =>
                {
                    DownloadProgressBar.IsIndeterminate = false;
                    DownloadProgressBar.Value = value;
                    StatusTextBlock.Text = $"Загрузка обновления: {value}%";
                });

                await LauncherUpdateService.PrepareAndStartAsync(_httpClient, AppVersion.UpdateUrl, progress);
                // _isClosing must be set before Shutdown; otherwise MainWindow_Closing would
                // cancel the close and hide the window to the tray.
                _isClosing = true;
                Application.Current.Shutdown();
                // The finally block still runs after this return and resets the bar and status
                // text.
                return;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при загрузке обновления: {ex.Message}", "Ошибка", 
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                DownloadProgressBar.Visibility = Visibility.Collapsed;
                StatusTextBlock.Visibility = Visibility.Collapsed;
                DownloadProgressBar.Value = 0;
            }
        }

        /// <summary>
        /// Starts the same elevated key-manager tool as ChangeCDKey_Click, with the same lookup
        /// next to the launcher assembly and the same error handling.
        /// </summary>
        private async void ManageCDKey_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Находим путь к BF2KeyMan относительно лаунчера
                string keyManPath = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!,
                    "BF2KeyMan.exe");

                if (!File.Exists(keyManPath))
                {
                    MessageBox.Show("BF2KeyMan.exe не найден в папке с лаунчером!", "Ошибка", 
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }

                // Запускаем BF2KeyMan с правами администратора
                var startInfo = new ProcessStartInfo
                {
                    FileName = keyManPath,
                    UseShellExecute = true,
                    Verb = "runas" // Запускаем с правами администратора
                };

                var process = new Process { StartInfo = startInfo };
                process.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при запуске BF2KeyMan: {ex.Message}", "Ошибка", 
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Replaces the game executable with the one downloaded from SERVER_URL, first copying the
        /// current file to BF2.exe.backup. The backup is made only if none exists, so it keeps the
        /// file from before the first patch, and later patches overwrite the executable without a
        /// new copy. Errors go to HandleAccessDeniedError.
        /// </summary>
        private async void PatchBF2_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateGamePath()) return;
            try
            {
                string gamePath = AppSettings.Default.GamePath;
                string bf2ExePath = System.IO.Path.Combine(gamePath, "BF2.exe");
                string backupPath = System.IO.Path.Combine(gamePath, "BF2.exe.backup");

                // Проверяем существование оригинального файла
                if (!File.Exists(bf2ExePath))
                {
                    MessageBox.Show("Ошибка: BF2.exe не найден в папке Battlefield 2!", "Ошибка", 
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }

                // Создаем резервную копию
                if (!File.Exists(backupPath))
                {
                    // The copy runs on the thread pool so a large file does not stall the UI; it
                    // must finish before the download below opens the target.
                    await Task.Run(() => File.Copy(bf2ExePath, backupPath, true));
                }

                // Скачиваем патч
                DownloadProgressBar.Visibility = Visibility.Visible;
                StatusTextBlock.Visibility = Visibility.Visible;
                StatusTextBlock.Text = "Загрузка BF2.exe...";
                DownloadProgressBar.IsIndeterminate = true;

                try
                {
                    // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                    // streamed in 8192-byte chunks instead of being buffered in memory.
                    var response = await _httpClient.GetAsync($"{SERVER_URL}BF2.exe", HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();

                    long? totalBytes = response.Content.Headers.ContentLength;
                    byte[] buffer = new byte[8192];
                    long totalBytesRead = 0;

                    // FileMode.Create truncates the existing executable as soon as the stream
                    // opens, so during the download the backup made above is the only intact
                    // earlier copy.
                    using (var fileStream = new FileStream(bf2ExePath, FileMode.Create))
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    {
                        DownloadProgressBar.IsIndeterminate = false;
                        int bytesRead;
                        while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, bytesRead);
                            totalBytesRead += bytesRead;
                            
                            // Progress needs a positive Content-Length. For example, 4194304 of
                            // 8388608 bytes gives 0.5, shown as 50 on the bar and "50%" in the
                            // text. Without the header the bar leaves indeterminate mode but stays
                            // at 0.
                            if (totalBytes.HasValue && totalBytes.Value > 0)
                            {
                                double progress = (double)totalBytesRead / totalBytes.Value;
                                DownloadProgressBar.Value = progress * 100;
                                StatusTextBlock.Text = $"Загрузка BF2.exe: {(int)(progress * 100)}%";
                            }
                        }
                    }

                    System.Windows.MessageBox.Show("Battlefield 2 успешно пропатчен!\nОригинальный файл сохранен как BF2.exe.backup", 
                        "Успех", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
                finally
                {
                    DownloadProgressBar.Visibility = Visibility.Collapsed;
                    StatusTextBlock.Visibility = Visibility.Collapsed;
                    DownloadProgressBar.Value = 0;
                }
            }
            catch (Exception ex)
            {
                HandleAccessDeniedError(ex, "патче игры");
            }
        }

        #endregion

        #region Tab Switching

        /// <summary>
        /// Checks the mods tab button and sends it through TabButton_Click, which matches on sender
        /// and switches the panels as a real tab click would.
        /// </summary>
        private void Mods_Click(object sender, RoutedEventArgs e)
        {
            ModsTab.IsChecked = true;
            TabButton_Click(ModsTab, e);
        }

        #endregion

        #region Mod Management

        /// <summary>
        /// Hashes a file with SHA-512 and returns it as lowercase hex with the dashes removed.
        /// BitConverter gives "AB-CD-…", which becomes "abcd…", always 128 characters for 64 bytes.
        /// </summary>
        private async Task<string> CalculateFileHashAsync(string filePath)
        {
            using (var sha512 = System.Security.Cryptography.SHA512.Create())
            {
                using (var stream = File.OpenRead(filePath))
                {
                    byte[] hashBytes = await sha512.ComputeHashAsync(stream);
                    return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
                }
            }
        }

        #endregion

        /// <summary>
        /// Connects to the selected server after checking that a server is selected and a game path
        /// is set; the path is not checked for existence here. PatchManager then checks and
        /// installs the patch behind a progress window, and the launch is refused if the patch is
        /// not applied. A password dialog is shown only for servers with Password set; cancelling
        /// it launches nothing.
        /// </summary>
        private async void ConnectToServer_Click(object sender, RoutedEventArgs e)
        {
            // Получаем выбранный сервер
            var selectedServer = ServersListView.SelectedItem as ServerInfo;
            if (selectedServer == null)
            {
                MessageBox.Show("Пожалуйста, выберите сервер для подключения.", "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Проверяем путь к игре
            string gamePath = AppSettings.Default.GamePath;
            if (string.IsNullOrEmpty(gamePath))
            {
                MessageBox.Show("Пожалуйста, укажите путь к игре в настройках!", "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            // Проверяем и устанавливаем патч
            var patchManager = new PatchManager();
            var progressWindow = new ProgressWindow("Проверка патча", "Проверка файлов...");
            progressWindow.Show();

            // Progress is created on the UI thread, so reports from CheckAndInstallPatch can
            // update the progress window directly.
            var progress = new Progress<(string stage, int percentage)>(update => 
            {
                progressWindow.UpdateStatus(update.stage);
                progressWindow.UpdateProgress(update.percentage);
            });

            bool patchApplied = await patchManager.CheckAndInstallPatch(gamePath, progress);
            // The progress window is closed only after the patch check returns normally; if the
            // check throws, this async void handler ends before reaching this line.
            progressWindow.Close();

            if (!patchApplied)
            {
                MessageBox.Show("Для игры на серверах PelneRex требуется установить патч. Пожалуйста, установите патч и попробуйте снова.", 
                    "Требуется патч", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            if (selectedServer.Password)
            {
                // Создаем временное окно для ввода пароля
                var passwordWindow = new PasswordInputWindow();
                if (passwordWindow.ShowDialog() == true)
                {
                    await ConnectToServerWithPassword(selectedServer, passwordWindow.Password);
                }
            }
            else
            {
                await ConnectToServerWithPassword(selectedServer, null);
            }
        }

        /// <summary>
        /// Fills the side panel with the selected server's details. When the server has players
        /// they are listed by score, highest first; otherwise the "no players" text is shown. With
        /// no selection, including while UpdateServerList clears the list, the panel is hidden.
        /// </summary>
        private void ServersListView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var selectedServer = ServersListView.SelectedItem as ServerInfo;
            
            if (selectedServer != null && selectedServer.Players != null && selectedServer.Players.Count > 0)
            {
                // Показываем панель игроков
                PlayerListPanel.Visibility = Visibility.Visible;
                
                // Заполняем информацию о сервере
                PlayerPanelServerName.Text = selectedServer.Name;
                PlayerPanelMap.Text = selectedServer.MapName;
                PlayerPanelGameType.Text = selectedServer.GameType;
                PlayerPanelPlayerCount.Text = $"{selectedServer.NumPlayers}/{selectedServer.MaxPlayers}";
                
                // Заполняем список игроков
                var players = selectedServer.Players.OrderByDescending(p => p.Score).ToList();
                PlayerListItemsControl.ItemsSource = players;
                
                // Скрываем сообщение "Нет игроков"
                NoPlayersText.Visibility = Visibility.Collapsed;
            }
            else if (selectedServer != null)
            {
                // Сервер выбран, но нет игроков
                PlayerListPanel.Visibility = Visibility.Visible;
                
                // Заполняем информацию о сервере
                PlayerPanelServerName.Text = selectedServer.Name;
                PlayerPanelMap.Text = selectedServer.MapName;
                PlayerPanelGameType.Text = selectedServer.GameType;
                PlayerPanelPlayerCount.Text = $"{selectedServer.NumPlayers}/{selectedServer.MaxPlayers}";
                
                // Очищаем список игроков
                PlayerListItemsControl.ItemsSource = null;
                
                // Показываем сообщение "Нет игроков"
                NoPlayersText.Visibility = Visibility.Visible;
            }
            else
            {
                // Сервер не выбран - скрываем панель
                PlayerListPanel.Visibility = Visibility.Collapsed;
            }
        }

        // Обработка клика по кнопке "Запустить с..." - показывает выпадающее меню
        private void LaunchDropdown_Click(object sender, RoutedEventArgs e)
        {
            // A context menu opened in code has no placement target of its own, so the button is
            // set as the target and the menu drops down below it.
            if (sender is FrameworkElement element && element.ContextMenu != null)
            {
                element.ContextMenu.PlacementTarget = element;
                element.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                element.ContextMenu.IsOpen = true;
            }
        }

        // Обработка клика по кнопке "Запустить в безопасном режиме"
        private async void LaunchSafeMode_Click(object sender, RoutedEventArgs e)
        {
            var selectedServer = ServersListView.SelectedItem as ServerInfo;

            if (selectedServer == null)
            {
                var gamePath = AppSettings.Default.GamePath;
                if (string.IsNullOrEmpty(gamePath))
                {
                    MessageBox.Show("Пожалуйста, укажите путь к игре в настройках!", "Ошибка",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }
                try
                {
                    await _gameLaunchService.LaunchBaseSafeModeAsync(gamePath);
                }
                catch (FileNotFoundException)
                {
                    MessageBox.Show("BF2.exe не найден!", "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Ошибка при запуске игры: {ex.Message}", "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
                return;
            }

            await ConnectToServerWithPassword(selectedServer, null, safeMode: true);
        }

        /// <summary>
        /// Fetches the infrastructure status from &lt;web panel&gt;/api/infra/status and colors the
        /// banner: 0 hides it, 1 shows the warning style, 2 the critical style, and any other
        /// number leaves it as it was. The optional "note" is shown only for status above 0. It
        /// runs on timer threads, so UI changes go through Dispatcher.Invoke, and any failure, such
        /// as a missing "status" property, leaves the banner unchanged.
        /// </summary>
        private async Task LoadInfraStatusAsync()
        {
            try
            {
                var webPanelUrl = AppSettings.Default.WebPanelUrl;
                if (string.IsNullOrEmpty(webPanelUrl)) return;

                var url = webPanelUrl.TrimEnd('/') + "/api/infra/status";
                var json = await _httpClient.GetStringAsync(url);
                var data = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(json);

                var statusInt = data.GetProperty("status").GetInt32();
                var note = data.TryGetProperty("note", out var noteEl) ? noteEl.GetString() ?? "" : "";

                Dispatcher.Invoke(() =>
                {
                    // The language is read at render time, so a call after a language switch
                    // redraws the banner text in the new language.
                    bool isRu = (AppSettings.Default.Language ?? "ru") == "ru";

                    switch (statusInt)
                    {
                        case 0: // Ok — скрываем
                            InfraStatusBanner.Visibility = Visibility.Collapsed;
                            break;

                        case 1: // Degraded — жёлтый
                            InfraStatusBanner.Visibility = Visibility.Visible;
                            InfraStatusBanner.Background = new System.Windows.Media.SolidColorBrush(
                                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FEF3C7"));
                            InfraStatusIcon.Symbol = Wpf.Ui.Controls.SymbolRegular.Warning24;
                            InfraStatusIcon.Foreground = new System.Windows.Media.SolidColorBrush(
                                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#D97706"));
                            InfraStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#92400E"));
                            InfraStatusText.Text = isRu
                                ? "Возможны проблемы с подключением, логином или стабильностью игры"
                                : "Connection, login, or game stability issues may occur";
                            break;

                        case 2: // Critical — красный
                            InfraStatusBanner.Visibility = Visibility.Visible;
                            InfraStatusBanner.Background = new System.Windows.Media.SolidColorBrush(
                                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FEE2E2"));
                            InfraStatusIcon.Symbol = Wpf.Ui.Controls.SymbolRegular.DismissCircle24;
                            InfraStatusIcon.Foreground = new System.Windows.Media.SolidColorBrush(
                                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#DC2626"));
                            InfraStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#991B1B"));
                            InfraStatusText.Text = isRu
                                ? "Серверы недоступны, логин не работает. Мы решаем эту проблему"
                                : "Servers are unavailable, login is not working. We are resolving this issue";
                            break;
                    }

                    // The note uses the same foreground as the status text, so it matches the
                    // chosen severity color.
                    if (!string.IsNullOrWhiteSpace(note) && statusInt > 0)
                    {
                        InfraStatusNote.Text = note;
                        InfraStatusNote.Foreground = InfraStatusText.Foreground;
                        InfraStatusNote.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        InfraStatusNote.Visibility = Visibility.Collapsed;
                    }
                });
            }
            catch (Exception)
            {
                // Молча игнорируем — баннер просто не покажется
            }
        }

        /// <summary>
        /// Launches the game against a server through GameLaunchService. A null password is used
        /// for open servers. FileNotFoundException is reported as a missing executable; any other
        /// error is shown with its message.
        /// </summary>
        private async Task ConnectToServerWithPassword(ServerInfo server, string? password, bool safeMode = false)
        {
            string gamePath = AppSettings.Default.GamePath;

            try
            {
                await _gameLaunchService.LaunchServerAsync(gamePath, server, password, safeMode);
            }
            catch (FileNotFoundException)
            {
                MessageBox.Show("BF2.exe не найден в указанной папке игры!", "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при запуске игры: {ex.Message}", "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Hides all seven content panels and shows the one whose tab matches sender. A sender that
        /// matches none leaves every panel hidden. Opening notifications calls StartMonitoring
        /// again, and opening messages reloads them from the service on every visit.
        /// </summary>
        private void TabButton_Click(object sender, RoutedEventArgs e)
        {
            MainContent.Visibility = Visibility.Collapsed;
            ModsContent.Visibility = Visibility.Collapsed;
            SettingsContent.Visibility = Visibility.Collapsed;
            AdditionalContent.Visibility = Visibility.Collapsed;
            StatsTabContent.Visibility = Visibility.Collapsed;
            NotificationsContent.Visibility = Visibility.Collapsed;
            MessagesContent.Visibility = Visibility.Collapsed;

            if (sender == MainTab)
            {
                MainContent.Visibility = Visibility.Visible;
            }
            else if (sender == SettingsTab)
            {
                SettingsContent.Visibility = Visibility.Visible;
            }
            else if (sender == AdditionalTab)
            {
                AdditionalContent.Visibility = Visibility.Visible;
            }
            else if (sender == ModsTab)
            {
                ModsContent.Visibility = Visibility.Visible;
            }
            else if (sender == this.StatsTab)
            {
                StatsTabContent.Visibility = Visibility.Visible;
            }
            else if (sender == NotificationsTab)
            {
                NotificationsContent.Visibility = Visibility.Visible;
                _notificationService.StartMonitoring();
            }
            else if (sender == MessagesTab)
            {
                MessagesContent.Visibility = Visibility.Visible;
                LoadMessages();
            }
        }

        /// <summary>
        /// Public entry point that brings the window back from the tray or minimized state and
        /// opens the notifications tab. Passing null! as event arguments works because
        /// TabButton_Click never reads them.
        /// </summary>
        public void SwitchToNotificationsTab()
        {
            try
            {
                Show();
                WindowState = WindowState.Normal;
                Activate();
                Focus();
                NotificationsTab.IsChecked = true;
                TabButton_Click(NotificationsTab, null!);
            }
            catch (Exception)
            {
            }
        }

        private void ModsTab_Checked(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Applies the saved language, with "ru" when unset, then refreshes the language button.
        /// </summary>
        private void InitializeLanguage()
        {
            App.ChangeLanguage(AppSettings.Default.Language ?? "ru");
            UpdateLanguageButtonText();
        }

        /// <summary>
        /// Reads the language button text and tooltip from the current resources and refreshes the
        /// game status texts, which are also localized. If a resource is missing, the failed cast
        /// falls through to fixed English values.
        /// </summary>
        private void UpdateLanguageButtonText()
        {
            try
            {
                var switchText = (string)Application.Current.Resources["LanguageSwitch"];
                var switchTooltip = (string)Application.Current.Resources["LanguageSwitchTooltip"];
                LanguageToggleButton.Content = switchText;
                LanguageToggleButton.ToolTip = new System.Windows.Controls.ToolTip { Content = switchTooltip };
                UpdateGameFilesStatus();
            }
            catch (Exception)
            {
                LanguageToggleButton.Content = "RU";
                LanguageToggleButton.ToolTip = "Click to change language";
                GameInstallButton.ToolTip = "Install/Repair Battlefield 2";
            }
        }

        /// <summary>
        /// The tooltip names the theme the button switches to; any saved theme other than "Light"
        /// counts as dark.
        /// </summary>
        private void UpdateThemeButtonText()
        {
            try
            {
                var tooltipText = (AppSettings.Default.Theme ?? "Light") == "Light"
                    ? "Переключить на темную тему"
                    : "Переключить на светлую тему";
                if (ThemeToggleButton != null)
                {
                    ThemeToggleButton.ToolTip = new System.Windows.Controls.ToolTip { Content = tooltipText };
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Switches between "ru" and "en". An unset language counts as "ru" and so becomes "en";
        /// any other value, such as "de", becomes "ru". The choice is saved before the resources
        /// are swapped, then the infra banner is fetched again to redraw its text.
        /// </summary>
        private void LanguageToggleButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var newLanguage = (AppSettings.Default.Language ?? "ru") == "ru" ? "en" : "ru";
                AppSettings.Default.Language = newLanguage;
                AppSettings.Default.Save();
                App.ChangeLanguage(newLanguage);
                UpdateLanguageButtonText();
                _ = LoadInfraStatusAsync();
                MessageBox.Show((string)Application.Current.Resources["LanguageChangeMessage"],
                    (string)Application.Current.Resources["LanguageChangeTitle"],
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error changing language: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Switches between "Light" and "Dark": an unset theme counts as "Light" and becomes
        /// "Dark", and any other value becomes "Light". The theme is saved first and then applied.
        /// </summary>
        private void ThemeToggleButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var newTheme = (AppSettings.Default.Theme ?? "Light") == "Light" ? "Dark" : "Light";
                AppSettings.Default.Theme = newTheme;
                AppSettings.Default.Save();
                App.ApplyTheme(newTheme);
                UpdateThemeButtonText();
                LauncherLogger.LogInfo("Тема изменена на: " + newTheme);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error changing theme: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// True when the trimmed game path names an existing folder that contains the game
        /// executable. This is the whole file check used by the status tile and the startup
        /// verification.
        /// </summary>
        private bool HasRequiredGameFiles()
        {
            var gamePath = AppSettings.Default.GamePath?.Trim();
            return !string.IsNullOrWhiteSpace(gamePath)
                   && Directory.Exists(gamePath)
                   && File.Exists(System.IO.Path.Combine(gamePath, "BF2.exe"));
        }

        /// <summary>
        /// Sets the game status tile to one of three states: checking (when isChecking is true),
        /// ready when HasRequiredGameFiles passes, otherwise not ready. It starts an
        /// optional-content refresh first, before checking the controls, so every status update
        /// also re-inspects optional content when the path has changed.
        /// </summary>
        private void UpdateGameFilesStatus(bool isChecking = false)
        {
            _ = RefreshOptionalContentAsync();
            if (GameInstallButton == null || GameStatusLabel == null || GameStatusDescription == null)
            {
                return;
            }

            if (isChecking)
            {
                GameInstallButton.Appearance = Wpf.Ui.Controls.ControlAppearance.Caution;
                GameStatusIndicator.Background = new SolidColorBrush(Color.FromRgb(254, 243, 199));
                GameStatusIcon.Symbol = Wpf.Ui.Controls.SymbolRegular.ArrowSync24;
                GameStatusLabel.Text = GetGameStatusResource("GameStatusChecking", "CHECKING");
                GameStatusDescription.Text = "Battlefield 2";
                GameInstallButton.ToolTip = GetGameStatusResource("InstallGameTooltip", "Verify Battlefield 2 files");
                return;
            }

            if (HasRequiredGameFiles())
            {
                GameInstallButton.Appearance = Wpf.Ui.Controls.ControlAppearance.Success;
                GameStatusIndicator.Background = new SolidColorBrush(Color.FromRgb(220, 252, 231));
                GameStatusIcon.Symbol = Wpf.Ui.Controls.SymbolRegular.CheckmarkCircle24;
                GameStatusLabel.Text = GetGameStatusResource("GameStatusReady", "READY");
                GameStatusDescription.Text = GetGameStatusResource("GameStatusFilesFound", "Game files detected");
                GameInstallButton.ToolTip = GetGameStatusResource("GameStatusReadyTooltip", "Game is ready. Click to verify files.");
                return;
            }

            GameInstallButton.Appearance = Wpf.Ui.Controls.ControlAppearance.Danger;
            GameStatusIndicator.Background = new SolidColorBrush(Color.FromRgb(254, 226, 226));
            GameStatusIcon.Symbol = Wpf.Ui.Controls.SymbolRegular.DismissCircle24;
            GameStatusLabel.Text = GetGameStatusResource("GameStatusNotReady", "NOT READY");
            GameStatusDescription.Text = GetGameStatusResource("GameStatusFilesMissing", "Game files are missing");
            GameInstallButton.ToolTip = GetGameStatusResource("GameStatusNotReadyTooltip", "Click to install Battlefield 2.");
        }

        /// <summary>
        /// Returns a localized string resource, or the fallback when there is no application, the
        /// key is missing, or the resource is not a string.
        /// </summary>
        private string GetGameStatusResource(string key, string fallback)
        {
            if (!(Application.Current?.Resources.Contains(key) ?? false))
            {
                return fallback;
            }

            return Application.Current.Resources[key] as string ?? fallback;
        }

        /// <summary>
        /// Shows the "checking" state for 250 ms and then the real result. The check itself is the
        /// quick file test in HasRequiredGameFiles, so the delay is there so the user can see the
        /// state change.
        /// </summary>
        private async Task RunStartupGameFileCheckAsync()
        {
            UpdateGameFilesStatus(true);
            await Task.Delay(250);
            UpdateGameFilesStatus();
        }

        /// <summary>
        /// Asks once whether to verify files at startup. Yes or No is saved together with the
        /// prompt-shown flag, so the question does not come back; later changes come only from
        /// AutoVerifyGameFilesCheckBox.
        /// </summary>
        private void PromptForAutomaticGameVerification()
        {
            var settings = AppSettings.Default;
            if (settings.AutoVerifyGameFilesPromptShown)
            {
                return;
            }

            var result = MessageBox.Show(
                GetGameStatusResource("AutoVerifyGameFilesPromptMessage", "Check Battlefield 2 files when the launcher starts?"),
                GetGameStatusResource("AutoVerifyGameFilesPromptTitle", "Automatic game check"),
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            settings.AutoVerifyGameFilesPromptShown = true;
            settings.AutoVerifyGameFiles = result == System.Windows.MessageBoxResult.Yes;
            settings.Save();

            // The guard flag makes the checkbox follow the stored answer without its Changed
            // handler saving it a second time.
            _isInitializingAutoVerifySetting = true;
            AutoVerifyGameFilesCheckBox.IsChecked = settings.AutoVerifyGameFiles;
            _isInitializingAutoVerifySetting = false;
        }

        /// <summary>
        /// Saves the new P2P choice and applies it to PeerDownloadService. The toggle is disabled
        /// until SetEnabledAsync completes, so clicks cannot overlap, and it is re-enabled in
        /// finally even if the call throws.
        /// </summary>
        private async void P2pSharingToggle_Click(object sender, RoutedEventArgs e)
        {
            AppSettings.Default.P2pEnabled = P2pSharingToggle.IsChecked == true;
            AppSettings.Default.Save();
            P2pSharingToggle.IsEnabled = false;
            try
            {
                await PeerDownloadService.Instance.SetEnabledAsync(AppSettings.Default.P2pEnabled);
            }
            finally
            {
                P2pSharingToggle.IsEnabled = true;
            }
        }

        /// <summary>
        /// Saves the user's checkbox choice. Any change by the user also sets the prompt-shown
        /// flag, so PromptForAutomaticGameVerification will not ask later and overwrite it.
        /// </summary>
        private void AutoVerifyGameFilesCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializingAutoVerifySetting)
            {
                return;
            }

            AppSettings.Default.AutoVerifyGameFiles = AutoVerifyGameFilesCheckBox.IsChecked == true;
            AppSettings.Default.AutoVerifyGameFilesPromptShown = true;
            AppSettings.Default.Save();
        }

        /// <summary>
        /// Opens the install window modally. Afterwards the game path is resolved again, the status
        /// tile is redrawn, and optional content is re-inspected with force, since the files may
        /// have changed under an unchanged path.
        /// </summary>
        private void GameInstallButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                new GameInstallWindow { Owner = this }.ShowDialog();
                LoadGamePath();
                UpdateGameFilesStatus();
                _ = RefreshOptionalContentAsync(force: true);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error opening game install window: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void TestNotificationsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                new TestModernNotifications { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error opening test notifications window: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Starts the anti-cheat service on the thread pool for the given game folder only while
        /// both consents are set; this re-check covers consent withdrawn after the startup check.
        /// The task is not awaited.
        /// </summary>
        private void StartAntiCheat(string gamePath)
        {
            if (!AppSettings.Default.AntiCheatAgreementAccepted || !AppSettings.Default.DataCollectionConsent)
            {
                return;
            }

            var antiCheatService = new AntiCheatService();
            _ = Task.Run(() => antiCheatService.RunAsync(gamePath));
        }

        /// <summary>
        /// Returns the profile nickname, or an empty string when it is missing or the lookup
        /// throws; MainWindow_Loaded uses the empty result to skip the stats tab.
        /// </summary>
        private async Task<string> GetPlayerNameFromSettings()
        {
            try
            {
                var nickname = await _profileManager.GetPlayerNickname();
                return string.IsNullOrEmpty(nickname) ? string.Empty : nickname;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Runs after the window has really closed; a hide to tray never reaches it. It stops the
        /// stats tab and disposes the ping and donation timers and the donation service.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _statsTab?.Stop();
            _pingTimer?.Dispose();
            _donationTimer?.Dispose();
            _donationService?.Dispose();
        }

        /// <summary>
        /// Builds a console-logging StatsTab for the player, places it in the stats tab content and
        /// starts it. Errors are shown without failing the window.
        /// </summary>
        private void StartStatsTab(string playerName)
        {
            try
            {
                var logger = LoggerFactory.Create(builder => builder.AddConsole()).CreateLogger<StatsTab>();
                _statsTab = new StatsTab(playerName, logger);
                StatsTabContent.Content = _statsTab;
                _statsTab.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error initializing stats tab: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void AdditionalTab_Checked(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Opens the appeal dialog for the nickname shown in the window, centered above the
        /// launcher with a 20-pixel gap. When that would go off the top of the screen, it is placed
        /// 20 pixels below instead. For example, Top 100 with a 300-high dialog gives 100 - 300 -
        /// 20 = -220, so it goes to Top + Height + 20.
        /// </summary>
        private void AppealButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var nickname = NicknameTextBlock.Text;
                if (!string.IsNullOrEmpty(nickname))
                {
                    var appealWindow = new AppealWindow(nickname);
                    appealWindow.Owner = this;

                    // Окно апелляции — над лаунчером, а если не помещается — под ним
                    appealWindow.Left = Left + (Width - appealWindow.Width) / 2;
                    appealWindow.Top = Top - appealWindow.Height - 20;
                    if (appealWindow.Top < 0)
                    {
                        appealWindow.Top = Top + Height + 20;
                    }

                    appealWindow.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show((string)Application.Current.Resources["AppealWindowError"] + " " + ex.Message,
                    (string)Application.Current.Resources["Error"],
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void AdditionalTab_Checked_1()
        {
        }

        /// <summary>
        /// Minimizing hides the window to the tray when a visible tray icon exists. Otherwise the
        /// window is restored to normal, so it never sits minimized without a way back.
        /// </summary>
        private void MainWindow_StateChanged(object? sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                if (_trayIcon != null && _trayIcon.Visible)
                {
                    Hide();
                    _trayIcon.ShowBalloonTip(3000, "PelneRex Launcher", "Приложение свернуто в системный трей", Forms.ToolTipIcon.Info);
                    return;
                }

                WindowState = WindowState.Normal;
                MessageBox.Show("Ошибка: не удалось свернуть в системный трей. Окно будет восстановлено.", "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Creates the tray icon with Show and Exit menu items and double-click to restore. The
        /// icon file is looked up in order: the tray icon in the working directory, in the
        /// application base directory, in its parent, then the plain icon in the working directory,
        /// and finally the default application icon. Failures are swallowed, leaving _trayIcon null
        /// or hidden, which the close and minimize handlers treat as "no tray".
        /// </summary>
        private void InitializeTrayIcon()
        {
            try
            {
                Drawing.Icon? icon = null;
                var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;

                // A bare file name resolves against the process working directory, which can
                // differ from the base directory checked next.
                if (File.Exists("BF2_tray.ico"))
                {
                    icon = new Drawing.Icon("BF2_tray.ico");
                }
                else if (File.Exists(System.IO.Path.Combine(baseDirectory, "BF2_tray.ico")))
                {
                    icon = new Drawing.Icon(System.IO.Path.Combine(baseDirectory, "BF2_tray.ico"));
                }
                else if (File.Exists(System.IO.Path.Combine(baseDirectory, "..", "BF2_tray.ico")))
                {
                    icon = new Drawing.Icon(System.IO.Path.Combine(baseDirectory, "..", "BF2_tray.ico"));
                }
                else if (File.Exists("BF2.ico"))
                {
                    icon = new Drawing.Icon("BF2.ico");
                }
                else
                {
                    icon = Drawing.SystemIcons.Application;
                }

                _trayIcon = new Forms.NotifyIcon
                {
                    Icon = icon,
                    Text = "PelneRex Launcher",
                    Visible = true
                };

                var contextMenu = new Forms.ContextMenuStrip();
                contextMenu.Items.Add("Показать", null, (s, e) => ShowFromTray());
                contextMenu.Items.Add("Выход", null, (s, e) => ExitApplication());
                _trayIcon.ContextMenuStrip = contextMenu;
                _trayIcon.DoubleClick += (s, e) => ShowFromTray();

                _trayIcon.ShowBalloonTip(3000, "PelneRex Launcher", "Приложение работает в системном трее", Forms.ToolTipIcon.Info);
                _trayIcon.Icon = icon;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Makes the hidden window visible, restores it from minimized and brings it to the front;
        /// errors are swallowed.
        /// </summary>
        private void ShowFromTray()
        {
            try
            {
                Show();
                WindowState = WindowState.Normal;
                Activate();
                if (_trayIcon != null && _trayIcon.Visible)
                {
                    _trayIcon.ShowBalloonTip(2000, "PelneRex Launcher", "Приложение восстановлено", Forms.ToolTipIcon.Info);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Real exit. _isClosing is set first so MainWindow_Closing does not cancel, and the tray
        /// icon is disposed so it does not remain in the notification area.
        /// </summary>
        private void ExitApplication()
        {
            _isClosing = true;
            _trayIcon?.Dispose();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Shows a system notification that the launcher runs in the background, but only when both
        /// notification settings allow it; errors are swallowed.
        /// </summary>
        private void ShowBackgroundNotification()
        {
            if (!NotificationSettings.EnableNotifications || !NotificationSettings.ShowBackgroundNotification)
            {
                return;
            }

            try
            {
                var notificationService = new WindowsNotificationService();
                notificationService.ShowLauncherNotification("PelneRex Launcher", "Лаунчер работает в фоне. Кликните на иконку в панели задач для открытия.");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Forwards updated donation figures to the web panel on the thread pool, because the event
        /// may arrive off the UI thread and the upload must not block it. A null payload is ignored
        /// and upload errors are dropped.
        /// </summary>
        private void OnDonationInfoUpdated(object? sender, DonationInfo donationInfo)
        {
            if (donationInfo == null)
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    await WebPanelIntegration.SendDonationStatsToWebPanel(donationInfo);
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Called by the donation timer every 5 minutes; the result of GetDonationInfoAsync is
        /// discarded here and all errors are swallowed.
        /// </summary>
        private async Task UpdateDonationInfo()
        {
            try
            {
                if (_donationService == null)
                {
                    return;
                }

                await _donationService.GetDonationInfoAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Small password dialog built in code: a label and text box in the top row, and OK and
        /// Cancel in a fixed 40-pixel bottom row. Setting DialogResult closes it, and callers read
        /// Password only after ShowDialog returns true.
        /// </summary>
        public class PasswordInputWindow : System.Windows.Window
        {
            private System.Windows.Controls.TextBox passwordBox;
            private System.Windows.Controls.Button okButton;
            private System.Windows.Controls.Button cancelButton;
            public string Password => passwordBox.Text;

            public PasswordInputWindow()
            {
                Title = (string)Application.Current.Resources["EnterPassword"];
                Width = 300;
                Height = 150;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                ResizeMode = ResizeMode.NoResize;

                var grid = new System.Windows.Controls.Grid();
                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(40) });

                var panel = new System.Windows.Controls.StackPanel
                {
                    Margin = new System.Windows.Thickness(10),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };

                var label = new System.Windows.Controls.Label { Content = (string)Application.Current.Resources["Password"] };
                passwordBox = new System.Windows.Controls.TextBox
                {
                    Margin = new System.Windows.Thickness(0, 5, 0, 0)
                };

                panel.Children.Add(label);
                panel.Children.Add(passwordBox);

                var buttonPanel = new System.Windows.Controls.StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Margin = new System.Windows.Thickness(10),
                    Height = 30
                };

                okButton = new System.Windows.Controls.Button
                {
                    Content = (string)Application.Current.Resources["OK"],
                    Width = 75,
                    Margin = new System.Windows.Thickness(0, 0, 10, 0)
                };
                okButton.Click += (s, e) => { DialogResult = true; };

                cancelButton = new System.Windows.Controls.Button
                {
                    Content = (string)Application.Current.Resources["Cancel"],
                    Width = 75
                };
                cancelButton.Click += (s, e) => { DialogResult = false; };

                buttonPanel.Children.Add(okButton);
                buttonPanel.Children.Add(cancelButton);

                System.Windows.Controls.Grid.SetRow(buttonPanel, 1);
                grid.Children.Add(panel);
                grid.Children.Add(buttonPanel);

                Content = grid;
                passwordBox.Focus();
            }
        }
        /// <summary>
        /// Starts the game elevated from the game folder with the bf2rw mod and fullscreen
        /// arguments. The mod path mods/bf2rw is relative to the working directory, so it matches
        /// _modPath. A null game path makes Path.Combine throw, and the catch reports it.
        /// </summary>
        private async void LaunchRW3_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ModsStatusTextBlock.Text = (string)Application.Current.Resources["LaunchingGame"];
                ModsStatusTextBlock.Visibility = Visibility.Visible;
                ModsDownloadProgressBar.Visibility = Visibility.Visible;

                var bf2ExePath = Path.Combine(AppSettings.Default.GamePath, "BF2.exe");
                if (!File.Exists(bf2ExePath))
                {
                    MessageBox.Show((string)Application.Current.Resources["BF2ExeNotFound"], (string)Application.Current.Resources["Error"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }

                // Запускаем игру с параметрами через shell для запуска с правами администратора
                var startInfo = new ProcessStartInfo
                {
                    FileName = bf2ExePath,
                    Arguments = "+modPath mods/bf2rw +menu 1 +fullscreen 1 +restart 1",
                    WorkingDirectory = AppSettings.Default.GamePath,
                    UseShellExecute = true,
                    Verb = "runas"
                };

                Process.Start(startInfo);

                ModsStatusTextBlock.Visibility = Visibility.Collapsed;
                ModsDownloadProgressBar.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{(string)Application.Current.Resources["LaunchGameError"]} {ex.Message}", (string)Application.Current.Resources["Error"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A small settings window whose checkbox saves AutoCheckUpdates on every check or uncheck.
        /// The same flag is toggled by RelaxSettings_Click and gates both background mod checks at
        /// startup.
        /// </summary>
        private void RW3Settings_Click(object sender, RoutedEventArgs e)
        {
            var settingsWindow = new System.Windows.Window
            {
                Title = (string)Application.Current.Resources["RWSettingsTitle"],
                Width = 400,
                Height = 150,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize
            };

            var checkBox = new System.Windows.Controls.CheckBox
            {
                Content = (string)Application.Current.Resources["AutoCheckRW3"],
                Margin = new System.Windows.Thickness(10),
                IsChecked = AppSettings.Default.AutoCheckUpdates
            };

            checkBox.Checked += (s, args) =>
            {
                AppSettings.Default.AutoCheckUpdates = true;
                AppSettings.Default.Save();
            };

            checkBox.Unchecked += (s, args) =>
            {
                AppSettings.Default.AutoCheckUpdates = false;
                AppSettings.Default.Save();
            };

            var stackPanel = new System.Windows.Controls.StackPanel();
            stackPanel.Children.Add(checkBox);
            settingsWindow.Content = stackPanel;

            settingsWindow.ShowDialog();
        }

        /// <summary>
        /// Resets the status style, shows the progress bar and runs CheckFilesIntegrity. Errors
        /// rethrown there end up here and replace the status text with a localized "Error: message"
        /// in red.
        /// </summary>
        private async void CheckRW3Files_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ModsStatusTextBlock.Foreground = System.Windows.Media.Brushes.Black;
                ModsStatusTextBlock.FontWeight = FontWeights.Normal;
                ModsStatusTextBlock.Text = (string)Application.Current.Resources["CheckingFilesShort"];
                ModsStatusTextBlock.Visibility = Visibility.Visible;
                ModsDownloadProgressBar.Visibility = Visibility.Visible;

                await CheckFilesIntegrity();
            }
            catch (Exception ex)
            {
                ModsStatusTextBlock.Text = $"{(string)Application.Current.Resources["Error"]}: {ex.Message}";
                ModsStatusTextBlock.Foreground = System.Windows.Media.Brushes.Red;
            }
            finally
            {
                ModsDownloadProgressBar.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Checks and downloads the mod files into _modPath, showing stage text and percentages,
        /// then opens the result window and shows the result message in green or red. HTTP, JSON
        /// and other errors set a specific text and are rethrown, so CheckRW3Files_Click then
        /// overwrites that text with its own. Access errors are not rethrown and go to the
        /// elevated-restart offer instead.
        /// </summary>
        private async Task CheckFilesIntegrity()
        {
            try
            {
                ModsStatusTextBlock.Text = (string)Application.Current.Resources["CheckingFiles"];
                ModsDownloadProgressBar.Visibility = Visibility.Visible;
                ModsDownloadProgressBar.IsIndeterminate = true;

                using var modDownloadService = new ModDownloadService(_modPath!);
                var progress = new Progress<(string stage, int percentage)>(update =>
                {
                    ModsStatusTextBlock.Text = update.stage;
                    // A report of 0 keeps the bar indeterminate; the first positive percentage
                    // switches it to a determinate value.
                    if (update.percentage > 0)
                    {
                        ModsDownloadProgressBar.IsIndeterminate = false;
                        ModsDownloadProgressBar.Value = update.percentage;
                    }
                });

                var result = await modDownloadService.CheckAndDownloadModAsync(progress);
                ShowModUpdateResult(result);
                ModsStatusTextBlock.Text = result.Message;
                ModsStatusTextBlock.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(result.Success ? "#4CAF50" : "#F44336"));
                ModsStatusTextBlock.FontWeight = FontWeights.Bold;
            }
            catch (HttpRequestException ex)
            {
                ModsStatusTextBlock.Text = "Ошибка при подключении к серверу. Проверьте подключение к интернету.";
                throw;
            }
            catch (JsonException ex)
            {
                ModsStatusTextBlock.Text = "Ошибка при чтении манифеста. Формат файла неверен.";
                throw;
            }
            catch (UnauthorizedAccessException ex)
            {
                ModsStatusTextBlock.Text = "Ошибка доступа. Требуются права администратора.";
                HandleAccessDeniedError(ex, "загрузке модов");
            }
            catch (Exception ex)
            {
                ModsStatusTextBlock.Text = $"Ошибка: {ex.Message}";
                throw;
            }
            finally
            {
                ModsDownloadProgressBar.Visibility = Visibility.Collapsed;
                ModsDownloadProgressBar.IsIndeterminate = false;
            }
        }

        /// <summary>
        /// Formats a byte count with units up to gigabytes, dividing by 1024 while the value is at
        /// least 1024. For example, 1536 gives "1.5 КБ" and 5242880 gives "5 МБ". Since it stops at
        /// the last unit, 2 TB shows as "2048 ГБ". Negative counts stay in bytes.
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            string[] suffix = new[] { "Б", "КБ", "МБ", "ГБ" };
            int i = 0;
            double dblBytes = bytes;
            while (dblBytes >= 1024 && i < suffix.Length - 1)
            {
                dblBytes /= 1024;
                i++;
            }
            return $"{dblBytes:0.##} {suffix[i]}";
        }

        /// <summary>
        /// Shows the mod check result in a modal tool window: an icon, a title and the message,
        /// plus detail rows only for nonzero counts and non-empty fields. The total size row
        /// appears only together with a positive download count.
        /// </summary>
        private void ShowModUpdateResult(ModDownloadResult result)
        {
            var resultWindow = new System.Windows.Window
            {
                Title = "Результат проверки мода Real War 3",
                Width = 550,
                Height = 450,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = System.Windows.WindowStyle.ToolWindow
            };

            var mainPanel = new System.Windows.Controls.StackPanel
            {
                Margin = new System.Windows.Thickness(25),
                Orientation = System.Windows.Controls.Orientation.Vertical
            };

            // Иконка
            var statusIcon = new System.Windows.Controls.TextBlock
            {
                Text = result.Success ? "✅" : "❌",
                FontSize = 48,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 0, 25)
            };

            // Заголовок
            var titleBlock = new System.Windows.Controls.TextBlock
            {
                Text = result.Success ? "Проверка завершена успешно!" : "Ошибка при проверке",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 0, 25),
                Foreground = result.Success 
                    ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"))
                    : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F44336"))
            };

            // Сообщение
            var messageBlock = new System.Windows.Controls.TextBlock
            {
                Text = result.Message,
                FontSize = 14,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 0, 0, 25)
            };

            // Детали
            var detailsPanel = new System.Windows.Controls.StackPanel
            {
                Margin = new System.Windows.Thickness(0, 0, 0, 25),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F5F5F5"))
            };

            var detailsHeader = new System.Windows.Controls.TextBlock
            {
                Text = "Детали:",
                FontWeight = FontWeights.Bold,
                Margin = new System.Windows.Thickness(15, 15, 15, 15)
            };
            detailsPanel.Children.Add(detailsHeader);

            var detailsContent = new System.Windows.Controls.StackPanel
            {
                Margin = new System.Windows.Thickness(15, 0, 15, 20)
            };

            if (result.FilesChecked > 0)
            {
                detailsContent.Children.Add(CreateDetailItem("Проверено файлов:", result.FilesChecked.ToString()));
            }

            if (result.FilesDownloaded > 0)
            {
                detailsContent.Children.Add(CreateDetailItem("Загружено файлов:", result.FilesDownloaded.ToString()));
                detailsContent.Children.Add(CreateDetailItem("Общий объем:", FormatFileSize(result.TotalBytesDownloaded)));
            }

            if (!string.IsNullOrEmpty(result.SourceUsed))
            {
                detailsContent.Children.Add(CreateDetailItem("Источник:", result.SourceUsed));
            }

            if (!string.IsNullOrEmpty(result.ModVersion))
            {
                detailsContent.Children.Add(CreateDetailItem("Версия мода:", result.ModVersion));
            }

            detailsPanel.Children.Add(detailsContent);

            var closeButton = new System.Windows.Controls.Button
            {
                Content = "Закрыть",
                Width = 140,
                Height = 40,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2196F3")),
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new System.Windows.Thickness(0),
                FontSize = 14,
                Margin = new System.Windows.Thickness(0, 20, 0, 0)
            };
            closeButton.Click += (s, ev) => resultWindow.Close();

            mainPanel.Children.Add(statusIcon);
            mainPanel.Children.Add(titleBlock);
            mainPanel.Children.Add(messageBlock);
            mainPanel.Children.Add(detailsPanel);
            mainPanel.Children.Add(closeButton);

            resultWindow.Content = mainPanel;
            resultWindow.ShowDialog();
        }

        /// <summary>
        /// One detail row; the fixed 160-unit label width lines up all values in one column.
        /// </summary>
        private System.Windows.Controls.StackPanel CreateDetailItem(string label, string value)
        {
            var panel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new System.Windows.Thickness(0, 0, 0, 8)
            };

            var labelBlock = new System.Windows.Controls.TextBlock
            {
                Text = label,
                FontWeight = FontWeights.SemiBold,
                Width = 160,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            var valueBlock = new System.Windows.Controls.TextBlock
            {
                Text = value,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(10, 0, 0, 0)
            };

            panel.Children.Add(labelBlock);
            panel.Children.Add(valueBlock);

            return panel;
        }

        /// <summary>
        /// Same flow as CheckRW3Files_Click for the mod in _relaxModPath.
        /// </summary>
        private async void CheckRelaxFiles_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ModsStatusTextBlock.Foreground = System.Windows.Media.Brushes.Black;
                ModsStatusTextBlock.FontWeight = FontWeights.Normal;
                ModsStatusTextBlock.Text = (string)Application.Current.Resources["CheckingFilesShort"];
                ModsStatusTextBlock.Visibility = Visibility.Visible;
                ModsDownloadProgressBar.Visibility = Visibility.Visible;

                await CheckRelaxFilesIntegrity();
            }
            catch (Exception ex)
            {
                ModsStatusTextBlock.Text = $"{(string)Application.Current.Resources["Error"]}: {ex.Message}";
                ModsStatusTextBlock.Foreground = System.Windows.Media.Brushes.Red;
            }
            finally
            {
                ModsDownloadProgressBar.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Starts the game elevated with the mods/bf2 mod, which matches _relaxModPath, and the
        /// same fullscreen arguments as LaunchRW3_Click.
        /// </summary>
        private async void LaunchRelax_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ModsStatusTextBlock.Text = (string)Application.Current.Resources["LaunchingGame"];
                ModsStatusTextBlock.Visibility = Visibility.Visible;
                ModsDownloadProgressBar.Visibility = Visibility.Visible;

                var bf2ExePath = Path.Combine(AppSettings.Default.GamePath, "BF2.exe");
                if (!File.Exists(bf2ExePath))
                {
                    MessageBox.Show((string)Application.Current.Resources["BF2ExeNotFound"], (string)Application.Current.Resources["Error"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }

                // Запускаем игру с правами администратора
                var startInfo = new ProcessStartInfo
                {
                    FileName = bf2ExePath,
                    Arguments = "+modPath mods/bf2 +menu 1 +fullscreen 1 +restart 1",
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = AppSettings.Default.GamePath
                };

                Process.Start(startInfo);

                ModsStatusTextBlock.Visibility = Visibility.Collapsed;
                ModsDownloadProgressBar.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{(string)Application.Current.Resources["LaunchGameError"]} {ex.Message}", (string)Application.Current.Resources["Error"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same window as RW3Settings_Click, with the Relax titles; it edits the same shared
        /// AutoCheckUpdates flag.
        /// </summary>
        private void RelaxSettings_Click(object sender, RoutedEventArgs e)
        {
            var settingsWindow = new System.Windows.Window
            {
                Title = (string)Application.Current.Resources["RelaxSettings"],
                Width = 400,
                Height = 150,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize
            };

            var checkBox = new System.Windows.Controls.CheckBox
            {
                Content = (string)Application.Current.Resources["AutoCheckRelax"],
                Margin = new System.Windows.Thickness(10),
                IsChecked = AppSettings.Default.AutoCheckUpdates
            };

            checkBox.Checked += (s, args) =>
            {
                AppSettings.Default.AutoCheckUpdates = true;
                AppSettings.Default.Save();
            };

            checkBox.Unchecked += (s, args) =>
            {
                AppSettings.Default.AutoCheckUpdates = false;
                AppSettings.Default.Save();
            };

            var stackPanel = new System.Windows.Controls.StackPanel();
            stackPanel.Children.Add(checkBox);
            settingsWindow.Content = stackPanel;

            settingsWindow.ShowDialog();
        }

        /// <summary>
        /// Checks and downloads the mod in _relaxModPath. Unlike CheckFilesIntegrity, any progress
        /// report, including 0 percent, makes the bar determinate. Failures show
        /// result.ErrorMessage, and all exceptions are handled here, so the caller's catch is not
        /// reached.
        /// </summary>
        private async Task CheckRelaxFilesIntegrity()
        {
            try
            {
                ModsStatusTextBlock.Text = (string)Application.Current.Resources["CheckingFiles"];
                ModsDownloadProgressBar.Visibility = Visibility.Visible;
                ModsDownloadProgressBar.IsIndeterminate = true;

                using var relaxModDownloadService = new RelaxModDownloadService(_relaxModPath!);
                var progress = new Progress<(string stage, int percentage)>(update =>
                {
                    ModsStatusTextBlock.Text = update.stage;
                    ModsDownloadProgressBar.Value = update.percentage;
                    ModsDownloadProgressBar.IsIndeterminate = false;
                });

                var result = await relaxModDownloadService.CheckAndDownloadModAsync(progress);

                if (result.Success)
                {
                    ModsStatusTextBlock.Text = result.Message;
                    ModsStatusTextBlock.Foreground = System.Windows.Media.Brushes.Green;
                    ModsStatusTextBlock.FontWeight = FontWeights.Bold;
                }
                else
                {
                    ModsStatusTextBlock.Text = $"Ошибка: {result.ErrorMessage}";
                    ModsStatusTextBlock.Foreground = System.Windows.Media.Brushes.Red;
                }
            }
            catch (Exception ex)
            {
                ModsStatusTextBlock.Text = $"Ошибка проверки файлов: {ex.Message}";
                ModsStatusTextBlock.Foreground = System.Windows.Media.Brushes.Red;
            }
            finally
            {
                ModsDownloadProgressBar.Visibility = Visibility.Collapsed;
            }
        }

        #region Server List

        /// <summary>
        /// Replaces the whole server list with the new results, assigning each server its icon.
        /// Servers are new objects each time, so the previous selection is found again by IP and
        /// port. For example, a selected server at port 16567 stays selected if the new list has
        /// the same IP and port. Clearing fires SelectionChanged with no selection before the
        /// selection is set again.
        /// </summary>
        private void UpdateServerList(List<ServerInfo> newServers)
        {
            _dispatcher.Invoke(() =>
            {
                var selected = ServersListView.SelectedItem as ServerInfo;
                _servers.Clear();
                foreach (var server in newServers)
                {
                    // Устанавливаем иконку для каждого сервера
                    SetServerIcon(server);
                    _servers.Add(server);
                }
                ServersListView.SelectedItem = _servers.FirstOrDefault(s => s.IP == selected?.IP && s.Port == selected?.Port);
            });
        }

        /// <summary>
        /// Assigns an icon and a partner flag from substrings of the server name, plus one fixed IP
        /// for the partner case. The branches are tested in order and the first match wins, so a
        /// name matching two patterns gets the earlier one. Servers matching nothing get the
        /// default icon and are not partners.
        /// </summary>
        private void SetServerIcon(ServerInfo server)
        {
            // Определяем иконку на основе имени сервера или других характеристик
            
            if (server.Name.Contains("PelneRex! T~GAMER #1 Allmaps"))
            {
                server.IconSource = "BF2.ico";
                server.IsPartner = false;
            }
            else if (server.Name.Contains("PelneRex! T~GAMER #5 RW 2.0") || 
                     server.Name.Contains("PelneRex! EVENT RW3") || 
                     server.Name.Contains("PelneRex! T-Gamer #5 RW 3.0"))
            {
                server.IconSource = "realwar3.ico";
                server.IsPartner = false;
            }
            else if (server.Name.Contains("RELAXDOM SKYNET") || 
                     server.Name.Contains("RELAXDOM SkynetMod"))
            {
                server.IconSource = "SkyNet.png";
                server.IsPartner = false;
            }
            else if (server.Name.Contains("RELAXDOM CustomMaps"))
            {
                server.IconSource = "relax.png";
                server.IsPartner = false;
            }
            else if (server.Name.Contains("SF Partner Server") || 
                     server.IP == "203.0.113.175" ||
                     server.Name.Contains("Lost-Soldiers.org"))
            {
                server.IconSource = "SF.png";
                server.IsPartner = true;
            }
            else
            {
                server.IconSource = "BF2.ico"; // Стандартная иконка
                server.IsPartner = false;
            }
        }

        /// <summary>
        /// Adds one server on the UI thread after giving it an icon through SetServerIcon.
        /// </summary>
        private void AddServer(ServerInfo server)
        {
            _dispatcher.Invoke(() =>
            {
                SetServerIcon(server);
                _servers.Add(server);
            });
        }

        private void RemoveServer(ServerInfo server)
        {
            _dispatcher.Invoke(() =>
            {
                _servers.Remove(server);
            });
        }

        /// <summary>
        /// Replaces the entry with the same IP and port by updatedServer as given. SetServerIcon is
        /// not applied, and nothing happens when no entry matches.
        /// </summary>
        private void UpdateServer(ServerInfo updatedServer)
        {
            _dispatcher.Invoke(() =>
            {
                var server = _servers.FirstOrDefault(s => s.IP == updatedServer.IP && s.Port == updatedServer.Port);
                if (server != null)
                {
                    var index = _servers.IndexOf(server);
                    _servers[index] = updatedServer;
                }
            });
        }

        #endregion

        #region Events

        /// <summary>
        /// The events argument is not used: the list is rebuilt from _notificationService.Events
        /// through the saved filter, so a background refresh keeps the current filter.
        /// </summary>
        private void UpdateEventsList(List<GameEvent> events)
        {
            _dispatcher.Invoke(() =>
            {
                // Обновляем список событий в NotificationsContent
                FilterEvents_Click(_eventsFilter, null);
            });
        }

        /// <summary>
        /// Remembers sender as the active filter and shows the matching events. All events are
        /// sorted by EventDate; the today, week and upcoming lists come from the service; any other
        /// sender, including the initial null, shows an unsorted copy. Errors leave the previous
        /// list on screen.
        /// </summary>
        private void FilterEvents_Click(object? sender, RoutedEventArgs? e)
        {
            _eventsFilter = sender;
            try
            {
                // The copy keeps the sorting below from touching the service's own list.
                var events = new List<GameEvent>(_notificationService.Events);
                List<GameEvent> filteredEvents;

                if (sender == AllEventsButton)
                {
                    filteredEvents = events.OrderBy(ev => ev.EventDate).ToList();
                }
                else if (sender == TodayEventsButton)
                {
                    filteredEvents = _notificationService.GetTodayEvents();
                }
                else if (sender == ThisWeekEventsButton)
                {
                    filteredEvents = _notificationService.GetThisWeekEvents();
                }
                else if (sender == UpcomingEventsButton)
                {
                    filteredEvents = _notificationService.GetUpcomingEvents();
                }
                else
                {
                    filteredEvents = events;
                }

                EventsItemsControl.ItemsSource = filteredEvents;
            }
            catch (Exception ex)
            {
            }
        }

        #endregion

        /// <summary>
        /// Loads messages from the service into the messages list and the unread counter. As an
        /// async void method, it is started without awaiting by the tab switch, the refresh button
        /// and after sending. Errors are swallowed, leaving the previous list.
        /// </summary>
        private async void LoadMessages()
        {
            try
            {
                var messages = await _notificationService.GetMessagesAsync();
                
                // Обновляем информационную панель на главной странице
                Dispatcher.Invoke(() => 
                {
                    MessagesListView.ItemsSource = messages;
                    UpdateMessagesStats(messages);
                });
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Chooses the inbox icon and shows the unread count when at least one message is unread;
        /// otherwise it uses the plain icon and hides the counter.
        /// </summary>
        private void UpdateMessagesStats(List<Message> messages)
        {
            var totalMessages = messages.Count;
            var unreadMessages = messages.Count(m => !m.IsRead);
            
            
            // Обновляем иконку и счетчик непрочитанных сообщений
            if (unreadMessages > 0)
            {
                MessagesIcon.Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/inbox.png"));
                UnreadCount.Text = unreadMessages.ToString();
                UnreadCount.Visibility = Visibility.Visible;
            }
            else
            {
                MessagesIcon.Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/maseg.png"));
                UnreadCount.Visibility = Visibility.Collapsed;
            }
        }

        private async void MessagesIcon_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Показываем диалог с сообщениями
            ShowMessagesDialog();
        }

        /// <summary>
        /// Loads messages and shows them in a modal dialog; a true dialog result reloads the
        /// messages tab. Errors are reported in English only when the language is "en", otherwise
        /// in Russian.
        /// </summary>
        private async void ShowMessagesDialog()
        {
            try
            {
                var messages = await _notificationService.GetMessagesAsync();
                var dialog = new MessagesDialog(messages);
                var result = dialog.ShowDialog();
                
                if (result.GetValueOrDefault())
                {
                    // Обновляем список сообщений в MessagesTab
                    LoadMessages();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(AppSettings.Default.Language == "en" ? $"Error: {ex.Message}" : $"Ошибка: {ex.Message}", 
                              AppSettings.Default.Language == "en" ? "Error" : "Ошибка", 
                              System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void ShowNewMessageDialog()
        {
            var dialog = new MessageDialog();
            if (dialog.ShowDialog() == true)
            {
                SendMessage(dialog.Subject, dialog.Content, dialog.MessageType);
            }
        }

        /// <summary>
        /// Pre-fills a reply with "Re: " plus the original subject and the original body quoted
        /// under a separator line.
        /// </summary>
        private void ShowReplyDialog(Message originalMessage)
        {
            var dialog = new MessageDialog();
            dialog.Subject = $"Re: {originalMessage.Subject}";
            dialog.Content = $"\n\n--- Оригинальное сообщение ---\n{originalMessage.Content}";
            if (dialog.ShowDialog() == true)
            {
                SendMessage(dialog.Subject, dialog.Content, dialog.MessageType);
            }
        }

        /// <summary>
        /// Sends a message through the notification service and reports the outcome; a successful
        /// send reloads the messages list. The language check is the same as in ShowMessagesDialog:
        /// "en" gives English and any other value Russian.
        /// </summary>
        private async void SendMessage(string subject, string content, string messageType)
        {
            try
            {
                var success = await _notificationService.SendMessageAsync(subject, content, messageType);
                
                if (success)
                {
                    MessageBox.Show(AppSettings.Default.Language == "en" ? "Message sent successfully!" : "Сообщение отправлено успешно!", 
                                  AppSettings.Default.Language == "en" ? "Success" : "Успех", 
                                  System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    LoadMessages(); // Обновляем список сообщений
                }
                else
                {
                    MessageBox.Show(AppSettings.Default.Language == "en" ? "Failed to send message" : "Не удалось отправить сообщение", 
                                  AppSettings.Default.Language == "en" ? "Error" : "Ошибка", 
                                  System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(AppSettings.Default.Language == "en" ? $"Error: {ex.Message}" : $"Ошибка: {ex.Message}", 
                              AppSettings.Default.Language == "en" ? "Error" : "Ошибка", 
                              System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void NewMessage_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new MessageDialog();
            if (dialog.ShowDialog() == true)
            {
                SendMessage(dialog.Subject, dialog.Content, dialog.MessageType);
            }
        }

        private void RefreshMessages_Click(object sender, RoutedEventArgs e)
        {
            LoadMessages();
        }

        /// <summary>
        /// Shows the selected message's details by binding it as the details grid's DataContext,
        /// and marks it as read.
        /// </summary>
        private void MessagesListView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (MessagesListView.SelectedItem is Message selectedMessage)
            {
                MessageDetailsGrid.DataContext = selectedMessage;
                MessageDetailsGrid.Visibility = Visibility.Visible;
                NoMessageText.Visibility = Visibility.Collapsed;
                
                // Отмечаем сообщение как прочитанное
                MarkMessageAsRead(selectedMessage);
            }
            else
            {
                MessageDetailsGrid.Visibility = Visibility.Collapsed;
                NoMessageText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Marks an unread message as read on the service first, and sets ReadAt locally only after
        /// the service confirms. Items.Refresh then redraws the rows so the read state shows.
        /// Already-read messages make no call.
        /// </summary>
        private async void MarkMessageAsRead(Message message)
        {
            if (!message.IsRead)
            {
                try
                {
                    if (await _notificationService.MarkMessageAsReadAsync(message.Id))
                    {
                        message.ReadAt = DateTime.Now;
                        // Обновляем отображение
                        MessagesListView.Items.Refresh();
                    }
                }
                catch (Exception ex)
                {
                }
            }
        }

        private void ReplyMessage_Click(object sender, RoutedEventArgs e)
        {
            if (MessagesListView.SelectedItem is Message selectedMessage)
            {
                var dialog = new MessageDialog();
                dialog.Subject = $"Re: {selectedMessage.Subject}";
                dialog.Content = $"\n\n--- Оригинальное сообщение ---\n{selectedMessage.Content}";
                if (dialog.ShowDialog() == true)
                {
                    SendMessage(dialog.Subject, dialog.Content, dialog.MessageType);
                }
            }
        }

        /// <summary>
        /// After confirmation, removes the selected message from the bound list when ItemsSource is
        /// a List&lt;Message&gt;, refreshes the view and clears the details pane.
        /// </summary>
        private async void DeleteMessage_Click(object sender, RoutedEventArgs e)
        {
            if (MessagesListView.SelectedItem is Message selectedMessage)
            {
                var result = MessageBox.Show("Вы уверены, что хотите удалить это сообщение?", 
                                           "Подтверждение удаления", 
                                           System.Windows.MessageBoxButton.YesNo, 
                                           System.Windows.MessageBoxImage.Question);
                
                if (result == System.Windows.MessageBoxResult.Yes)
                {
                    try
                    {
                        // Временно удаляем из локального списка
                        if (MessagesListView.ItemsSource is List<Message> messages)
                        {
                            messages.Remove(selectedMessage);
                            MessagesListView.Items.Refresh();
                        }
                        
                        // Очищаем детали
                        MessageDetailsGrid.Visibility = Visibility.Collapsed;
                        NoMessageText.Visibility = Visibility.Visible;
                        
                        MessageBox.Show("Сообщение удалено", "Успех", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Ошибка удаления: {ex.Message}", "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    }
                }
            }
        }

        // Обработчики клика по иконкам соцсетей и ссылкам
        private void TelegramLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://t.me/example_community",
                    UseShellExecute = true
                });
                e.Handled = true;
            }
            catch (Exception)
            {
                MessageBox.Show("Не удалось открыть ссылку на Telegram", "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void DiscordLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://discord.gg/example",
                    UseShellExecute = true
                });
                e.Handled = true;
            }
            catch (Exception)
            {
                MessageBox.Show("Не удалось открыть ссылку на Discord", "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same link as the hyperlink handler, opened from the icon click.
        /// </summary>
        private void TelegramIcon_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://t.me/example_community",
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                MessageBox.Show("Не удалось открыть ссылку на Telegram", "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void DiscordIcon_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://discord.gg/example",
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                MessageBox.Show("Не удалось открыть ссылку на Discord", "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Starts telemetry pings only with data-collection consent. It sets the client id, sends
        /// one ping at once, then pings every 10000 ms starting after 10000 ms. Errors are
        /// swallowed, so a failure leaves the timer unset.
        /// </summary>
        private void InitializeWebPanelPing()
        {
            try
            {
                if (!AppSettings.Default.DataCollectionConsent)
                {
                    return;
                }

                _clientId = GenerateClientId();
                SendPingToWebPanel();
                _pingTimer = new Timer(SendPingToWebPanel, null, 10000, 10000);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the saved player id, or derives one and saves it. The derived id is SHA-256 of
        /// "&lt;machine name&gt;_&lt;user name&gt;"; its first 8 bytes become 16 lowercase hex
        /// digits after "launcher_". It is deterministic, so the same machine and user give the
        /// same id even after the settings are reset.
        /// </summary>
        private string GenerateClientId()
        {
            var savedPID = AppSettings.Default.PlayerPID;
            if (!string.IsNullOrEmpty(savedPID) && savedPID != string.Empty)
            {
                // Возвращаем существующий PID
                return savedPID;
            }
            
            // Генерируем новый PID в формате launcher_<16 hex> на основе машины и пользователя
            var machineInfo = Environment.MachineName + "_" + Environment.UserName;
            using (var hasher = SHA256.Create())
            {
                var hash = hasher.ComputeHash(System.Text.Encoding.UTF8.GetBytes(machineInfo));
                var generatedPID = "launcher_" + BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant();
                
                // Сохраняем новый PID
                AppSettings.Default.PlayerPID = generatedPID;
                AppSettings.Default.Save();
                return generatedPID;
            }
        }

        /// <summary>
        /// Timer callback, so it runs on the thread pool as async void. It checks consent on every
        /// tick, so withdrawing consent stops sending while the timer keeps running. Each ping
        /// collects the nickname, the public IP, hardware and OS details and the game path, and
        /// posts them as JSON; the response is ignored and all errors are swallowed.
        /// </summary>
        private async void SendPingToWebPanel(object? state = null)
        {
            try
            {
                if (!AppSettings.Default.DataCollectionConsent)
                {
                    return;
                }

                var clientId = _clientId;
                var p2p = PeerDownloadService.Instance.Snapshot;
                var playerName = await GetPlayerNicknameForPing();
                // Each ping makes a separate request to the public-IP lookup, so it adds one extra
                // outbound call every 10 seconds.
                var publicIP = await GetPublicIPAddress();
                var pingData = new
                {
                    clientId = clientId,
                    p2p = p2p,
                    playerName = playerName,
                    ip = publicIP,
                    osVersion = Environment.OSVersion.Platform.ToString(),
                    osBuild = Environment.OSVersion.Version.ToString(),
                    cpu = GetCPUName(),
                    ram = GetTotalMemoryGB(),
                    gamePath = AppSettings.Default.GamePath,
                    launcherVersion = "2.0",
                    sysInfo = new
                    {
                        machineName = Environment.MachineName,
                        userName = Environment.UserName,
                        userDomain = Environment.UserDomainName,
                        processorCount = Environment.ProcessorCount,
                        workingSet = Environment.WorkingSet / 1024 / 1024, // MB
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                    }
                };

                var json = System.Text.Json.JsonSerializer.Serialize(pingData);
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync($"{WEB_PANEL_URL}/api/launcher/ping", content);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Falls back to "Unknown" for an empty nickname or a failed lookup, so the ping field is
        /// never empty.
        /// </summary>
        private async Task<string> GetPlayerNicknameForPing()
        {
            try
            {
                var nickname = await _profileManager.GetPlayerNickname();
                return !string.IsNullOrEmpty(nickname) ? nickname : "Unknown";
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// The service returns the address as plain text; Trim removes any surrounding whitespace,
        /// and any failure yields "Unknown".
        /// </summary>
        private async Task<string> GetPublicIPAddress()
        {
            try
            {
                var response = await _httpClient.GetStringAsync("https://api.ipify.org");
                return response.Trim();
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Returns the Name of the first processor that WMI reports, and "Unknown" when the query
        /// fails or finds nothing.
        /// </summary>
        private string GetCPUName()
        {
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_Processor");
                foreach (var item in searcher.Get())
                {
                    return item["Name"]?.ToString() ?? "Unknown";
                }
            }
            catch { }
            return "Unknown";
        }

        /// <summary>
        /// Uses the GC's view of available memory, converted to gigabytes and rounded to one
        /// decimal. For example, 17179869184 bytes gives 16.0. It returns 0.0 on failure.
        /// </summary>
        private double GetTotalMemoryGB()
        {
            try
            {
                var totalMemory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
                return Math.Round(totalMemory / 1024.0 / 1024.0 / 1024.0, 1);
            }
            catch { }
            return 0.0;
        }

        /// <summary>
        /// Opens the connection test window modally; a failure to open it is logged and shown.
        /// </summary>
        private void CheckConnection_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                new ConnectionTestWindow { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                LauncherLogger.LogError("[MainWindow] Не удалось открыть окно проверки соединения", ex);
                MessageBox.Show(
                    "Не удалось открыть проверку соединения\n\n" + ex.Message,
                    TryFindResource("Error") as string ?? "Ошибка",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Resets the game's audio settings files, which also resets voice chat. The steps run in
        /// order: the profiles folder must exist, at least one config must be found, the game must
        /// not be running, and the user must confirm. Only then does AudioResetService.Reset delete
        /// the files with a backup. Zero deletions shows a failure with the log path; otherwise a
        /// summary is shown, and exceptions go to HandleAccessDeniedError.
        /// </summary>
        private void FixVoipAudio_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var profilesRoot = AudioResetService.GetProfilesRoot();
                if (!Directory.Exists(profilesRoot))
                {
                    ShowAudioMessage(
                        GetAudioResource("FixVoipAudioNoProfiles", "Папка профилей Battlefield 2 не найдена. Запустите игру хотя бы один раз.") +
                        "\n\n" + profilesRoot,
                        GetAudioResource("Warning", "Предупреждение"),
                        MessageBoxImage.Warning);
                    return;
                }

                var configuration = AudioResetService.FindAudioConfigs(profilesRoot);
                if (configuration.Length == 0)
                {
                    ShowAudioMessage(
                        GetAudioResource("FixVoipAudioNoFiles", "Файлы настроек звука не найдены — сбрасывать нечего.") +
                        "\n\n" + profilesRoot,
                        GetAudioResource("FixVoipAudio", "Исправить звук и VOIP"),
                        MessageBoxImage.Information);
                    return;
                }

                // Checked after the file search, so the message about a running game only appears
                // when there is something to reset.
                if (IsGameRunning())
                {
                    ShowAudioMessage(
                        GetAudioResource("FixVoipAudioGameRunning", "Battlefield 2 запущена. Закройте игру и повторите — иначе она перезапишет настройки звука при выходе."),
                        GetAudioResource("Warning", "Предупреждение"),
                        MessageBoxImage.Warning);
                    return;
                }

                var confirmation =
                    string.Format(
                        GetAudioResource("FixVoipAudioConfirmFormat", "Будет удалено файлов настроек звука: {0}."),
                        configuration.Length) +
                    "\n\n" +
                    GetAudioResource("FixVoipAudioConfirmNote", "Вместе с VOIP сбросятся громкость, качество звука и push-to-talk — игра создаст настройки заново при следующем запуске.") +
                    "\n\n" +
                    GetAudioResource("FixVoipAudioConfirmQuestion", "Продолжить?");

                if (MessageBox.Show(
                        confirmation,
                        GetAudioResource("Confirmation", "Подтверждение"),
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }

                var result = AudioResetService.Reset(
                    profilesRoot,
                    AudioResetService.BuildBackupDirectory());

                // Zero deletions after confirmed targets means every delete failed, so the user is
                // sent to the log file instead of a summary.
                if (result.DeletedCount == 0)
                {
                    ShowAudioMessage(
                        GetAudioResource("FixVoipAudioFailed", "Не удалось удалить файлы настроек звука. Закройте игру и запустите лаунчер от имени администратора.") +
                        "\n\n" + LauncherLogger.GetLogFilePath(),
                        GetAudioResource("Error", "Ошибка"),
                        MessageBoxImage.Error);
                    return;
                }

                ShowAudioResetSummary(result);
            }
            catch (Exception ex)
            {
                LauncherLogger.LogError("[MainWindow] Не удалось сбросить настройки звука", ex);
                HandleAccessDeniedError(ex, "сбросе настроек звука");
            }
        }

        /// <summary>
        /// Builds the success text with the deleted count and adds the backup folder when a backup
        /// was made. When some files failed, the failed count is added and the warning icon is used
        /// instead of the success icon.
        /// </summary>
        private void ShowAudioResetSummary(AudioResetResult result)
        {
            var message =
                string.Format(
                    GetAudioResource("FixVoipAudioSuccessFormat", "Удалено файлов настроек звука: {0}."),
                    result.DeletedCount) +
                "\n\n" +
                GetAudioResource("FixVoipAudioRestartNote", "Запустите Battlefield 2 — игра создаст настройки звука заново, VOIP и звук должны заработать.");

            if (result.HasBackup)
            {
                message +=
                    "\n\n" +
                    GetAudioResource("FixVoipAudioBackupNote", "Копии удаленных файлов сохранены здесь:") +
                    "\n" + result.BackupDirectory;
            }

            if (result.HasFailures)
            {
                message +=
                    "\n\n" +
                    string.Format(
                        GetAudioResource("FixVoipAudioFailedCountFormat", "Не удалось удалить файлов: {0}."),
                        result.FailedCount);
                ShowAudioMessage(message, GetAudioResource("Warning", "Предупреждение"), MessageBoxImage.Warning);
                return;
            }

            ShowAudioMessage(message, GetAudioResource("Success", "Успех"), MessageBoxImage.Information);
        }

        /// <summary>
        /// True when any process with the game's name is running. If the process lookup throws, a
        /// warning is logged and the game counts as not running, so the reset is not blocked.
        /// </summary>
        private static bool IsGameRunning()
        {
            try
            {
                return Process.GetProcessesByName(Bf2ProcessName).Length > 0;
            }
            catch (Exception ex)
            {
                LauncherLogger.LogWarning($"[AudioReset] Не удалось проверить, запущена ли игра: {ex.Message}");
                return false;
            }
        }

        private void ShowAudioMessage(string message, string title, MessageBoxImage icon)
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, icon);
        }

        /// <summary>
        /// TryFindResource searches this window's resource tree and then the application resources;
        /// a missing key or a non-string value gives the fallback.
        /// </summary>
        private string GetAudioResource(string key, string fallback)
        {
            return TryFindResource(key) as string ?? fallback;
        }

    }
}
