using System.Text;

namespace EvnoRex.Tests;

public class DownloadTests
{
    /// <summary>
    /// The contents are arbitrary; only their length and MD5 are checked.
    /// </summary>
    private static readonly byte[] Archive = Encoding.UTF8.GetBytes("Shaders_client.zip of the game");

    [Fact]
    public async Task AFailingSourceIsFollowedByTheNextOne()
    {
        using var standIn = await StandIn.StartAsync(prepare: s => File.WriteAllBytes(s.FilePath("bf2/mods/bf2/Shaders_client.zip"), Archive));
        string destination = Path.Combine(StandIn.NewFolder(), "mods", "bf2", "Shaders_client.zip");

        using var client = new HttpClient();
        await VerifiedFileDownloader.DownloadFromSourcesAsync(client,
            new[] { standIn.BaseUrl + "/missing/Shaders_client.zip", standIn.BaseUrl + "/bf2/mods/bf2/Shaders_client.zip" },
            destination, Archive.Length, StandIn.Md5(Archive));

        Assert.Equal(Archive, File.ReadAllBytes(destination));
    }

    [Fact]
    public async Task AWrongSizeOrChecksumLeavesTheEarlierFileAndNoPartFile()
    {
        using var standIn = await StandIn.StartAsync(prepare: s => File.WriteAllBytes(s.FilePath("bf2/Shaders_client.zip"), Archive));
        string folder = StandIn.NewFolder();
        string destination = Path.Combine(folder, "Shaders_client.zip");
        File.WriteAllText(destination, "earlier file");
        string url = standIn.BaseUrl + "/bf2/Shaders_client.zip";

        using var client = new HttpClient();
        // The size is one byte over the archive's.
        await Assert.ThrowsAsync<InvalidDataException>(() => VerifiedFileDownloader.DownloadAsync(client, url, destination, Archive.Length + 1, StandIn.Md5(Archive)));
        // The size matches, but the checksum given is not the archive's.
        await Assert.ThrowsAsync<InvalidDataException>(() => VerifiedFileDownloader.DownloadAsync(client, url, destination, Archive.Length, new string('0', 32)));

        // After both failures the earlier file must be untouched, and no leftover partial file may
        // sit beside it.
        Assert.Equal("earlier file", File.ReadAllText(destination));
        Assert.Equal(new[] { destination }, Directory.GetFiles(folder));
    }
}
