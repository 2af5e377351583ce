namespace EvnoRex.Models
{
    public class AudioResetResult
    {
        public int DeletedCount { get; set; }
        public int FailedCount { get; set; }
        public string? BackupDirectory { get; set; }
        public bool HasFailures => FailedCount > 0;
        /// <summary>
        /// True once any file was copied, even if its delete then failed.
        /// </summary>
        public bool HasBackup => !string.IsNullOrEmpty(BackupDirectory);
    }
}
