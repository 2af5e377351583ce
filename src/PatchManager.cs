/*
 * Checks that four game files under a chosen folder match expected byte sizes and MD5 digests, and
 * replaces any that do not from a remote server. CheckAndInstallPatch first collects missing and
 * mismatched names and asks the user. On Yes it hands over to InstallPatch, which checks each file
 * again and downloads only those still failing. Both passes read the same RequiredFiles table and
 * hash through CalculateFileMD5, and progress goes to an optional IProgress as status text plus a
 * 0 to 100 percentage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Security.Cryptography;
using System.Windows.Controls;

namespace EvnoRex
{
    public class PatchManager
    {
        /// <summary>
        /// Read from the remote config on each access, so a changed value applies to the next
        /// download; file names are appended to it with no separator added.
        /// </summary>
        private static string SERVER_URL => RemoteConfigService.Current.Config.MainServerUrl; // Используем URL из конфигурации
        private readonly HttpClient _httpClient;
        
        // Словарь с информацией о файлах: имя файла -> (размер, MD5)
        private static readonly Dictionary<string, (long Size, string MD5)> RequiredFiles = new()
        {
            // BF2.exe
            ["BF2.exe"] = (6556160L, "f6da6241d8d1260e51bec1c1d0b306aa"),
            // Библиотеки рендеринга
            ["RendDX9.dll"] = (2557440L, "f22344f3e13fd2370de2cfd528b04650"),
            ["RendDX9x2.dll"] = (2115072L, "a83bcbc471a223f22bd3789bea1fa187"),
            // Дополнительные файлы
            ["vtuneapi.dll"] = (28672L, "b6b7b21abb89a1eb99b7dccb28c0ca55")
        };
        
        public PatchManager()
        {
            _httpClient = new HttpClient();
        }
        
        /// <summary>
        /// Returns true when every listed file already matches, or when the user accepts and
        /// InstallPatch succeeds; returns false for an empty path, a No answer or a failed install.
        /// </summary>
        public async Task<bool> CheckAndInstallPatch(string gamePath, IProgress<(string status, int progress)>? progress = null)
        {
            if (string.IsNullOrEmpty(gamePath))
            {
                MessageBox.Show("Пожалуйста, укажите путь к игре!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            
            // Проверяем наличие всех необходимых файлов
            var missingFiles = new List<string>();
            var corruptedFiles = new List<string>();
            
            foreach (var file in RequiredFiles)
            {
                var localPath = Path.Combine(gamePath, file.Key);
                // This pass always reports 0 percent; only InstallPatch moves the percentage
                // forward.
                progress?.Report(($"Перевірка {file.Key}...", 0));
                
                if (!File.Exists(localPath))
                {
                    missingFiles.Add(file.Key);
                    continue;
                }
                
                // Проверяем размер файла
                var fileInfo = new FileInfo(localPath);
                // Size is compared first, so a file of the wrong length is flagged without reading
                // its whole content for a hash.
                if (fileInfo.Length != file.Value.Size)
                {
                    corruptedFiles.Add(file.Key);
                    continue;
                }
                
                // Проверяем MD5
                var md5 = await CalculateFileMD5(localPath);
                // Plain string equality works because CalculateFileMD5 returns lowercase hex and
                // the table entries are lowercase too.
                if (md5 != file.Value.MD5)
                {
                    corruptedFiles.Add(file.Key);
                }
            }
            
            // Missing and mismatched files are listed separately in one prompt; a No answer
            // returns false without touching the folder.
            if (missingFiles.Count > 0 || corruptedFiles.Count > 0)
            {
                var message = "Для игры на серверах PelneRex требуется установить патч.\n\n";
                if (missingFiles.Count > 0)
                {
                    message += $"Отсутствуют файлы:\n{string.Join("\n", missingFiles)}\n\n";
                }
                if (corruptedFiles.Count > 0)
                {
                    message += $"Повреждены файлы:\n{string.Join("\n", corruptedFiles)}\n\n";
                }
                message += "Хотите установить патч сейчас?";
                
                var result = MessageBox.Show(message, "Требуется патч", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes)
                {
                    return await InstallPatch(gamePath, progress);
                }
                return false;
            }
            
            return true;
        }
        
        /// <summary>
        /// Rechecks every file rather than reusing the first pass's lists, so files that became
        /// valid in between are skipped. With four files, the second reports (2 - 1) * 100 / 4 = 25
        /// before its check and 2 * 100 / 4 = 50 when done.
        /// </summary>
        private async Task<bool> InstallPatch(string gamePath, IProgress<(string status, int progress)>? progress = null)
        {
            try
            {
                int totalFiles = RequiredFiles.Count;
                int currentFile = 0;
                
                foreach (var file in RequiredFiles)
                {
                    currentFile++;
                    var localPath = Path.Combine(gamePath, file.Key);
                    
                    progress?.Report(($"Перевірка {file.Key}...", (currentFile - 1) * 100 / totalFiles));
                    
                    // Проверяем, нужно ли скачивать файл
                    bool needsDownload = false;
                    if (!File.Exists(localPath))
                    {
                        needsDownload = true;
                    }
                    else
                    {
                        // Проверяем размер файла
                        var fileInfo = new FileInfo(localPath);
                        if (fileInfo.Length != file.Value.Size)
                        {
                            needsDownload = true;
                        }
                        else
                        {
                            // Проверяем MD5
                            var md5 = await CalculateFileMD5(localPath);
                            if (md5 != file.Value.MD5)
                            {
                                needsDownload = true;
                            }
                        }
                    }
                    
                    if (needsDownload)
                    {
                        var url = SERVER_URL + file.Key;
                        // The download goes to VerifiedFileDownloader with the expected size and
                        // digest, and its status callback is ignored. Any exception it throws ends
                        // the loop in the catch below, so later files are neither checked nor
                        // downloaded.
                        progress?.Report(($"Загрузка {file.Key}...", (currentFile - 1) * 100 / totalFiles));
                        
                        // Используем загрузчик с проверкой целостности
                        await VerifiedFileDownloader.DownloadAsync(
                            _httpClient,
                            url,
                            localPath,
                            file.Value.Size,
                            file.Value.MD5,
                            (message) => { });
                    }
                    
                    progress?.Report(($"Готово: {file.Key}", currentFile * 100 / totalFiles));
                }
                
                MessageBox.Show("Патч BF2 успішно встановлено!", "Успіх", MessageBoxButton.OK, MessageBoxImage.Information);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при установке патча: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }
        
        private async Task<string> CalculateFileMD5(string filePath)
        {
            using var md5 = MD5.Create();
            using var stream = File.OpenRead(filePath);
            // Hashing runs on a thread pool thread so a large executable does not block the
            // caller's thread; the using declarations keep the hasher and stream alive until the
            // awaited hash completes.
            var hash = await Task.Run(() => md5.ComputeHash(stream));
            // BitConverter yields uppercase pairs joined by dashes, such as AB-01-FF; removing the
            // dashes and lowercasing gives ab01ff, the form stored in RequiredFiles.
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
    }
}
