/*
 * Shows an animated splash window with a simulated progress bar and starts loading the remote
 * configuration. A 50 ms DispatcherTimer moves the bar and status text from zero to full over the
 * given duration. When the bar is full, CloseSplashScreen waits for the configuration load, then
 * fades the window out and closes it. The load task is also exposed so other code can await it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace EvnoRex
{
    public partial class SplashScreen : Window
    {
        /// <summary>
        /// Created in StartProgressSimulation and stopped either on the last tick or in OnClosed.
        /// </summary>
        private DispatcherTimer? _progressTimer;
        /// <summary>
        /// Replaced by the constructor argument before the timer starts.
        /// </summary>
        private int _totalDurationMs = 3500;
        /// <summary>
        /// The status index is the progress fraction times the array length, so each message covers
        /// an equal share of the bar.
        /// </summary>
        private readonly string[] _statusMessages = new[]
        {
            "Инициализация...",
            "Загрузка конфигурации...",
            "Проверка обновлений...",
            "Подключение к серверам...",
            "Загрузка профилей...",
            "Готово!"
        };
        /// <summary>
        /// Lets other code await the same configuration load that the splash waits for.
        /// </summary>
        internal Task ConfigurationTask => _configurationTask;
        private readonly Task _configurationTask;
        /// <summary>
        /// Makes CloseSplashScreen run its close sequence only once.
        /// </summary>
        private bool _closing;
        private int _currentProgress;

        /// <summary>
        /// The timer starts before the load begins, so the bar advances no matter how long the load
        /// takes.
        /// </summary>
        public SplashScreen(int durationMs = 5500)
        {
            InitializeComponent();

            VersionText.Text = "Version 2.0";
            _totalDurationMs = durationMs;
            InitializeAnimations();
            StartProgressSimulation();
            _configurationTask = LoadRemoteConfigAsync();
        }

        /// <summary>
        /// Exceptions are swallowed, so awaiting this task in CloseSplashScreen never throws.
        /// </summary>
        private async Task LoadRemoteConfigAsync()
        {
            try
            {
                await RemoteConfigService.Current.LoadAsync();
            }
            catch (Exception)
            {
            }
        }

        private void InitializeAnimations()
        {
            // Анимация логотипа
            var logoAnimation = (Storyboard)FindResource("LogoAnimation");
            logoAnimation.Begin();

            // Анимация текста
            var textAnimation = (Storyboard)FindResource("TextAnimation");
            textAnimation.Begin();

            // Анимация фоновых частиц
            StartParticleAnimations();
        }

        /// <summary>
        /// Three endless back-and-forth moves on the particles' translate transforms, two on X and
        /// one on Y, each with its own distance and period.
        /// </summary>
        private void StartParticleAnimations()
        {
            // Частица 1 - медленно движется по горизонтали
            var particle1Animation = new DoubleAnimation
            {
                From = 0,
                To = 800,
                Duration = TimeSpan.FromSeconds(3),
                RepeatBehavior = RepeatBehavior.Forever,
                AutoReverse = true
            };
            Particle1.BeginAnimation(TranslateTransform.XProperty, particle1Animation);

            // Частица 2 - движется вверх-вниз
            var particle2Animation = new DoubleAnimation
            {
                From = 0,
                To = 600,
                Duration = TimeSpan.FromSeconds(4),
                RepeatBehavior = RepeatBehavior.Forever,
                AutoReverse = true
            };
            Particle2.BeginAnimation(TranslateTransform.YProperty, particle2Animation);

            // Частица 3 - движется влево-вправо
            var particle3Animation = new DoubleAnimation
            {
                From = 0,
                To = 400,
                Duration = TimeSpan.FromSeconds(2.5),
                RepeatBehavior = RepeatBehavior.Forever,
                AutoReverse = true
            };
            Particle3.BeginAnimation(TranslateTransform.XProperty, particle3Animation);
        }

        private void StartProgressSimulation()
        {
            int progressInterval = 50;
            // With the default 5500 ms this gives 110 ticks of 50 ms.
            int totalSteps = _totalDurationMs / progressInterval;

            _progressTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(progressInterval)
            };

            _progressTimer.Tick += (s, e) =>
            {
                _currentProgress++;

                double progress = (double)_currentProgress / totalSteps * 100;
                // The bar grows to 400 units at 100%; at tick 55 of 110 it is 50%, that is 200
                // units wide.
                ProgressBar.Width = (progress / 100) * 400;

                // At 50% this gives (int)(0.5 * 6) = 3, the fourth message; at 100% it gives 6,
                // which is skipped, so the text from the last tick below 100% stays.
                int messageIndex = (int)((progress / 100) * _statusMessages.Length);
                if (messageIndex < _statusMessages.Length)
                {
                    StatusText.Text = _statusMessages[messageIndex];
                }

                // The timer is stopped before closing, so no further tick changes the text during
                // the fade.
                if (_currentProgress >= totalSteps)
                {
                    _progressTimer.Stop();
                    CloseSplashScreen();
                }
            };

            _progressTimer.Start();
        }

        /// <summary>
        /// Keeps the window at 100% until the configuration task completes, then fades opacity from
        /// 1 to 0 over 300 ms.
        /// </summary>
        private async void CloseSplashScreen()
        {
            if (_closing)
                return;

            _closing = true;
            StatusText.Text = "Loading configuration...";
            await _configurationTask;
            StatusText.Text = "Ready";

            // Анимация исчезновения
            var fadeOutAnimation = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(300)
            };

            // The window closes only after the fade animation has finished.
            fadeOutAnimation.Completed += (s, e) =>
            {
                Close();
            };

            this.BeginAnimation(OpacityProperty, fadeOutAnimation);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // Устанавливаем окно поверх других
            this.Topmost = true;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stops the timer in case the window is closed before the final tick.
            _progressTimer?.Stop();
            base.OnClosed(e);
        }
    }
}
