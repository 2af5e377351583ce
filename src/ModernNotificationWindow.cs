/*
 * Shows a borderless, topmost popup in the bottom-right corner for one event, with a coloured type
 * badge, a title, a short message preview, an optional image and two buttons. The constructor
 * sizes and places the window, builds the whole visual tree in code, starts slide-and-fade-in
 * animations and then an eight-second auto-close timer. The timer and both buttons go through
 * CloseNotification, which stops the timer, animates the window out and closes it once the slide
 * has finished. Button captions come from application resources with English fallbacks, and the
 * small label follows the language setting.
 */
using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Forms;
using System.Windows.Interop;
using WpfControls = System.Windows.Controls;
using WpfApplication = System.Windows.Application;

namespace EvnoRex
{
    public class ModernNotificationWindow : Window
    {
        /// <summary>
        /// Assigned by StartAutoCloseTimer and stopped both by its own tick and by
        /// CloseNotification, so a button press before eight seconds keeps the tick from starting a
        /// second close.
        /// </summary>
        private DispatcherTimer? _autoCloseTimer;
        private readonly string _eventType;
        private readonly string _title;
        private readonly string _message;
        /// <summary>
        /// Null or whitespace means no image: the window stays short and no image row is built.
        /// InitializeWindow and CreateUI each test this same condition, so the two must stay in
        /// step.
        /// </summary>
        private readonly string? _imageUrl;
        private readonly WindowsNotificationService _notificationService;

        public ModernNotificationWindow(string title, string message, string eventType, 
            WindowsNotificationService notificationService, string? imageUrl = null)
        {
            _imageUrl = imageUrl;
            _title = title;
            _message = message;
            _eventType = eventType;
            _notificationService = notificationService;
            
            // Order matters: InitializeWindow sets Width before SetupAnimations reads it for the
            // slide target, and the timer starts only after the UI exists.
            InitializeWindow();
            CreateUI();
            SetupAnimations();
            StartAutoCloseTimer();
        }

        private void InitializeWindow()
        {
            Width = 420;
            // 142 is the 122-pixel content row plus the border's 10-pixel margin at top and
            // bottom. With an image, CreateUI adds a 180-pixel row, giving 122 + 180 + 20 = 322.
            Height = string.IsNullOrWhiteSpace(_imageUrl) ? 142 : 322;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = System.Windows.Media.Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.NoResize;
            
            // Position in bottom-right corner
            var screen = SystemParameters.WorkArea;
            // Places the window 20 pixels in from the work area's right edge and 60 above its
            // bottom, so the taskbar area is left clear. SetupAnimations then animates Left, and
            // the animated value takes over from this one.
            Left = screen.Right - Width - 20;
            Top = screen.Bottom - Height - 60;
        }

        private void CreateUI()
        {
            var border = new WpfControls.Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(31, 39, 51)),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(68, 79, 95)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(10),
                Effect = new DropShadowEffect
                {
                    Color = System.Windows.Media.Colors.Black,
                    BlurRadius = 18,
                    Opacity = 0.34,
                    ShadowDepth = 6
                }
            };

            var contentGrid = new WpfControls.Grid();
            // The fixed 76-pixel first column matches the icon grid's width from CreateGameIcon,
            // and the star column takes the remaining width.
            contentGrid.ColumnDefinitions.Add(new WpfControls.ColumnDefinition { Width = new GridLength(76) });
            contentGrid.ColumnDefinitions.Add(new WpfControls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Game Icon
            var gameIcon = CreateGameIcon();
            WpfControls.Grid.SetColumn(gameIcon, 0);
            contentGrid.Children.Add(gameIcon);

            // Content
            var contentPanel = CreateContentPanel();
            WpfControls.Grid.SetColumn(contentPanel, 1);
            contentGrid.Children.Add(contentPanel);

            var buttonsPanel = CreateButtonsPanel();
            WpfControls.Grid.SetColumn(buttonsPanel, 1);
            // Row 0 is the content row. Without an image the grid has no row definitions, and this
            // is its single implicit row. The buttons share the cell with the content panel and
            // sit at its bottom, which is why the content panel keeps a 44-pixel bottom margin.
            WpfControls.Grid.SetRow(buttonsPanel, 0);
            contentGrid.Children.Add(buttonsPanel);

            if (!string.IsNullOrWhiteSpace(_imageUrl))
            {
                // Rows are defined only when an image exists: 122 pixels for the icon, text and
                // buttons, then 180 for the image, which is 170 high plus its 10-pixel bottom
                // margin.
                contentGrid.RowDefinitions.Add(new WpfControls.RowDefinition { Height = new GridLength(122) });
                contentGrid.RowDefinitions.Add(new WpfControls.RowDefinition { Height = new GridLength(180) });
                var image = new NotificationImage
                {
                    Url = _imageUrl,
                    Height = 170,
                    Margin = new Thickness(12, 0, 12, 10),
                    Stretch = Stretch.UniformToFill
                };
                WpfControls.Grid.SetRow(image, 1);
                // Spanning both columns lets the image run under the icon column as well as under
                // the text.
                WpfControls.Grid.SetColumnSpan(image, 2);
                contentGrid.Children.Add(image);
            }

            border.Child = contentGrid;
            Content = border;
        }

        private UIElement CreateGameIcon()
        {
            // The 122-pixel height matches the content row, so the 54-pixel badge is centred
            // vertically beside the text.
            var iconGrid = new WpfControls.Grid
            {
                Width = 76,
                Height = 122,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            // Icon background
            var iconBackground = new System.Windows.Shapes.Rectangle
            {
                Width = 54,
                Height = 54,
                Fill = GetEventTypeColor(_eventType),
                RadiusX = 12,
                RadiusY = 12,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            // Icon text
            var iconText = new WpfControls.TextBlock
            {
                Text = GetEventTypeText(_eventType),
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap
            };

            iconGrid.Children.Add(iconBackground);
            iconGrid.Children.Add(iconText);

            return iconGrid;
        }

        private UIElement CreateContentPanel()
        {
            var contentPanel = new WpfControls.StackPanel
            {
                Margin = new Thickness(8, 14, 18, 44),
                VerticalAlignment = System.Windows.VerticalAlignment.Top
            };

            var notificationLabel = GetNotificationLabel();
            // A blank title falls back to the label, so the title line is never empty. Otherwise
            // the title is shown with surrounding whitespace trimmed.
            var notificationTitle = string.IsNullOrWhiteSpace(_title) ? notificationLabel : _title.Trim();
            var previewText = GetPreviewText(_message);

            // Notification label
            var typeLabel = new WpfControls.TextBlock
            {
                Text = notificationLabel,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(164, 176, 191)),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 3)
            };

            // Notification title
            var titleBlock = new WpfControls.TextBlock
            {
                Text = notificationTitle,
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 5),
                LineHeight = 17,
                MaxHeight = 36,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                TextWrapping = System.Windows.TextWrapping.Wrap
            };

            // Message content
            var messageBlock = new WpfControls.TextBlock
            {
                Text = previewText,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(207, 214, 224)),
                FontSize = 12,
                LineHeight = 15,
                MaxHeight = 32,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                TextWrapping = System.Windows.TextWrapping.Wrap
            };

            // The title has MaxHeight 36 with LineHeight 17, and the message has 32 with 15, so
            // each shows at most two lines before the character ellipsis cuts it off.
            contentPanel.Children.Add(typeLabel);
            contentPanel.Children.Add(titleBlock);
            // Skipping an empty preview keeps an empty message block out of the panel.
            if (!string.IsNullOrWhiteSpace(previewText))
            {
                contentPanel.Children.Add(messageBlock);
            }

            return contentPanel;
        }

        private UIElement CreateButtonsPanel()
        {
            var buttonsPanel = new WpfControls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 16, 12)
            };

            // Play button
            var playButton = new WpfControls.Button
            {
                Content = GetResourceText("PlayNow", "View"),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(12, 132, 224)),
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 11,
                Padding = new Thickness(16, 7, 16, 7),
                Margin = new Thickness(0, 0, 8, 0),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Style = CreateButtonStyle()
            };
            // Both buttons end in CloseNotification. The view button also switches the main window
            // to its notifications tab.
            playButton.Click += PlayButton_Click;

            // Dismiss button
            var dismissButton = new WpfControls.Button
            {
                Content = GetResourceText("Dismiss", "Close"),
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(198, 205, 216)),
                FontWeight = FontWeights.Bold,
                FontSize = 10,
                Padding = new Thickness(13, 7, 13, 7),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Style = CreateTransparentButtonStyle()
            };
            dismissButton.Click += DismissButton_Click;

            buttonsPanel.Children.Add(playButton);
            buttonsPanel.Children.Add(dismissButton);

            return buttonsPanel;
        }

        private System.Windows.Style CreateButtonStyle()
        {
            var style = new System.Windows.Style(typeof(WpfControls.Button));
            // The style only replaces the template. The hover brush is a lighter blue than the
            // normal one.
            style.Setters.Add(new Setter(WpfControls.Button.TemplateProperty, CreateButtonTemplate(
                new SolidColorBrush(System.Windows.Media.Color.FromRgb(12, 132, 224)), 
                new SolidColorBrush(System.Windows.Media.Color.FromRgb(26, 151, 242)))));
            return style;
        }

        private System.Windows.Style CreateTransparentButtonStyle()
        {
            var style = new System.Windows.Style(typeof(WpfControls.Button));
            style.Setters.Add(new Setter(WpfControls.Button.TemplateProperty, CreateButtonTemplate(
                System.Windows.Media.Brushes.Transparent, 
                new SolidColorBrush(System.Windows.Media.Color.FromRgb(60, 70, 80)))));
            return style;
        }

        /// <summary>
        /// Builds a template whose border paints normalBrush and switches to hoverBrush while the
        /// mouse is over the button. The border takes its brush from this argument, not from the
        /// button's Background, so the Background values set in CreateButtonsPanel are not what is
        /// drawn, and colour changes belong in the two style methods.
        /// </summary>
        private ControlTemplate CreateButtonTemplate(System.Windows.Media.Brush normalBrush, System.Windows.Media.Brush hoverBrush)
        {
            var template = new ControlTemplate(typeof(WpfControls.Button));
            
            var border = new FrameworkElementFactory(typeof(WpfControls.Border));
            // The name lets the trigger's setter target this element by TargetName. Renaming one
            // without the other stops the hover colour from applying.
            border.Name = "border";
            border.SetValue(WpfControls.Border.BackgroundProperty, normalBrush);
            border.SetValue(WpfControls.Border.CornerRadiusProperty, new CornerRadius(5));
            
            var content = new FrameworkElementFactory(typeof(WpfControls.ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            
            // The ContentPresenter shows the button's Content, the resource text, centred inside
            // the rounded border.
            border.AppendChild(content);
            template.VisualTree = border;
            
            var trigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            trigger.Setters.Add(new Setter(WpfControls.Border.BackgroundProperty, hoverBrush, "border"));
            template.Triggers.Add(trigger);

            return template;
        }

        /// <summary>
        /// The slide starts just off the right edge of the primary screen and ends Width + 20
        /// pixels in from it. A 420-pixel window on a 1920-pixel screen goes from 1920 to 1480.
        /// Because the animation holds its final value, this end point, not the work-area position
        /// from InitializeWindow, is where the window settles.
        /// </summary>
        private void SetupAnimations()
        {
            // Slide in animation
            var slideIn = new DoubleAnimation
            {
                From = SystemParameters.PrimaryScreenWidth,
                To = SystemParameters.PrimaryScreenWidth - Width - 20,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            // Opacity rises from 0 to 1 over the same 300 ms, so the window fades in while it
            // slides.
            var fadeIn = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(300)
            };

            BeginAnimation(LeftProperty, slideIn);
            BeginAnimation(OpacityProperty, fadeIn);
        }

        private void StartAutoCloseTimer()
        {
            _autoCloseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            // The handler stops the timer before closing, so the tick fires only once.
            _autoCloseTimer.Tick += (s, e) =>
            {
                _autoCloseTimer.Stop();
                CloseNotification();
            };
            _autoCloseTimer.Start();
        }

        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            CloseNotification();
            // Closes first, then brings the main window to its notifications tab if the
            // application's main window is a MainWindow. Otherwise only the popup closes.
            if (System.Windows.Application.Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.SwitchToNotificationsTab();
            }
        }

        private void DismissButton_Click(object sender, RoutedEventArgs e)
        {
            CloseNotification();
        }

        private void CloseNotification()
        {
            // Stopping the timer here keeps a later tick from starting the close again after a
            // button has already begun it.
            _autoCloseTimer?.Stop();
            // Slides from the current Left back off the right edge of the primary screen in 200
            // ms, accelerating with EaseIn, while fading from 1 to 0.
            var slideOut = new DoubleAnimation
            {
                From = Left,
                To = SystemParameters.PrimaryScreenWidth,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };

            var fadeOut = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(200)
            };

            // Close runs only when the slide finishes, so the window stays until it is off screen.
            // BeginAnimation replaces any animation still running on Left and Opacity.
            slideOut.Completed += (s, e) => Close();

            BeginAnimation(LeftProperty, slideOut);
            BeginAnimation(OpacityProperty, fadeOut);
        }

        private string GetNotificationLabel()
        {
            // Any language value other than "en", compared case-insensitively and including a null
            // value, gets the Cyrillic label. Only "en" gets the English one.
            if (!string.Equals(AppSettings.Default.Language, "en", StringComparison.OrdinalIgnoreCase))
            {
                return "Уведомление";
            }

            return "Notification";
        }

        private string GetPreviewText(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            // Carriage returns and line feeds each become a space, so a CRLF pair turns into two
            // spaces. Only the ends of the text are trimmed.
            var normalized = text.Replace("\r", " ").Replace("\n", " ").Trim();

            // Longer previews are cut to 127 characters plus "...", so the result is never over
            // 130. A 200-character message becomes 127 + 3 = 130.
            if (normalized.Length > 130)
            {
                return normalized.Substring(0, 127) + "...";
            }

            return normalized;
        }

        private string GetResourceText(string key, string fallback)
        {
            // A missing key and a resource that is not a string both give the fallback.
            if (!WpfApplication.Current.Resources.Contains(key))
            {
                return fallback;
            }

            return WpfApplication.Current.Resources[key] as string ?? fallback;
        }

        private System.Windows.Media.Brush GetEventTypeColor(string eventType)
        {
            // Matching is on the lower-cased type, so "Game" and "GAME" get the same blue. Any
            // unlisted type, including an empty one, gets grey.
            return eventType.ToLower() switch
            {
                "game" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 150, 255)),
                "tournament" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 215, 0)),
                "maintenance" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 140, 0)),
                "announcement" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 20, 147)),
                "launcher" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 255, 127)),
                _ => new SolidColorBrush(System.Windows.Media.Color.FromRgb(128, 128, 128))
            };
        }

        private string GetEventTypeText(string eventType)
        {
            // Only maintenance and launcher get their own badge text. Every other type, including
            // game and tournament, shows INFO.
            return eventType.ToLower() switch
            {
                "maintenance" => "SYS",
                "launcher" => "APP",
                _ => "INFO"
            };
        }

        private string GetEventTypeTitle(string eventType)
        {
            // Ignores eventType and returns the same label as GetNotificationLabel.
            return GetNotificationLabel();
        }
    }
}
