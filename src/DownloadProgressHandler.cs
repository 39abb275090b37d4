/*
 * Overrides each progress member of the base class with a plain settable auto-property, so
 * download progress values are stored and read back with no extra logic.
 */
namespace SELDAVO.Syncer
{
    using SELDAVO.WebApi;


    internal class DownloadProgressHandler : DownloadProgressHandlerBase
    {
        public override ulong DownloadedAmount
        {
            get;
            set;
        }

        public override ulong DownloadedTotalBytes
        {
            get;
            set;
        }

        public override ulong DownloadSize
        {
            get;
            set;
        }

        public override ulong DownloadSpeed
        {
            get;
            set;
        }

        public override string DownloadTask
        {
            get;
            set;
        }

    }

}
