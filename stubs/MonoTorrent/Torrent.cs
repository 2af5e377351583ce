// Stand-in for MonoTorrent's Torrent: reads single-file .torrent metadata (bencode) and refuses
// what it can't read.
using System.Text;

namespace MonoTorrent;

public enum TorrentState
{
    Stopped,
    Hashing,
    Downloading,
    Seeding,
    Paused,
    Error
}

public class TorrentFile
{
    internal TorrentFile(string path)
    {
        Path = path;
    }

    public string Path { get; }
}

public class Torrent
{
    private Torrent(string name, long size, int pieceLength, byte[] pieces)
    {
        Name = name;
        Size = size;
        PieceLength = pieceLength;
        PieceHashes = pieces;
        Files = new[] { new TorrentFile(name) };
    }

    public string Name { get; }
    public long Size { get; }
    internal int PieceLength { get; }
    public IList<TorrentFile> Files { get; }
    internal byte[] PieceHashes { get; }
    internal int PieceCount => PieceHashes.Length / 20;

    public static Task<Torrent> LoadAsync(byte[] data)
    {
        int position = 0;
        var root = Read(data, ref position) as Dictionary<string, object>
            ?? throw new TorrentException("The metadata is not a dictionary");
        if (position != data.Length)
            throw new TorrentException("Data follows the metadata");
        if (!root.TryGetValue("info", out var infoValue) || infoValue is not Dictionary<string, object> info)
            throw new TorrentException("The metadata has no info dictionary");
        // Metadata with a files list throws here, unlike MonoTorrent, which also loads multi-file
        // torrents.
        if (info.ContainsKey("files"))
            throw new TorrentException("Only single-file torrents are supported");
        if (info.GetValueOrDefault("name") is not byte[] name || name.Length == 0 ||
            info.GetValueOrDefault("length") is not long length || length < 0 ||
            info.GetValueOrDefault("piece length") is not long pieceLength || pieceLength <= 0 || pieceLength > int.MaxValue ||
            info.GetValueOrDefault("pieces") is not byte[] pieces || pieces.Length % 20 != 0)
            throw new TorrentException("The info dictionary is incomplete");
        if (pieces.Length / 20 != (length + pieceLength - 1) / pieceLength)
            throw new TorrentException("The piece count does not match the length");
        return Task.FromResult(new Torrent(Encoding.UTF8.GetString(name), length, (int)pieceLength, pieces));
    }

    private static object Read(byte[] data, ref int position)
    {
        if (position >= data.Length)
            throw new TorrentException("The metadata ends early");
        switch ((char)data[position])
        {
            case 'i':
                position++;
                long number = long.Parse(ReadUntil(data, ref position, 'e'));
                return number;
            case 'l':
                position++;
                var list = new List<object>();
                while (Peek(data, position) != 'e')
                    list.Add(Read(data, ref position));
                position++;
                return list;
            case 'd':
                position++;
                var dictionary = new Dictionary<string, object>();
                while (Peek(data, position) != 'e')
                {
                    if (Read(data, ref position) is not byte[] key)
                        throw new TorrentException("A dictionary key is not a string");
                    dictionary[Encoding.UTF8.GetString(key)] = Read(data, ref position);
                }
                position++;
                return dictionary;
            default:
                int length = int.Parse(ReadUntil(data, ref position, ':'));
                if (length < 0 || position + length > data.Length)
                    throw new TorrentException("A string runs past the end");
                var bytes = data.AsSpan(position, length).ToArray();
                position += length;
                return bytes;
        }
    }

    private static char Peek(byte[] data, int position) =>
        position < data.Length ? (char)data[position] : throw new TorrentException("The metadata ends early");

    private static string ReadUntil(byte[] data, ref int position, char end)
    {
        int stop = Array.IndexOf(data, (byte)end, position);
        if (stop < 0)
            throw new TorrentException("The metadata ends early");
        string text = Encoding.ASCII.GetString(data, position, stop - position);
        position = stop + 1;
        return text;
    }
}

public class TorrentException : Exception
{
    public TorrentException(string message) : base(message)
    {
    }
}
