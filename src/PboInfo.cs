/*
 * Gathers what is known about one PBO archive: its file entries, location, owning mod, size,
 * checksum and rebuild flag.
 */
namespace SELDAVO.Syncer
{
    using SELDAVO.WebApi;

    using SwiftPbo;

    using System.Collections.Generic;

    public class PboInfo
    {
        /// <summary>
        /// Starts as an empty list, so callers can add entries without a null check.
        /// </summary>
        public List<PboFileInfo> Files { get; set; } = new List<PboFileInfo>();
        public string Destination { get; set; }
        public ModViewModel Mod { get; set; }
        public long FileSize { get; set; }
        public bool QueuedForRebuild { get; set; }
        public byte[] CheckSum { get; set; }
        public long DataStart { get; set; }
        public string PboPath { get; set; }
        public ProductEntry ProductEntry { get; set; }
    }



}
