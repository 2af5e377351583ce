using System.IO.Compression;
using System.Text;

namespace EvnoRex.Tests;

public class RelaxModTests
{
    private static readonly byte[] Client = Encoding.UTF8.GetBytes("client archive of the map");
    private static readonly byte[] Server = Encoding.UTF8.GetBytes("server archive");

    /// <summary>UpdateInfo.xml listing client.zip of map_a and server.zip of map_b, with their archives.</summary>
    private static Task<StandIn> StartAsync(bool withSecondArchive = true, string clientEntry = "client.zip") =>
        StandIn.StartAsync(prepare: s =>
        {
            // Each FileModel gives the name, the folder under the mod, the size and the MD5 of the
            // extracted file.
            File.WriteAllText(s.FilePath("files/UpdateInfo.xml"), $"""
                <UpdateInfo>
                  {Model("client.zip", "mods/bf2/Levels/map_a", Client)}
                  {Model("server.zip", "mods/bf2/Levels/map_b", Server)}
                </UpdateInfo>
                """);
            // The archive is served at files/<path>/<name>.zip and holds one entry, normally named
            // like the file.
            Archive(s.FilePath("files/mods/bf2/Levels/map_a/client.zip.zip"), clientEntry, Client);
            // Without the second archive, server.zip stays listed but cannot be downloaded.
            if (withSecondArchive)
                Archive(s.FilePath("files/mods/bf2/Levels/map_b/server.zip.zip"), "server.zip", Server);
        });

    private static string Model(string name, string path, byte[] data) =>
        $"<FileModel><Name>{name}</Name><Path>{path}</Path><Size>{data.Length}</Size><Hash>{StandIn.Md5(data)}</Hash><QuickUpdate>false</QuickUpdate><CheckHash>true</CheckHash></FileModel>";

    private static void Archive(string path, string entryName, byte[] data)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using var entry = zip.CreateEntry(entryName).Open();
        entry.Write(data);
    }


    [Fact]
    public async Task ArchivesAreExtractedUnderLevelsAndASecondRunDownloadsNothing()
    {
        using var standIn = await StartAsync();
        string modPath = Path.Combine(StandIn.NewFolder(), "mods", "bf2");

        // Two separate instances on the same modPath, so the second run can only rely on what is
        // on disk.
        var first = await new RelaxModDownloadService(modPath).CheckAndDownloadModAsync();
        var second = await new RelaxModDownloadService(modPath).CheckAndDownloadModAsync();

        Assert.True(first.Success, first.ErrorMessage);
        Assert.Equal(2, first.FilesDownloaded);
        Assert.Equal(Client, File.ReadAllBytes(Path.Combine(modPath, "Levels/map_a/client.zip")));
        Assert.Equal(Server, File.ReadAllBytes(Path.Combine(modPath, "Levels/map_b/server.zip")));
        Assert.True(second.Success);
        Assert.Equal(0, second.FilesDownloaded);
        // The second run still checks both files but downloads neither.
        Assert.Equal(2, second.FilesChecked);
    }

    [Fact]
    public async Task AMissingArchiveIsNamedAndTheRunIsNotASuccess()
    {
        using var standIn = await StartAsync(withSecondArchive: false);
        string modPath = Path.Combine(StandIn.NewFolder(), "mods", "bf2");

        var result = await new RelaxModDownloadService(modPath).CheckAndDownloadModAsync();

        Assert.False(result.Success);
        // client.zip is fetched before server.zip fails, so one file and exactly Client.Length
        // bytes are counted.
        Assert.Equal(1, result.FilesDownloaded);
        Assert.Equal(Client.Length, result.TotalBytesDownloaded);
        Assert.Contains("server.zip", result.ErrorMessage);
    }

    [Fact]
    public async Task AnArchiveEntryThatClimbsOutIsRefused()
    {
        // An entry name with "../.." would land outside the map folder if written as given.
        using var standIn = await StartAsync(clientEntry: "../../escaped.txt");
        string game = StandIn.NewFolder();
        string modPath = Path.Combine(game, "mods", "bf2");

        var result = await new RelaxModDownloadService(modPath).CheckAndDownloadModAsync();

        Assert.False(result.Success);
        Assert.Contains("client.zip", result.ErrorMessage);
        // The whole game folder is searched, since the escaped file could land at any depth.
        Assert.Empty(Directory.GetFiles(game, "escaped.txt", SearchOption.AllDirectories));
    }
}
