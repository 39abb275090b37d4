/*
 * Holds the header fields of one entry in a PBO archive and converts them into a SwiftPbo
 * FileEntry, turning the packing enum into the numeric packing-method value that FileEntry takes.
 */
namespace SELDAVO.Syncer
{
    using System;

    using SwiftPbo;

    public class PboFileInfo
    {
        public ulong DataSize { get; set; }

        public string FileName { get; set; }

        public byte[] OriginalFileName { get; set; }

        public ulong OrigSize { get; set; }

        public PackingType PackingMethod { get; set; }

        public ulong TimeStamp { get; set; }

        public ulong Unknown { get; set; }

        public byte[] Checksum { get; set; }

        /// <summary>
        /// Maps Uncompressed to 0 and Compressed to a fixed constant; any other enum value throws,
        /// so ToFileEntry also throws for it.
        /// </summary>
        public ulong PackingMethodType
        {
            get
            {
                switch (this.PackingMethod)
                {
                    case PackingType.Uncompressed:
                        {
                            return 0;
                        }

                    case PackingType.Compressed:
                        {
                            return 0x43707273;
                        }

                    default:
                        {
                            throw new Exception("Invalid packing type");
                        }
                }
            }
        }

        /// <summary>
        /// Passes PackingMethodType rather than PackingMethod, so an invalid packing type fails
        /// here.
        /// </summary>
        public FileEntry ToFileEntry()
        {
            return new FileEntry(this.FileName, this.PackingMethodType, this.OrigSize, this.TimeStamp, this.DataSize, this.Unknown, this.OriginalFileName);
        }
    }

}
