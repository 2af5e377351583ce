/*
 * Drives a WPF window that installs, repairs and verifies a Battlefield 2 game folder against a
 * remote manifest listing each file's relative path, size and MD5. The constructor picks a
 * starting folder and starts loading the manifest in the background. Each button resolves the
 * folder through GetInstallPath and runs one operation that sets the in-progress flag, takes the
 * shared OptionalContentService.FileGate, disables the controls and restores all of these in its
 * finally block. Install and repair fetch files through DownloadFileAsync, which tries peers
 * before HTTP sources, and both re-run VerifyFilesAsync at the end so any remaining mismatch fails
 * the operation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using System.Diagnostics;
using System.Runtime.InteropServices;
using TextBox = System.Windows.Controls.TextBox;
using MessageBox = System.Windows.MessageBox;

namespace EvnoRex
{
    public partial class GameInstallWindow : Window
    {
        /// <summary>
        /// One client serves the manifest request and every HTTP file download; it is disposed in
        /// OnClosing only when no operation is running.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Stays null until LoadManifestAsync succeeds; every operation calls RequireManifest
        /// first, so clicking a button before the download finishes gives an error instead of a
        /// null dereference.
        /// </summary>
        private GameManifest? _manifest;
        /// <summary>
        /// Set before the file gate is awaited, so a second click returns at once even while the
        /// first operation is still waiting for the gate; also read by the close handlers.
        /// </summary>
        private bool _isOperationInProgress = false;
        
        /// <summary>
        /// Both URLs are read from the current remote config on every access, so a config change
        /// between operations takes effect without reopening the window.
        /// </summary>
        private static string MANIFEST_URL => RemoteConfigService.Current.Config.GameInstallManifestUrl;
        private static string FILES_BASE_URL => RemoteConfigService.Current.Config.GameInstallFilesBaseUrl;
        /// <summary>
        /// Builds a fresh service from the current config on each access; the loops in install and
        /// verify therefore create one per manifest entry.
        /// </summary>
        private OptionalContentService OptionalContent => new OptionalContentService(
            RemoteConfigService.Current.Config);

        public GameInstallWindow()
        {
            InitializeComponent();
            
            _httpClient = new HttpClient();
            // Applies to each whole request, so a single large file must finish within 30 minutes
            // over HTTP.
            _httpClient.Timeout = TimeSpan.FromMinutes(30); // Long timeout for large files
            
            // Set default installation path to current game path or Program Files
            var savedPath = AppSettings.Default.GamePath;
            string initialPath;
            // A saved path is reused only if it still exists; a blank or deleted path falls back
            // to Program Files, where GetInstallPath will later add a Battlefield 2 subfolder.
            if (!string.IsNullOrWhiteSpace(savedPath) && Directory.Exists(savedPath))
            {
                initialPath = savedPath;
            }
            else
            {
                initialPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }
            InstallPathTextBox.Text = initialPath;
            
            // Not awaited; the async void method catches its own errors, so a failed manifest
            // download shows a message box rather than crashing the window.
            LoadManifestAsync();
        }

        private async void LoadManifestAsync()
        {
            try
            {
                LogMessage("Loading game manifest...");
                
                var response = await _httpClient.GetStringAsync(MANIFEST_URL);
                // A JSON null or a body without a files list makes the next line throw, which
                // lands in the catch below like a network failure.
                _manifest = JsonSerializer.Deserialize<GameManifest>(response);
                
                // Integer division by 1024 twice turns bytes into whole megabytes, e.g.
                // 5,000,000,000 bytes is logged as 4768 MB.
                LogMessage($"Manifest loaded: {_manifest!.files.Count} files, Total size: {_manifest.total_size / 1024 / 1024} MB");
            }
            catch (Exception ex)
            {
                LogMessage($"Error loading manifest: {ex.Message}");
                MessageBox.Show($"Failed to load game manifest: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.Description = "Select Battlefield 2 installation folder";
            // Opening in the current text box folder lets the user start from the saved or default
            // location.
            dialog.SelectedPath = InstallPathTextBox.Text;
            
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                InstallPathTextBox.Text = dialog.SelectedPath;
            }
        }
        
        /// <summary>
        /// Maps the user's folder to the actual game folder. A folder that holds BF2.exe, or whose
        /// last name is Battlefield 2 in any case, is used as is; anything else gets a Battlefield
        /// 2 subfolder. For example C:\Games becomes C:\Games\Battlefield 2, while
        /// C:\Games\Battlefield 2\ is kept because the trailing separator is trimmed before the
        /// name check. An empty input returns empty.
        /// </summary>
        private string GetInstallPath(string basePath)
        {
            if (string.IsNullOrEmpty(basePath))
                return string.Empty;
                
            if (File.Exists(Path.Combine(basePath, "BF2.exe")) ||
                string.Equals(Path.GetFileName(Path.TrimEndingDirectorySeparator(basePath)), "Battlefield 2",
                    StringComparison.OrdinalIgnoreCase))
            {
                return basePath;
            }
            
            return Path.Combine(basePath, "Battlefield 2");
        }

        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isOperationInProgress) 
                return;
            
            if (string.IsNullOrEmpty(InstallPathTextBox.Text))
            {
                MessageBox.Show("Please select installation path", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            
            // Computed only for the confirmation text; InstallGameAsync reads the text box and
            // resolves the path again itself.
            var installPath = GetInstallPath(InstallPathTextBox.Text);

            var result = MessageBox.Show($"This will install Battlefield 2 to:\n{installPath}\n\nAny existing files will be overwritten. Continue?", 
                "Confirm Installation", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            
            if (result == MessageBoxResult.Yes)
            {
                await InstallGameAsync();
            }
        }

        private async void RepairButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isOperationInProgress) 
                return;
                
            var basePath = InstallPathTextBox.Text;
            var installPath = GetInstallPath(basePath);
            
            // Both checks are needed: an empty base would make GetInstallPath return empty, and a
            // base without the game folder would resolve to a subfolder that does not exist.
            if (string.IsNullOrEmpty(basePath) || !Directory.Exists(installPath))
            {
                MessageBox.Show("Please select a valid folder that contains Battlefield 2 installation", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            
            var result = MessageBox.Show($"This will repair corrupted game files in:\n{installPath}\n\nCustom modifications will be lost. Continue?", 
                "Confirm Repair", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                
            if (result == MessageBoxResult.Yes)
            {
                await RepairGameAsync();
            }
        }

        private async void VerifyButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isOperationInProgress) 
                return;
                
            var basePath = InstallPathTextBox.Text;
            var installPath = GetInstallPath(basePath);
            
            if (string.IsNullOrEmpty(basePath) || !Directory.Exists(installPath))
            {
                MessageBox.Show("Please select a valid folder that contains Battlefield 2 installation", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            await VerifyGameAsync();
        }

        private async Task InstallGameAsync()
        {
            _isOperationInProgress = true;
            // FileGate is static on OptionalContentService, so this waits out any other holder of
            // the same gate before touching game files; it is released in the finally block.
            await OptionalContentService.FileGate.WaitAsync();
            SetUIState(false);
            ProgressBar.Visibility = Visibility.Visible;
            // Indeterminate until the first file is actually downloaded, because the manifest
            // check and directory creation give no countable progress.
            ProgressBar.IsIndeterminate = true;

            try
            {
                RequireManifest();

                var basePath = InstallPathTextBox.Text;
                var installPath = GetInstallPath(basePath);
                
                LogMessage($"Starting installation to: {installPath}");

                // Create installation directory
                if (!Directory.Exists(installPath))
                {
                    Directory.CreateDirectory(installPath);
                    LogMessage("Created Battlefield 2 directory");
                }
                else
                {
                    LogMessage("Battlefield 2 directory already exists");
                }

                // Download all files from manifest
                int currentFile = 0;
                int totalFiles = _manifest!.files.Count;
                int downloadedFiles = 0;
                int skippedFiles = 0;
                var failedFiles = new List<string>();

                foreach (var fileEntry in _manifest.files)
                {
                    // Optional videos and addons already in place are counted as skipped and never
                    // downloaded; currentFile counts only the files attempted.
                    if (OptionalContentService.IsOptionalVideo(fileEntry.Key))
                    {
                        skippedFiles++;
                        continue;
                    }

                    if (await OptionalContent.IsExistingAddonAsync(installPath, fileEntry.Key))
                    {
                        skippedFiles++;
                        continue;
                    }

                    currentFile++;
                    ProgressBar.IsIndeterminate = false;
                    ProgressBar.Maximum = totalFiles;
                    ProgressBar.Value = currentFile;
                    StatusTextBlock.Text = $"Installing: {fileEntry.Key} ({currentFile}/{totalFiles})";
                    
                    LogMessage($"Downloading: {fileEntry.Key}");
                    
                    // The local location comes from OptionalContentService rather than a plain
                    // Path.Combine, and the same helper is used in VerifyFilesAsync, so install
                    // and verify check the same files.
                    var localPath = OptionalContentService.LocalPath(installPath, fileEntry.Key);
                    
                    // Ensure directory exists
                    var directory = Path.GetDirectoryName(localPath);
                    if (!Directory.Exists(directory))
                    {
                        // Path.GetDirectoryName only returns null for a root path, which a
                        // manifest file path under installPath is not, hence the null-forgiving
                        // operator.
                        Directory.CreateDirectory(directory!);
                    }

                    try
                    {
                        await DownloadFileAsync(fileEntry.Key, localPath);
                        downloadedFiles++;
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"Failed: {fileEntry.Key}: {ex.Message}");
                        failedFiles.Add(fileEntry.Key);
                        // A failed file is recorded and the loop moves on, so one bad download
                        // does not stop the rest; the whole install fails after the loop if any
                        // entry failed.
                        continue;
                    }
                }
                
                if (failedFiles.Count > 0)
                    throw new IOException($"Installation incomplete: {failedFiles.Count} file(s) failed:\n{string.Join("\n", failedFiles.Take(10))}");
                // A full re-check of every non-skipped file, so shortcuts and the saved path are
                // only written when the folder really matches the manifest.
                await RequireVerifiedFilesAsync(installPath);
                CreateDesktopShortcut(installPath);
                CreateStartMenuShortcut(installPath);

                // Save settings after a complete install
                AppSettings.Default.GamePath = installPath;
                // Saving only here means a failed or partial install never replaces the previously
                // stored game path.
                AppSettings.Default.Save();
                
                LogMessage($"Installation completed! Downloaded: {downloadedFiles}, Skipped: {skippedFiles}");
                StatusTextBlock.Text = $"Installation completed! Downloaded: {downloadedFiles}, Skipped: {skippedFiles}";
                
                // The resource string receives the install path as {0}, the downloaded count as
                // {1} and the skipped count as {2}.
                var message = string.Format(
                    (string)System.Windows.Application.Current.Resources["GameInstallCompleteMessage"],
                    installPath, downloadedFiles, skippedFiles);
                var title = (string)System.Windows.Application.Current.Resources["GameInstallCompleteTitle"];
                
                var result = MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (result == MessageBoxResult.Yes)
                {
                    LaunchBF2KeyManAfterInstall();
                }

                SharingReminder.AfterSuccess(this, installPath);
            }
            catch (Exception ex)
            {
                LogMessage($"Installation failed: {ex.Message}");
                StatusTextBlock.Text = $"Installation failed: {ex.Message}";
                MessageBox.Show($"Installation failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Always released, including on the early return paths and on exceptions, so the
                // gate does not stay held after an error.
                OptionalContentService.FileGate.Release();
                _isOperationInProgress = false;
                SetUIState(true);
                ProgressBar.Visibility = Visibility.Collapsed;
                ProgressBar.IsIndeterminate = false;
            }
        }

        private void LaunchBF2KeyManAfterInstall()
        {
            try
            {
                // BF2KeyMan.exe is expected in the same folder as the running launcher assembly.
                var currentDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                var keyManPath = Path.Combine(currentDir!, "BF2KeyMan.exe");
                
                if (!File.Exists(keyManPath))
                {
                    MessageBox.Show(
                        (string)System.Windows.Application.Current.Resources["KeyManNotFound"],
                        (string)System.Windows.Application.Current.Resources["Error"],
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                LogMessage("Launching BF2KeyMan for CD key setup...");
                
                // The runas verb asks Windows for elevation, which only works with UseShellExecute
                // set to true.
                var keyManInfo = new ProcessStartInfo
                {
                    FileName = keyManPath,
                    UseShellExecute = true,
                    Verb = "runas" // Elevation
                };

                // The launcher does not wait for the tool to exit.
                Process.Start(keyManInfo);
                LogMessage("BF2KeyMan launched successfully.");
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // user cancelled UAC prompt — not an error
                LogMessage("BF2KeyMan launch cancelled by user (UAC declined).");
            }
            catch (Exception ex)
            {
                LogMessage($"Failed to launch BF2KeyMan: {ex.Message}");
                MessageBox.Show(
                    string.Format(
                        (string)System.Windows.Application.Current.Resources["KeyManLaunchError"],
                        ex.Message),
                    (string)System.Windows.Application.Current.Resources["Error"],
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task RepairGameAsync()
        {
            _isOperationInProgress = true;
            await OptionalContentService.FileGate.WaitAsync();
            SetUIState(false);
            ProgressBar.Visibility = Visibility.Visible;
            ProgressBar.IsIndeterminate = true;

            try
            {
                RequireManifest();
                var basePath = InstallPathTextBox.Text;
                var installPath = GetInstallPath(basePath);
                
                LogMessage($"Starting repair of: {installPath}");
                
                // Verify all files first
                var corruptedFiles = await VerifyFilesAsync(installPath);
                
                if (corruptedFiles.Count == 0)
                {
                    LogMessage("No corrupted files found. Repair not needed.");
                    StatusTextBlock.Text = "No corrupted files found.";
                    return;
                }

                LogMessage($"Found {corruptedFiles.Count} corrupted files. Starting repair...");

                // Download and replace corrupted files
                int currentFile = 0;
                int totalFiles = corruptedFiles.Count;
                var failedFiles = new List<string>();

                foreach (var filePath in corruptedFiles)
                {
                    currentFile++;
                    ProgressBar.IsIndeterminate = false;
                    ProgressBar.Maximum = totalFiles;
                    ProgressBar.Value = currentFile;
                    // VerifyFilesAsync builds each path from installPath, so cutting that prefix
                    // and any leading separator leaves the display path, e.g. C:\Games\Battlefield
                    // 2\mods\bf2\x.zip gives mods\bf2\x.zip.
                    var relativePath = filePath.Substring(installPath.Length).TrimStart('\\', '/');
                    StatusTextBlock.Text = $"Repairing: {relativePath} ({currentFile}/{totalFiles})";
                    
                    LogMessage($"Repairing: {relativePath}");

                    try
                    {
                        // Maps the full local path back to its manifest key by comparing
                        // normalized full paths ignoring case; if no key matches, First throws and
                        // the entry is recorded as failed by the catch below.
                        var relativeFilePath = _manifest!.files.Keys.First(
                            key => string.Equals(
                                Path.GetFullPath(Path.Combine(installPath, key)),
                                Path.GetFullPath(filePath),
                                StringComparison.OrdinalIgnoreCase));
                        await DownloadFileAsync(relativeFilePath, filePath);
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"Failed: {relativePath}: {ex.Message}");
                        failedFiles.Add(relativePath);
                        continue;
                    }
                }
                
                if (failedFiles.Count > 0)
                    throw new IOException($"Repair incomplete: {failedFiles.Count} file(s) failed:\n{string.Join("\n", failedFiles.Take(10))}");
                // Re-verifies every file, not only the repaired ones, so the success message
                // appears only when the whole folder matches.
                await RequireVerifiedFilesAsync(installPath);
                
                LogMessage("Repair completed successfully!");
                StatusTextBlock.Text = "Repair completed!";
                
                MessageBox.Show("Game files have been repaired successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);

                SharingReminder.AfterSuccess(this, installPath);
            }
            catch (Exception ex)
            {
                LogMessage($"Repair failed: {ex.Message}");
                StatusTextBlock.Text = $"Repair failed: {ex.Message}";
                MessageBox.Show($"Repair failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                OptionalContentService.FileGate.Release();
                _isOperationInProgress = false;
                SetUIState(true);
                ProgressBar.Visibility = Visibility.Collapsed;
                ProgressBar.IsIndeterminate = false;
            }
        }

        private async Task VerifyGameAsync()
        {
            _isOperationInProgress = true;
            // Verification also takes the gate, so it cannot hash files while an install or repair
            // elsewhere is writing them.
            await OptionalContentService.FileGate.WaitAsync();
            SetUIState(false);
            ProgressBar.Visibility = Visibility.Visible;
            ProgressBar.IsIndeterminate = true;

            try
            {
                RequireManifest();
                var basePath = InstallPathTextBox.Text;
                var installPath = GetInstallPath(basePath);
                
                LogMessage($"Starting verification of: {installPath}");
                
                // Verify only reports; it never downloads, and the user is pointed to Repair when
                // anything is found.
                var corruptedFiles = await VerifyFilesAsync(installPath);
                
                if (corruptedFiles.Count == 0)
                {
                    LogMessage("All files are OK!");
                    StatusTextBlock.Text = "All files are OK!";
                    MessageBox.Show("All game files are verified and OK!", "Verification Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    LogMessage($"Found {corruptedFiles.Count} corrupted files:");
                    foreach (var file in corruptedFiles)
                    {
                        LogMessage($"  - {file}");
                    }
                    
                    StatusTextBlock.Text = $"Found {corruptedFiles.Count} corrupted files";
                    MessageBox.Show($"Found {corruptedFiles.Count} corrupted files. Use Repair function to fix them.", 
                        "Verification Complete", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Verification failed: {ex.Message}");
                StatusTextBlock.Text = $"Verification failed: {ex.Message}";
                MessageBox.Show($"Verification failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                OptionalContentService.FileGate.Release();
                _isOperationInProgress = false;
                SetUIState(true);
                ProgressBar.Visibility = Visibility.Collapsed;
                ProgressBar.IsIndeterminate = false;
            }
        }

        private async Task DownloadFileAsync(string relativePath, string localPath)
        {
            // Guards the callers that pass an arbitrary manifest key, such as repair, since
            // optional videos are never fetched through this path.
            if (OptionalContentService.IsOptionalVideo(relativePath))
                throw new InvalidOperationException("Optional videos require an explicit HD HUD installation.");

            // When OptionalContentService knows a base original for this path, its size and MD5
            // replace the manifest's, so the download is checked against that original.
            var originalHd = OptionalContent.BaseOriginal(relativePath);
            var metadata = originalHd == null
                ? _manifest!.files[relativePath]
                : new GameFileInfo { size = originalHd.Size, md5 = originalHd.Md5 };
            var directUrl = $"{FILES_BASE_URL.TrimEnd('/')}/{relativePath.Replace('\\', '/')}";
            var sources = new List<string> { directUrl };
            if (originalHd != null)
            {
                var packageUrl = $"{RemoteConfigService.Current.Config.MainServerUrl.TrimEnd('/')}/" +
                    OptionalContentService.Normalize(originalHd.SourcePath);
                var manifestFile = _manifest!.files[relativePath];
                // The direct URL serves the file the manifest describes. If that already matches
                // the original, the package URL is only a fallback after it; otherwise it is put
                // first because the target size and MD5 are the original's.
                var manifestMatchesOriginal = manifestFile.size == originalHd.Size &&
                    string.Equals(manifestFile.md5, originalHd.Md5, StringComparison.OrdinalIgnoreCase);
                if (manifestMatchesOriginal) sources.Add(packageUrl);
                else sources.Insert(0, packageUrl);
            }
            // Peers are tried first with the expected size and MD5; the HTTP sources are used only
            // when this returns false.
            var completedByP2P = await PeerDownloadService.Instance.TryDownloadAsync(
                localPath, metadata.size, metadata.md5, LogMessage);
            if (!completedByP2P)
            {
                LogMessage("P2P did not provide the file; trying verified HTTP sources.");
                await VerifiedFileDownloader.DownloadFromSourcesAsync(
                    _httpClient, sources, localPath, metadata.size, metadata.md5, LogMessage);
                // Only files fetched over HTTP are offered back to peers here, after the
                // downloader has been given the same size and MD5 to check.
                await PeerDownloadService.Instance.ShareLocalFileAsync(localPath, metadata.md5);
            }

            LogMessage($"Downloaded and verified: {relativePath}");
        }

        private void RequireManifest()
        {
            // Covers a manifest that never loaded, one whose JSON lacked a files list, and an
            // empty list; an empty manifest would otherwise let install and verify report success
            // on nothing.
            if (_manifest?.files == null || _manifest.files.Count == 0)
                throw new InvalidOperationException("Game manifest is not loaded or is empty. Reopen the installer and try again.");
        }

        private async Task RequireVerifiedFilesAsync(string installPath)
        {
            // Any mismatch becomes an InvalidDataException listing up to ten paths, which the
            // calling operation's catch turns into its failure message.
            var corrupted = await VerifyFilesAsync(installPath);
            if (corrupted.Count > 0)
                throw new InvalidDataException($"Verification failed for {corrupted.Count} file(s):\n{string.Join("\n", corrupted.Take(10))}");
        }

        private async Task<List<string>> VerifyFilesAsync(string installPath)
        {
            RequireManifest();
            var corruptedFiles = new List<string>();
            
            foreach (var fileEntry in _manifest!.files)
            {
                // Same skip rules as installation, so files the installer never wrote are not
                // reported as missing.
                if (OptionalContentService.IsOptionalVideo(fileEntry.Key))
                    continue;

                // installed third-party maps, modes and custom content are
                // never treated as launcher file corruption.
                if (await OptionalContent.IsExistingAddonAsync(installPath, fileEntry.Key))
                    continue;

                var original = OptionalContent.BaseOriginal(fileEntry.Key);
                // As in DownloadFileAsync, a known base original overrides the manifest's size and
                // MD5, so install and verify agree on what a correct file is.
                var metadata = original == null ? fileEntry.Value
                    : new GameFileInfo { size = original.Size,
                        md5 = original.Md5 };
                var filePath = OptionalContentService.LocalPath(installPath, fileEntry.Key);
                
                if (!File.Exists(filePath))
                {
                    // A missing file is reported together with corrupted ones; repair downloads it
                    // the same way.
                    corruptedFiles.Add(filePath);
                    continue;
                }

                try
                {
                    var fileInfo = new FileInfo(filePath);
                    
                    // Check file size first (faster)
                    if (fileInfo.Length != metadata.size)
                    {
                        corruptedFiles.Add(filePath);
                        continue;
                    }

                    // Check MD5 hash
                    var localMD5 = await CalculateMD5Async(filePath);
                    if (!localMD5.Equals(metadata.md5, StringComparison.OrdinalIgnoreCase))
                    {
                        corruptedFiles.Add(filePath);
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    LogMessage($"Error verifying {fileEntry.Key}: {ex.Message}");
                    // A file that cannot be opened or read, for example because it is locked, is
                    // treated as corrupted rather than stopping the whole check.
                    corruptedFiles.Add(filePath);
                }
            }
            
            return corruptedFiles;
        }

        private async Task<string> CalculateMD5Async(string filePath)
        {
            using var md5 = MD5.Create();
            using var stream = File.OpenRead(filePath);
            // Hashing runs on a thread pool thread so large files do not freeze the window; the
            // stream and hasher are disposed after the await.
            var hashBytes = await Task.Run(() => md5.ComputeHash(stream));
            // BitConverter gives dash-separated uppercase hex, so bytes 0A FF become 0A-FF and
            // then 0aff; the comparison in VerifyFilesAsync ignores case anyway.
            return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Paths go inside single-quoted PowerShell strings, where a single quote is written as
        /// two, so a folder such as O'Brien's stays one literal.
        /// </summary>
        private static string EscapePowerShell(string value) => value.Replace("'", "''");

        private void CreateDesktopShortcut(string installPath)
        {
            try
            {
                var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                var shortcutPath = Path.Combine(desktopPath, "Battlefield 2.lnk");
                var exePath = Path.Combine(installPath, "BF2.exe");
                
                // No shortcut is made if BF2.exe is absent, for example when the manifest does not
                // contain it; nothing is logged in that case.
                if (File.Exists(exePath))
                {
                    try
                    {
                        // Use PowerShell to create shortcut (simpler than COM interop)
                        var psCommand = $"-Command \"$WshShell = New-Object -comObject WScript.Shell; $Shortcut = $WshShell.CreateShortcut('{EscapePowerShell(shortcutPath)}'); $Shortcut.TargetPath = '{EscapePowerShell(exePath)}'; $Shortcut.WorkingDirectory = '{EscapePowerShell(installPath)}'; $Shortcut.Description = 'Battlefield 2'; $Shortcut.IconLocation = '{EscapePowerShell(exePath)}'; $Shortcut.Save()\"";
                        
                        var processInfo = new ProcessStartInfo
                        {
                            FileName = "powershell.exe",
                            Arguments = psCommand,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        };
                        
                        using (var process = Process.Start(processInfo))
                        {
                            // Waits on the UI thread until PowerShell has finished saving the
                            // shortcut, so the start menu shortcut is only attempted after this
                            // one.
                            process?.WaitForExit();
                        }
                        
                        LogMessage("Created desktop shortcut");
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"Failed to create shortcut via PowerShell: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Failed to create desktop shortcut: {ex.Message}");
            }
        }

        private void CreateStartMenuShortcut(string installPath)
        {
            try
            {
                // Uses the per-user Start Menu Programs folder, creating a Battlefield 2 subfolder
                // before the executable check.
                var startMenuPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Battlefield 2");
                if (!Directory.Exists(startMenuPath))
                {
                    Directory.CreateDirectory(startMenuPath);
                }
                
                var shortcutPath = Path.Combine(startMenuPath, "Battlefield 2.lnk");
                var exePath = Path.Combine(installPath, "BF2.exe");
                
                if (File.Exists(exePath))
                {
                    try
                    {
                        var psCommand = $"-Command \"$WshShell = New-Object -comObject WScript.Shell; $Shortcut = $WshShell.CreateShortcut('{EscapePowerShell(shortcutPath)}'); $Shortcut.TargetPath = '{EscapePowerShell(exePath)}'; $Shortcut.WorkingDirectory = '{EscapePowerShell(installPath)}'; $Shortcut.Description = 'Battlefield 2'; $Shortcut.IconLocation = '{EscapePowerShell(exePath)}'; $Shortcut.Save()\"";
                        
                        var processInfo = new ProcessStartInfo
                        {
                            FileName = "powershell.exe",
                            Arguments = psCommand,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        };
                        
                        using (var process = Process.Start(processInfo))
                        {
                            process?.WaitForExit();
                        }
                        
                        LogMessage("Created start menu shortcut");
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"Failed to create shortcut via PowerShell: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Failed to create start menu shortcut: {ex.Message}");
            }
        }

        /// <summary>
        /// Close is disabled as well, leaving the window's own close box to OnClosing, which
        /// refuses while an operation runs.
        /// </summary>
        private void SetUIState(bool enabled)
        {
            InstallButton.IsEnabled = enabled;
            RepairButton.IsEnabled = enabled;
            VerifyButton.IsEnabled = enabled;
            BrowseButton.IsEnabled = enabled;
            CloseButton.IsEnabled = enabled;
        }

        private void LogMessage(string message)
        {
            var timestamp = DateTime.Now.ToString("HH:mm:ss");
            var logEntry = $"[{timestamp}] {message}";
            
            // Dispatcher.Invoke lets this run from any thread, which matters because it is passed
            // as the log callback to the peer and HTTP download services.
            Dispatcher.Invoke(() =>
            {
                LogTextBox.AppendText(logEntry + Environment.NewLine);
                LogTextBox.ScrollToEnd();
            });
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Asks only while an operation is running; with no operation the window closes
            // directly.
            if (_isOperationInProgress)
            {
                var result = MessageBox.Show("Operation is in progress. Are you sure you want to close?", 
                    "Confirm Close", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.No)
                    return;
            }
            
            Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (_isOperationInProgress)
            {
                // While an operation runs the close is cancelled and the HTTP client is kept,
                // since the operation still needs it and its finally block still touches the
                // controls.
                e.Cancel = true;
                base.OnClosing(e);
                return;
            }
            
            _httpClient?.Dispose();
            base.OnClosing(e);
        }
    }

    /// <summary>
    /// Property names are lowercase with underscores to match the manifest JSON keys, since
    /// System.Text.Json matches names case-sensitively by default.
    /// </summary>
    public class GameManifest
    {
        public string version { get; set; }
        public string mod_name { get; set; }
        /// <summary>
        /// Keys are relative paths under the game folder, possibly with backslashes; values hold
        /// the size and MD5 each file must have.
        /// </summary>
        public Dictionary<string, GameFileInfo> files { get; set; }
        /// <summary>
        /// Total size in bytes, used only for the log line after loading.
        /// </summary>
        public long total_size { get; set; }
    }

    public class GameFileInfo
    {
        /// <summary>
        /// Exact length in bytes, compared against FileInfo.Length before hashing.
        /// </summary>
        public long size { get; set; }
        /// <summary>
        /// Hex MD5 digest; compared ignoring case against the lowercase hex from CalculateMD5Async.
        /// </summary>
        public string md5 { get; set; }
    }
}
