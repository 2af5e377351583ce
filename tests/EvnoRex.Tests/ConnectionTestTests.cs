namespace EvnoRex.Tests;

public class ConnectionTestTests
{
    [Fact]
    public async Task ThePrimaryServerOnThisMachineGivesAGoodConnection()
    {
        using var standIn = await StandIn.StartAsync();
        var (ip, name, port) = ConnectionTestService.GetPrimaryServer();

        var result = await new ConnectionTestService().TestAsync(ip, name, port, null, CancellationToken.None);

        Assert.Equal(("127.0.0.1", "Allmaps"), (ip, name));
        Assert.Equal(ConnectionQuality.Good, result.Quality);
        Assert.Equal(10, result.PacketsSent);
        Assert.Equal(10, result.PacketsReceived);
        Assert.Equal(0, result.LossPercent);
        Assert.False(result.NeedsRecommendations);
    }

    [Fact]
    public async Task ACancelledTestThrowsOperationCanceled()
    {
        // The token is cancelled before the call. ThrowsAnyAsync also accepts subclasses such as
        // TaskCanceledException.
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => new ConnectionTestService().TestAsync("127.0.0.1", "Allmaps", 16567, null, cancelled.Token));
    }

    /// <summary>
    /// With no loss, an average ping of 100 ms is still Good, 101 to 200 is Acceptable and 201 is
    /// Poor. At 50 ms, 10% loss lowers Good to Acceptable and 20% loss lowers it to Poor.
    /// </summary>
    [Theory]
    [InlineData(10, 0, 100, ConnectionQuality.Good)]
    [InlineData(10, 0, 101, ConnectionQuality.Acceptable)]
    [InlineData(10, 0, 200, ConnectionQuality.Acceptable)]
    [InlineData(10, 0, 201, ConnectionQuality.Poor)]
    [InlineData(9, 10, 50, ConnectionQuality.Acceptable)]
    [InlineData(8, 20, 50, ConnectionQuality.Poor)]
    public void RepliesAreJudgedByAveragePingAndLoss(int received, int loss, long averagePing, ConnectionQuality expected)
    {
        Assert.Equal(expected, ConnectionTestService.Decide(received, loss, averagePing, false, false, true));
    }

    /// <summary>
    /// These cases cover 0 of 10 replies (100% loss). Each case sets a different flag, so the one
    /// that decides the result shows.
    /// </summary>
    [Theory]
    [InlineData(true, false, true, ConnectionQuality.IcmpBlocked)]
    [InlineData(false, true, true, ConnectionQuality.Blocked)]
    [InlineData(false, false, false, ConnectionQuality.NoInternet)]
    [InlineData(false, false, true, ConnectionQuality.NoConnection)]
    public void WithoutRepliesTheGamePortTheServerListAndTheNetworkDecide(bool gamePortAnswers, bool serverOnline, bool networkAvailable, ConnectionQuality expected)
    {
        Assert.Equal(expected, ConnectionTestService.Decide(0, 100, 0, gamePortAnswers, serverOnline, networkAvailable));
    }
}
