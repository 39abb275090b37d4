namespace SELDAVO.WebApi
{
    /// <summary>
    /// What RepositoryClient keeps up to date while it reads a file's body.
    /// </summary>
    public abstract class DownloadProgressHandlerBase
    {
        public abstract ulong DownloadedAmount { get; set; }

        public abstract ulong DownloadedTotalBytes { get; set; }

        public abstract ulong DownloadSize { get; set; }

        public abstract ulong DownloadSpeed { get; set; }

        public abstract string DownloadTask { get; set; }
    }

}
