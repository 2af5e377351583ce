/*
 * A confirmation window for a launcher update. Its labels are in Russian or English depending on
 * the Language setting, and it shows the current and new versions and the changelog. The user's
 * choice is kept in UserAccepted for the caller to read after the window closes.
 */
using System.Windows;

namespace EvnoRex
{
    public partial class UpdateWindow : Window
    {
        /// <summary>
        /// This stays false unless the update button is pressed, including when the window is
        /// closed some other way.
        /// </summary>
        public bool UserAccepted { get; private set; }

        public UpdateWindow(string currentVersion, string latestVersion, string? changelog = null)
        {
            InitializeComponent();

            var settings = AppSettings.Default;
            // A null setting counts as "ru". Only the exact value "ru" selects Russian, so "RU" or
            // "en" both give English.
            bool isRussian = (settings.Language ?? "ru") == "ru";

            TitleText.Text = isRussian ? "Доступно обновление" : "Update Available";
            SubtitleText.Text = isRussian
                ? "Новая версия лаунчера готова к установке"
                : "A new launcher version is ready to install";

            CurrentLabel.Text = isRussian ? "Текущая" : "Current";
            NewLabel.Text = isRussian ? "Новая" : "New";
            CurrentVersionText.Text = currentVersion;
            NewVersionText.Text = latestVersion;
            DescriptionText.Text = isRussian
                ? "Рекомендуем обновить лаунчер для получения последних исправлений и новых функций. Обновление займет несколько секунд."
                : "We recommend updating the launcher for the latest fixes and new features. The update will take a few seconds.";

            ChangelogTitleText.Text = isRussian ? "Что изменилось" : "What changed";
            // An empty or whitespace-only changelog shows a placeholder. Otherwise the text is
            // trimmed.
            ChangelogText.Text = string.IsNullOrWhiteSpace(changelog)
                ? (isRussian ? "Список изменений недоступен." : "Changelog is unavailable.")
                : changelog.Trim();

            SkipButtonText.Text = isRussian ? "Пропустить" : "Skip";
            UpdateButtonText.Text = isRussian ? "Обновить" : "Update Now";

            // Pressing anywhere on the window lets it be dragged. DragMove throws if the left
            // button is no longer down, and that exception is ignored.
            MouseLeftButtonDown += (_, _) =>
            {
                try
                {
                    DragMove();
                }
                catch
                {
                }
            };
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // The choice is recorded before Close so it is set by the time the window has closed.
            UserAccepted = true;
            Close();
        }

        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            UserAccepted = false;
            Close();
        }
    }
}
