/*
 * Displays fundraising progress: once the window has loaded, it fetches the info through the
 * shared service and fills in the amounts, the description and the colour and width of the
 * progress bar. The donate button asks the service for a URL and opens it only if it is an
 * absolute http or https address. The static ShowIfNeeded counts launches in the persisted
 * settings, at most once per process, and shows the window on every seventh counted launch.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Diagnostics;

namespace EvnoRex
{
    public partial class DonationWindow : Window
    {
        private readonly DonationService _donationService;
        private static bool countedThisLaunch = false;

        public DonationWindow(DonationService donationService)
        {
            InitializeComponent();
            _donationService = donationService;

            // The fetch waits until the window has loaded, so the named controls exist. Failures
            // are swallowed, leaving the values the layout sets.
            Loaded += async (s, e) =>
            {
                try
                {
                    var donationInfo = await _donationService.GetDonationInfoAsync();
                    UpdateUI(donationInfo);
                }
                catch (Exception)
                {
                }
            };
        }

        private void UpdateUI(DonationInfo? donationInfo)
        {
            // A null result leaves the window unchanged. This happens when the fetch overlapped a
            // running one before any success.
            if (donationInfo == null) return;

            var currencySymbol = GetCurrencySymbol(donationInfo.Currency);
            // F0 rounds to whole units, so 1234.56 is shown as "1235".
            DonationCollectedText.Text = $"{donationInfo.CurrentAmount:F0} {currencySymbol}";
            DonationTargetText.Text = $"{donationInfo.TargetAmount:F0} {currencySymbol}";
            DonationRemainingText.Text = $"{donationInfo.RemainingAmount:F0} {currencySymbol}";

            if (!string.IsNullOrEmpty(donationInfo.Description))
            {
                DonationDescriptionText.Text = donationInfo.Description;
            }
            else
            {
                DonationDescriptionText.Text = "Помогите нам поддерживать серверы и развивать проект. Каждый вклад важен!";
            }

            // The value is capped at 100 so the bar never grows past 400 units. For example, 3000
            // of 5000 gives 60, a bar 240 units wide and "60.0% выполнено".
            var progress = Math.Min((double)donationInfo.ProgressPercentage, 100);
            DonationProgressBar.Width = (progress / 100) * 400;
            DonationProgressText.Text = $"{progress:F1}% выполнено";

            // Completion is checked first, so green takes priority over amber. Amber applies from
            // 80% up to just under the target. Below 80%, the layout's own brush stays.
            if (donationInfo.IsCompleted)
            {
                DonationProgressBar.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#28A745"));
                DonationProgressText.Text = "Цель достигнута! Спасибо!";
            }
            else if (progress >= 80)
            {
                DonationProgressBar.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFC107"));
            }
        }

        private string GetCurrencySymbol(string currency)
        {
            // The match ignores case. Unknown codes are shown as given, for example "EUR", and
            // null shows "RUB".
            return currency?.ToUpper() switch
            {
                "RUB" => "руб.",
                "USD" => "$",
                _ => currency ?? "RUB"
            };
        }

        private async void DonateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var donationUrl = await _donationService.GetDonationUrlAsync();
                // Relative addresses and schemes other than http and https are rejected before
                // anything is passed to the shell.
                if (!Uri.TryCreate(donationUrl, UriKind.Absolute, out var donationUri) ||
                    (donationUri.Scheme != Uri.UriSchemeHttp && donationUri.Scheme != Uri.UriSchemeHttps))
                {
                    System.Windows.MessageBox.Show("Ошибка при открытии ссылки: некорректный адрес страницы доната", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Shell execution hands the URL to the system's default handler.
                Process.Start(new ProcessStartInfo
                {
                    FileName = donationUri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Ошибка при открытии ссылки: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public static void ShowIfNeeded(DonationService donationService)
        {
            // The static flag makes repeated calls within one run count as a single launch.
            if (countedThisLaunch)
            {
                return;
            }

            countedThisLaunch = true;

            try
            {
                var settings = AppSettings.Default;
                // The stored count is clamped before incrementing: 3 becomes 4, -2 becomes 1, and
                // 9 becomes 7.
                settings.DonationReminderLaunches = Math.Min(7, Math.Max(0, settings.DonationReminderLaunches) + 1);
                settings.Save();

                // Starting from 0, the seventh launch reaches 7. The incremented count has already
                // been saved, so the window is shown without blocking and the counter is then
                // reset to 0 and saved again.
                if (settings.DonationReminderLaunches >= 7)
                {
                    new DonationWindow(donationService).Show();
                    settings.DonationReminderLaunches = 0;
                    settings.Save();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
