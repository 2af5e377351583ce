namespace EvnoRex.Tests;

public class SettingsTests
{
    [Fact]
    public void SavedSettingsAreWhatTheNextReadGives()
    {
        var settings = AppSettings.Default;
        settings.GamePath = "/games/bf2";
        settings.Language = "en";
        settings.P2pEnabled = true;
        settings.SharingReminderLaunches = 3;
        settings.Save();

        var read = AppSettings.Load();

        Assert.Equal("/games/bf2", read.GamePath);
        Assert.Equal("en", read.Language);
        Assert.True(read.P2pEnabled);
        Assert.Equal(3, read.SharingReminderLaunches);
    }

    [Fact]
    public void LegacySettingsMoveInOnlyWhileNoSettingsFileExists()
    {
        // MigrateLegacy only acts while no settings file exists, so the file is removed first.
        if (File.Exists(AppSettings.FilePath)) File.Delete(AppSettings.FilePath);
        var legacy = new Properties.Settings { Language = "en", GamePath = "/old/bf2", ShortcutCreated = true, AutoCheckUpdates = false };

        AppSettings.MigrateLegacy(legacy);
        // The first call created the file, so this second set of legacy values must be ignored.
        AppSettings.MigrateLegacy(new Properties.Settings { Language = "ru", GamePath = "/other" });

        var read = AppSettings.Load();
        Assert.Equal("en", read.Language);
        Assert.Equal("/old/bf2", read.GamePath);
        Assert.True(read.ShortcutCreated);
        Assert.False(read.AutoCheckUpdates);
    }
}
