/*
 * Manages named sets of optional game files under a game folder. Each set name maps to a fixed
 * list of target paths, and the server config supplies the source path, size and MD5 for each of
 * them. Files checks that metadata against the fixed list, LocalPath keeps targets inside the game
 * folder, and MatchesAsync compares size and then MD5. InspectAsync classifies a folder as
 * installed, partial, original or unknown. InstallAsync downloads only mismatching files and then
 * re-verifies the whole set.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace EvnoRex;

internal sealed class OptionalContentService
{
    internal static readonly SemaphoreSlim FileGate = new(1, 1);

    /// <summary>
    /// These archives are shared by the original and hdHud sets; Targets prefixes each one with
    /// mods/bf2/.
    /// </summary>
    private static readonly string[] Archives = { "Fonts_client.zip", "Menu_client.zip", "Menu_server.zip", "Shaders_client.zip" };

    private readonly RemoteConfig config;

    internal OptionalContentService(RemoteConfig config) => this.config = config;

    /// <summary>
    /// Makes paths comparable: \mods\bf2\x.zip and mods/bf2/x.zip both become mods/bf2/x.zip, and
    /// null becomes an empty string.
    /// </summary>
    internal static string Normalize(string path) => (path ?? "").Replace('\\', '/').TrimStart('/');

    /// <summary>
    /// The expected targets are 5 archives for original, the 4 shared archives plus 2 .bik videos
    /// for hdHud, and only Common_client.zip for commanderSpotOff. Any other name throws.
    /// </summary>
    internal static string[] Targets(string set) => set switch
    {
        "original" => Archives.Concat(new[] { "Common_client.zip" }).Select(f => "mods/bf2/" + f).ToArray(),
        "hdHud" => Archives.Select(f => "mods/bf2/" + f).Concat(new[] { "mods/bf2/Movies/M1.bik", "mods/bf2/Movies/M2.bik" }).ToArray(),
        "commanderSpotOff" => new[] { "mods/bf2/Common_client.zip" },
        _ => throw new InvalidDataException("Unknown optional file set.")
    };

    internal List<OptionalPackageFile> Files(string set)
    {
        if (config.OptionalFileSets is null || !config.OptionalFileSets.TryGetValue(set, out var files) || files is null)
            throw new InvalidDataException("Missing optionalFileSets/" + set + " in server config.json.");
        var expected = Targets(set);
        // The entry count and the count of distinct normalized targets must both equal the
        // expected count, compared case-insensitively. Together with the membership check below,
        // this forces a one-to-one match, so duplicates are rejected.
        if (files.Count != expected.Length || files.Any(f => f is null) ||
            files.Select(f => Normalize(f.TargetPath)).Distinct(StringComparer.OrdinalIgnoreCase).Count() != expected.Length)
            throw new InvalidDataException("Incomplete or duplicate file set: " + set);
        foreach (var file in files)
        {
            // Source paths are appended to the server URL, so they must be relative. They may not
            // contain a colon, an empty, . or .. segment, or any ?, # or % character. The size
            // must not be negative, and the MD5 must be 32 hex digits.
            if (!expected.Contains(Normalize(file.TargetPath), StringComparer.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(file.SourcePath) || file.SourcePath.Contains(':') ||
                file.SourcePath.StartsWith('/') || file.SourcePath.StartsWith('\\') ||
                Normalize(file.SourcePath).Split('/').Any(p => p is ".." or "." || p.Length == 0) ||
                file.SourcePath.Contains('?') || file.SourcePath.Contains('#') || file.SourcePath.Contains('%') ||
                file.Size < 0 || file.Md5 is not { Length: 32 } || !file.Md5.All(Uri.IsHexDigit))
                throw new InvalidDataException("Invalid optional file metadata: " + set);
        }
        return files;
    }

    /// <summary>
    /// A separator is appended to the root before the prefix check, so a sibling such as
    /// C:\Games\BF2x does not pass for C:\Games\BF2. GetFullPath resolves .. segments before that
    /// check.
    /// </summary>
    internal static string LocalPath(string root, string relative)
    {
        string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string result = Path.GetFullPath(Path.Combine(full, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!result.StartsWith(full, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("File path escapes the game folder.");
        return result;
    }

    /// <summary>
    /// A missing file counts as no match, and a file of the wrong size is rejected without being
    /// hashed.
    /// </summary>
    internal static async Task<bool> MatchesAsync(string path, OptionalPackageFile file)
    {
        if (!File.Exists(path) || new FileInfo(path).Length != file.Size) return false;
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        return Convert.ToHexString(await MD5.HashDataAsync(stream)).Equals(file.Md5, StringComparison.OrdinalIgnoreCase);
    }

    internal async Task<OptionalContentState> InspectAsync(string root, string set)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return OptionalContentState.Unknown;
            var files = Files(set);
            int matched = 0;
            foreach (var file in files)
                if (await MatchesAsync(LocalPath(root, file.TargetPath), file)) matched++;
            // Any matching file makes the set partial. For example, 3 of 5 matching gives Partial,
            // 5 of 5 gives Installed, and 0 falls through to the original check.
            if (matched == files.Count) return OptionalContentState.Installed;
            if (matched > 0) return OptionalContentState.Partial;
            // Original only when every file of the set still matches its original,
            // or is absent where no original exists.
            var originals = Files("original");
            foreach (var file in files)
            {
                var original = originals.FirstOrDefault(f => Normalize(f.TargetPath).Equals(Normalize(file.TargetPath), StringComparison.OrdinalIgnoreCase));
                string path = LocalPath(root, file.TargetPath);
                // A target with an original entry must match that original, while a target without
                // one, such as an hdHud video, must be absent. Anything else is Unknown.
                if (original is not null ? !await MatchesAsync(path, original) : File.Exists(path))
                    return OptionalContentState.Unknown;
            }
            return OptionalContentState.Original;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Missing or invalid config, a path escaping the folder and unreadable files all
            // report Unknown instead of throwing.
            return OptionalContentState.Unknown;
        }
    }

    /// <summary>
    /// Returns null for targets outside the original set. Single can rely on Files having already
    /// rejected duplicates.
    /// </summary>
    internal OptionalPackageFile? BaseOriginal(string target)
    {
        if (!Targets("original").Contains(Normalize(target), StringComparer.OrdinalIgnoreCase)) return null;
        return Files("original").Single(f => Normalize(f.TargetPath).Equals(Normalize(target), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The first set that lists the target decides: true only when the local file matches that
    /// set's entry. Invalid config for that set gives false.
    /// </summary>
    internal async Task<bool> IsExistingAddonAsync(string root, string target)
    {
        foreach (string set in new[] { "hdHud", "commanderSpotOff" })
        {
            if (!Targets(set).Contains(Normalize(target), StringComparer.OrdinalIgnoreCase)) continue;
            try
            {
                var file = Files(set).Single(f => Normalize(f.TargetPath).Equals(Normalize(target), StringComparison.OrdinalIgnoreCase));
                return await MatchesAsync(LocalPath(root, target), file);
            }
            catch (InvalidDataException) { return false; }
        }
        return false;
    }

    /// <summary>
    /// Returns how many files were downloaded. Files that already match are skipped, so rerunning
    /// on a fully installed set returns 0.
    /// </summary>
    internal async Task<int> InstallAsync(HttpClient client, string root, string set, IProgress<string>? progress)
    {
        var files = Files(set);
        int downloaded = 0;
        foreach (var file in files)
        {
            string path = LocalPath(root, file.TargetPath);
            if (await MatchesAsync(path, file)) { progress?.Report("Already verified: " + file.TargetPath); continue; }
            progress?.Report("Downloading: " + file.TargetPath);
            // The URL is the main server URL plus the normalized source path, which Files has
            // already limited to plain relative segments.
            await VerifiedFileDownloader.DownloadAsync(
                client, config.MainServerUrl.TrimEnd('/') + "/" + Normalize(file.SourcePath), path, file.Size, file.Md5);
            downloaded++;
        }
        // Every file is checked again after all downloads, so a file that changed after its own
        // download still fails the install.
        foreach (var file in files)
            if (!await MatchesAsync(LocalPath(root, file.TargetPath), file)) throw new IOException("Final verification failed: " + file.TargetPath);
        // Also remove previously installed HD videos when switching back to original files.
        if (set == "original")
            foreach (string p in Targets("hdHud").Where(p => p.EndsWith(".bik")))
            {
                string video = LocalPath(root, p);
                if (File.Exists(video)) File.Delete(video);
            }
        return downloaded;
    }

    /// <summary>
    /// True only for the two hdHud .bik paths, compared after normalization.
    /// </summary>
    internal static bool IsOptionalVideo(string path) => Targets("hdHud").Where(p => p.EndsWith(".bik")).Any(p => p.Equals(Normalize(path), StringComparison.OrdinalIgnoreCase));
}
