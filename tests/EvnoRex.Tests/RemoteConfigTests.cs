namespace EvnoRex.Tests;

public class RemoteConfigTests
{
    [Fact]
    public async Task LoadsFromTheConfiguredUrlThenFallsBackToItsCache()
    {
        string mainServerUrl;
        using (var standIn = await StandIn.StartAsync())
        {
            // The config comes from the URL set through EVNOREX_CONFIG_URL.
            Assert.Equal(standIn.BaseUrl + "/config.json", RemoteConfigService.Current.LoadSource);
            mainServerUrl = RemoteConfigService.Current.Config.MainServerUrl;
            Assert.Equal(standIn.BaseUrl + "/files/", mainServerUrl);
        }

        // The stand-in is gone, so its port is closed.
        await RemoteConfigService.Current.LoadAsync();

        // With the port closed, the load must fall back to the config cached by the previous
        // successful load.
        Assert.Equal("cache", RemoteConfigService.Current.LoadSource);
        Assert.Equal(mainServerUrl, RemoteConfigService.Current.Config.MainServerUrl);
    }
}
