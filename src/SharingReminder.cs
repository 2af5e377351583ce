/*
 * Shows a banner inviting the user to enable P2P sharing, docked above a window's existing
 * content. The launch counter in AppSettings advances once per process on launcher load while
 * sharing is off. At 12 the banner appears if BF2.exe exists in the game path, and a successful
 * install shows it directly. The non-preview banner appears at most once per session and resets
 * the counter. It closes itself when P2pEnabled turns true by any route. ShowPreview shows the
 * same banner in a separate window without changing the counter or session state.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace EvnoRex;

// Now and then asks users to turn P2P sharing on, after installs and after launches.
internal static class SharingReminder
{
    /// <summary>
    /// Only the first OnLauncherLoaded call in the process counts a launch.
    /// </summary>
    private static bool countedLaunch;
    /// <summary>
    /// Set by the first real banner, so later non-preview calls return early.
    /// </summary>
    private static bool shownThisSession;

    internal const int LaunchInterval = 12;

    public static void OnLauncherLoaded(Window owner)
    {
        if (countedLaunch)
            return;

        countedLaunch = true;
        var settings = AppSettings.Default;
        // When sharing is on, the count resets to 0. Otherwise it rises by one and is clamped to
        // 0..12, so 11 becomes 12 and 12 stays 12, and an overdue reminder stays due until it is
        // shown.
        settings.SharingReminderLaunches = settings.P2pEnabled
            ? 0
            : Math.Min(LaunchInterval, Math.Max(0, settings.SharingReminderLaunches) + 1);
        settings.Save();

        // While BF2.exe is absent, a due reminder keeps waiting at 12 rather than being lost.
        if (settings.SharingReminderLaunches >= LaunchInterval &&
            File.Exists(Path.Combine(settings.GamePath ?? "", "BF2.exe")))
            Show(owner);
    }

    /// <summary>
    /// Saves the installed path and then ignores the launch count; only the session and P2pEnabled
    /// checks in Show apply.
    /// </summary>
    public static void AfterSuccess(Window owner, string gamePath)
    {
        AppSettings.Default.GamePath = gamePath;
        AppSettings.Default.Save();
        Show(owner);
    }

    public static void ShowPreview()
    {
        bool en = AppSettings.Default.Language == "en";
        var preview = new Window
        {
            Title = en ? "Sharing reminder — preview" : "Предложение раздачи — предпросмотр",
            Width = 660,
            Height = 250,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
            Content = new Border()
        };
        preview.SetResourceReference(Control.BackgroundProperty, "BackgroundBrush");
        preview.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        // In preview mode the session flag and counter are left alone, and closing the banner also
        // closes this window.
        Show(preview, true);
        preview.Show();
        preview.Activate();
    }

    private static void Show(Window owner, bool preview = false)
    {
        // The existing content must be a UIElement because it is moved into the wrapper.
        if (owner.Content is not UIElement content || (!preview && (shownThisSession || AppSettings.Default.P2pEnabled)))
            return;
        if (!preview)
        {
            shownThisSession = true;
            // Showing the banner resets the counter, so the next reminder is due after another 12
            // counted launches.
            AppSettings.Default.SharingReminderLaunches = 0;
            AppSettings.Default.Save();
        }

        bool en = AppSettings.Default.Language == "en";
        var banner = new Border
        {
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(16, 8, 16, 0),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1)
        };
        banner.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        banner.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = en ? "Help other players download BF2 faster" : "Помогите другим игрокам быстрее скачать BF2",
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock
        {
            Text = en
                ? "Share verified game files while the launcher is open. Sharing pauses during the game. You can turn it off in Settings."
                : "Пока лаунчер открыт, делитесь проверенными файлами игры. Во время игры раздача на паузе. Выключить можно в настройках.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
            FontSize = 12
        });
        panel.Children.Add(new TextBlock
        {
            Text = en
                ? "Uses your internet connection and extra disk space."
                : "Использует ваш интернет и дополнительное место на диске.",
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 6)
        });

        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        var enable = new Button { Content = en ? "Enable sharing" : "Включить раздачу", Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 0) };
        var later = new Button { Content = en ? "Later" : "Позже", Padding = new Thickness(14, 6, 14, 6) };
        actions.Children.Add(enable);
        actions.Children.Add(later);
        panel.Children.Add(actions);

        banner.Child = panel;
        var wrapper = new DockPanel();
        // The content is detached first because a WPF element can have only one logical parent,
        // and it is about to join the DockPanel.
        owner.Content = null;
        // The banner docks at the top, and the old content, added last, fills the remaining space.
        DockPanel.SetDock(banner, Dock.Top);
        wrapper.Children.Add(banner);
        wrapper.Children.Add(content);
        owner.Content = wrapper;

        // Closes the banner when sharing is turned on anywhere, not only through its own button.
        void Enabled(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AppSettings.P2pEnabled) && AppSettings.Default.P2pEnabled)
                Close();
        }
        void Close()
        {
            banner.Visibility = Visibility.Collapsed;
            AppSettings.Default.PropertyChanged -= Enabled;
            if (preview) owner.Close();
        }

        PropertyChangedEventHandler changed = Enabled;
        AppSettings.Default.PropertyChanged += changed;
        // Unloaded also removes the handler, so a banner that disappears with its window does not
        // stay subscribed to the settings object.
        banner.Unloaded += (_, _) => AppSettings.Default.PropertyChanged -= changed;
        later.Click += (_, _) => Close();
        enable.Click += async (_, _) =>
        {
            if (preview) { Close(); return; }
            // Settings are saved and the banner closed before the await, so the UI updates while
            // the service is still enabling.
            AppSettings.Default.P2pEnabled = true;
            AppSettings.Default.SharingReminderLaunches = 0;
            AppSettings.Default.Save();
            Close();
            await PeerDownloadService.Instance.SetEnabledAsync(true);
        };
    }
}
