namespace EvnoRex.Tests;

public class GameLaunchTests
{
    private static string GameWithHost()
    {
        string game = StandIn.NewFolder();
        string exe = Path.Combine(game, "BF2.exe");
        // BF2.exe is the host.sh script, so launching runs the script instead of a game, and
        // host.log holds the command line it got.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "host.sh"), exe);
        // SetUnixFileMode throws on Windows, so this test runs only on Unix-like systems.
        File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute);
        return game;
    }

    [Fact]
    public async Task JoiningStartsTheGameWithTheServersCommandLine()
    {
        string game = GameWithHost();
        var server = new ServerInfo { Name = "Real War 3", IP = "127.0.0.1", Port = 20567 };

        await new GameLaunchService().LaunchServerAsync(game, server, "secret", safeMode: true);

        string log = Path.Combine(game, "host.log");
        // The launch returns before the script has written its log, so the test waits for it for
        // up to 100 × 100 ms = 10 s.
        for (int i = 0; i < 100 && !File.Exists(log); i++) await Task.Delay(100);
        Assert.Equal("BF2.exe +modPath mods/bf2rw +menu 1 +fullscreen 0 +restart 1 +joinServer 127.0.0.1:20567 +password secret",
            File.ReadAllText(log).Trim());
    }

    [Fact]
    public async Task AMissingGameOrABadServerIsRefusedBeforeStarting()
    {
        var service = new GameLaunchService();
        var server = new ServerInfo { Name = "Allmaps", IP = "127.0.0.1", Port = 16567 };

        // The empty folder has no BF2.exe. A password containing a space is refused, and port
        // 70000 is above 65535.
        await Assert.ThrowsAsync<FileNotFoundException>(() => service.LaunchServerAsync(StandIn.NewFolder(), server));
        await Assert.ThrowsAsync<ArgumentException>(() => service.LaunchServerAsync(GameWithHost(), server, "two words"));
        await Assert.ThrowsAsync<ArgumentException>(() => service.LaunchServerAsync(GameWithHost(), new ServerInfo { Name = "Allmaps", IP = "127.0.0.1", Port = 70000 }));
    }
}
