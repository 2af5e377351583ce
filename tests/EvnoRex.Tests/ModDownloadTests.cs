using System.Text;
using System.Text.Json;
using EvnoRex.Services;

namespace EvnoRex.Tests;

public class ModDownloadTests
{
    private static readonly byte[] Levels = Encoding.UTF8.GetBytes("real war 3 levels");
    private static readonly byte[] Objects = Encoding.UTF8.GetBytes("real war 3 objects");
    private static readonly byte[] Base = Encoding.UTF8.GetBytes("base game archive");

    private static Task<StandIn> StartAsync(string? manifest = null) => StandIn.StartAsync(prepare: s =>
    {
        var files = new Dictionary<string, byte[]>
        {
            ["mods/bf2rw/Levels_client.zip"] = Levels,
            ["mods/bf2rw/Objects_client.zip"] = Objects,
            ["mods/bf2/Common_client.zip"] = Base
        };
        foreach (var (path, data) in files)
        {
            File.WriteAllBytes(s.FilePath("bf2/" + path), data);
        }
        // Here total_size = 17 + 18 + 17 = 52 bytes.
        File.WriteAllText(s.FilePath("manifest.json"), manifest ?? JsonSerializer.Serialize(new
        {
            version = "3.1",
            mod_name = "bf2rw",
            files = files.ToDictionary(f => f.Key, f => new { size = f.Value.Length, md5 = StandIn.Md5(f.Value) }),
            total_size = files.Sum(f => f.Value.Length)
        }));
    });

    [Fact]
    public async Task DownloadsOnlyTheModFilesThatAreMissingOrDifferent()
    {
        using var standIn = await StartAsync();
        string game = StandIn.NewFolder();
        string modPath = Path.Combine(game, "mods", "bf2rw");
        Directory.CreateDirectory(modPath);
        // Levels_client.zip already matches, so only the 18 bytes of Objects_client.zip should
        // download.
        File.WriteAllBytes(Path.Combine(modPath, "Levels_client.zip"), Levels);

        using var service = new ModDownloadService(modPath);
        var first = await service.CheckAndDownloadModAsync(null);
        var second = await service.CheckAndDownloadModAsync(null);

        Assert.True(first.Success);
        // Only the two mods/bf2rw entries count. The mods/bf2 entry is neither checked nor
        // written.
        Assert.Equal(2, first.FilesChecked);
        Assert.Equal(1, first.FilesDownloaded);
        Assert.Equal(Objects.Length, first.TotalBytesDownloaded);
        Assert.Equal("3.1", first.ModVersion);
        Assert.Equal(Objects, File.ReadAllBytes(Path.Combine(modPath, "Objects_client.zip")));
        Assert.False(File.Exists(Path.Combine(game, "mods", "bf2", "Common_client.zip")));
        // The second run finds both files matching and downloads nothing.
        Assert.Equal(0, second.FilesDownloaded);
    }

    [Fact]
    public async Task AManifestThatIsNotJsonGivesJsonException()
    {
        // An HTML body stands where the JSON manifest should be. ThrowsAnyAsync also accepts
        // JsonException subclasses.
        using var standIn = await StartAsync(manifest: "<html>not found</html>");
        using var service = new ModDownloadService(Path.Combine(StandIn.NewFolder(), "mods", "bf2rw"));

        await Assert.ThrowsAnyAsync<JsonException>(() => service.CheckAndDownloadModAsync(null));
    }
}
