using System;
using System.IO;
using System.Linq;
using EvnoRex.Models;

namespace EvnoRex.Services
{
    /// <summary>
    /// Resets Battlefield 2's sound settings (volume, quality, VOIP, push-to-talk), which the game
    /// keeps in each profile's Audio.con, keeping a copy of every file it deletes.
    /// </summary>
    public static class AudioResetService
    {
        private const string AudioConfigName = "Audio.con";

        public static string GetProfilesRoot()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Battlefield 2",
                "Profiles");
        }

        public static string[] FindAudioConfigs(string root)
        {
            if (!Directory.Exists(root))
                return Array.Empty<string>();

            // Only direct subfolders count as profiles; an Audio.con in root itself is left alone.
            return Directory.GetDirectories(root)
                .Select(profile => Path.Combine(profile, AudioConfigName))
                .Where(File.Exists)
                .ToArray();
        }

        public static string BuildBackupDirectory()
        {
            // The name has one-second resolution, so two resets within one second share a folder
            // and overwrite copies.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EvnoRex",
                "AudioBackup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        }

        public static AudioResetResult Reset(string root, string backupDirectory)
        {
            var result = new AudioResetResult();
            // With no profiles, the counts stay 0 and no backup folder is created.
            foreach (string file in FindAudioConfigs(root))
            {
                try
                {
                    // The backup keeps the profile folder name: Profiles\0001\Audio.con goes to
                    // <backup>\0001\Audio.con.
                    string profileName = Path.GetFileName(Path.GetDirectoryName(file)!);
                    string backupPath = Path.Combine(backupDirectory, profileName, AudioConfigName);
                    Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                    // Copying comes first, so a failed copy leaves the original in place and
                    // counts as a failure.
                    File.Copy(file, backupPath, true);
                    result.BackupDirectory = backupDirectory;

                    File.Delete(file);
                    result.DeletedCount++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    LauncherLogger.LogError($"[AudioReset] Не удалось сбросить {file}", ex);
                    result.FailedCount++;
                }
            }
            return result;
        }
    }
}
