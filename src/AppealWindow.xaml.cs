using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;

namespace EvnoRex
{
    /// <summary>
    /// Lets a banned player appeal: shows the state of an earlier appeal and sends a new one to the
    /// web panel.
    /// </summary>
    public partial class AppealWindow : Window
    {
        /// <summary>
        /// One client is shared by every appeal window. Its 15 s timeout surfaces as an exception,
        /// which the catch blocks below handle.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private readonly string _nickname;

        public AppealWindow(string nickname)
        {
            InitializeComponent();
            _nickname = nickname;
            NicknameText.Text = nickname;

            // The status is fetched after the window shows. A non-success reply leaves the text as
            // it was without logging.
            Loaded += async (s, e) =>
            {
                try
                {
                    var url = $"{RemoteConfigService.Current.Config.AppealStatusUrl}?nickname={Uri.EscapeDataString(_nickname)}";
                    using var response = await _httpClient.GetAsync(url);
                    if (!response.IsSuccessStatusCode)
                        return;

                    using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                    // Only a string "status" is shown; any other reply shape is ignored.
                    if (document.RootElement.TryGetProperty("status", out var status) && status.ValueKind == JsonValueKind.String)
                        StatusText.Text = string.Format(GetString("AppealStatusFormat", "Предыдущая апелляция: {0}"), status.GetString());
                }
                catch (Exception ex)
                {
                    LauncherLogger.LogWarning($"[Appeal] Не удалось получить статус апелляции: {ex.Message}");
                }
            };
        }

        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            // The trimmed text is what gets sent, so a whitespace-only appeal counts as empty.
            var message = AppealTextBox.Text.Trim();
            if (string.IsNullOrEmpty(message))
            {
                MessageBox.Show(GetString("AppealEmpty", "Напишите текст апелляции."), GetString("Warning", "Предупреждение"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Disabled so a second click cannot send twice while waiting; the finally block
            // re-enables it on every outcome.
            SendButton.IsEnabled = false;
            try
            {
                var config = RemoteConfigService.Current.Config;
                using var request = new HttpRequestMessage(HttpMethod.Post, config.AppealSubmitUrl)
                {
                    Content = JsonContent.Create(new { nickname = _nickname, message })
                };
                if (!string.IsNullOrEmpty(config.LauncherApiKey))
                    request.Headers.Add("X-Api-Key", config.LauncherApiKey);

                using var response = await _httpClient.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    StatusText.Text = GetString("AppealSent", "Апелляция отправлена и ожидает рассмотрения.");
                    // The text is cleared only on success, so after a failure the player can retry
                    // without retyping.
                    AppealTextBox.Clear();
                }
                else
                {
                    StatusText.Text = $"{GetString("AppealSendFailed", "Не удалось отправить апелляцию.")} ({(int)response.StatusCode})";
                }
            }
            catch (Exception ex)
            {
                LauncherLogger.LogError("[Appeal] Не удалось отправить апелляцию", ex);
                StatusText.Text = $"{GetString("AppealSendFailed", "Не удалось отправить апелляцию.")} {ex.Message}";
            }
            finally
            {
                SendButton.IsEnabled = true;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private string GetString(string key, string fallback)
        {
            // Falls back to the Russian literal when the resource is missing or is not a string.
            return TryFindResource(key) as string ?? fallback;
        }
    }
}
