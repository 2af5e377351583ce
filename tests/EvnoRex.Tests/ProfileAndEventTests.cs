namespace EvnoRex.Tests;

public class ProfileAndEventTests
{
    [Fact]
    public async Task NicknameComesFromAProfileThatIsNotDefault()
    {
        // MyDocuments resolves under the temporary HOME set by the module initializer.
        string profiles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Battlefield 2", "Profiles");
        Directory.CreateDirectory(Path.Combine(profiles, "0001"));
        Directory.CreateDirectory(Path.Combine(profiles, "0002"));
        // Profile 0001 carries the nick "Default", which must be skipped in favour of 0002.
        File.WriteAllText(Path.Combine(profiles, "0001", "Profile.con"), "LocalProfile.setGamespyNick \"Default\"\n");
        File.WriteAllText(Path.Combine(profiles, "0002", "Profile.con"), "LocalProfile.setName \"x\"\nLocalProfile.setGamespyNick \"Sniper_RU\"\n");

        try
        {
            Assert.Equal("Sniper_RU", await new ProfileManager().GetPlayerNickname());
        }
        finally
        {
            // Path.Combine with ".." removes the whole "Battlefield 2" folder, not just Profiles.
            Directory.Delete(Path.Combine(profiles, ".."), true);
        }
    }

    [Fact]
    public async Task BanListReportsAListedNickInAnyLetterCaseAndNoOtherNick()
    {
        using var standIn = await StandIn.StartAsync();
        Environment.SetEnvironmentVariable("EVNOREX_BANLIST_URL", standIn.BaseUrl + "/banlist.html");
        var profile = new ProfileManager();

        var ban = await profile.CheckBanStatus("cheater_one");
        var clean = await profile.CheckBanStatus("Sniper_RU");

        Assert.True(ban.IsBanned);
        Assert.Equal(("Cheater_One", "2026-11-20", "admin", "Aimbot", "Permanent"), (ban.Nick, ban.Date, ban.Admin, ban.Reason, ban.Duration));
        Assert.False(clean.IsBanned);
    }

    [Fact]
    public void EventTimesConvertedToLocalTimeCompareWithLocalNow()
    {
        // A zone whose date differs from the UTC date right now, so a UTC comparison gets it wrong.
        string zone = DateTime.UtcNow.Hour >= 12 ? "Etc/GMT-14" : "Etc/GMT+12";
        // Saved so the finally block can put it back; null restores an unset variable.
        string? saved = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", zone);
        // TimeZoneInfo caches the local zone, so the cache is cleared for TZ to take effect.
        TimeZoneInfo.ClearCachedData();
        try
        {
            // As NotificationService converts the panel's UTC times.
            GameEvent At(TimeSpan offset) => new() { EventDate = DateTime.SpecifyKind(DateTime.UtcNow + offset, DateTimeKind.Utc).ToLocalTime() };

            // At 13:00 UTC, Etc/GMT-14 reads 03:00 the next day, so "today" must be judged in
            // local time.
            Assert.True(At(TimeSpan.FromMinutes(1)).IsToday);
            Assert.True(At(TimeSpan.FromMinutes(30)).IsUpcoming);
            Assert.False(At(TimeSpan.FromMinutes(-30)).IsUpcoming);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", saved);
            TimeZoneInfo.ClearCachedData();
        }
    }
}
