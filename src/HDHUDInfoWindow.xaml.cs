/*
 * Shows a dialog that previews a video from the remote-config address and lets the user confirm or
 * decline an install, exposing the choice through InstallRequested and DialogResult. The
 * constructor loads language strings, adds hover styling, wires the media and timeout events,
 * starts LoadVideo without awaiting it, and hooks a per-frame rendering handler. LoadVideo, the
 * MediaOpened handler and MediaFailed all switch the same loading indicator, status text and play
 * button between states. The play button's label is its state: the click handler picks reload,
 * play or pause by searching that text, so every place that sets the label must keep those words.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace EvnoRex
{
    public partial class HDHUDInfoWindow : Window
    {
        /// <summary>
        /// Becomes true only when the user answers Yes in the install warning. Cancel sets it
        /// false.
        /// </summary>
        public bool InstallRequested { get; private set; }
        /// <summary>
        /// Started by LoadVideo and stopped by LoadVideo on completion or by MediaOpened. If it
        /// ticks first, the user sees a hint to press play.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _errorTimer;
        
        public HDHUDInfoWindow()
        {
            InitializeComponent();
            // Adds the language dictionary after the XAML is built. Any failure there is
            // swallowed, and the window still opens without it.
            LoadLanguageResources();
            
            // Установка курсора для кнопок
            StyleButton(PlayVideoButton);
            StyleButton(InstallButton);
            StyleButton(CancelButton);
            
            // Настройка MediaElement
            HDHUDVideo.MediaEnded += (s, e) => 
            {
                // Rewinds and restores the play label, so the next click replays the video instead
                // of pausing it. The label must still contain the word the click handler searches
                // for.
                HDHUDVideo.Position = TimeSpan.Zero;
                PlayVideoButton.Content = "▶️ Воспроизвести";
            };
            
            HDHUDVideo.MediaFailed += HDHUDVideo_MediaFailed;
            
            // Таймер для таймаута загрузки
            _errorTimer = new System.Windows.Threading.DispatcherTimer();
            // LoadVideo's fixed waits total about 7.1 s (100 ms + 5 s + 2 s) before it stops this
            // timer. The tick is reached only if that sequence has not finished within ten
            // seconds.
            _errorTimer.Interval = TimeSpan.FromSeconds(10);
            _errorTimer.Tick += (s, e) =>
            {
                // Stopped first so the hint appears at most once per start.
                _errorTimer.Stop();
                // Acts only if no other path (success, failure or the end of LoadVideo) has
                // already hidden the indicator.
                if (VideoLoadingIndicator.Visibility == Visibility.Visible)
                {
                    VideoLoadingIndicator.Visibility = Visibility.Collapsed;
                    VideoStatus.Text = "Видео загружается медленно. Попробуйте нажать 'Воспроизвести'";
                    VideoStatus.Visibility = Visibility.Visible;
                }
            };
            
            // Начинаем загрузку видео
            LoadVideo();
            
            // Добавляем обработчик для поддержания соотношения сторон
            System.Windows.Media.CompositionTarget.Rendering += OnRendering;
        }
        
        /// <summary>
        /// Runs a fixed, timed sequence rather than waiting on media events: clear the source,
        /// assign the configured URL, wait, prime the player on the render queue, then hide the
        /// indicator. Because it is async void, callers return at once. Stream errors arrive
        /// through MediaFailed. Only exceptions thrown inside this try, such as a bad address,
        /// reach its catch.
        /// </summary>
        private async void LoadVideo()
        {
            try
            {
                // Показываем индикатор загрузки
                VideoLoadingIndicator.Visibility = Visibility.Visible;
                VideoPlaceholder.Visibility = Visibility.Collapsed;
                VideoLoadingText.Text = "Подключение к серверу...";
                
                // Запускаем таймер ошибки (10 секунд)
                _errorTimer.Start();
                
                // Устанавливаем пустой источник сначала
                HDHUDVideo.Source = null;
                // Clearing the source and pausing briefly makes the later assignment a real
                // property change, even when the address is unchanged, as on reload.
                await Task.Delay(100);
                
                VideoLoadingText.Text = "Загрузка видео...";
                
                // Теперь устанавливаем реальный источник
                var videoUrl = new Uri(RemoteConfigService.Current.Config.HdHudVideoUrl);
                // new Uri throws for a null or relative address. The catch turns that into the
                // generic load-error status.
                HDHUDVideo.Source = videoUrl;
                
                // The following five-second wait is not tied to MediaOpened. MediaOpened or
                // MediaFailed may already have changed the indicator and status before it ends.
                VideoLoadingText.Text = "Обработка видео...";
                
                // Ждем дополнительное время для полной загрузки и обработки
                await Task.Delay(5000);
                
                VideoLoadingText.Text = "Инициализация плеера...";
                
                // Принудительно обновляем layout
                HDHUDVideo.UpdateLayout();
                HDHUDVideo.InvalidateVisual();
                
                // Запускаем воспроизведение и сразу ставим на паузу
                Dispatcher.BeginInvoke((Action)(() => {
                    // Queued at Render priority, so it runs after this method has moved on to its
                    // next await. The Play, Pause, rewind and Pause sequence leaves the element
                    // paused at the start.
                    HDHUDVideo.Play();
                    HDHUDVideo.Pause();
                    HDHUDVideo.Position = TimeSpan.Zero;
                    HDHUDVideo.Pause();
                    
                    // Принудительно устанавливаем размер
                    HDHUDVideo.Width = 800;
                    HDHUDVideo.Height = 450;
                }), System.Windows.Threading.DispatcherPriority.Render);
                
                // Ждем еще немного для стабилизации
                await Task.Delay(2000);
                
                // Скрываем индикатор загрузки и таймер
                VideoLoadingIndicator.Visibility = Visibility.Collapsed;
                // Reached after the waits whether or not MediaFailed has run. Only the indicator
                // is hidden; any reload label or error status set there stays.
                _errorTimer.Stop();
            }
            catch (Exception)
            {
                // Exceptions inside the try end up here, for example a malformed config address.
                VideoLoadingIndicator.Visibility = Visibility.Collapsed;
                VideoStatus.Text = "Ошибка загрузки видео";
                VideoStatus.Visibility = Visibility.Visible;
            }
        }
        
        /// <summary>
        /// Chooses the English dictionary only for the exact value "en". Any other value, including
        /// null (first mapped to "ru"), loads the Russian one.
        /// </summary>
        private void LoadLanguageResources()
        {
            try
            {
                string language = AppSettings.Default.Language ?? "ru";
                Uri resourceUri;
                
                if (language == "en")
                {
                    resourceUri = new Uri("pack://application:,,,/Resources/Strings.en.xaml");
                }
                else
                {
                    resourceUri = new Uri("pack://application:,,,/Resources/Strings.ru.xaml");
                }
                
                var resourceDict = new ResourceDictionary { Source = resourceUri };
                // Merged into this window's resources only. The install warning text is read from
                // Application.Current.Resources, not from here.
                Resources.MergedDictionaries.Add(resourceDict);
            }
            catch (Exception ex)
            {
            }
        }
        
        /// <summary>
        /// Gives a button a hand cursor and a translucent white hover tint. On mouse leave, the
        /// background is reset by reference comparison to a fixed RGB colour for each of the three
        /// named buttons. Any other button passed in would keep the hover tint.
        /// </summary>
        private void StyleButton(System.Windows.Controls.Button button)
        {
            // Установка курсора
            button.Cursor = Cursors.Hand;
            
            // Эффект при наведении
            button.MouseEnter += (s, e) =>
            {
                // Простой эффект изменения цвета при наведении
                var hoverBackground = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255));
                // Alpha 50 of 255 makes the white about 20% opaque. A new brush is created on
                // every hover.
                button.Background = hoverBackground;
            };
            
            button.MouseLeave += (s, e) =>
            {
                // Возвращаем оригинальный цвет
                if (button == PlayVideoButton)
                {
                    // These colours are hard-coded here. Changing a button's background in XAML
                    // alone would be undone after the first hover.
                    button.Background = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                }
                else if (button == InstallButton)
                {
                    button.Background = new SolidColorBrush(Color.FromRgb(33, 150, 243));
                }
                else if (button == CancelButton)
                {
                    button.Background = new SolidColorBrush(Color.FromRgb(244, 67, 54));
                }
            };
        }
        
        /// <summary>
        /// Treats the button label as a three-way state. A label containing the reload word reruns
        /// LoadVideo. One containing the play word starts playback and switches to the pause label.
        /// Anything else pauses and restores the play label. Exceptions from the media calls are
        /// reported in a warning box that suggests the browser.
        /// </summary>
        private void PlayVideoButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The reload word is checked first. Only MediaFailed sets that label.
                if (PlayVideoButton.Content.ToString().Contains("Перезагрузить"))
                {
                    // Перезагружаем видео
                    VideoLoadingIndicator.Visibility = Visibility.Visible;
                    VideoPlaceholder.Visibility = Visibility.Collapsed;
                    VideoLoadingText.Text = "Перезагрузка видео...";
                    
                    // Returns at once because LoadVideo is async void, and LoadVideo overwrites
                    // the loading text just set. The label stays on reload until MediaOpened sets
                    // the play label, so further clicks start loading again.
                    LoadVideo();
                }
                else if (PlayVideoButton.Content.ToString().Contains("Воспроизвести"))
                {
                    // Запускаем видео
                    HDHUDVideo.Visibility = Visibility.Visible;
                    VideoPlaceholder.Visibility = Visibility.Collapsed;
                    
                    // Принудительно обновляем размер
                    HDHUDVideo.UpdateLayout();
                    HDHUDVideo.InvalidateVisual();
                    
                    // Playback starts before the label switches to pause, so the next click falls
                    // into the pause branch.
                    HDHUDVideo.Play();
                    PlayVideoButton.Content = "⏸️ Пауза";
                    
                    // Еще раз обновляем после запуска
                    Dispatcher.BeginInvoke((Action)(() => {
                        // Queued at Render priority after layout. The Play, Pause, Play sequence
                        // ends in the playing state and reapplies the fixed 800x450 size.
                        HDHUDVideo.UpdateLayout();
                        HDHUDVideo.InvalidateVisual();
                        HDHUDVideo.Play();
                        HDHUDVideo.Pause();
                        HDHUDVideo.Play();
                        
                        // Принудительно устанавливаем размер
                        HDHUDVideo.Width = 800;
                        HDHUDVideo.Height = 450;
                    }), System.Windows.Threading.DispatcherPriority.Render);
                }
                else
                {
                    // Pause branch: reached when the label contains neither the reload nor the
                    // play word, which in practice is the pause label.
                    HDHUDVideo.Pause();
                    PlayVideoButton.Content = "▶️ Воспроизвести";
                }
            }
            catch (Exception ex)
            {
                // The message is built from the exception text and offers the browser as a
                // fallback.
                MessageBox.Show("Ошибка при воспроизведении видео: " + ex.Message + "\n\nПопробуйте открыть видео в браузере.", 
                               "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        
        /// <summary>
        /// Opens the configured video address with the system's default handler, but only for
        /// absolute http or https URLs. Empty, relative or other-scheme values get an error box and
        /// start no process.
        /// </summary>
        private void OpenVideoInBrowser_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Открываем видео в браузере по умолчанию
                string videoUrl = RemoteConfigService.Current.Config.HdHudVideoUrl;
                // Short-circuit order matters: videoUri's Scheme is read only after TryCreate has
                // succeeded.
                if (!Uri.TryCreate(videoUrl, UriKind.Absolute, out Uri? videoUri) ||
                    (videoUri.Scheme != Uri.UriSchemeHttp && videoUri.Scheme != Uri.UriSchemeHttps))
                {
                    MessageBox.Show("Ошибка при открытии видео в браузере: некорректный адрес видео", 
                                   "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                
                // UseShellExecute lets the OS choose the associated browser. AbsoluteUri passes
                // the parsed, normalised form rather than the raw config text.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = videoUri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при открытии видео в браузере: " + ex.Message, 
                               "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Asks for confirmation using the application-wide HDHUDWarning and Warning strings. Only
        /// Yes records the install and closes. No leaves the window open with InstallRequested
        /// unchanged.
        /// </summary>
        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                (string)Application.Current.Resources["HDHUDWarning"],
                (string)Application.Current.Resources["Warning"],
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
                
            if (result == MessageBoxResult.Yes)
            {
                InstallRequested = true;
                // If the window was shown with ShowDialog, this becomes ShowDialog's return value.
                DialogResult = true;
                Close();
            }
        }
        
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Explicitly marks a decline, so the caller sees false whether or not the flag was
            // read earlier.
            InstallRequested = false;
            DialogResult = false;
            Close();
        }
        
        /// <summary>
        /// Runs when the element reports the stream is open. It stops the timeout, hides the
        /// indicator, resets the label to play (leaving any reload state), shows the video at
        /// 800x450 and queues the same prime-and-pause sequence LoadVideo uses. Any exception here
        /// is swallowed.
        /// </summary>
        private void HDHUDVideo_MediaOpened(object sender, RoutedEventArgs e)
        {
            try
            {
                // Скрываем индикатор загрузки
                VideoLoadingIndicator.Visibility = Visibility.Collapsed;
                _errorTimer.Stop();
            
            // Устанавливаем кнопку в готовое состояние
            PlayVideoButton.Content = "▶️ Воспроизвести";
            VideoPlaceholder.Visibility = Visibility.Collapsed;
            // Constant text; it is not taken from NaturalVideoWidth or NaturalVideoHeight.
            VideoStatus.Text = "Видео загружено (1920x1080)";
            VideoStatus.Visibility = Visibility.Visible;
            
            HDHUDVideo.Visibility = Visibility.Visible;
            
            // Принудительно обновляем размер видео
            HDHUDVideo.UpdateLayout();
            HDHUDVideo.InvalidateVisual();
            
            // Принудительно устанавливаем размер
            HDHUDVideo.Width = 800;
            HDHUDVideo.Height = 450;
            
            // Запускаем воспроизведение и сразу ставим на паузу для корректного отображения
            Dispatcher.BeginInvoke((Action)(() => {
                HDHUDVideo.Play();
                HDHUDVideo.Pause();
                
                HDHUDVideo.Position = TimeSpan.Zero;
                HDHUDVideo.Pause();
                
                // Обновляем layout
                HDHUDVideo.UpdateLayout();
                HDHUDVideo.InvalidateVisual();
            }), System.Windows.Threading.DispatcherPriority.Render);
        }
        catch (Exception ex)
        {
        }
        }
        
        /// <summary>
        /// Switches to the reload state only when an exception is present and its message contains
        /// none of the substrings timeout, network or connection. The checks are case-sensitive, so
        /// a message such as "Network error" still triggers reload, while "network error" is
        /// ignored and left to LoadVideo and the timeout timer.
        /// </summary>
        private void HDHUDVideo_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // Игнорируем ложные ошибки при монтировании
            if (e.ErrorException != null && 
                !e.ErrorException.Message.Contains("timeout") &&
                !e.ErrorException.Message.Contains("network") &&
                !e.ErrorException.Message.Contains("connection"))
            {
                // Скрываем индикатор загрузки
                VideoLoadingIndicator.Visibility = Visibility.Collapsed;
                
                // Показываем кнопку перезагрузки
                PlayVideoButton.Content = "🔄 Перезагрузить";
                // Paired with the reload label just set, which PlayVideoButton_Click recognises in
                // order to rerun LoadVideo.
                VideoStatus.Text = "Ошибка загрузки видео. Нажмите 'Перезагрузить'";
                VideoStatus.Visibility = Visibility.Visible;
            }
        }
        
        /// <summary>
        /// Called once per rendered frame while subscribed. With a source set and the element
        /// visible, it invalidates the visual. Once the decoder reports a video with a non-zero
        /// natural width, it forces layout and resets Width and Height to 800x450 if they differ,
        /// so any other size assigned to the element is overwritten on the next frame.
        /// </summary>
        private void OnRendering(object sender, EventArgs e)
        {
            if (HDHUDVideo.Source != null && HDHUDVideo.Visibility == Visibility.Visible)
            {
                HDHUDVideo.InvalidateVisual();
                
                // Дополнительная проверка для поддержания соотношения сторон
                if (HDHUDVideo.HasVideo)
                {
                    // Фиксированный размер для принудительного изменения
                    if (HDHUDVideo.HasVideo && HDHUDVideo.NaturalVideoWidth > 0)
                    {
                        // Принудительно устанавливаем размер
                        HDHUDVideo.UpdateLayout();
                        
                        // Проверяем, что размер установлен
                        if (HDHUDVideo.Width != 800 || HDHUDVideo.Height != 450)
                        {
                            // Width and Height start as NaN (auto), which compares unequal to 800,
                            // so the first frame with video assigns them.
                            HDHUDVideo.Width = 800;
                            HDHUDVideo.Height = 450;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Removes the handler from the static CompositionTarget.Rendering event. Without this, the
        /// closed window would keep being called each frame and stay referenced by that event. It
        /// then stops playback before the base close logic.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // Останавливаем обработчик рендеринга
            System.Windows.Media.CompositionTarget.Rendering -= OnRendering;
            
            // Останавливаем видео при закрытии окна
            if (HDHUDVideo != null)
            {
                HDHUDVideo.Stop();
            }
            base.OnClosed(e);
        }
    }
}
