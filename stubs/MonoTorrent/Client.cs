// Stand-in for MonoTorrent's client engine: managers keep their single file in the save directory,
// hash-check its pieces (SHA-1) and seed a complete file. There is no peer networking, so an
// incomplete torrent makes no progress and rates, peers and byte counts stay 0.
using System.Security.Cryptography;

namespace MonoTorrent.Client;

public class EngineSettings
{
}

public class EngineSettingsBuilder
{
    public string? CacheDirectory { get; set; }
    public bool AllowPortForwarding { get; set; }
    public int MaximumUploadRate { get; set; }
    public int MaximumConnections { get; set; }
    public TimeSpan WebSeedDelay { get; set; }
    public int WebSeedSpeedTrigger { get; set; }

    /// <summary>
    /// This ignores every builder value and returns empty settings, whereas MonoTorrent's builder
    /// copies them into the EngineSettings it returns.
    /// </summary>
    public EngineSettings ToSettings() => new();
}

public class TorrentSettings
{
}

public class TorrentSettingsBuilder
{
    public int MaximumConnections { get; set; }

    /// <summary>
    /// This ignores MaximumConnections, which MonoTorrent's builder carries into TorrentSettings.
    /// </summary>
    public TorrentSettings ToSettings() => new();
}

public class ClientEngine
{
    private readonly List<TorrentManager> _torrents = new();

    public ClientEngine(EngineSettings settings)
    {
    }

    public IList<TorrentManager> Torrents => _torrents;
    public long TotalDownloadRate => 0;
    public long TotalUploadRate => 0;

    public Task<TorrentManager> AddAsync(Torrent torrent, string saveDirectory, TorrentSettings settings)
    {
        var manager = new TorrentManager(torrent, saveDirectory);
        _torrents.Add(manager);
        return Task.FromResult(manager);
    }

    public async Task RemoveAsync(TorrentManager manager)
    {
        await manager.StopAsync();
        _torrents.Remove(manager);
    }

    public async Task StopAllAsync()
    {
        foreach (var manager in _torrents)
            await manager.StopAsync();
    }
}

public class TorrentManagerFile
{
    internal TorrentManagerFile(string fullPath)
    {
        FullPath = fullPath;
    }

    public string FullPath { get; }
}

public class PeerCounts
{
    public int Seeds => 0;
    public int Leechs => 0;
}

public class ConnectionMonitor
{
    public long DataBytesReceived => 0;
    public long DataBytesSent => 0;
}

public class TorrentManager
{
    private bool _hashChecked;

    internal TorrentManager(Torrent torrent, string saveDirectory)
    {
        Torrent = torrent;
        Files = new[] { new TorrentManagerFile(Path.Combine(saveDirectory, torrent.Files[0].Path)) };
    }

    public Torrent Torrent { get; }
    public IList<TorrentManagerFile> Files { get; }
    public bool Complete { get; private set; }
    public double Progress { get; private set; }
    public TorrentState State { get; private set; } = TorrentState.Stopped;
    public PeerCounts Peers { get; } = new();
    public ConnectionMonitor Monitor { get; } = new();

    public async Task HashCheckAsync(bool autoStart)
    {
        State = TorrentState.Hashing;
        int verified = await Task.Run(CountVerifiedPieces);
        int total = Torrent.PieceCount;
        Progress = total == 0 ? 100 : 100.0 * verified / total;
        Complete = verified == total;
        _hashChecked = true;
        State = TorrentState.Stopped;
        if (autoStart)
            await StartAsync();
    }

    public async Task StartAsync()
    {
        if (!_hashChecked)
            await HashCheckAsync(false);
        State = Complete ? TorrentState.Seeding : TorrentState.Downloading;
    }

    public Task PauseAsync()
    {
        State = TorrentState.Paused;
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        State = TorrentState.Stopped;
        _hashChecked = false;
        return Task.CompletedTask;
    }

    private int CountVerifiedPieces()
    {
        string path = Files[0].FullPath;
        if (!File.Exists(path) || new FileInfo(path).Length != Torrent.Size)
            return 0;

        int verified = 0;
        var buffer = new byte[Torrent.PieceLength];
        using var stream = File.OpenRead(path);
        for (int piece = 0; piece < Torrent.PieceCount; piece++)
        {
            int read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            var hash = SHA1.HashData(buffer.AsSpan(0, read));
            if (hash.AsSpan().SequenceEqual(Torrent.PieceHashes.AsSpan(piece * 20, 20)))
                verified++;
        }
        return verified;
    }
}
