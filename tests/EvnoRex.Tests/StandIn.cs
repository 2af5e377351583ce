using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using EvnoRex.StandIn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvnoRex.Tests;

/// <summary>
/// The stand-in server on a fresh copy of stubs/Server/data, with the launcher's config loaded
/// from it through EVNOREX_CONFIG_URL.
/// </summary>
internal sealed class StandIn : IDisposable
{
    private StandIn(string folder)
    {
        Folder = folder;
    }

    public string Folder { get; }
    public StandInServer Server { get; private set; } = null!;
    public string BaseUrl => Server.BaseUrl;

    [ModuleInitializer]
    internal static void UseTemporaryHome()
    {
        // No run touches a real profile: every special folder points into a fresh directory.
        string home = Directory.CreateTempSubdirectory("evnorex-home-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        // GetFolderPath gives "" for a folder that does not exist yet.
        Directory.CreateDirectory(System.IO.Path.Combine(home, ".config"));
        Directory.CreateDirectory(System.IO.Path.Combine(home, ".local", "share"));
        foreach (var name in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME", "XDG_CACHE_HOME", "XDG_DOCUMENTS_DIR" })
            Environment.SetEnvironmentVariable(name, null);
    }

    public static string NewFolder() => Directory.CreateTempSubdirectory("evnorex-").FullName;

    /// <summary>Starts the stand-in; edit changes the config before the launcher loads it.</summary>
    public static async Task<StandIn> StartAsync(Action<JsonObject>? edit = null, Action<StandIn>? prepare = null)
    {
        var standIn = new StandIn(NewFolder());
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "standin")))
            File.Copy(file, Path.Combine(standIn.Folder, Path.GetFileName(file)));
        var config = JsonNode.Parse(File.ReadAllText(standIn.FilePath("config.json")))!.AsObject();
        edit?.Invoke(config);
        File.WriteAllText(standIn.FilePath("config.json"), config.ToJsonString());
        prepare?.Invoke(standIn);

        standIn.Server = new StandInServer(standIn.Folder);
        Environment.SetEnvironmentVariable("EVNOREX_CONFIG_URL", standIn.BaseUrl + "/config.json");
        await RemoteConfigService.Current.LoadAsync();
        return standIn;
    }

    public string FilePath(string relative)
    {
        string path = System.IO.Path.Combine(Folder, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        return path;
    }

    public static string Md5(byte[] data) => Convert.ToHexString(System.Security.Cryptography.MD5.HashData(data)).ToLowerInvariant();

    public void Dispose() => Server.Dispose();
}
