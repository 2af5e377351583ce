/*
 * Downloads over HTTP into a uniquely named .part file next to the destination, then checks its
 * exact length and MD5. Only after both checks pass is the destination replaced. DownloadAsync
 * tries one URL up to three times, pausing 1 and then 2 seconds. DownloadFromSourcesAsync tries
 * each distinct URL in turn and stops at the first success.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace EvnoRex;

// Downloads to a private temp file, verifies exact size/MD5, then replaces the target.
internal static class VerifiedFileDownloader
{
    /// <summary>
    /// Only transport, IO, data and timeout errors move on to the next source. The last such error
    /// becomes the inner exception of the final IOException. An empty source list throws that
    /// IOException with no inner exception.
    /// </summary>
    public static async Task DownloadFromSourcesAsync(HttpClient client, IEnumerable<string> sources, string destination, long expectedSize, string expectedMd5, Action<string>? log = null)
    {
        Exception? lastError = null;
        foreach (string source in sources.Distinct())
        {
            log?.Invoke($"HTTP source: {source}");
            try
            {
                await DownloadAsync(client, source, destination, expectedSize, expectedMd5, log);
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or TaskCanceledException)
            {
                lastError = ex;
                log?.Invoke($"Source failed: {source} — {ex.Message}");
            }
        }
        throw new IOException("All download sources failed: " + lastError?.Message, lastError);
    }

    public static async Task DownloadAsync(HttpClient client, string url, string destination,
        long expectedSize, string expectedMd5, Action<string>? log = null)
    {
        // Metadata is validated before any directory or file is created.
        if (expectedSize < 0 || expectedMd5 is not { Length: 32 } || !expectedMd5.All(Uri.IsHexDigit))
            throw new InvalidDataException("Invalid file metadata: " + destination);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        // A GUID suffix keeps concurrent downloads to the same destination from sharing a temp
        // file.
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".part";
        // The finally deletes the temp file on every exit; after a successful move it no longer
        // exists, and errors from the delete are ignored.
        try
        {
            // The third attempt has no retry filter, so its error propagates to the caller.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();
                    // FileMode.Create truncates, so each retry starts from an empty file.
                    await using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                        await response.Content.CopyToAsync(output);
                    if (new FileInfo(temporary).Length != expectedSize)
                        throw new InvalidDataException("Downloaded file size mismatch: " + destination);
                    await using (var verified = File.OpenRead(temporary))
                    {
                        // The comparison is case-insensitive, so an expected MD5 in either case is
                        // accepted.
                        string actual = Convert.ToHexString(await MD5.HashDataAsync(verified)).ToLowerInvariant();
                        if (!actual.Equals(expectedMd5, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Downloaded file checksum mismatch: " + destination);
                    }
                    // File.Replace requires an existing destination, so File.Move handles the case
                    // where there is none.
                    if (File.Exists(destination)) File.Replace(temporary, destination, null);
                    else File.Move(temporary, destination);
                    return;
                }
                catch (Exception ex) when (attempt < 3 && ex is HttpRequestException or IOException or InvalidDataException or TaskCanceledException)
                {
                    log?.Invoke($"Download attempt {attempt}/3 failed: {ex.Message}. Retrying...");
                    // The delay grows with the attempt number: 1 second after the first failure
                    // and 2 seconds after the second.
                    await Task.Delay(TimeSpan.FromSeconds(attempt));
                }
            }
        }
        finally { try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
}
