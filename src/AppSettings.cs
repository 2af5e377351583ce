using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvnoRex
{
    /// <summary>
    /// The launcher's settings: one JSON file in %APPDATA%\EvnoRex, read on first use and written
    /// by Save().
    /// </summary>
    public class AppSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Lazy runs Load once, on the first read of Default, and by default lets only one thread
        /// run it, so every caller shares one instance.
        /// </summary>
        private static readonly Lazy<AppSettings> _default = new Lazy<AppSettings>(Load);
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>
        /// These initial values survive a missing file or a missing key, because the JSON reader
        /// only sets the properties it finds.
        /// </summary>
        private string? _language = "ru";
        private string? _theme = "Light";
        private string? _gamePath;
        private string? _playerPid;
        private bool _shortcutCreated;
        private bool _firstRunCompleted;
        private bool _antiCheatAgreementAccepted;
        private bool _dataCollectionConsent;
        private bool _autoVerifyGameFiles;
        private bool _autoVerifyGameFilesPromptShown;
        private bool _p2pEnabled;
        private bool _autoCheckUpdates = true;
        private int _sharingReminderLaunches;
        private int _donationReminderLaunches;

        public static AppSettings Default => _default.Value;

        internal static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvnoRex", "settings.json");

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Each key in the file is the property name, matched case-sensitively, so renaming a
        /// property loses its stored value on the next load.
        /// </summary>
        public string? Language { get => _language; set => Set(ref _language, value); }
        public string? Theme { get => _theme; set => Set(ref _theme, value); }
        public string? GamePath { get => _gamePath; set => Set(ref _gamePath, value); }
        public string? PlayerPID { get => _playerPid; set => Set(ref _playerPid, value); }
        public bool ShortcutCreated { get => _shortcutCreated; set => Set(ref _shortcutCreated, value); }
        public bool FirstRunCompleted { get => _firstRunCompleted; set => Set(ref _firstRunCompleted, value); }
        public bool AntiCheatAgreementAccepted { get => _antiCheatAgreementAccepted; set => Set(ref _antiCheatAgreementAccepted, value); }
        public bool DataCollectionConsent { get => _dataCollectionConsent; set => Set(ref _dataCollectionConsent, value); }
        public bool AutoVerifyGameFiles { get => _autoVerifyGameFiles; set => Set(ref _autoVerifyGameFiles, value); }
        public bool AutoVerifyGameFilesPromptShown { get => _autoVerifyGameFilesPromptShown; set => Set(ref _autoVerifyGameFilesPromptShown, value); }
        public bool P2pEnabled { get => _p2pEnabled; set => Set(ref _p2pEnabled, value); }
        public bool AutoCheckUpdates { get => _autoCheckUpdates; set => Set(ref _autoCheckUpdates, value); }
        public int SharingReminderLaunches { get => _sharingReminderLaunches; set => Set(ref _sharingReminderLaunches, value); }
        public int DonationReminderLaunches { get => _donationReminderLaunches; set => Set(ref _donationReminderLaunches, value); }

        /// <summary>
        /// The web panel named by the server config; not stored in the settings file.
        /// </summary>
        [JsonIgnore]
        public string WebPanelUrl => RemoteConfigService.Current.Config.WebPanelUrl;

        /// <summary>
        /// A missing file, a literal null, or an unreadable or invalid file all give defaults.
        /// Errors are logged, not thrown, and the next Save overwrites a bad file.
        /// </summary>
        internal static AppSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
            }
            catch (Exception ex)
            {
                LauncherLogger.LogError("Error reading settings", ex);
            }
            return new AppSettings();
        }

        /// <summary>
        /// Moves the old App.config store into the settings file, only while that file does not
        /// exist yet.
        /// </summary>
        internal static void MigrateLegacy(Properties.Settings legacy)
        {
            // The check runs before Default loads, so the legacy values copy over fresh defaults.
            // Once Save has written the file, later starts skip this.
            if (File.Exists(FilePath))
                return;

            var settings = Default;
            settings.Language = legacy.Language;
            settings.GamePath = legacy.GamePath;
            settings.ShortcutCreated = legacy.ShortcutCreated;
            settings.AutoCheckUpdates = legacy.AutoCheckUpdates;
            settings.Save();
        }

        public void Save()
        {
            try
            {
                // Needed only on the first save; it does nothing when the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this, _jsonOptions));
            }
            catch (Exception ex)
            {
                // Callers are not told that saving failed; only the log shows it.
                LauncherLogger.LogError("Error saving settings", ex);
            }
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // Setting an equal value, including an equal string, raises no PropertyChanged.
            if (Equals(field, value))
                return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
