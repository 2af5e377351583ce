namespace EvnoRex
{
    public class RelaxModFile
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
        public long Size { get; set; }
        public string Hash { get; set; } = "";
        public bool QuickUpdate { get; set; }
        public bool CheckHash { get; set; }
    }

    public class RelaxModDownloadResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; } = "";
        public string Message { get; set; } = "";
        public int FilesDownloaded { get; set; }
        public int FilesChecked { get; set; }
        public long TotalBytesDownloaded { get; set; }
        public string ModVersion { get; set; } = "";
    }
}
