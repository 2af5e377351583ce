/*
 * Starts the launcher as a single instance, or, with the --preview-sharing argument, only shows a
 * sharing reminder preview without the instance check. A normal start logs environment details,
 * migrates legacy settings, loads the language dictionary and shows a splash screen. The main
 * window is created once the splash has closed and its configuration task has finished. Language
 * and theme switching swap merged resource dictionaries on the running application and are static,
 * so they can be called from elsewhere. The named mutex taken at startup is held until exit.
 */
using System;
using System.Linq;
using System.Windows;
using System.Threading;
using System.Diagnostics;
using System.Collections.ObjectModel;
using Wpf.Ui.Appearance;

namespace EvnoRex
{
    public partial class App : Application
    {
        /// <summary>
        /// Held for the whole process lifetime. It stays null on the preview path, which is why
        /// OnExit uses null-conditional calls.
        /// </summary>
        private static Mutex? _mutex = null;
        private const string MutexName = "EvnoRex_SingleInstance_Mutex";

        protected override void OnStartup(StartupEventArgs e)
        {
            // The preview path returns before the mutex is created, so it can open while another
            // launcher instance runs, and it ends as soon as its last window closes.
            if (e.Args.Contains("--preview-sharing"))
            {
                base.OnStartup(e);
                InitializeLanguage();
                ApplyTheme(AppSettings.Default.Theme ?? "Light");
                ShutdownMode = ShutdownMode.OnLastWindowClose;
                SharingReminder.ShowPreview();
                return;
            }

            // Проверка на единственный экземпляр
            _mutex = new Mutex(true, MutexName, out bool createdNew);

            // createdNew is false when another process already owns the name. That process keeps
            // the mutex, and this one quits with exit code 0 after trying to bring the other
            // window forward.
            if (!createdNew)
            {
                // Приложение уже запущено - активируем существующее окно
                TryActivateExistingWindow();
                Environment.Exit(0);
                return;
            }

            // Логирование старта
            LauncherLogger.LogInfo("=== PelneRex Launcher startup ===");
            LauncherLogger.LogInfo($".NET version: {Environment.Version}");
            LauncherLogger.LogInfo($"Working directory: {Environment.CurrentDirectory}");
            LauncherLogger.LogInfo($"Executable path: {System.Reflection.Assembly.GetExecutingAssembly().Location}");

            try
            {
                // Everything after base.OnStartup is wrapped so that a failure shows a message box
                // and ends with exit code 1 instead of leaving a windowless process.
                base.OnStartup(e);

                // Миграция настроек из устаревшего App.config
                MigrateLegacyAppConfig();

                // Инициализация языка
                InitializeLanguage();

                // Показываем splash screen
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // Settings migration runs before language initialization so the language is read
                // from migrated settings. Explicit shutdown keeps the app alive between the splash
                // closing and the main window appearing; under the default last-window mode,
                // closing the splash, the only window, would end the application.
                ShowSplashScreen();
            }
            catch (Exception ex)
            {
                LauncherLogger.LogError("Critical startup error", ex);
                System.Windows.MessageBox.Show(
                    $"Critical startup error:\n{ex.Message}\n\nDetails are available in launcher.log",
                    "Startup Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                Shutdown(1);
            }
        }

        /// <summary>
        /// Looks for other processes with this process's name and restores and focuses the first
        /// one that has a main window handle. Errors are only logged, so the caller still exits.
        /// </summary>
        private static void TryActivateExistingWindow()
        {
            try
            {
                // Найдем существующий процесс
                var currentProcess = Process.GetCurrentProcess();
                var processes = Process.GetProcessesByName(currentProcess.ProcessName);

                foreach (var process in processes)
                {
                    if (process.Id != currentProcess.Id)
                    {
                        // Используем Win32 API для активации окна
                        IntPtr handle = process.MainWindowHandle;
                        if (handle != IntPtr.Zero)
                        {
                            Win32.ShowWindow(handle, 9);
                            Win32.SetForegroundWindow(handle);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LauncherLogger.LogError("Error activating existing launcher window", ex);
            }
        }

        /// <summary>
        /// A failed migration is logged and startup continues.
        /// </summary>
        private void MigrateLegacyAppConfig()
        {
            try
            {
                AppSettings.MigrateLegacy(EvnoRex.Properties.Settings.Default);
            }
            catch (Exception ex)
            {
                LauncherLogger.LogError("Error migrating legacy settings", ex);
            }
        }

        /// <summary>
        /// This is async void, so exceptions not caught here would not reach OnStartup; both the
        /// splash path and the fallback path therefore catch and log their own errors.
        /// </summary>
        private async void ShowSplashScreen()
        {
            try
            {
                var splashScreen = new SplashScreen(2000);

                // Подписываемся на событие закрытия заставки
                splashScreen.Closed += async (sender, args) =>
                {
                    // The main window is built only after the splash has closed and its
                    // ConfigurationTask has completed; a faulted task lands in the catch below.
                    try
                    {
                        // Ждем завершения загрузки конфигурации
                        await splashScreen.ConfigurationTask;

                        var mainWindow = new MainWindow();
                        mainWindow.Show();
                        MainWindow = mainWindow;
                        mainWindow.Activate();
                    }
                    catch (Exception ex)
                    {
                        LauncherLogger.LogError("Error showing main window", ex);
                        // The error box and Shutdown(1) go through Dispatcher.Invoke so they run
                        // on the UI thread.
                        Dispatcher.Invoke(() =>
                        {
                            System.Windows.MessageBox.Show(
                                $"Error opening main window:\n{ex.Message}\n\nDetails are available in launcher.log",
                                "Error",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error
                            );
                            Shutdown(1);
                        });
                    }
                };

                splashScreen.Show();
            }
            catch (Exception ex)
            {
                // This is the fallback when the splash cannot be created or shown. The remote
                // configuration is loaded directly and the main window opens without a splash; if
                // that also fails, the app shuts down with code 1.
                LauncherLogger.LogError("Error showing splash screen", ex);
                try
                {
                    await RemoteConfigService.Current.LoadAsync();
                    var mainWindow = new MainWindow();
                    mainWindow.Show();
                    MainWindow = mainWindow;
                }
                catch (Exception secondEx)
                {
                    LauncherLogger.LogError("Critical error showing fallback main window", secondEx);
                    System.Windows.MessageBox.Show(
                        $"Critical error:\n{secondEx.Message}\n\nDetails are available in launcher.log",
                        "Critical Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                    Shutdown(1);
                }
            }
        }

        private void InitializeLanguage()
        {
            try
            {
                // A null setting falls back to ru, which ChangeLanguage turns into
                // /Resources/Strings.ru.xaml.
                string lang = AppSettings.Default.Language ?? "ru";
                ChangeLanguage(lang);
            }
            catch (Exception ex)
            {
                LauncherLogger.LogError("Error initializing language", ex);
            }
        }

        /// <summary>
        /// Swaps the application's strings dictionary; for language en, for example, the source
        /// becomes /Resources/Strings.en.xaml. Failures are logged, not thrown.
        /// </summary>
        public static void ChangeLanguage(string language)
        {
            try
            {
                App? app = System.Windows.Application.Current as App;
                if (app == null)
                {
                    LauncherLogger.LogError("Unable to get application instance for language change");
                    return;
                }

                Collection<ResourceDictionary> mergedDictionaries = app.Resources.MergedDictionaries;

                // The new dictionary is created before the old one is touched, so a failure here
                // leaves the current strings in place.
                ResourceDictionary newDict = new ResourceDictionary
                {
                    Source = new Uri($"/Resources/Strings.{language}.xaml", UriKind.Relative)
                };

                // Both slash styles are matched because a Source can be written with either. Only
                // the first matching dictionary is replaced.
                ResourceDictionary? oldDict = mergedDictionaries
                    .FirstOrDefault(d => d.Source?.ToString()?.Contains("Resources/Strings.", StringComparison.OrdinalIgnoreCase) == true
                                      || d.Source?.ToString()?.Contains("Resources\\Strings.", StringComparison.OrdinalIgnoreCase) == true);

                if (oldDict != null)
                {
                    // Replacing at the same index keeps the strings dictionary's place in the
                    // merge order, where later dictionaries win on duplicate keys.
                    int index = mergedDictionaries.IndexOf(oldDict);
                    mergedDictionaries[index] = newDict;
                }
                else
                {
                    // With no strings dictionary present yet, the new one is appended.
                    mergedDictionaries.Add(newDict);
                }

                LauncherLogger.LogInfo($"Language changed to: {language}");
            }
            catch (Exception ex)
            {
                LauncherLogger.LogError($"Error changing language to {language}", ex);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // ReleaseMutex has to run on the thread that acquired the mutex; OnStartup and OnExit
            // both run on the application's UI thread.
            _mutex?.ReleaseMutex();
            _mutex?.Dispose();
            base.OnExit(e);
        }

        /// <summary>
        /// Removes every light or dark theme dictionary, then appends the chosen one so it sits
        /// last in the merge order. Failures are logged, not thrown.
        /// </summary>
        public static void ApplyTheme(string theme)
        {
            try
            {
                Collection<ResourceDictionary> merged = Current.Resources.MergedDictionaries;
                // ToList copies the matches first, since removing items from the collection while
                // enumerating it would throw.
                foreach (ResourceDictionary d in merged.Where(d =>
                    (d.Source?.ToString()?.Contains("LightTheme.xaml", StringComparison.OrdinalIgnoreCase) == true) ||
                    (d.Source?.ToString()?.Contains("DarkTheme.xaml", StringComparison.OrdinalIgnoreCase) == true)).ToList())
                    merged.Remove(d);

                // Only Dark, in any letter case, selects the dark theme. Any other value, such as
                // Blue or null, gives the light theme.
                bool isDarkTheme = string.Equals(theme, "Dark", StringComparison.OrdinalIgnoreCase);
                merged.Add(new ResourceDictionary { Source = new Uri(isDarkTheme ? "/Resources/Themes/DarkTheme.xaml" : "/Resources/Themes/LightTheme.xaml", UriKind.Relative) });
                // The WPF-UI theme manager is set to match, with the Mica backdrop.
                ApplicationThemeManager.Apply(isDarkTheme ? Wpf.Ui.Appearance.ApplicationTheme.Dark : Wpf.Ui.Appearance.ApplicationTheme.Light, Wpf.Ui.Controls.WindowBackdropType.Mica, true);

                LauncherLogger.LogInfo($"Theme changed to: {theme}");
            }
            catch (Exception ex)
            {
                LauncherLogger.LogError($"Error changing theme to {theme}", ex);
            }
        }
    }
}
