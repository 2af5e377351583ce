namespace EvnoRex.Models
{
    public class ModDownloadResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        public int FilesChecked { get; set; }
        public int FilesDownloaded { get; set; }
        /// <summary>
        /// This is the sum of manifest sizes of the downloaded files, not a measured count.
        /// </summary>
        public long TotalBytesDownloaded { get; set; }
        public string SourceUsed { get; set; } = "";
        public string ModVersion { get; set; } = "";
    }
}
