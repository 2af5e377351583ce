/*
 * Shares and downloads game files over BitTorrent with MonoTorrent, one single-file torrent per
 * file, keyed by the file's MD5 from the remote configuration's P2pFiles map. Enabling, sharing,
 * downloading and the per-second tick all take the same one-slot semaphore, so only one of them
 * changes the engine and the manager cache at a time. The tick skips its work when the semaphore
 * is busy. The engine and its timer are created lazily by the first enable, share or download.
 * Each file lives in its own MD5 folder with its torrent metadata and a complete marker, and
 * torrents pause while a BF2 process runs.
 */
using MonoTorrent;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using MonoTorrent.Client;

namespace EvnoRex;

sealed class PeerDownloadService
{
  readonly EngineSettings settings;
  ClientEngine engine;
  readonly SemaphoreSlim gate = new(1, 1);
  /// <summary>
  /// The response cap of 2097152 bytes, which is 2 MiB, bounds how large downloaded torrent
  /// metadata may be.
  /// </summary>
  readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 2097152 };
  readonly string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvnoRex", "p2p");
  /// <summary>
  /// Keys are lowercased MD5 strings. Insertion order decides which manager GetManagerAsync evicts
  /// when the cache reaches 10.
  /// </summary>
  readonly OrderedDictionary<string, TorrentManager> managers = new(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// This is read outside the semaphore by long-running loops, so a disable takes effect even while
  /// a download still holds the semaphore.
  /// </summary>
  volatile bool enabled;
  volatile string state = "disabled";
  /// <summary>
  /// UpdateSnapshot replaces this as a whole object, so Snapshot readers see either the old values
  /// or the new ones, never a mix.
  /// </summary>
  object snapshot = new { enabled = false, state = "disabled" };
  Timer timer;

  /// <summary>
  /// Null arguments keep the field defaults. With no engine settings, EnsureEngine builds its own.
  /// </summary>
  internal PeerDownloadService(string cacheRoot = null, HttpClient metadataClient = null, EngineSettings engineSettings = null)
  {
    if(cacheRoot != null) root = cacheRoot;
    if(metadataClient != null) http = metadataClient;
    settings = engineSettings;
  }

  public static PeerDownloadService Instance { get; } = new();
  public object Snapshot => snapshot;

  public async Task SetEnabledAsync(bool value)
  {
    // The flag is set before waiting on the semaphore so a running TryDownloadAsync loop notices
    // it, returns and frees the semaphore.
    enabled = value;
    await gate.WaitAsync();
    try
    {
      if(!value)
      {
        if(engine != null) await engine.StopAllAsync();
        state = "disabled";
      }
      else
      {
        EnsureEngine(); state = "idle";
        // At most 10 entries, in random order, are examined per call, matching the manager cache
        // limit. A null map counts as empty.
        foreach(var item in (RemoteConfigService.Current.Config.P2pFiles ?? new Dictionary<string, PeerFileConfig>())
          .OrderBy(_ => Guid.NewGuid()).Take(10))
        {
          if(!ValidHash(item.Key, 32) || item.Value == null) continue;
          var marker = Path.Combine(root, item.Key.ToLowerInvariant(), "complete");
          string local = null;
          try
          {
            if(!string.IsNullOrEmpty(item.Value.GameRelativePath) && !string.IsNullOrEmpty(AppSettings.Default.GamePath))
              local = OptionalContentService.LocalPath(AppSettings.Default.GamePath, item.Value.GameRelativePath);
          }
          catch { continue; }
          // An entry is resumed only if it was verified earlier or the game copy exists.
          // File.Exists returns false for a null local path.
          if(!File.Exists(marker) && !File.Exists(local)) continue;
          try
          {
            var manager = await GetManagerAsync(item.Key, item.Value);
            if(manager == null) continue;
            // If the cached copy is absent or differs from the MD5, the game copy is checked. When
            // it matches, it is copied over the torrent's file after the manager is stopped.
            if(!await MatchesAsync(manager.Files[0].FullPath, manager.Torrent.Size, item.Key))
            {
              if(!await MatchesAsync(local, manager.Torrent.Size, item.Key)) continue;
              await manager.StopAsync(); File.Copy(local, manager.Files[0].FullPath, true);
            }
            // A disable that arrived during hashing or copying ends the loop before anything is
            // started.
            if(!enabled) break;
            // The marker is written before the hash check. Seeding starts only if MonoTorrent then
            // reports the file complete and the game is not running.
            await System.IO.File.WriteAllTextAsync(marker, "verified"); await manager.HashCheckAsync(false);
            if(enabled && !GameRunning() && manager.Complete) await manager.StartAsync();
          } catch(Exception) { }
          local = null;
        }
      }
      UpdateSnapshot();
    }
    catch(Exception) { state = enabled ? "fallback" : "disabled"; }
    finally { gate.Release(); }
  }

  void EnsureEngine()
  {
    // Creates the engine and the one-second timer only once; later calls return at once.
    if(engine != null) return; Directory.CreateDirectory(root);
    // Caller-supplied settings take precedence. The defaults put the engine cache under root and
    // cap uploads at 512 * 1024 = 524288 bytes per second.
    engine = new ClientEngine(settings ?? new EngineSettingsBuilder
    {
      CacheDirectory = Path.Combine(root, "engine"), AllowPortForwarding = true,
      MaximumUploadRate = 512 * 1024, MaximumConnections = 60,
      WebSeedDelay = TimeSpan.FromSeconds(1), WebSeedSpeedTrigger = 1024 * 1024
    }.ToSettings());
    timer = new Timer(async _ => await TickAsync(), null, 1000, 1000);
  }

  async Task TickAsync()
  {
    // WaitAsync(0) does not wait. While another operation holds the semaphore, the tick only
    // refreshes the snapshot, so ticks never queue up behind a long download.
    if(!await gate.WaitAsync(0))
    {
      UpdateSnapshot();
      return;
    }
    try
    {
      if(enabled && engine != null)
      {
        var playing = GameRunning();
        foreach(var manager in managers.Values)
        {
          // While the game runs, every active torrent is paused. Once it stops, only paused
          // torrents resume; stopped ones stay stopped.
          if(playing && manager.State != TorrentState.Stopped && manager.State != TorrentState.Paused) await manager.PauseAsync();
          else if(!playing && manager.State == TorrentState.Paused) await manager.StartAsync();
        }
        // The state is paused while the game runs, otherwise seeding if any torrent seeds,
        // otherwise idle.
        state = playing ? "paused" : managers.Values.Any(m => m.State == TorrentState.Seeding) ? "seeding" : "idle";
      }
      UpdateSnapshot();
    }
    catch { }
    finally { gate.Release(); }
  }
  static bool GameRunning()
  {
    // The Process objects are disposed because only their count is needed.
    var processes = Process.GetProcessesByName("BF2");
    var running = processes.Length > 0;
    foreach(var process in processes) process.Dispose();
    return running;
  }
  void UpdateSnapshot()
  {
    // Any exception while reading engine statistics leaves the previous snapshot in place. peers
    // adds seeds and leechers over all engine torrents.
    try { snapshot = new
    {
      enabled,
      state,
      downloadRate = engine?.TotalDownloadRate ?? 0,
      uploadRate = engine?.TotalUploadRate ?? 0,
      peers = engine?.Torrents.Sum(m => m.Peers.Seeds + m.Peers.Leechs) ?? 0,
      torrents = engine?.Torrents.Count ?? 0,
      bytesReceived = engine?.Torrents.Sum(m => m.Monitor.DataBytesReceived) ?? 0,
      bytesSent = engine?.Torrents.Sum(m => m.Monitor.DataBytesSent) ?? 0
    }; } catch {}
  }
  /// <summary>
  /// True only for exactly length hex digits; null gives false. Callers pass 32 for MD5 strings and
  /// 64 for SHA-256 strings.
  /// </summary>
  internal static bool ValidHash(string value, int length) => value?.Length == length && value.All(Uri.IsHexDigit);

  internal static async Task<bool> MatchesAsync(string path, long size, string md5)
  {
    // The size check comes first so a file of the wrong length is never hashed. A missing or null
    // path gives false.
    if(!File.Exists(path) || new FileInfo(path).Length != size) return false;
    using var stream = File.OpenRead(path);
    // ToHexString returns upper case, so the comparison ignores case.
    return Convert.ToHexString(await MD5.HashDataAsync(stream)).Equals(md5, StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Callers hold the semaphore and have run EnsureEngine. Returns the cached manager, or null when
  /// the config lacks an HTTPS torrent URL or a 64-digit SHA-256; other failures throw.
  /// </summary>
  async Task<TorrentManager> GetManagerAsync(string md5, PeerFileConfig config)
  {
    md5 = md5.ToLowerInvariant();
    if(managers.TryGetValue(md5, out var existing)) return existing;
    if(config == null || !ValidHash(config.TorrentSha256, 64) ||
      !Uri.TryCreate(config.TorrentUrl, UriKind.Absolute, out var torrentUri) || torrentUri.Scheme != Uri.UriSchemeHttps)
      return null;
    var directory = Path.Combine(root, md5);
    Directory.CreateDirectory(directory);
    var metadataPath = Path.Combine(directory, "metadata.torrent");
    // Metadata cached on disk is reused, but it is checked against the SHA-256 just like a fresh
    // download.
    var bytes = File.Exists(metadataPath)
      ? await File.ReadAllBytesAsync(metadataPath)
      : await http.GetByteArrayAsync(torrentUri);
    if(!Convert.ToHexString(SHA256.HashData(bytes)).Equals(config.TorrentSha256, StringComparison.OrdinalIgnoreCase))
    {
      // Deleting the cached file lets the next attempt download it again instead of failing on the
      // same bytes.
      File.Delete(metadataPath);
      throw new InvalidDataException("Torrent metadata checksum mismatch");
    }
    var torrent = await Torrent.LoadAsync(bytes);
    // The single file is stored directly in the MD5 folder. Names with path separators, colons or
    // a leading dot are refused, as are complete and metadata.torrent, which are already used in
    // that folder.
    if(torrent.Files.Count != 1 || torrent.Files[0].Path.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 ||
      torrent.Files[0].Path.StartsWith(".") || torrent.Name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 ||
      torrent.Files[0].Path is "complete" or "metadata.torrent")
      throw new InvalidDataException("Only single-file torrents with plain filenames are supported");
    // Metadata is written only after it has passed both checks.
    await File.WriteAllBytesAsync(metadataPath, bytes);
    // With 10 managers cached, the oldest inserted one is stopped, removed from the engine and
    // dropped before the new one is added.
    if(managers.Count >= 10)
    {
      var first = managers.First();
      await first.Value.StopAsync(); await engine.RemoveAsync(first.Value); managers.Remove(first.Key);
    }
    var torrentManager = await engine.AddAsync(torrent, directory, new TorrentSettingsBuilder { MaximumConnections = 20 }.ToSettings());
    managers.Add(md5, torrentManager);
    return torrentManager;
  }

  public async Task ShareLocalFileAsync(string path, string md5)
  {
    var all = RemoteConfigService.Current.Config.P2pFiles;
    // Cheap checks run before waiting on the semaphore. enabled is checked again after acquiring
    // it, since a disable may have arrived in between.
    if(!enabled || !ValidHash(md5, 32) || GameRunning() || all == null || !all.TryGetValue(md5.ToLowerInvariant(), out var config)) return;
    await gate.WaitAsync();
    try
    {
      if(!enabled) return;
      EnsureEngine();
      var manager = await GetManagerAsync(md5, config);
      // The local file must match both the torrent size and the MD5 before it replaces the cached
      // copy.
      if(manager == null || !await MatchesAsync(path, manager.Torrent.Size, md5)) return;
      await manager.StopAsync();
      File.Copy(path, manager.Files[0].FullPath, true);
      await manager.HashCheckAsync(false);
      // The complete marker is written only when MonoTorrent's hash check accepts the copied file,
      // so SetEnabledAsync can resume it later.
      if(enabled && manager.Complete)
      {
        await System.IO.File.WriteAllTextAsync(Path.Combine(root, md5.ToLowerInvariant(), "complete"), "verified");
        await manager.StartAsync();
      }
    }
    catch (Exception) { }
    finally { gate.Release(); }
  }
  /// <summary>
  /// Returns true only after the file is downloaded, verified and placed at destination; every
  /// failure returns false. On failure the torrent is stopped and state becomes fallback, or
  /// disabled if sharing was turned off.
  /// </summary>
  public async Task<bool> TryDownloadAsync(string destination, long size, string md5, Action<string> log)
  {
    if(!enabled || !ValidHash(md5, 32) || GameRunning()) return false;
    var all = RemoteConfigService.Current.Config.P2pFiles;
    if(all == null || !all.TryGetValue(md5.ToLowerInvariant(), out var config)) return false;
    await gate.WaitAsync();
    TorrentManager manager = null;
    var success = false;
    try
    {
      if(!enabled) return false;
      EnsureEngine();
      manager = await GetManagerAsync(md5, config);
      // A size that differs from the torrent's means nothing is started.
      if(manager == null || manager.Torrent.Size != size) return false;
      state = "downloading"; log?.Invoke("P2P: searching for peers and checking cached pieces...");
      await manager.StartAsync();
      var lastProgress = DateTime.UtcNow;
      var progress = -1.0;
      while(!manager.Complete)
      {
        // The loop also stops when sharing is disabled, the game starts or the torrent enters an
        // error state.
        if(!enabled || GameRunning() || manager.State == TorrentState.Error) return false;
        if(manager.Progress > progress) { progress = manager.Progress; lastProgress = DateTime.UtcNow; }
        // progress starts at -1 so the first pass records a time. If Progress stays at, say, 40
        // for more than 30 seconds, the download counts as stalled and gives up.
        if(DateTime.UtcNow - lastProgress > TimeSpan.FromSeconds(30)) return false;
        UpdateSnapshot(); await Task.Delay(1000);
      }
      // The completed pieces are still checked against the MD5 of the whole file.
      if(!await MatchesAsync(manager.Files[0].FullPath, size, md5)) throw new InvalidDataException("P2P file checksum mismatch");
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination)));
      // The copy goes to a uniquely named .part file beside the destination and is verified again.
      // Only then does it replace or become the destination, and the finally removes any leftover
      // part.
      var part = destination + "." + Guid.NewGuid().ToString("N") + ".part";
      try
      {
        File.Copy(manager.Files[0].FullPath, part);
        if(!await MatchesAsync(part, size, md5)) throw new InvalidDataException("P2P copy checksum mismatch");
        if(File.Exists(destination)) File.Replace(part, destination, null); else File.Move(part, destination);
      } finally { if(File.Exists(part)) File.Delete(part); }
      // The marker lets a later SetEnabledAsync resume seeding this file.
      await System.IO.File.WriteAllTextAsync(Path.Combine(root, md5.ToLowerInvariant(), "complete"), "verified");
      state = "seeding"; success = true; return true;
    }
    catch (Exception ex) { log?.Invoke($"P2P unavailable: {ex.Message}"); return false; }
    finally
    {
      try
      {
        // On success the manager keeps running to seed. The semaphore is released in the inner
        // finally even if this cleanup throws.
        if(!success) { if(manager != null) { try { await manager.StopAsync(); } catch (Exception) { } } state = enabled ? "fallback" : "disabled"; }
        UpdateSnapshot();
      }
      finally { gate.Release(); }
    }
  }
}
