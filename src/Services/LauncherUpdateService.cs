using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace EvnoRex.Services
{
    /// <summary>
    /// Downloads the new launcher beside the running one and starts a hidden step that replaces
    /// the running exe once this process has ended, then starts it again.
    /// </summary>
    public static class LauncherUpdateService
    {
        public static async Task PrepareAndStartAsync(HttpClient httpClient, string updateUrl, IProgress<int>? progress)
        {
            string exePath = Environment.ProcessPath ?? throw new InvalidOperationException("Не удалось определить путь лаунчера");
            // Saved beside the exe, so writing needs access to the launcher's folder.
            string downloadPath = exePath + ".update";
            // A failed download throws before any script exists, so nothing is replaced.
            await DownloadAsync(httpClient, updateUrl, downloadPath, progress);

            int pid = Environment.ProcessId;
            // The PID in the name keeps scripts of separate launcher processes apart.
            string scriptPath = Path.Combine(Path.GetTempPath(), $"EvnoRex_update_{pid}.cmd");
            File.WriteAllText(scriptPath,
                "@echo off\r\n" +
                ":wait\r\n" +
                $"tasklist /FI \"PID eq {pid}\" 2>NUL | find \"{pid}\" >NUL\r\n" +
                "if not errorlevel 1 (timeout /t 1 /nobreak >NUL & goto wait)\r\n" +
                $"move /Y \"{downloadPath}\" \"{exePath}\" >NUL\r\n" +
                $"start \"\" \"{exePath}\"\r\n" +
                "del \"%~f0\"\r\n");

            // The caller must exit after this returns; until then the script keeps waiting.
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"{scriptPath}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
        }

        internal static async Task DownloadAsync(HttpClient httpClient, string url, string destination, IProgress<int>? progress)
        {
            try
            {
                // Reading headers first lets the body stream to disk with progress instead of
                // being buffered in memory.
                using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                long? total = response.Content.Headers.ContentLength;

                // FileMode.Create truncates a leftover .update file.
                await using (var input = await response.Content.ReadAsStreamAsync())
                await using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    long received = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read));
                        received += read;
                        // With no Content-Length the comparison is false, so only 100 is reported.
                        // For example, 40 MB of 80 MB reports 50.
                        if (total > 0)
                            progress?.Report((int)(received * 100 / total.Value));
                    }
                }
                progress?.Report(100);
            }
            catch
            {
                // Any failure removes the partial file, ignoring delete errors, and then rethrows
                // the original exception.
                try { File.Delete(destination); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                throw;
            }
        }
    }
}
