/*
 * A window built entirely in code, with no XAML, for firing sample event notifications by hand.
 * The constructor creates one notification service and then lays out a grid with five auto-height
 * rows: a heading and four buttons. Each button's click handler passes a fixed title, a body and
 * an event-type string to that same service. The type strings match the keys that
 * GameEvent.EventTypeDisplayName recognises.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace EvnoRex
{
    public class TestModernNotifications : Window
    {
        /// <summary>
        /// This single instance is shared by all four button handlers for the window's lifetime.
        /// </summary>
        private readonly WindowsNotificationService _notificationService;
        
        public TestModernNotifications()
        {
            _notificationService = new WindowsNotificationService();
            // The handlers wired up here call _notificationService, which has already been
            // assigned on the line above.
            CreateTestUI();
        }
        
        private void CreateTestUI()
        {
            // Unlike GetLocalizedString in the models, this has no fallback: it throws
            // NullReferenceException if Application.Current is null, and the direct cast throws if
            // the resource is not a string.
            Title = (string)Application.Current.Resources["Notifications"];
            Width = 400;
            Height = 300;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            
            // Each row below holds exactly one child, and the Grid.SetRow indices 0 to 4 rely on
            // these five definitions; a new button needs another row added here.
            var panel = new Grid();
            // Auto rows size to their content. Each button row needs 60 units (a height of 40 plus
            // top and bottom margins of 10 each), so the four buttons take 240 of the 300-unit
            // window height.
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            
            // Заголовок
            var title = new TextBlock
            {
                Text = "Тест современных push-уведомлений",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(20)
            };
            Grid.SetRow(title, 0);
            panel.Children.Add(title);
            
            // Кнопки тестирования
            var btnGameEvent = new Button
            {
                Content = "Тест игрового события",
                Width = 200,
                Height = 40,
                Margin = new Thickness(20, 10, 20, 10),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Blue),
                Foreground = System.Windows.Media.Brushes.White
            };
            // The lambda ignores the sender and event arguments; each button maps to exactly one
            // test method.
            btnGameEvent.Click += (s, e) => TestGameEvent();
            Grid.SetRow(btnGameEvent, 1);
            panel.Children.Add(btnGameEvent);
            
            var btnTournament = new Button
            {
                Content = "Тест турнира",
                Width = 200,
                Height = 40,
                Margin = new Thickness(20, 10, 20, 10),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gold),
                Foreground = System.Windows.Media.Brushes.Black
            };
            btnTournament.Click += (s, e) => TestTournament();
            Grid.SetRow(btnTournament, 2);
            panel.Children.Add(btnTournament);
            
            var btnMaintenance = new Button
            {
                Content = "Тест технического обслуживания",
                Width = 200,
                Height = 40,
                Margin = new Thickness(20, 10, 20, 10),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Orange),
                Foreground = System.Windows.Media.Brushes.White
            };
            btnMaintenance.Click += (s, e) => TestMaintenance();
            Grid.SetRow(btnMaintenance, 3);
            panel.Children.Add(btnMaintenance);
            
            var btnAnnouncement = new Button
            {
                Content = "Тест объявления",
                Width = 200,
                Height = 40,
                Margin = new Thickness(20, 10, 20, 10),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Pink),
                Foreground = System.Windows.Media.Brushes.White
            };
            btnAnnouncement.Click += (s, e) => TestAnnouncement();
            Grid.SetRow(btnAnnouncement, 4);
            panel.Children.Add(btnAnnouncement);
            
            // The grid becomes the window's whole content, replacing anything set before.
            Content = panel;
        }
        
        private void TestGameEvent()
        {
            // The third argument, "game", is the event-type key. The other three methods pass
            // "tournament", "maintenance" and "announcement".
            _notificationService.ShowEventNotification(
                "Новая игра на карте Iwo Jima",
                "Присоединяйтесь к битве на легендарной карте и заработайте награды в Free Pass!",
                "game"
            );
        }
        
        private void TestTournament()
        {
            _notificationService.ShowEventNotification(
                "Турнир Real War 3",
                "Регистрация на турнир открыта! Призы: игровая валюта и эксклюзивные скины.",
                "tournament"
            );
        }
        
        private void TestMaintenance()
        {
            _notificationService.ShowEventNotification(
                "Техническое обслуживание",
                "Сервер будет недоступен с 02:00 до 04:00 по московскому времени для обновления.",
                "maintenance"
            );
        }
        
        private void TestAnnouncement()
        {
            _notificationService.ShowEventNotification(
                "Важное объявление",
                "Обновление лаунчера v1.2.0 доступно! Новые функции и улучшения производительности.",
                "announcement"
            );
        }
    }
}
