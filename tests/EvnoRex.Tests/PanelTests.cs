using EvnoRex.StandIn;
using Microsoft.Extensions.Logging.Abstractions;

namespace EvnoRex.Tests;

public class PanelTests
{
    /// <summary>Runs the scan on a game folder holding a known cheat file; returns what the panel received.</summary>
    private static async Task<List<Post>> ScanGameWithCheatAsync(bool dataCollectionConsent)
    {
        using var standIn = await StandIn.StartAsync();
        // The agreement is accepted in both tests, so consent is the only difference between them.
        AppSettings.Default.AntiCheatAgreementAccepted = true;
        AppSettings.Default.DataCollectionConsent = dataCollectionConsent;
        string game = StandIn.NewFolder();
        File.WriteAllText(Path.Combine(game, "speedhack.dll"), "cheat");

        await new AntiCheatService().RunAsync(game);
        return standIn.Server.Posts.ToList();
    }

    [Fact]
    public async Task AScanWithConsentReportsTheCheatFileToThePanel()
    {
        var report = Assert.Single(await ScanGameWithCheatAsync(true), p => p.Path == "/api/receive_log");
        Assert.Contains("speedhack.dll", report.Body);
    }

    [Fact]
    public async Task WithoutConsentNothingIsSent()
    {
        // With no consent the server must get no post on any path at all, not just the log path.
        Assert.Empty(await ScanGameWithCheatAsync(false));
    }

    [Fact]
    public async Task StatsAreParsedForThePidFoundInThePlayersData()
    {
        using var standIn = await StandIn.StartAsync(prepare: s =>
        {
            // Each line is a pid, a nick and a number. The service is given "sniper_ru" in lower
            // case, so the nick must match regardless of letter case for pid 43210 to be found.
            File.WriteAllText(s.FilePath("files/players.dat"), "11111 Someone 3\n43210 Sniper_RU 7\n");
            // Worked values: "12h 34m" gives (12, 34), and 1.25, 350.5, 0.85 and 18.2% give the
            // K/D, SPM, KPM and accuracy.
            File.WriteAllText(s.FilePath("stats/43210/summary-short-a.txt"), "12h 34m played 1.25 K/D 350.5 SPM 0.85 KPM 18.2% accuracy");
            File.WriteAllText(s.FilePath("stats/43210/rank.txt"), "Sniper_RU's rank is: Sergeant Major");
        });
        var service = new StatsService("sniper_ru", NullLogger<StatsService>.Instance);
        var updated = new TaskCompletionSource<PlayerStats>();
        // TrySetResult keeps only the first update, since later raises are ignored.
        service.StatsUpdated += (_, stats) => updated.TrySetResult(stats);

        service.Start();
        var stats = await updated.Task.WaitAsync(TimeSpan.FromSeconds(10));
        service.Stop();

        Assert.Equal((12, 34), (stats.HoursPlayed, stats.MinutesPlayed));
        Assert.Equal((1.25, 350.5, 0.85, 18.2), (stats.KdRatio, stats.ScorePerMinute, stats.KillsPerMinute, stats.Accuracy));
        Assert.Equal("Sergeant Major", stats.Rank);
        Assert.EndsWith("?pid=43210", stats.StatsLink);
    }

    [Fact]
    public async Task StoppingDuringThePlayerLookupEndsStartWithoutAnError()
    {
        using var standIn = await StandIn.StartAsync();
        // The previous context is restored in finally so later tests do not run on
        // RecordingContext.
        var previous = SynchronizationContext.Current;
        var context = new RecordingContext();
        SynchronizationContext.SetSynchronizationContext(context);
        try
        {
            var service = new StatsService("Sniper_RU", NullLogger<StatsService>.Instance);
            service.Start();
            // Stop comes right after Start so it lands while the player lookup is still running.
            service.Stop();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }

        // An async void method calls OperationCompleted on its context when it ends, so this waits
        // for Start's body to finish.
        await context.Completed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Empty(context.Errors);
    }

    /// <summary>Runs what an async void method posts at once and keeps what it throws, as a UI thread would see it.</summary>
    private sealed class RecordingContext : SynchronizationContext
    {
        public List<Exception> Errors { get; } = new();
        public TaskCompletionSource Completed { get; } = new();

        public override void Post(SendOrPostCallback d, object? state)
        {
            // The callback runs inline. An exception an async void method posts here is rethrown
            // inside d and recorded rather than lost.
            try { d(state); }
            catch (Exception e) { Errors.Add(e); }
        }

        public override void OperationCompleted() => Completed.TrySetResult();
    }

    [Fact]
    public async Task WithoutAPanelTheDonateButtonGetsTheBuiltInPage()
    {
        // An empty webPanelUrl stands for "no panel".
        using var standIn = await StandIn.StartAsync(edit: c => c["webPanelUrl"] = "");

        string url = await new DonationService().GetDonationUrlAsync();

        // Only an absolute https address is required, whatever page it names.
        Assert.True(Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps, url);
    }

    [Fact]
    public async Task DonationInfoIsReadFromThePanelAndItsStatsPostedBack()
    {
        using var standIn = await StandIn.StartAsync();

        var info = await new DonationService().GetDonationInfoAsync();
        bool sent = await WebPanelIntegration.SendDonationStatsToWebPanel(info!);

        Assert.Equal((5000m, 3000m, "RUB"), (info!.TargetAmount, info.CurrentAmount, info.Currency));
        Assert.True(sent);
        var post = Assert.Single(standIn.Server.Posts, p => p.Path == "/api/donation/stats");
        // The amount must appear in the posted JSON as currentAmount with no decimal part.
        Assert.Contains("\"currentAmount\":3000", post.Body);
    }
}
