using EvnoRex.Services;

namespace EvnoRex.Tests;

public class LauncherUpdateTests
{
    private sealed class Recorder : IProgress<int>
    {
        public readonly List<int> Values = new();
        public void Report(int value) => Values.Add(value);
    }

    [Fact]
    public async Task TheDownloadReachesOneHundredAndEqualsWhatWasServed()
    {
        // Random bytes make a truncated or reordered copy fail the equality check.
        var served = new byte[300_000];
        Random.Shared.NextBytes(served);
        using var standIn = await StandIn.StartAsync(prepare: s => File.WriteAllBytes(s.FilePath("files/EvnoRex.exe"), served));
        string destination = Path.Combine(StandIn.NewFolder(), "EvnoRex.exe.update");
        var progress = new Recorder();

        using var client = new HttpClient();
        await LauncherUpdateService.DownloadAsync(client, AppVersion.UpdateUrl, destination, progress);

        // The last progress value reported must be exactly 100.
        Assert.Equal(100, progress.Values.Last());
        Assert.Equal(served, File.ReadAllBytes(destination));
    }

    [Fact]
    public async Task AMissingUpdateThrowsAndLeavesNoFile()
    {
        using var standIn = await StandIn.StartAsync();
        string destination = Path.Combine(StandIn.NewFolder(), "EvnoRex.exe.update");

        using var client = new HttpClient();
        // Nothing is served at the update path, so the 404 surfaces as HttpRequestException and no
        // partial file may remain.
        await Assert.ThrowsAsync<HttpRequestException>(() => LauncherUpdateService.DownloadAsync(client, AppVersion.UpdateUrl, destination, null));

        Assert.False(File.Exists(destination));
    }
}
