/*
 * Runs a network check against the primary game server and shows the outcome in a window: average
 * ping, packet loss, jitter, a text summary and optional recommendations. A check starts when the
 * window loads and again on each Retry click. Each run takes a fresh cancellation token, and
 * closing the window cancels it. The _isTesting flag stops two runs from overlapping. The service
 * reports progress through a Progress<int> to the progress bar, and the finished
 * ConnectionTestResult is mapped to texts, brushes and an icon. Texts come from window resources,
 * with built-in fallback strings.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;
using WpfMessageBox = System.Windows.MessageBox;
using WpfProgress = System.Progress<int>;

namespace EvnoRex
{
    public partial class ConnectionTestWindow : Window
    {
        /// <summary>
        /// Both links are opened through the shell by OpenUrl when the matching button is clicked.
        /// </summary>
        private const string TelegramUrl = "https://t.me/example_channel";
        private const string DiscordUrl = "https://discord.gg/example";

        /// <summary>
        /// One service instance is reused by every run of the check.
        /// </summary>
        private readonly ConnectionTestService _service = new();
        /// <summary>
        /// A new source is created for each run; it is cancelled and set to null when the window
        /// closes or the next run begins.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Set for the whole of RunTestAsync, so a Retry click during a run does nothing.
        /// </summary>
        private bool _isTesting;

        public ConnectionTestWindow()
        {
            InitializeComponent();

            // The first check starts automatically once the window is shown; the async lambda lets
            // it run without blocking the loaded event.
            Loaded += async (s, e) => await RunTestAsync();
            // Cancelling on close lets the service stop early and keeps ShowResult from touching a
            // closed window.
            Closed += (s, e) => CancelRunningTest();
        }

        /// <summary>
        /// Cancels first and then disposes, so a running TestAsync sees cancellation before the
        /// source goes away; any exception is only logged as a warning.
        /// </summary>
        private void CancelRunningTest()
        {
            try
            {
                _cts?.Cancel();
                _cts?.Dispose();
                _cts = null;
            }
            catch (Exception ex)
            {
                LauncherLogger.LogWarning($"[ConnectionTest] Ошибка отмены проверки: {ex.Message}");
            }
        }

        private async Task RunTestAsync()
        {
            // All callers are UI-thread events, so this plain check-and-set needs no lock.
            if (_isTesting) return;

            _isTesting = true;
            // Clears any source left from an earlier run before the new one replaces it.
            CancelRunningTest();
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            var (ip, serverName, port) = ConnectionTestService.GetPrimaryServer();
            // Shows "name — ip:port", or just "ip:port" when the service gives no name.
            ServerTextBlock.Text = string.IsNullOrWhiteSpace(serverName) ? $"{ip}:{port}" : $"{serverName} — {ip}:{port}";

            // Hides the previous result and disables Retry until the finally block.
            ProgressPanel.Visibility = Visibility.Visible;
            TestProgressBar.Value = 0;
            StatusBorder.Visibility = Visibility.Collapsed;
            RecommendationsScroll.Visibility = Visibility.Collapsed;
            RetryButton.IsEnabled = false;

            // Progress<T> captures the UI context when it is built, so the progress bar is updated
            // on the UI thread even if the service reports from a worker.
            var progress = new WpfProgress(value =>
            {
                TestProgressBar.Value = value;
            });

            try
            {
                ConnectionTestResult result = await _service.TestAsync(ip, serverName, port, progress, token);
                // A result that arrives after cancellation is discarded instead of being drawn.
                if (!token.IsCancellationRequested)
                {
                    ShowResult(result);
                }
            }
            catch (OperationCanceledException)
            {
                // Проверка отменена — например, при перезапуске или закрытии окна.
            }
            catch (Exception ex)
            {
                // Any failure other than cancellation is logged and shown with the exception
                // message appended to the localized text.
                LauncherLogger.LogError("[ConnectionTest] Проверка соединения не удалась", ex);
                WpfMessageBox.Show(
                    TryGetString("ConnectionTestFailed", "Не удалось выполнить проверку соединения") + "\n\n" + ex.Message,
                    TryGetString("Error", "Ошибка"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success, cancel and error alike, so Retry is always re-enabled and the
                // guard cleared.
                ProgressPanel.Visibility = Visibility.Collapsed;
                RetryButton.IsEnabled = true;
                _isTesting = false;
            }
        }

        /// <summary>
        /// Fills the status header, the three metric values and the details text from one result,
        /// then reveals the status area.
        /// </summary>
        private void ShowResult(ConnectionTestResult result)
        {
            var (titleKey, fallback, colorKey, icon) = DescribeQuality(result.Quality);

            StatusTextBlock.Text = TryGetString(titleKey, fallback);
            StatusTextBlock.Foreground = GetBrush(colorKey);
            StatusIcon.Symbol = icon;
            StatusIcon.Foreground = GetBrush(colorKey);

            // With zero replies, ping and jitter have no real value, so they show a dash in the
            // secondary colour.
            bool reachable = result.PacketsReceived > 0;

            PingValueTextBlock.Text = reachable ? $"{result.AveragePing} ms" : "—";
            PingValueTextBlock.Foreground = GetBrush(reachable ? PingBrushKey(result.AveragePing) : "SecondaryTextBrush");

            LossValueTextBlock.Text = $"{result.LossPercent}%";
            // Loss colour: 0% is success, 100% is error, and any value between, for example 25%,
            // is warning.
            LossValueTextBlock.Foreground = GetBrush(
                result.LossPercent <= 0 ? "SuccessBrush" :
                result.LossPercent >= 100 ? "ErrorBrush" : "WarningBrush");

            JitterValueTextBlock.Text = reachable ? $"{result.Jitter} ms" : "—";
            // Jitter of 30 ms or less counts as success; 31 ms and above is warning.
            JitterValueTextBlock.Foreground = GetBrush(
                !reachable ? "SecondaryTextBrush" :
                result.Jitter <= 30 ? "SuccessBrush" : "WarningBrush");

            DetailsTextBlock.Text = BuildDetails(result);

            StatusBorder.Visibility = Visibility.Visible;
            // The service decides through NeedsRecommendations whether the help section is shown.
            RecommendationsScroll.Visibility = result.NeedsRecommendations
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Always starts with the packet counts. With any reply it adds the min/avg/max ping. With
        /// no reply, only the IcmpBlocked and Blocked qualities add an explanation. Other qualities
        /// show only the counts.
        /// </summary>
        private string BuildDetails(ConnectionTestResult result)
        {
            string packets = string.Format(
                TryGetString("ConnectionPacketsFormat", "Пакетов отправлено: {0}, получено: {1}, потеряно: {2}"),
                result.PacketsSent, result.PacketsReceived, result.PacketsLost);

            if (result.PacketsReceived > 0)
            {
                string ping = string.Format(
                    TryGetString("ConnectionPingRangeFormat", "Пинг: мин {0} мс, средний {1} мс, макс {2} мс"),
                    result.MinPing, result.AveragePing, result.MaxPing);
                return $"{packets}\n{ping}";
            }

            if (result.Quality == ConnectionQuality.IcmpBlocked)
            {
                return packets + "\n" + TryGetString("ConnectionIcmpBlockedDetails",
                    "Игровой порт сервера отвечает, значит играть можно — ICMP (ping) блокируется провайдером или самим сервером.");
            }

            if (result.Quality == ConnectionQuality.Blocked)
            {
                string text = packets + "\n" + TryGetString("ConnectionBlockedDetails",
                    "Сервер работает и на нём есть игроки, но ваш трафик до него не проходит. Чаще всего это блокировка провайдера — помогает VPN.");

                // Live server data is added only when the API gave a name or a player limit; a
                // blank name falls back to the tested host.
                if (!string.IsNullOrWhiteSpace(result.ApiServerName) || result.ApiMaxPlayers > 0)
                {
                    text += "\n" + string.Format(
                        TryGetString("ConnectionServerOnlineFormat", "Сейчас на сервере: {0} — игроков {1}/{2}"),
                        string.IsNullOrWhiteSpace(result.ApiServerName) ? result.Host : result.ApiServerName,
                        result.ApiNumPlayers,
                        result.ApiMaxPlayers);
                }
                return text;
            }

            return packets;
        }

        /// <summary>
        /// Examples: 100 ms gives SuccessBrush, 180 ms gives WarningBrush, 300 ms gives ErrorBrush.
        /// </summary>
        private static string PingBrushKey(long averagePing) => averagePing switch
        {
            <= 100 => "SuccessBrush",
            <= 250 => "WarningBrush",
            _ => "ErrorBrush"
        };

        /// <summary>
        /// Maps each quality to a resource key, fallback title, colour key and icon; any value not
        /// listed falls to the "server unavailable" default.
        /// </summary>
        private static (string TitleKey, string Fallback, string ColorKey, SymbolRegular Icon) DescribeQuality(ConnectionQuality quality)
        {
            return quality switch
            {
                ConnectionQuality.Good => ("ConnectionQualityGood", "Отличное соединение", "SuccessBrush", SymbolRegular.CheckmarkCircle24),
                ConnectionQuality.Acceptable => ("ConnectionQualityAcceptable", "Соединение приемлемое", "WarningBrush", SymbolRegular.Warning24),
                ConnectionQuality.Poor => ("ConnectionQualityPoor", "Соединение нестабильное", "WarningBrush", SymbolRegular.ErrorCircle24),
                ConnectionQuality.IcmpBlocked => ("ConnectionQualityIcmpBlocked", "Сервер доступен, но ping заблокирован", "AccentBrush", SymbolRegular.Globe24),
                ConnectionQuality.Blocked => ("ConnectionQualityBlocked", "Сервер работает, но доступ к нему заблокирован", "ErrorBrush", SymbolRegular.Prohibited24),
                ConnectionQuality.NoInternet => ("ConnectionQualityNoInternet", "Нет доступа в интернет", "ErrorBrush", SymbolRegular.PlugDisconnected24),
                _ => ("ConnectionQualityNone", "Сервер недоступен", "ErrorBrush", SymbolRegular.PlugDisconnected24)
            };
        }

        /// <summary>
        /// A missing or non-brush resource falls back to the window's own foreground.
        /// </summary>
        private Brush GetBrush(string key) =>
            TryFindResource(key) as Brush ?? Foreground;

        /// <summary>
        /// A missing key or a non-string resource returns the given fallback text.
        /// </summary>
        private string TryGetString(string key, string fallback) =>
            TryFindResource(key) as string ?? fallback;

        /// <summary>
        /// An async void event handler; a click during a run returns at once because of the
        /// _isTesting guard.
        /// </summary>
        private async void Retry_Click(object sender, RoutedEventArgs e)
        {
            await RunTestAsync();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Telegram_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(TelegramUrl, "Telegram");
        }

        private void Discord_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(DiscordUrl, "Discord");
        }

        /// <summary>
        /// UseShellExecute must be true so the URL goes to the default handler instead of being
        /// started as an executable; failures are logged and shown in a message box.
        /// </summary>
        private void OpenUrl(string url, string label)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                LauncherLogger.LogError($"[ConnectionTest] Не удалось открыть ссылку {label}", ex);
                WpfMessageBox.Show(
                    $"Не удалось открыть ссылку на {label}",
                    TryGetString("Error", "Ошибка"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }
    }
}
