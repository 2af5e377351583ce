using System.Text;
using System.Text.Json.Nodes;

namespace EvnoRex.Tests;

public class OptionalContentTests
{
    private static readonly string[] Archives = { "Fonts_client.zip", "Menu_client.zip", "Menu_server.zip", "Shaders_client.zip" };

    private static byte[] Original(string name) => Encoding.UTF8.GetBytes("original " + name);
    private static byte[] HdHud(string name) => Encoding.UTF8.GetBytes("hd hud " + name);

    private static JsonArray Set(StandIn? standIn, string folder, IEnumerable<string> targets, Func<string, byte[]> content)
    {
        var set = new JsonArray();
        foreach (string target in targets)
        {
            string name = Path.GetFileName(target);
            set.Add(new JsonObject
            {
                ["sourcePath"] = folder + "/" + name,
                ["targetPath"] = target,
                ["size"] = content(name).Length,
                ["md5"] = StandIn.Md5(content(name))
            });
            if (standIn != null) File.WriteAllBytes(standIn.FilePath("files/" + folder + "/" + name), content(name));
        }
        return set;
    }

    /// <summary>
    /// Five originals: the four archives plus Common_client.zip, which hdHud never touches.
    /// </summary>
    private static readonly string[] Originals = Archives.Append("Common_client.zip").Select(f => "mods/bf2/" + f).ToArray();
    /// <summary>
    /// Six targets: the four archives plus two movies, which is why a full install reports 6
    /// downloads.
    /// </summary>
    private static readonly string[] HdHudTargets = Archives.Select(f => "mods/bf2/" + f).Append("mods/bf2/Movies/M1.bik").Append("mods/bf2/Movies/M2.bik").ToArray();

    /// <summary>The original and hdHud sets on the stand-in.</summary>
    private static Task<StandIn> StartAsync() => StandIn.StartAsync(
        config => config["optionalFileSets"] = new JsonObject
        {
            ["original"] = Set(null, "original", Originals, Original),
            ["hdHud"] = Set(null, "hdhud", HdHudTargets, HdHud),
            ["commanderSpotOff"] = Set(null, "commander", new[] { "mods/bf2/Common_client.zip" }, HdHud)
        },
        s => { Set(s, "original", Originals, Original); Set(s, "hdhud", HdHudTargets, HdHud); });

    private static string GameWithOriginals()
    {
        string game = StandIn.NewFolder();
        foreach (string target in Originals)
        {
            // Targets sit under mods/bf2 or mods/bf2/Movies, so the folders must exist before
            // writing.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(game, target))!);
            File.WriteAllBytes(Path.Combine(game, target), Original(Path.GetFileName(target)));
        }
        return game;
    }

    [Fact]
    public async Task TheHdHudSetInstallsOverTheOriginalsAndAHalfInstallIsPartial()
    {
        using var standIn = await StartAsync();
        string game = GameWithOriginals();
        var service = new OptionalContentService(RemoteConfigService.Current.Config);
        // The game holds only originals here, so inspection must report Original before anything
        // is installed.
        Assert.Equal(OptionalContentState.Original, await service.InspectAsync(game, "hdHud"));

        using var client = new HttpClient();
        int downloaded = await service.InstallAsync(client, game, "hdHud", null);

        Assert.Equal(6, downloaded);
        Assert.Equal(OptionalContentState.Installed, await service.InspectAsync(game, "hdHud"));
        // Putting back one original among six installed files turns the state from Installed to
        // Partial.
        File.WriteAllBytes(Path.Combine(game, "mods/bf2/Menu_client.zip"), Original("Menu_client.zip"));
        Assert.Equal(OptionalContentState.Partial, await service.InspectAsync(game, "hdHud"));
    }

    [Fact]
    public async Task ASetWhoseSourceClimbsOutIsRefused()
    {
        using var standIn = await StartAsync();
        string game = GameWithOriginals();
        var config = RemoteConfigService.Current.Config;
        // The sourcePath of the first entry climbs out of the served folder, so the install must
        // throw.
        config.OptionalFileSets["hdHud"][0].SourcePath = "../x";

        using var client = new HttpClient();
        await Assert.ThrowsAsync<InvalidDataException>(() => new OptionalContentService(config).InstallAsync(client, game, "hdHud", null));
        // Fonts_client.zip belongs to that first entry, so it must still hold its original bytes
        // after the refusal.
        Assert.Equal(Original("Fonts_client.zip"), File.ReadAllBytes(Path.Combine(game, "mods/bf2/Fonts_client.zip")));
    }
}
