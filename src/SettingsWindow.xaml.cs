/*
 * Runs the launcher's settings window, which is bound to the shared AppSettings object. The user
 * can pick a game folder (accepted only if it holds BF2.exe), switch between Russian and English,
 * toggle peer downloads, install the patch behind a progress window, and open the game install
 * window. Most changes are saved at once, and settings are saved again on Save and in
 * Window_Closing. Cancel only puts back the game path read when the window opened.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.ComponentModel;

namespace EvnoRex
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Created with the window; no shown method sends requests through it.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Game path as it was when the window opened; Cancel writes it back into _settings.
        /// </summary>
        private string _originalPath;
        /// <summary>
        /// The same object is set as DataContext, so bound controls change it directly and each
        /// Save persists those edits.
        /// </summary>
        private readonly AppSettings _settings;

        /// <summary>
        /// Rebuilt on every read from the current remote config, so a config change shows up
        /// without reopening the window.
        /// </summary>
        private static string SERVER_URL => RemoteConfigService.Current.Config.MainServerUrl + "launcher/";

        public SettingsWindow()
        {
            InitializeComponent();
            _httpClient = new HttpClient();
            _settings = AppSettings.Default;

            // Устанавливаем DataContext
            DataContext = _settings;

            // Обновляем состояние кнопок языка
            UpdateLanguageButtons();

            // The path box is filled by code, not binding, so it is set here and in
            // BrowseButton_Click.
            _originalPath = _settings.GamePath;
            GamePathTextBox.Text = _originalPath;
        }

        /// <summary>
        /// Saves first and then reads P2pEnabled, so the service gets the value that was just
        /// persisted; this is async void, so an exception from SetEnabledAsync is not caught here.
        /// </summary>
        private async void P2pToggle_Click(object sender, RoutedEventArgs e)
        {
            _settings.Save();
            await PeerDownloadService.Instance.SetEnabledAsync(_settings.P2pEnabled);
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string path = dialog.SelectedPath;
                // BF2.exe must sit directly in the chosen folder; picking its parent folder shows
                // the warning and changes nothing.
                if (File.Exists(Path.Combine(path, "BF2.exe")))
                {
                    GamePathTextBox.Text = path;
                    // Saved at once, so the new path is on disk even if Cancel later restores the
                    // old one in memory.
                    _settings.GamePath = path;
                    _settings.Save();
                }
                else
                {
                    MessageBox.Show(
                        (string)Application.Current.Resources["InvalidFolderMessage"],
                        (string)Application.Current.Resources["InvalidFolderTitle"],
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
        }

        private void RussianLanguageButton_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing if Russian is already selected, so the notice is not shown twice.
            if (_settings.Language != "ru")
            {
                _settings.Language = "ru";
                _settings.Save();
                App.ChangeLanguage("ru");
                // Recolours the buttons only after the setting changes, because the colours are
                // read from _settings.Language.
                UpdateLanguageButtons();
                MessageBox.Show(
                    (string)Application.Current.Resources["LanguageChangeMessage"],
                    (string)Application.Current.Resources["LanguageChangeTitle"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        private void EnglishLanguageButton_Click(object sender, RoutedEventArgs e)
        {
            // Same steps as the Russian handler, for English.
            if (_settings.Language != "en")
            {
                _settings.Language = "en";
                _settings.Save();
                App.ChangeLanguage("en");
                UpdateLanguageButtons();
                MessageBox.Show(
                    (string)Application.Current.Resources["LanguageChangeMessage"],
                    (string)Application.Current.Resources["LanguageChangeTitle"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Persists whatever is in memory at close, including a path Cancel has just restored.
            _settings.Save();
        }


        private async void PatchBF2_Click(object sender, RoutedEventArgs e)
        {
            // Only checks that the path is set, not that the folder still exists.
            if (string.IsNullOrEmpty(_settings.GamePath))
            {
                MessageBox.Show(
                    (string)Application.Current.Resources["GamePathRequiredMessage"],
                    (string)Application.Current.Resources["GamePathRequiredTitle"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // Блокируем кнопки
            PatchBF2Button.IsEnabled = false;

            // Создаем окно прогресса
            var progressWindow = new ProgressWindow(
                (string)Application.Current.Resources["BF2Patch"],
                (string)Application.Current.Resources["CheckingFilesShort"]);
            progressWindow.Show();

            var patchManager = new PatchManager();
            // Progress<T> created on the UI thread posts each report back to that thread, so the
            // progress window can be updated from work running elsewhere.
            var progress = new Progress<(string status, int percent)>(update => {
                progressWindow.UpdateStatus(update.status);
                progressWindow.UpdateProgress(update.percent);
            });

            try
            {
                await patchManager.CheckAndInstallPatch(_settings.GamePath, progress);
            }
            catch (Exception ex)
            {
                // A failed patch is reported here, and the finally block still closes the progress
                // window and re-enables the button.
                MessageBox.Show($"Ошибка при установке патча: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Закрываем окно прогресса и разблокируем кнопки
                progressWindow.Close();
                PatchBF2Button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Hashes on the thread pool; BitConverter gives "AB-CD-…", so removing dashes and
        /// lowercasing yields 32 hex characters for the 16-byte hash.
        /// </summary>
        private async Task<string> CalculateFileMD5(string filePath)
        {
            using var md5 = MD5.Create();
            using var stream = File.OpenRead(filePath);
            var hash = await Task.Run(() => md5.ComputeHash(stream));
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Saves explicitly, then closes, and Window_Closing saves once more.
        /// </summary>
        private void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            _settings.Save();
            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Возвращаем оригинальный путь
            _settings.GamePath = _originalPath;
            this.Close();
        }

        private void UpdateLanguageButtons()
        {
            try
            {
                // Any value other than "ru", including null, shows English as the active button.
                if (_settings.Language == "ru")
                {
                    // Делаем русскую кнопку активной
                    RussianLanguageButton.Background = Brushes.DarkGreen;
                    RussianLanguageButton.BorderBrush = Brushes.DarkGreen;
                    EnglishLanguageButton.Background = Brushes.LightGray;
                    EnglishLanguageButton.BorderBrush = Brushes.LightGray;
                }
                else
                {
                    // Делаем английскую кнопку активной
                    RussianLanguageButton.Background = Brushes.LightGray;
                    RussianLanguageButton.BorderBrush = Brushes.LightGray;
                    EnglishLanguageButton.Background = Brushes.DarkBlue;
                    EnglishLanguageButton.BorderBrush = Brushes.DarkBlue;
                }
            }
            catch (Exception)
            {
                // Игнорируем ошибки
            }
        }

        private void InstallGame_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var gameInstallWindow = new GameInstallWindow();
                // Owned and modal, so this window waits until the install window closes.
                gameInstallWindow.Owner = this;
                gameInstallWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening game install window: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void VerifyGame_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Проверяем, указан ли путь к игре
                if (string.IsNullOrEmpty(_settings.GamePath) || !Directory.Exists(_settings.GamePath))
                {
                    MessageBox.Show("Please select a valid Battlefield 2 installation folder first", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Открываем окно установки игры
                var gameInstallWindow = new GameInstallWindow();
                gameInstallWindow.Owner = this;
                gameInstallWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening game verify window: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Only calls the base class; nothing is freed here.
            base.OnClosed(e);
        }
    }
}
