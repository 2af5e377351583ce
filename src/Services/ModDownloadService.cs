using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using EvnoRex.Models;

namespace EvnoRex.Services
{
    /// <summary>
    /// Checks the Real War 3 files (the mods/bf2rw entries of the game install manifest) by size
    /// and MD5 and downloads the missing or different ones.
    /// </summary>
    public class ModDownloadService : IDisposable
    {
        private const string ModPrefix = "mods/bf2rw/";

        private readonly HttpClient _httpClient;
        private readonly string _modPath;

        public ModDownloadService(string modPath)
        {
            _modPath = modPath;
            // The ten-minute timeout applies to each request made with this client, including the
            // downloads below.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromMinutes(10)
            };
        }

        public async Task<ModDownloadResult> CheckAndDownloadModAsync(IProgress<(string stage, int percentage)>? progress = null)
        {
            var config = RemoteConfigService.Current.Config;
            progress?.Report(("Загрузка манифеста Real War 3...", 5));

            // Network and parse errors propagate to the caller, so this method never returns
            // Success = false.
            string json = await _httpClient.GetStringAsync(config.GameInstallManifestUrl);
            var manifest = JsonSerializer.Deserialize<ManifestData>(json);
            // A null manifest or a manifest without a file list is treated as malformed.
            if (manifest?.files == null)
                throw new JsonException("Манифест не содержит списка файлов");

            // Keys are normalized before the case-insensitive prefix test.
            var entries = manifest.files
                .Where(f => OptionalContentService.Normalize(f.Key).StartsWith(ModPrefix, StringComparison.OrdinalIgnoreCase))
                .ToList();

            int checkedCount = 0;
            int downloaded = 0;
            long downloadedBytes = 0;
            foreach (var entry in entries)
            {
                checkedCount++;
                // A key whose normalized form is "mods/bf2rw/levels/a.zip" gives "levels/a.zip".
                string relative = OptionalContentService.Normalize(entry.Key).Substring(ModPrefix.Length);
                string localPath = OptionalContentService.LocalPath(_modPath, relative);
                // The check spans 10–95 %. For 4 entries it reports 10, 31, 52 and 73. An empty
                // list never runs the loop, so there is no division by zero.
                int percentage = 10 + (checkedCount - 1) * 85 / entries.Count;

                progress?.Report(($"Проверка {relative}...", percentage));
                // A file is downloaded only when its local size or MD5 differs from the manifest.
                if (await OptionalContentService.MatchesAsync(localPath, new OptionalPackageFile { Size = entry.Value.size, Md5 = entry.Value.md5 }))
                    continue;

                progress?.Report(($"Загрузка {relative}...", percentage));
                // The URL uses the original key with backslashes turned into slashes, not the
                // normalized form.
                string url = $"{config.GameInstallFilesBaseUrl.TrimEnd('/')}/{entry.Key.Replace('\\', '/')}";
                await VerifiedFileDownloader.DownloadAsync(_httpClient, url, localPath, entry.Value.size, entry.Value.md5);
                downloaded++;
                // Counted from the manifest size, not from the bytes received.
                downloadedBytes += entry.Value.size;
            }

            progress?.Report(($"Все файлы Real War 3 проверены в {_modPath}", 100));
            return new ModDownloadResult
            {
                Success = true,
                Message = downloaded > 0
                    ? $"Успешно загружено {downloaded} файлов ({RelaxModDownloadService.FormatFileSize(downloadedBytes)})"
                    : "Все файлы мода Real War 3 в порядке, обновление не требуется",
                FilesChecked = checkedCount,
                FilesDownloaded = downloaded,
                TotalBytesDownloaded = downloadedBytes,
                SourceUsed = config.GameInstallFilesBaseUrl,
                ModVersion = manifest.version ?? ""
            };
        }

        /// <summary>
        /// After Dispose the client is gone, so the service cannot be used again.
        /// </summary>
        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }
}
