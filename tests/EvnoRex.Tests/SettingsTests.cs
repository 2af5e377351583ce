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
        Assert.True(read.AutoCheckUpdates);
    }
}
