/*
 * Runs the first-launch setup, where the user picks the interface language, points to the
 * Battlefield 2 folder and reads the server rules before finishing. The constructor loads the
 * controls from AppSettings.Default. After that, every user action (changing language, browsing,
 * verifying, installing, scrolling the rules) updates state and ends by calling
 * UpdateCompletionState. Two flags carry state between handlers: _isGamePathValid, written by
 * ValidateSelectedGamePath, and _hasReadRules, set by scrolling the rules. The Accept button
 * depends only on consent, so a missing game path never blocks finishing. FinishButton_Click
 * writes the language, a validated path and the consent flags back to settings, saves them and
 * closes with DialogResult true.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfMessageBox = System.Windows.MessageBox;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using FormsDialogResult = System.Windows.Forms.DialogResult;

namespace EvnoRex
{
    public partial class FirstRunWizardWindow : Window
    {
        /// <summary>
        /// Written only by ValidateSelectedGamePath. It decides whether the path is saved on Accept
        /// and whether ApplyLanguage shows the folder prompt.
        /// </summary>
        private bool _isGamePathValid = false;
        /// <summary>
        /// Becomes true once the rules viewer reaches its end. LoadRulesText resets it, and that
        /// happens on each language change while consent is not yet saved.
        /// </summary>
        private bool _hasReadRules = false;

        public FirstRunWizardWindow()
        {
            InitializeComponent();

            // The language is chosen before ApplyLanguage so the labels and the rules file match.
            // A null saved language falls back to "ru".
            SelectLanguage(AppSettings.Default.Language ?? "ru");
            GamePathTextBox.Text = AppSettings.Default.GamePath ?? string.Empty;
            ApplyLanguage();
            // Passing false suppresses the success message at startup, so a valid saved path just
            // leaves the status line empty.
            ValidateSelectedGamePath(false);
            UpdateCompletionState();
        }

        /// <summary>
        /// Reads the language code from the selected item's Tag. With no selection or a non-string
        /// Tag it falls back to "ru", and any code other than "en" shows Russian text.
        /// </summary>
        private string SelectedLanguage =>
            LanguageComboBox.SelectedItem is ComboBoxItem item && item.Tag is string language
                ? language
                : "ru";

        private bool IsEnglish => SelectedLanguage == "en";

        /// <summary>
        /// Consent from an earlier run counts only if both flags were saved. If either is false,
        /// the rules section is shown again and must be read.
        /// </summary>
        private bool HasSavedConsent =>
            AppSettings.Default.AntiCheatAgreementAccepted &&
            AppSettings.Default.DataCollectionConsent;

        /// <summary>
        /// Either consent saved earlier or scrolling through the rules in this session is enough to
        /// enable Accept.
        /// </summary>
        private bool HasAcceptedConsent => HasSavedConsent || _hasReadRules;

        /// <summary>
        /// Matches items by their Tag text. An unknown code, for example "de", falls through to
        /// selecting the first item.
        /// </summary>
        private void SelectLanguage(string language)
        {
            foreach (var item in LanguageComboBox.Items)
            {
                if (item is ComboBoxItem comboItem && comboItem.Tag?.ToString() == language)
                {
                    LanguageComboBox.SelectedItem = comboItem;
                    return;
                }
            }

            LanguageComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Rewrites every label for the current language. It runs from the constructor and again on
        /// each language change.
        /// </summary>
        private void ApplyLanguage()
        {
            TitleText.Text = IsEnglish ? "First launch setup" : "Первый запуск";
            SubtitleText.Text = IsEnglish
                ? "Choose the language, point the launcher to Battlefield 2, and read the server rules."
                : "Выберите язык, укажите папку Battlefield 2 и прочитайте правила сервера.";

            LanguageTitleText.Text = IsEnglish ? "Language" : "Язык";
            LanguageDescriptionText.Text = IsEnglish
                ? "The launcher UI will use this language after setup."
                : "Лаунчер будет использовать этот язык после завершения настройки.";

            GamePathTitleText.Text = IsEnglish ? "Battlefield 2 folder" : "Папка Battlefield 2";
            GamePathDescriptionText.Text = IsEnglish
                ? "Select the folder that contains BF2.exe. The launcher will run a basic file check."
                : "Выберите папку, где находится BF2.exe. Лаунчер выполнит базовую проверку файлов.";
            BrowseButtonText.Text = IsEnglish ? "Browse" : "Обзор";
            VerifyButtonText.Text = IsEnglish ? "Verify" : "Проверить";
            InstallGameButtonText.Text = IsEnglish ? "Install BF2" : "Установить BF2";

            AgreementTitleText.Text = IsEnglish ? "Server rules" : "Правила сервера";
            AgreementDescriptionText.Text = IsEnglish
                ? "Read the rules to the end. The accept button becomes available after you scroll through them."
                : "Прочитайте правила до конца. Кнопка принятия станет доступной после прокрутки правил.";
            // With saved consent the whole rules section is hidden and no rules file is read.
            AgreementSection.Visibility = HasSavedConsent ? Visibility.Collapsed : Visibility.Visible;
            if (!HasSavedConsent)
            {
                // Reloading clears the read state, so switching language means the new rules text
                // must be scrolled through again.
                LoadRulesText(resetReadState: true);
            }

            FooterHintText.Text = IsEnglish
                ? "Server rules must be accepted before online services and anti-cheat start."
                : "Правила сервера нужно принять до запуска онлайн-сервисов и античита.";
            ExitButtonText.Text = IsEnglish ? "Exit" : "Выход";
            FinishButtonText.Text = IsEnglish ? "Accept" : "Принять";

            // Fills in the prompt only when the status line is empty. An existing message is left
            // for the ValidateSelectedGamePath call that follows in the language handler, which
            // rewrites it.
            if (!_isGamePathValid && string.IsNullOrWhiteSpace(VerifyStatusText.Text))
            {
                VerifyStatusText.Text = IsEnglish
                    ? "Select the Battlefield 2 folder to continue, or install it from the launcher."
                    : "Выберите папку Battlefield 2 или установите игру через лаунчер.";
            }
        }

        /// <summary>
        /// Loads rules_en.txt or rules_ru.txt from the executable's folder, or a built-in notice if
        /// the file is missing. It then rechecks readiness.
        /// </summary>
        private void LoadRulesText(bool resetReadState)
        {
            if (resetReadState)
            {
                _hasReadRules = false;
            }

            var rulesFileName = IsEnglish ? "rules_en.txt" : "rules_ru.txt";
            var rulesPath = Path.Combine(AppContext.BaseDirectory, rulesFileName);

            RulesTextBlock.Text = File.Exists(rulesPath)
                ? File.ReadAllText(rulesPath)
                : GetFallbackRulesText();

            // Scrolling back to the top comes first. The readiness check is then queued at Loaded
            // priority, because ScrollableHeight is only correct after the new text has been laid
            // out. A text short enough to fit without scrolling then counts as read straight away.
            RulesScrollViewer.ScrollToHome();
            UpdateRulesStatus();
            Dispatcher.BeginInvoke(new Action(UpdateRulesReadiness), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private string GetFallbackRulesText()
        {
            return IsEnglish
                ? "Server rules file was not found. Please add rules_en.txt next to the launcher executable."
                : "Файл правил не найден. Добавьте rules_ru.txt рядом с исполняемым файлом лаунчера.";
        }

        private void RulesScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            UpdateRulesReadiness();
        }

        private void UpdateRulesReadiness()
        {
            // With saved consent, scroll position does not matter and the flag is forced to true.
            if (HasSavedConsent)
            {
                _hasReadRules = true;
                UpdateRulesStatus();
                UpdateCompletionState();
                return;
            }

            // Counts as read when nothing scrolls or the offset is within 2 units of the end. For
            // example, with ScrollableHeight 500, an offset of 498.5 qualifies but 497 does not.
            var isAtBottom = RulesScrollViewer.ScrollableHeight <= 0 ||
                             RulesScrollViewer.VerticalOffset >= RulesScrollViewer.ScrollableHeight - 2;

            // The flag is never cleared here, so scrolling back up after reaching the end keeps
            // the rules marked as read.
            if (isAtBottom)
            {
                _hasReadRules = true;
            }

            UpdateRulesStatus();
            UpdateCompletionState();
        }

        private void UpdateRulesStatus()
        {
            if (HasAcceptedConsent)
            {
                RulesStatusText.Text = IsEnglish
                    ? "Rules have been read. You can accept and continue."
                    : "Правила прочитаны. Можно принять и продолжить.";
                RulesStatusText.Foreground = new SolidColorBrush(Color.FromRgb(22, 163, 74));
                return;
            }

            RulesStatusText.Text = IsEnglish
                ? "Scroll the rules to the end to enable Accept."
                : "Прокрутите правила до конца, чтобы включить кнопку Принять.";
            RulesStatusText.Foreground = (Brush)Application.Current.Resources["SecondaryTextBrush"];
        }

        private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The event can fire while the constructor is still selecting the language, before the
            // window is loaded. The constructor does the same work itself afterwards.
            if (!IsLoaded) return;
            ApplyLanguage();
            // Passing the current validity redraws the success message in the new language only
            // when the path was already valid. Otherwise the prompt or error is rewritten.
            ValidateSelectedGamePath(_isGamePathValid);
            UpdateCompletionState();
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog starts at the typed folder if it exists, otherwise at Program Files
            // (x86).
            using var dialog = new FolderBrowserDialog
            {
                Description = IsEnglish ? "Select Battlefield 2 folder" : "Выберите папку Battlefield 2",
                SelectedPath = Directory.Exists(GamePathTextBox.Text)
                    ? GamePathTextBox.Text
                    : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
            };

            // Cancelling leaves the text box and validity unchanged.
            if (dialog.ShowDialog() == FormsDialogResult.OK)
            {
                GamePathTextBox.Text = dialog.SelectedPath;
                ValidateSelectedGamePath(true);
                UpdateCompletionState();
            }
        }

        private void VerifyButton_Click(object sender, RoutedEventArgs e)
        {
            ValidateSelectedGamePath(true);
            UpdateCompletionState();
        }

        private void InstallGameButton_Click(object sender, RoutedEventArgs e)
        {
            var installWindow = new GameInstallWindow
            {
                Owner = this
            };
            // After the modal install window closes, a non-blank GamePath in settings replaces the
            // text box. Otherwise the current text is revalidated as it is.
            installWindow.ShowDialog();

            if (!string.IsNullOrWhiteSpace(AppSettings.Default.GamePath))
            {
                GamePathTextBox.Text = AppSettings.Default.GamePath;
            }

            ValidateSelectedGamePath(true);
            UpdateCompletionState();
        }

        /// <summary>
        /// Checks run in order: blank text, missing folder, missing BF2.exe. Each failure clears
        /// the flag and shows the Install button, and a blank path uses the neutral colour rather
        /// than red. Checks use the trimmed text, but the text box itself is not trimmed.
        /// </summary>
        private bool ValidateSelectedGamePath(bool showSuccess)
        {
            var path = GamePathTextBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(path))
            {
                _isGamePathValid = false;
                SetInstallGameOfferVisible(true);
                SetVerifyStatus(IsEnglish ? "Select the Battlefield 2 folder to continue." : "Выберите папку Battlefield 2, чтобы продолжить.", false);
                return false;
            }

            if (!Directory.Exists(path))
            {
                _isGamePathValid = false;
                SetInstallGameOfferVisible(true);
                SetVerifyStatus(IsEnglish ? "This folder does not exist. You can install Battlefield 2 from the launcher." : "Эта папка не существует. Можно установить Battlefield 2 через лаунчер.", true);
                return false;
            }

            var exePath = Path.Combine(path, "BF2.exe");
            if (!File.Exists(exePath))
            {
                _isGamePathValid = false;
                SetInstallGameOfferVisible(true);
                SetVerifyStatus(IsEnglish ? "BF2.exe was not found. Select another folder or install Battlefield 2 from the launcher." : "BF2.exe не найден. Выберите другую папку или установите Battlefield 2 через лаунчер.", true);
                return false;
            }

            _isGamePathValid = true;
            SetInstallGameOfferVisible(false);
            if (showSuccess)
            {
                // A mods folder is not required. It only changes the wording of the success
                // message.
                var modsExists = Directory.Exists(Path.Combine(path, "mods"));
                var message = modsExists
                    ? (IsEnglish ? "Basic file check passed. BF2.exe and mods folder were found." : "Базовая проверка пройдена. BF2.exe и папка mods найдены.")
                    : (IsEnglish ? "Basic file check passed. BF2.exe was found; mods can be created later if needed." : "Базовая проверка пройдена. BF2.exe найден; папку mods можно создать позже при необходимости.");
                SetVerifyStatus(message, false, true);
            }
            else
            {
                // A valid path without success text replaces the prompt to select a folder.
                SetVerifyStatus(string.Empty, false);
            }

            return true;
        }

        private void SetInstallGameOfferVisible(bool isVisible)
        {
            InstallGameButton.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Red for errors, green for success, otherwise the application's SecondaryTextBrush.
        /// isError wins if both flags are set.
        /// </summary>
        private void SetVerifyStatus(string text, bool isError, bool isSuccess = false)
        {
            VerifyStatusText.Text = text;
            VerifyStatusText.Foreground = isError
                ? new SolidColorBrush(Color.FromRgb(220, 38, 38))
                : isSuccess
                    ? new SolidColorBrush(Color.FromRgb(22, 163, 74))
                    : (Brush)Application.Current.Resources["SecondaryTextBrush"];
        }

        private void UpdateCompletionState()
        {
            // Only consent drives the button; game path validity has no effect on it.
            FinishButton.IsEnabled = HasAcceptedConsent;
        }

        private void FinishButton_Click(object sender, RoutedEventArgs e)
        {
            // Guards against a click when consent is not met and re-syncs the button state.
            if (!HasAcceptedConsent)
            {
                UpdateCompletionState();
                return;
            }

            // Revalidates so text typed since the last check is judged now. Blank text skips this,
            // and the non-blank check below then keeps it from being saved.
            if (!string.IsNullOrWhiteSpace(GamePathTextBox.Text))
            {
                ValidateSelectedGamePath(true);
            }

            var settings = AppSettings.Default;
            settings.Language = SelectedLanguage;
            // Only a validated, non-blank path overwrites the saved GamePath. Otherwise the
            // previously saved value stays.
            if (_isGamePathValid && !string.IsNullOrWhiteSpace(GamePathTextBox.Text))
            {
                settings.GamePath = GamePathTextBox.Text.Trim();
            }
            // Both consent flags are saved, so on the next run HasSavedConsent is true and the
            // rules section stays hidden.
            settings.AntiCheatAgreementAccepted = true;
            settings.DataCollectionConsent = true;
            settings.FirstRunCompleted = true;
            settings.Save();

            // true tells the caller setup finished; ExitButton_Click reports false instead.
            DialogResult = true;
            Close();
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
