using EvnoRex.Services;

namespace EvnoRex.Tests;

public class AudioResetTests
{
    /// <summary>
    /// Each profile holds Audio.con and Video.con. The backup must keep the profile folder layout
    /// (backup/0002/Audio.con), and only the Audio.con files may go.
    /// </summary>
    [Fact]
    public void ResetBacksUpAndDeletesEveryAudioConfigAndLeavesTheRest()
    {
        string root = StandIn.NewFolder();
        foreach (string profile in new[] { "0001", "0002" })
        {
            Directory.CreateDirectory(Path.Combine(root, profile));
            // The profile name ends each text, so the backed-up copy shows which profile it came
            // from.
            File.WriteAllText(Path.Combine(root, profile, "Audio.con"), "AudioSettings.setVoipEnabled 1 " + profile);
            File.WriteAllText(Path.Combine(root, profile, "Video.con"), "VideoSettings.setResolution 800x600");
        }
        string backup = Path.Combine(StandIn.NewFolder(), "backup");

        var result = AudioResetService.Reset(root, backup);

        Assert.Equal(2, result.DeletedCount);
        Assert.False(result.HasFailures);
        Assert.Equal(backup, result.BackupDirectory);
        Assert.Empty(AudioResetService.FindAudioConfigs(root));
        Assert.Equal("AudioSettings.setVoipEnabled 1 0002", File.ReadAllText(Path.Combine(backup, "0002", "Audio.con")));
        Assert.True(File.Exists(Path.Combine(root, "0001", "Video.con")));
        Assert.True(File.Exists(Path.Combine(root, "0002", "Video.con")));
    }

    [Fact]
    public void ARootWithNoAudioConfigGivesNothingToReset()
    {
        // A profile with only Video.con must not count as an audio config.
        string root = StandIn.NewFolder();
        Directory.CreateDirectory(Path.Combine(root, "0001"));
        File.WriteAllText(Path.Combine(root, "0001", "Video.con"), "");

        Assert.Empty(AudioResetService.FindAudioConfigs(root));
    }
}
