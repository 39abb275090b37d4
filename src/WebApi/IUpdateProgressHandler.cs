namespace SELDAVO.WebApi
{
    using System.Collections.Generic;

    /// <summary>
    /// Implemented by the library's caller; SydaTra reads and writes these while it scans,
    /// downloads and rebuilds.
    /// </summary>
    public interface IUpdateProgressHandler
    {
        long TotalSize { get; set; }

        long CompletedSize { get; set; }

        ulong DownloadBytesSkipped { get; set; }

        string ScanTask { get; set; }

        string RebuildTask { get; set; }

        int RebuildProgress { get; set; }

        List<DownloadProgressHandlerBase> DownloadHandlers { get; }
    }

}
