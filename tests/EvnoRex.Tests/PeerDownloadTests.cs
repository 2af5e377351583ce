using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EvnoRex.Tests;

public class PeerDownloadTests
{
    /// <summary>
    /// 40000 bytes in 16384-byte pieces make 3 pieces (16384 + 16384 + 7232), so the pieces string
    /// holds 3 × 20 = 60 bytes of SHA-1.
    /// </summary>
    private const int PieceLength = 16384;
    /// <summary>
    /// Random content means the MD5 key differs on every run.
    /// </summary>
    private static readonly byte[] Content = RandomNumberGenerator.GetBytes(40000);
    private static readonly string Md5 = StandIn.Md5(Content);

    /// <summary>Single-file .torrent metadata for Content, named Common_client.zip.</summary>
    private static byte[] Metadata()
    {
        var pieces = Content.Chunk(PieceLength).SelectMany(SHA1.HashData).ToArray();
        var data = new List<byte>();
        // The outer dictionary holds only "info". The info keys stay in sorted order, and 17 and
        // 12 are the byte lengths of "Common_client.zip" and "piece length". The trailing "ee"
        // closes info and then the outer dictionary.
        data.AddRange(Encoding.ASCII.GetBytes($"d4:infod6:lengthi{Content.Length}e4:name17:Common_client.zip12:piece lengthi{PieceLength}e6:pieces{pieces.Length}:"));
        data.AddRange(pieces);
        data.AddRange(Encoding.ASCII.GetBytes("ee"));
        return data.ToArray();
    }

    private sealed record Setup(StandIn StandIn, PeerDownloadService Service, string Cache) : IDisposable
    {
        public void Dispose() => StandIn.Dispose();
    }

    /// <summary>The stand-in's config lists the file in p2pFiles; the metadata waits in the cache.</summary>
    private static async Task<Setup> StartAsync(string? torrentSha256 = null)
    {
        var metadata = Metadata();
        // p2pFiles is keyed by the content's MD5. torrentSha256 defaults to the hash of these
        // exact metadata bytes, so passing another value forces a mismatch.
        var standIn = await StandIn.StartAsync(config => config["p2pFiles"] = new JsonObject
        {
            [Md5] = new JsonObject
            {
                ["torrentUrl"] = "https://127.0.0.1/Common_client.torrent",
                ["torrentSha256"] = torrentSha256 ?? Convert.ToHexString(SHA256.HashData(metadata)),
                ["gameRelativePath"] = "mods/bf2/Common_client.zip"
            }
        });
        // AppSettings.Default is shared between tests, and SettingsTests sets GamePath, so it is
        // cleared here.
        AppSettings.Default.GamePath = null;
        string cache = StandIn.NewFolder();
        Directory.CreateDirectory(Path.Combine(cache, Md5));
        // The metadata is placed where the service looks for it, in a folder named by the MD5.
        File.WriteAllBytes(Path.Combine(cache, Md5, "metadata.torrent"), metadata);

        var service = new PeerDownloadService(cache, new HttpClient());
        await service.SetEnabledAsync(true);
        return new Setup(standIn, service, cache);
    }

    /// <summary>
    /// The state is read through JSON serialisation of Snapshot as its "state" string.
    /// </summary>
    private static string State(PeerDownloadService service) =>
        JsonNode.Parse(JsonSerializer.Serialize(service.Snapshot))!["state"]!.GetValue<string>();

    [Fact]
    public async Task AMatchingLocalFileIsCopiedIntoTheCacheCheckedAndSeeded()
    {
        using var setup = await StartAsync();
        var (_, service, cache) = setup;
        string local = Path.Combine(StandIn.NewFolder(), "Common_client.zip");
        File.WriteAllBytes(local, Content);

        await service.ShareLocalFileAsync(local, Md5);

        Assert.Equal(Content, File.ReadAllBytes(Path.Combine(cache, Md5, "Common_client.zip")));
        Assert.True(File.Exists(Path.Combine(cache, Md5, "complete")));
        // Seeding starts in the background; this polls up to 50 × 100 ms = 5 s.
        for (int i = 0; i < 50 && State(service) != "seeding"; i++) await Task.Delay(100);
        Assert.Equal("seeding", State(service));
        await service.SetEnabledAsync(false);
    }

    [Fact]
    public async Task AFileThatDoesNotMatchIsNotShared()
    {
        using var setup = await StartAsync();
        var (_, service, cache) = setup;
        string local = Path.Combine(StandIn.NewFolder(), "Common_client.zip");
        // Reversed bytes keep the length but change the MD5.
        File.WriteAllBytes(local, Content.Reverse().ToArray());

        await service.ShareLocalFileAsync(local, Md5);

        Assert.False(File.Exists(Path.Combine(cache, Md5, "Common_client.zip")));
        Assert.False(File.Exists(Path.Combine(cache, Md5, "complete")));
        await service.SetEnabledAsync(false);
    }

    [Fact]
    public async Task ADownloadThatNoPeerCompletesReturnsFalseAndLeavesTheDestination()
    {
        using var setup = await StartAsync();
        var service = setup.Service;
        string destination = Path.Combine(StandIn.NewFolder(), "Common_client.zip");
        File.WriteAllText(destination, "earlier file");

        // No peer serves the file, so the download fails, the earlier file stays untouched and the
        // state becomes "fallback".
        bool downloaded = await service.TryDownloadAsync(destination, Content.Length, Md5, _ => { });

        Assert.False(downloaded);
        Assert.Equal("earlier file", File.ReadAllText(destination));
        Assert.Equal("fallback", State(service));
        await service.SetEnabledAsync(false);
    }

    [Fact]
    public async Task MetadataWhoseChecksumDiffersIsRefused()
    {
        // 64 hex digits is the length of a SHA-256 hash, but this value differs from the
        // metadata's hash.
        using var setup = await StartAsync(torrentSha256: new string('0', 64));
        var (_, service, cache) = setup;
        var log = new List<string>();

        bool downloaded = await service.TryDownloadAsync(Path.Combine(StandIn.NewFolder(), "x.zip"), Content.Length, Md5, log.Add);

        Assert.False(downloaded);
        Assert.Contains(log, line => line.Contains("checksum mismatch"));
        // Metadata that fails the checksum is removed from the cache rather than kept.
        Assert.False(File.Exists(Path.Combine(cache, Md5, "metadata.torrent")));
        await service.SetEnabledAsync(false);
    }
}
