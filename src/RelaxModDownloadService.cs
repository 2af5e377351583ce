/*
 * Checks a game mod folder against an XML manifest fetched from the host named in the remote
 * config, and brings missing or changed entries up to date by downloading a zip per entry and
 * extracting it under the mod folder. CheckAndDownloadModAsync drives the run: it probes several
 * manifest URLs, parses the FileModel entries, compares each against the local file by size and
 * optionally MD5, then hands the stale ones to the archive loop, which downloads, extracts and
 * records failures. Each request goes through one shared HttpClient, and local paths are built
 * from one mod root; KeepInModPath and the extraction check reject paths that leave that root or
 * the extraction folder. Progress goes out as (message, percent) pairs rising from 5 to 100.
 * Further methods stream raw files or fetch a fixed set of per-map archives using the same URL
 * fallbacks and helpers.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;

namespace EvnoRex
{
    /// <summary>
    /// Owns an HttpClient, so the service should be disposed after use; the mod root given at
    /// construction is where each check and download resolves its local paths.
    /// </summary>
    public class RelaxModDownloadService : IDisposable
    {
        /// <summary>
        /// One client for every request of the service, disposed in Dispose together with the
        /// handler it was built with.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Mod root; local file paths are built as this root plus the manifest path trimmed to its
        /// Levels part, so files land under root\Levels\... when the manifest path contains a
        /// Levels segment.
        /// </summary>
        private readonly string _modPath;

        /// <summary>
        /// The mod path is stored as given; it is resolved to a full path only inside KeepInModPath
        /// and the extraction check.
        /// </summary>
        public RelaxModDownloadService(string modPath)
        {
            _modPath = modPath;
            var handler = new HttpClientHandler();
            // Ten minutes per request matters because archive requests in
            // DownloadAndExtractSingleFile buffer the whole body before returning, and the default
            // limit of 100 seconds would cut off a large archive on a slow link.
            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMinutes(10) // Увеличено для больших файлов
            };
        }

        /// <summary>
        /// Returns a result object when no manifest URL answers and for the normal outcome, but
        /// throws when the manifest is malformed XML, has no usable entries, or when reading or
        /// hashing local files fails, so callers must handle both exceptions and Success = false.
        /// Progress is reported at 5 while probing, 10 while checking, 15 to 20 before downloading,
        /// and up to 100 at the end.
        /// </summary>
        public async Task<RelaxModDownloadResult> CheckAndDownloadModAsync(IProgress<(string message, int progress)>? progress = null)
        {
            string? baseUrl = null;
            try
            {
                progress?.Report(("Проверка доступности сервера RELAX...", 5));

                // Пробуем разные варианты URL для манифеста
                var possibleUrls = new[]
                {
                    $"https://{RemoteConfigService.Current.Config.RelaxModServerUrl}/files/UpdateInfo.xml",
                    $"http://{RemoteConfigService.Current.Config.RelaxModServerUrl}/files/UpdateInfo.xml",
                    $"https://{RemoteConfigService.Current.Config.RelaxModServerUrl}/UpdateInfo.xml",
                    $"http://{RemoteConfigService.Current.Config.RelaxModServerUrl}/UpdateInfo.xml",
                    $"https://{RemoteConfigService.Current.Config.RelaxModServerUrl}/public_html/files/UpdateInfo.xml",
                    $"http://{RemoteConfigService.Current.Config.RelaxModServerUrl}/public_html/files/UpdateInfo.xml"
                };

                // Both stay null until a probe succeeds; the null check below is how a run where
                // all six URLs failed is detected, and workingManifestUrl is what the archive base
                // URL is derived from.
                string? manifestXml = null;
                string? workingManifestUrl = null;
                
                // URLs are tried in array order, HTTPS before HTTP for each layout; the first one
                // that answers with a success status and a readable body wins, and any exception,
                // such as a DNS failure, a timeout, or the HttpRequestException GetStringAsync
                // raises for a non-success status, just moves on to the next.
                foreach (var url in possibleUrls)
                {
                    try
                    {
                        progress?.Report(($"Проверка {url}...", 5));
                        manifestXml = await _httpClient.GetStringAsync(url);
                        workingManifestUrl = url;
                        break;
                    }
                    catch
                    {
                        // Продолжаем перебор
                    }
                }

                if (manifestXml == null)
                {
                    return new RelaxModDownloadResult
                    {
                        Success = false,
                        ErrorMessage = $"Не удалось загрузить манифест RELAX ни с одного из доступных URL"
                    };
                }

                // Определяем базовый URL для файлов
                baseUrl = workingManifestUrl!.Replace("/files/UpdateInfo.xml", "").Replace("/UpdateInfo.xml", "");
                
                // Специальная обработка для URL с public_html
                if (workingManifestUrl.Contains("/public_html/files/"))
                {
                    baseUrl = workingManifestUrl.Replace("/public_html/files/UpdateInfo.xml", "/public_html/files/");
                }
                else
                {
                    baseUrl += "/public_html/files/";
                }

                // Парсинг манифеста
                var doc = XDocument.Parse(manifestXml);
                // Parse throws XmlException on malformed text, which propagates to the caller
                // since nothing here handles it.
                var files = ParseManifest(doc);

                // An empty list covers both a manifest with no FileModel elements and one whose
                // entries all failed the Name, Path and Size checks in ParseManifest.
                if (files == null || files.Count == 0)
                {
                    throw new Exception("Ошибка при загрузке манифеста. Манифест пуст или поврежден.");
                }

                // Создаем папку для мода
                Directory.CreateDirectory(_modPath);

                // Проверяем какие файлы нужно загрузить
                var filesToDownload = new List<RelaxModFile>();
                // Sums the Size values from the manifest, the expected local sizes, not the size
                // of the zip archives that are actually fetched.
                long totalBytesToDownload = 0;

                progress?.Report(("Проверка файлов...", 10));

                foreach (var file in files)
                {
                    // Очищаем путь от специальных символов и используем только Levels
                    var cleanPath = file.Path;
                    // Keeps the path from the first Levels segment on, matched case-insensitively
                    // with either separator: mods\x\Levels\m1\info becomes Levels\m1\info, while a
                    // path without that segment is used whole.
                    var levelsIndex = cleanPath.IndexOf("Levels\\", StringComparison.OrdinalIgnoreCase);
                    if (levelsIndex == -1)
                        levelsIndex = cleanPath.IndexOf("Levels/", StringComparison.OrdinalIgnoreCase);
                    
                    if (levelsIndex != -1)
                    {
                        cleanPath = cleanPath.Substring(levelsIndex);
                    }
                    
                    // The file expected on disk; the archive for this entry is extracted into the
                    // same folder, so the check only passes on a later run if the archive yields a
                    // file of this name there.
                    var localPath = Path.Combine(_modPath, cleanPath, file.Name);
                    bool needsDownload = false;

                    // A missing file is stale; an existing one is compared by size first, and only
                    // an equal-size file with CheckHash set and a non-empty Hash is hashed, so the
                    // MD5 read is skipped for files already known to differ.
                    if (!File.Exists(localPath))
                    {
                        needsDownload = true;
                    }
                    else
                    {
                        var fileInfo = new FileInfo(localPath);
                        
                        // Проверяем размер файла
                        if (fileInfo.Length != file.Size)
                        {
                            needsDownload = true;
                        }
                        // Проверяем hash если нужно
                        else if (file.CheckHash && !string.IsNullOrEmpty(file.Hash))
                        {
                            var fileHash = await CalculateFileHash(localPath);
                            // Exact, case-sensitive comparison against the lowercase hex from
                            // CalculateFileHash, so the manifest hash must be lowercase hex to
                            // match.
                            if (fileHash != file.Hash)
                            {
                                needsDownload = true;
                            }
                        }
                    }

                    if (needsDownload)
                    {
                        filesToDownload.Add(file);
                        totalBytesToDownload += file.Size;
                    }
                }

                if (filesToDownload.Count > 0)
                {
                    // Lists at most five names and turns the rest into a count: with 8 stale files
                    // the message shows five names followed by a note about 3 more.
                    var fileNames = string.Join(", ", filesToDownload.Take(5).Select(f => f.Name));
                    if (filesToDownload.Count > 5)
                    {
                        fileNames += $" и еще {filesToDownload.Count - 5} файлов";
                    }
                    
                    // The folder shown is the mod root with Levels appended as text, not the
                    // actual target folder of each archive.
                    progress?.Report(($"Найдено {filesToDownload.Count} файлов для загрузки ({FormatFileSize(totalBytesToDownload)}) в {_modPath}\\Levels\\", 15));
                    progress?.Report(($"Файлы: {fileNames}", 18));
                    
                    // Начинаем загрузку файлов
                    progress?.Report(($"Загрузка архивов и распаковка в {_modPath}\\Levels\\...", 20));
                    // Returns the failed subset as the same objects taken from filesToDownload,
                    // which is what lets Except below remove them.
                    var failedFiles = await DownloadAndExtractArchives(filesToDownload, baseUrl, progress);
                    var downloadedFiles = filesToDownload.Except(failedFiles).ToList();
                    // Sums the manifest sizes of the files that succeeded, not the bytes received
                    // over the network.
                    long downloadedBytes = downloadedFiles.Sum(f => f.Size);
                    
                    // Success is false if even one archive failed, while Message still reports how
                    // many did succeed; ErrorMessage is empty only when nothing failed.
                    return new RelaxModDownloadResult
                    {
                        Success = failedFiles.Count == 0,
                        Message = $"Успешно загружено {downloadedFiles.Count} файлов ({FormatFileSize(downloadedBytes)})",
                        ErrorMessage = failedFiles.Count == 0 ? "" :
                            $"Не удалось загрузить {failedFiles.Count} из {filesToDownload.Count} архивов: {string.Join(", ", failedFiles.Select(f => f.Name))}",
                        FilesDownloaded = downloadedFiles.Count,
                        FilesChecked = files.Count,
                        TotalBytesDownloaded = downloadedBytes,
                        ModVersion = "RELAX"
                    };
                }
                else
                {
                    // Nothing stale: reported straight at 100 with no network access beyond the
                    // manifest.
                    progress?.Report(($"Все файлы RELAX в порядке в {_modPath}\\Levels\\", 100));
                    
                    return new RelaxModDownloadResult
                    {
                        Success = true,
                        Message = "Все файлы мода RELAX в порядке, обновление не требуется",
                        FilesDownloaded = 0,
                        FilesChecked = files.Count,
                        TotalBytesDownloaded = 0,
                        ModVersion = "RELAX"
                    };
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Reads every FileModel element at any depth, matched by name in the empty namespace, and
        /// takes each field from a child element's text. Exceptions from LINQ to XML propagate
        /// unchanged.
        /// </summary>
        private List<RelaxModFile> ParseManifest(XDocument manifest)
        {
            var files = new List<RelaxModFile>();
            
            try
            {
                foreach (var fileElement in manifest.Descendants("FileModel"))
                {
                    var name = fileElement.Element("Name")?.Value;
                    var path = fileElement.Element("Path")?.Value;
                    var size = fileElement.Element("Size")?.Value;
                    var hash = fileElement.Element("Hash")?.Value;
                    var quickUpdate = fileElement.Element("QuickUpdate")?.Value;
                    var checkHash = fileElement.Element("CheckHash")?.Value;

                    // Entries lacking Name or Path, or whose Size is missing or not a whole
                    // number, are dropped silently rather than failing the parse; a missing Hash
                    // becomes an empty string, which later turns off hash checks for that entry.
                    if (!string.IsNullOrEmpty(name) && 
                        !string.IsNullOrEmpty(path) && 
                        long.TryParse(size, out var fileSize))
                    {
                        // QuickUpdate and CheckHash are true only for the exact text "true";
                        // "True" or "1" read as false.
                        files.Add(new RelaxModFile
                        {
                            Name = name,
                            Path = path,
                            Size = fileSize,
                            Hash = hash ?? "",
                            QuickUpdate = quickUpdate == "true",
                            CheckHash = checkHash == "true"
                        });
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            return files;
        }

        /// <summary>
        /// Streams each file directly, without zip, into its trimmed path under the mod root, with
        /// progress spread over 20 to 90. A file that no URL serves is skipped with a message and
        /// does not change the return value; a hash mismatch or I/O error throws and stops the
        /// remaining files. With an empty list it only reports 100 and returns true.
        /// </summary>
        private async Task<bool> DownloadFiles(List<RelaxModFile> files, string baseUrl, IProgress<(string message, int progress)>? progress)
        {
            long totalDownloaded = 0;
            long totalSize = files.Sum(f => f.Size);
            int currentFile = 0;

            foreach (var file in files)
            {
                currentFile++;
                try
                {
                    // Start of this file's slice of the 20 to 90 band, using integer division:
                    // with 4 files the slices start at 20, 37, 55 and 72.
                    int progressPercent = 20 + ((currentFile - 1) * 70 / files.Count);
                    
                    // Очищаем путь от специальных символов и используем только Levels
                    var cleanPath = file.Path;
                    var levelsIndex = cleanPath.IndexOf("Levels\\", StringComparison.OrdinalIgnoreCase);
                    if (levelsIndex == -1)
                        levelsIndex = cleanPath.IndexOf("Levels/", StringComparison.OrdinalIgnoreCase);
                    
                    if (levelsIndex != -1)
                    {
                        cleanPath = cleanPath.Substring(levelsIndex);
                    }
                    
                    // KeepInModPath throws IOException if the manifest path or name leads outside
                    // the mod root, for example through ".." segments, and returns the normalized
                    // full path otherwise.
                    var localPath = KeepInModPath(Path.Combine(_modPath, cleanPath, file.Name));
                    
                    progress?.Report(($"Загрузка {file.Name} в {Path.GetDirectoryName(localPath)}...", progressPercent));

                    // Создаем папку для файла
                    Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);

                    // Загружаем файл
                    var fileUrl = baseUrl + file.Path.Replace("\\", "/") + "/" + file.Name;

                    // Пробуем разные варианты URL
                    var downloadUrls = new[]
                    {
                        fileUrl,
                        fileUrl.Replace("https://", "http://"),
                        fileUrl.Replace("/public_html/files/", "/files/"),
                        fileUrl.Replace("/public_html/files/", "/files/").Replace("https://", "http://")
                    };

                    HttpResponseMessage? response = null;

                    foreach (var url in downloadUrls)
                    {
                        try
                        {
                            // ResponseHeadersRead returns once headers arrive so the body can be
                            // streamed; EnsureSuccessStatusCode turns a non-success status into an
                            // exception, so the catch disposes that response and the next URL is
                            // tried. The order is the built URL, then HTTP, then /files/ in place
                            // of /public_html/files/, then both changes.
                            response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                            response.EnsureSuccessStatusCode();
                            break;
                        }
                        catch
                        {
                            response?.Dispose();
                            response = null;
                        }
                    }

                    // Null here means every URL attempt threw.
                    if (response == null)
                    {
                        progress?.Report(($"Пропущен файл {file.Name} (недоступен) - продолжаем загрузку остальных", progressPercent));
                        continue;
                    }

                    using (response)
                    {
                        // File.Create truncates any existing file at that path before the body is
                        // copied in.
                        using var fileStream = File.Create(localPath);
                        using var downloadStream = await response.Content.ReadAsStreamAsync();

                        var buffer = new byte[81920]; // 80KB buffer
                        long fileDownloaded = 0;

                        while (true)
                        {
                            // Reads in 80 KB chunks until the stream reports 0 bytes, reporting
                            // progress after every chunk.
                            var bytesRead = await downloadStream.ReadAsync(buffer, 0, buffer.Length);
                            if (bytesRead == 0) break;

                            await fileStream.WriteAsync(buffer, 0, bytesRead);
                            fileDownloaded += bytesRead;
                            totalDownloaded += bytesRead;

                            // Обновляем прогресс
                            var overallProgress = (double)totalDownloaded / totalSize;
                            var fileProgress = (double)fileDownloaded / file.Size;
                            // The file's slice start plus the fraction of the slice done: with 2
                            // files and the second one half read, 20 + 35 + 0.5 × 70 / 2 = 72.5,
                            // reported as 72.
                            double adjustedProgress = 20 + ((currentFile - 1) * 70 / files.Count) + (fileProgress * 70 / files.Count);
                            
                            progress?.Report(($"Загрузка {file.Name}: {fileProgress * 100:F1}% (Всего: {overallProgress * 100:F1}%)", 
                                            (int)adjustedProgress));
                        }
                    }

                    // Проверяем hash если нужно
                    if (file.CheckHash && !string.IsNullOrEmpty(file.Hash))
                    {
                        // The check runs after the file is fully written and closed; a mismatch
                        // throws and leaves the downloaded file on disk.
                        var fileHash = await CalculateFileHash(localPath);
                        if (fileHash != file.Hash)
                        {
                            throw new Exception($"Hash файла {file.Name} не совпадает");
                        }
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }

            progress?.Report(($"Все файлы загружены в {_modPath}\\Levels\\", 100));
            return true;
        }

        /// <summary>
        /// Runs DownloadAndExtractSingleFile for each stale entry in order, one at a time, and
        /// collects the entries that failed; a failure never stops the loop. Returns an empty list
        /// when every archive succeeded.
        /// </summary>
        private async Task<List<RelaxModFile>> DownloadAndExtractArchives(List<RelaxModFile> files, string baseUrl, IProgress<(string message, int progress)>? progress)
        {
            int totalDownloaded = 0;
            var failedFiles = new List<RelaxModFile>();
            int currentFile = 0;
            int totalFiles = files.Count;
            
            foreach (var file in files)
            {
                currentFile++;
                // Same 20 to 90 banding as the streaming path; the single-file step reports at
                // this value, plus 1 and plus 2.
                int progressPercent = 20 + ((currentFile - 1) * 70 / totalFiles);
                
                progress?.Report(($"Загрузка {file.Name}...", progressPercent));
                
                try
                {
                    // Пробуем загрузить архив и распаковать
                    var success = await DownloadAndExtractSingleFile(file, baseUrl, progress, progressPercent);
                    if (success)
                    {
                        totalDownloaded++;
                    }
                    else
                    {
                        failedFiles.Add(file);
                    }
                }
                catch (Exception ex)
                {
                    // A false result and an exception both put the entry in failedFiles; the
                    // exception path also reports its message two points past the file's start.
                    failedFiles.Add(file);
                    progress?.Report(($"Ошибка при загрузке {file.Name}: {ex.Message}", progressPercent + 2));
                }
            }

            progress?.Report(($"Все файлы обработаны в {_modPath}\\Levels\\ (загружено: {totalDownloaded})", 100));
            return failedFiles;
        }

        /// <summary>
        /// Downloads Path/Name.zip, saves it to a temp file, extracts it into the mod root plus the
        /// trimmed path, and deletes the temp file. Any exception, including a path outside the mod
        /// root, ends in false rather than propagating, so callers see only success or failure.
        /// </summary>
        private async Task<bool> DownloadAndExtractSingleFile(RelaxModFile file, string baseUrl, IProgress<(string message, int progress)>? progress, int baseProgress)
        {
            try
            {
                // Определяем путь относительно Levels
                var relativePath = file.Path;
                // Same trimming as in CheckAndDownloadModAsync, so extraction lands in the folder
                // where the check looks for the file.
                var levelsIndex = relativePath.IndexOf("Levels\\", StringComparison.OrdinalIgnoreCase);
                if (levelsIndex == -1)
                    levelsIndex = relativePath.IndexOf("Levels/", StringComparison.OrdinalIgnoreCase);
                
                if (levelsIndex != -1)
                {
                    relativePath = relativePath.Substring(levelsIndex);
                }
                // Called only for its check: a path leaving the mod root throws, which the outer
                // catch turns into false before anything is downloaded.
                KeepInModPath(Path.Combine(_modPath, relativePath));
                
                // Формируем полный URL для архива
                var archiveUrl = $"{baseUrl.TrimEnd('/')}/{file.Path.Replace("\\", "/")}/{file.Name}.zip";
                
                progress?.Report(($"Попытка загрузки {file.Name}.zip с {archiveUrl}...", baseProgress));

                // Пробуем разные варианты URL для архива
                var possibleUrls = new[]
                {
                    archiveUrl,
                    archiveUrl.Replace("https://", "http://"),
                    archiveUrl.Replace("/public_html/files/", "/files/"),
                    archiveUrl.Replace("/public_html/files/", "/files/").Replace("https://", "http://"),
                    $"https://{RemoteConfigService.Current.Config.RelaxModServerUrl}/files/{file.Path.Replace("\\", "/")}/{file.Name}.zip",
                    $"http://{RemoteConfigService.Current.Config.RelaxModServerUrl}/files/{file.Path.Replace("\\", "/")}/{file.Name}.zip"
                };

                HttpResponseMessage? response = null;
                
                foreach (var url in possibleUrls)
                {
                    try
                    {
                        // This GetAsync buffers the whole body before returning. A non-success
                        // response is disposed and the loop goes on, but the variable keeps that
                        // last response.
                        response = await _httpClient.GetAsync(url);
                        if (response.IsSuccessStatusCode)
                        {
                            break;
                        }
                        response.Dispose();
                    }
                    catch
                    {
                        response?.Dispose();
                        response = null;
                    }
                }

                // Covers both ways the loop can end without a usable answer: null when the last
                // attempt threw, and a disposed non-success response when the last server answered
                // with an error status; only a response that broke out of the loop gets past this.
                if (response == null || !response.IsSuccessStatusCode)
                {
                    return false;
                }

                // Скачиваем архив
                var archiveBytes = await response.Content.ReadAsByteArrayAsync();
                // The body is already in archiveBytes, so the response is released before the disk
                // and extraction work.
                response.Dispose();
                
                // Создаем временную папку для архива
                var tempArchivePath = Path.Combine(Path.GetTempPath(), $"relax_{Path.GetFileName(file.Name)}.zip");
                // Path.GetFileName keeps only the last segment of the entry name, so a name with
                // folder parts still lands directly in the temp folder; entries with the same name
                // reuse and overwrite the same temp file.
                await File.WriteAllBytesAsync(tempArchivePath, archiveBytes);
                
                // Определяем путь для распаковки на том же уровне что и архив
                var extractPath = Path.Combine(_modPath, relativePath);
                // Created before extraction so the target root exists even when the archive holds
                // only nested entries.
                Directory.CreateDirectory(extractPath);
                
                progress?.Report(($"Распаковка {file.Name}.zip в {extractPath}...", baseProgress + 1));
                
                // Распаковываем архив в ту же папку
                try
                {
                    // The finally removes the temp archive whether extraction succeeds or throws;
                    // an extraction error then reaches the outer catch and yields false, possibly
                    // after some entries were already written.
                    await ExtractZipWithStructure(tempArchivePath, extractPath, file.Name + ".zip");
                }
                finally
                {
                    // Удаляем временный архив
                    File.Delete(tempArchivePath);
                }
                
                progress?.Report(($"✅ {file.Name} успешно загружен и распакован", baseProgress + 2));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// For one map name, tries a fixed list of archive names, each against up to twelve URL
        /// layouts, and extracts the first archive found for each name into mod
        /// root\Levels\mapName. Errors are swallowed per URL, so the return is how many names were
        /// found and extracted, from zero up to the list length.
        /// </summary>
        private async Task<int> DownloadAllZipFilesInMapFolder(string mapName, string baseUrl, IProgress<(string message, int progress)>? progress, int baseProgress)
        {
            int downloadedCount = 0;

            // Список всех .zip файлов, которые могут быть в папке info карты
            var zipFiles = new[]
            {
                $"client.zip.zip",
                $"server.zip.zip",
                // Стандартные файлы
                $"client.zip",
                $"server.zip",
                $"{mapName}.desc.zip",
                // Изображения
                $"gpm_coop_16_menumap.png.zip",
                $"gpm_coop_32_menumap.png.zip",
                $"gpm_coop_64_menumap.png.zip",
                $"gpm_cq_16_menumap.png.zip",
                $"gpm_cq_32_menumap.png.zip",
                $"gpm_cq_64_menumap.png.zip",
                $"sp1_16_menumap.png.zip",
                $"sp1_32_menumap.png.zip",
                $"sp1_64_menumap.png.zip",
                $"loadmap.png.zip"
            };

            // Пробуем загрузить каждый .zip файл
            foreach (var zipFileName in zipFiles)
            {
                try
                {
                    // Пробуем разные варианты путей
                    var possiblePaths = new[]
                    {
                        $"{baseUrl.TrimEnd('/')}/mods/mods/bf2/Levels/{mapName}/info/{zipFileName}",
                        $"{baseUrl.TrimEnd('/')}/mods/mods/bf2/Levels/{mapName}/{zipFileName}",
                        $"{baseUrl.TrimEnd('/')}/Levels/{mapName}/info/{zipFileName}",
                        $"{baseUrl.TrimEnd('/')}/Levels/{mapName}/{zipFileName}",
                        $"{baseUrl.TrimEnd('/').Replace("/public_html/files", "")}/files/mods/mods/bf2/Levels/{mapName}/info/{zipFileName}",
                        $"{baseUrl.TrimEnd('/').Replace("/public_html/files", "")}/files/mods/mods/bf2/Levels/{mapName}/{zipFileName}",
                        $"{baseUrl.TrimEnd('/').Replace("/public_html/files", "")}/files/Levels/{mapName}/info/{zipFileName}",
                        $"{baseUrl.TrimEnd('/').Replace("/public_html/files", "")}/files/Levels/{mapName}/{zipFileName}",
                        $"https://{RemoteConfigService.Current.Config.RelaxModServerUrl}/files/mods/mods/bf2/Levels/{mapName}/info/{zipFileName}",
                        $"https://{RemoteConfigService.Current.Config.RelaxModServerUrl}/files/mods/mods/bf2/Levels/{mapName}/{zipFileName}",
                        $"https://{RemoteConfigService.Current.Config.RelaxModServerUrl}/public_html/files/mods/mods/bf2/Levels/{mapName}/info/{zipFileName}",
                        $"https://{RemoteConfigService.Current.Config.RelaxModServerUrl}/public_html/files/mods/mods/bf2/Levels/{mapName}/{zipFileName}"
                    };

                    bool fileDownloaded = false;

                    // Stops at the first URL that answers with success and extracts without error;
                    // an exception during download or extraction moves on to the next URL for the
                    // same archive name.
                    foreach (var zipFilePath in possiblePaths)
                    {
                        try
                        {
                            progress?.Report(($"Попытка загрузки {zipFileName} с {zipFilePath}...", baseProgress));

                            using var response = await _httpClient.GetAsync(zipFilePath);
                            if (response.IsSuccessStatusCode)
                            {
                                // Скачиваем архив
                                var archiveBytes = await response.Content.ReadAsByteArrayAsync();
                                
                                // Создаем временную папку для архива
                                var tempArchivePath = Path.Combine(Path.GetTempPath(), $"relax_{mapName}_{zipFileName}");
                                // The temp name combines map and archive name, so different maps
                                // fetching the same archive name do not share a temp file.
                                await File.WriteAllBytesAsync(tempArchivePath, archiveBytes);
                                
                                // Определяем путь для распаковки
                                var extractPath = Path.Combine(_modPath, "Levels", mapName);
                                Directory.CreateDirectory(extractPath);
                                
                                progress?.Report(($"Распаковка {zipFileName} в {extractPath}...", baseProgress + 2));
                                
                                // Распаковываем архив
                                await ExtractZipWithStructure(tempArchivePath, extractPath, zipFileName);
                                
                                // Удаляем временный архив
                                File.Delete(tempArchivePath);
                                
                                downloadedCount++;
                                fileDownloaded = true;
                                
                                progress?.Report(($"✅ {zipFileName} для карты {mapName} успешно загружен и распакован", baseProgress + 3));
                                break;
                            }
                        }
                        catch
                        {
                            // Пробуем следующий формат
                        }
                    }
                }
                catch
                {
                    // Пропускаем если ошибка при загрузке
                }
            }

            return downloadedCount;
        }

        /// <summary>
        /// Same streaming download as DownloadFiles, but inside a caller's progress band: files are
        /// spread over baseProgress to baseProgress + 10, and every per-file exception is caught,
        /// so the return is the number of files written and, where required, hash-verified. Files
        /// that failed verification stay on disk but are not counted.
        /// </summary>
        private async Task<int> DownloadIndividualFiles(List<RelaxModFile> files, string baseUrl, IProgress<(string message, int progress)>? progress, int baseProgress)
        {
            int downloadedCount = 0;
            long totalDownloaded = 0;
            long totalSize = files.Sum(f => f.Size);
            int currentFile = 0;

            foreach (var file in files)
            {
                try
                {
                    currentFile++;
                    // With baseProgress 80 and 3 files the slices start at 80, 83 and 86 (0, 10 /
                    // 3 = 3, 20 / 3 = 6).
                    int progressPercent = baseProgress + ((currentFile - 1) * 10 / files.Count);
                    
                    // Определяем путь для распаковки (тот же что и для архивов)
                    var cleanPath = file.Path;
                    var levelsIndex = cleanPath.IndexOf("Levels\\", StringComparison.OrdinalIgnoreCase);
                    if (levelsIndex == -1)
                        levelsIndex = cleanPath.IndexOf("Levels/", StringComparison.OrdinalIgnoreCase);
                    
                    if (levelsIndex != -1)
                    {
                        cleanPath = cleanPath.Substring(levelsIndex);
                    }
                    
                    var localPath = KeepInModPath(Path.Combine(_modPath, cleanPath, file.Name));
                    
                    progress?.Report(($"Загрузка {file.Name} в {Path.GetDirectoryName(localPath)}...", progressPercent));

                    // Создаем папку для файла
                    Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);

                    // Загружаем файл
                    var fileUrl = baseUrl + file.Path.Replace("\\", "/") + "/" + file.Name;
                    
                    // Пробуем разные варианты URL
                    var possibleUrls = new[]
                    {
                        fileUrl,
                        fileUrl.Replace("https://", "http://"),
                        fileUrl.Replace("/public_html/files/", "/files/"),
                        fileUrl.Replace("/public_html/files/", "/files/").Replace("https://", "http://")
                    };

                    HttpResponseMessage? response = null;
                    
                    foreach (var url in possibleUrls)
                    {
                        try
                        {
                            response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                            response.EnsureSuccessStatusCode();
                            break;
                        }
                        catch
                        {
                            response?.Dispose();
                            response = null;
                        }
                    }

                    if (response == null)
                    {
                        progress?.Report(($"Пропущен файл {file.Name} (недоступен)", progressPercent));
                        continue;
                    }

                    using (response)
                    {
                        using var fileStream = File.Create(localPath);
                        using var downloadStream = await response.Content.ReadAsStreamAsync();

                        var buffer = new byte[81920]; // 80KB buffer
                        long fileDownloaded = 0;

                        while (true)
                        {
                            var bytesRead = await downloadStream.ReadAsync(buffer, 0, buffer.Length);
                            if (bytesRead == 0) break;

                            await fileStream.WriteAsync(buffer, 0, bytesRead);
                            fileDownloaded += bytesRead;
                            totalDownloaded += bytesRead;

                            // Обновляем прогресс
                            var overallProgress = (double)totalDownloaded / totalSize;
                            var fileProgress = (double)fileDownloaded / file.Size;
                            // Same formula as in DownloadFiles, scaled to a 10-point band.
                            double adjustedProgress = baseProgress + ((currentFile - 1) * 10 / files.Count) + 
                                                     (fileProgress * 10 / files.Count);
                            
                            progress?.Report(($"Загрузка {file.Name}: {fileProgress * 100:F1}% (Всего: {overallProgress * 100:F1}%)", 
                                            (int)adjustedProgress));
                        }
                    }

                    // Проверяем hash если нужно
                    if (file.CheckHash && !string.IsNullOrEmpty(file.Hash))
                    {
                        var fileHash = await CalculateFileHash(localPath);
                        if (fileHash != file.Hash)
                        {
                            // Caught below, so a mismatch only keeps this file out of the count.
                            throw new Exception($"Hash файла {file.Name} не совпадает");
                        }
                    }

                    downloadedCount++;
                }
                catch (Exception)
                {
                    // Продолжаем загрузку других файлов
                }
            }

            return downloadedCount;
        }

        /// <summary>
        /// Extracts every file entry of a zip under extractPath, creating folders as needed and
        /// overwriting existing files. Entries whose path starts with info are flattened into
        /// extractPath\info by file name; the rest keep their archive paths. An entry resolving
        /// outside extractPath throws IOException and stops the extraction, leaving entries already
        /// written in place.
        /// </summary>
        private async Task ExtractZipWithStructure(string zipPath, string extractPath, string zipFileName)
        {
            try
            {
                using var archive = System.IO.Compression.ZipFile.OpenRead(zipPath);
                
                // Full path with a trailing separator so the prefix test below cannot accept a
                // sibling folder whose name merely starts with the same text.
                var basePath = Path.GetFullPath(extractPath);
                if (!basePath.EndsWith(Path.DirectorySeparatorChar))
                    basePath += Path.DirectorySeparatorChar;
                
                foreach (var entry in archive.Entries)
                {
                    // Entries ending in a separator are directory markers with no data; folders
                    // are created from file paths instead.
                    if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                        continue;
                    
                    // Приводим разделители пути к системным
                    var cleanPath = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    
                    // Если файл в архиве начинается с "info/", убеждаемся, что он попадает в info папку
                    string targetPath;
                    // The test is case-sensitive, so Info/... keeps its structure; since '/' was
                    // already replaced with the platform separator, one of the two prefixes
                    // matches on each platform. Example: info/sub/map.png becomes
                    // extractPath\info\map.png.
                    if (cleanPath.StartsWith("info\\") || cleanPath.StartsWith("info/"))
                    {
                        // Для файлов из info архива, убеждаемся что они попадают в нужную папку
                        var fileName = Path.GetFileName(cleanPath);
                        targetPath = Path.Combine(extractPath, "info", fileName);
                    }
                    else
                    {
                        // Для остальных файлов сохраняем структуру
                        targetPath = Path.Combine(extractPath, cleanPath);
                    }
                    
                    // Normalizes ".." segments before the prefix test; an entry like ../x.txt, or
                    // a rooted entry path that Path.Combine takes as is, resolves outside basePath
                    // and throws.
                    targetPath = Path.GetFullPath(targetPath);
                    if (!targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                        throw new IOException($"Запись архива {entry.FullName} выходит за пределы папки распаковки");
                    
                    var directory = Path.GetDirectoryName(targetPath);
                    
                    // Создаем папки
                    if (!string.IsNullOrEmpty(directory))
                        Directory.CreateDirectory(directory);
                    
                    // Извлекаем файл
                    using var entryStream = entry.Open();
                    // File.Create overwrites any existing file at the target.
                    using var fileStream = File.Create(targetPath);
                    await entryStream.CopyToAsync(fileStream);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Пути из манифеста не должны выходить за пределы папки мода.
        /// </summary>
        private string KeepInModPath(string path)
        {
            // Trims and then re-adds one separator so the base ends with exactly one, whether
            // _modPath was given with or without a trailing separator.
            var basePath = Path.GetFullPath(_modPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            // The separator appended to fullPath lets the mod root itself pass while rejecting
            // neighbours: with root C:\Game\Mod, C:\Game\Mod\a passes, but C:\Game\Mod2\a gives
            // C:\Game\Mod2\a\, which does not start with C:\Game\Mod\ and throws. The comparison
            // ignores case.
            if (!(fullPath + Path.DirectorySeparatorChar).StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new IOException($"Путь {path} выходит за пределы папки мода");
            // Returning the normalized full path lets callers use the checked form rather than the
            // raw input.
            return fullPath;
        }

        /// <summary>
        /// MD5 over the whole file, read as a stream, returned as 32 lowercase hex characters with
        /// no dashes, the form compared against the manifest Hash.
        /// </summary>
        private async Task<string> CalculateFileHash(string filePath)
        {
            using var md5 = MD5.Create();
            using var stream = File.OpenRead(filePath);
            var hash = await md5.ComputeHashAsync(stream);
            // BitConverter gives uppercase pairs joined by dashes, such as AB-0F; removing the
            // dashes and lowercasing yields ab0f.
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or GB is reached, then prints up to two
        /// decimals in the current culture: 1572864 gives 1536 KB, then 1.5 MB; 0 gives "0 B"; 5 TB
        /// stays in GB as 5120 GB; negative values stay in bytes.
        /// </summary>
        internal static string FormatFileSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            int order = 0;
            double len = bytes;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }
            return $"{len:0.##} {sizes[order]}";
        }

        /// <summary>
        /// Disposes the client, and with it the handler created in the constructor.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
