/*
 * Describes one mod's pending changes: paths to delete or download, plus total bytes to download.
 */
using System.Collections.Generic;

namespace SELDAVO.Syncer
{
    public class ChangedModViewModel
    {
        public int ModId;

        public List<string> FilesToDelete;

        public List<string> FilesToDownload;

        public List<string> FoldersToDelete;

        public long BytesToDownload;

    }

}
