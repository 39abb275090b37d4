// Stand-in for the SwiftPbo library, which no package registry here serves. Written from its
// callers in SydaTra.cs and PboFileInfo.cs alone: it reads and writes plain PBO archives (a header
// of entries, then each entry's data in header order, then a zero byte and a 20-byte checksum).
namespace SwiftPbo
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    public enum PackingType
    {
        Uncompressed,
        Compressed
    }

    public class ProductEntry
    {
        public ProductEntry(string name, string prefix, string productVersion, List<string> additional)
        {
            this.Name = name;
            this.Prefix = prefix;
            this.ProductVersion = productVersion;
            this.Addtional = additional ?? new List<string>();
        }

        public string Name { get; set; }

        public string Prefix { get; set; }

        public string ProductVersion { get; set; }

        public List<string> Addtional { get; set; }
    }

    public class FileEntry
    {
        public FileEntry(string fileName, ulong packingMethod, ulong originalSize, ulong timeStamp, ulong dataSize, ulong unknown, byte[] originalFileName)
        {
            this.FileName = fileName;
            this.PackingMethod = packingMethod;
            this.OriginalSize = originalSize;
            this.TimeStamp = timeStamp;
            this.DataSize = dataSize;
            this.Unknown = unknown;
            this.OriginalFileName = originalFileName;
        }

        public string FileName { get; set; }

        public ulong PackingMethod { get; set; }

        public ulong OriginalSize { get; set; }

        public ulong TimeStamp { get; set; }

        public ulong DataSize { get; set; }

        public ulong Unknown { get; set; }

        /// <summary>
        /// The name's raw header bytes, written back as they were.
        /// </summary>
        public byte[] OriginalFileName { get; set; }

        internal long DataOffset { get; set; }
    }

    /// <summary>
    /// Reads an archive's header when made. The file is not held open: each call that needs an
    /// entry's data opens it again.
    /// </summary>
    public class PboArchive
    {
        private const uint ProductEntryMethod = 0x56657273;

        private readonly string _path;

        public PboArchive(string path, bool closeStream)
        {
            _path = path;
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                ReadEntryHeader(reader);
                this.ProductEntry = new ProductEntry(ReadString(reader), ReadString(reader), ReadString(reader), null);
                for (string text = ReadString(reader); text != ""; text = ReadString(reader))
                {
                    this.ProductEntry.Addtional.Add(text);
                }

                long offset = 0;
                for (var entry = ReadEntryHeader(reader); entry.FileName != ""; entry = ReadEntryHeader(reader))
                {
                    entry.DataOffset = offset;
                    offset += (long)entry.DataSize;
                    this.Files.Add(entry);
                }

                this.DataStart = reader.BaseStream.Position;
                reader.BaseStream.Seek(-20, SeekOrigin.End);
                this.Checksum = reader.ReadBytes(20);
            }
        }

        public ProductEntry ProductEntry { get; }

        public List<FileEntry> Files { get; } = new List<FileEntry>();

        public long DataStart { get; }

        public byte[] Checksum { get; }

        public byte[] GetData(FileEntry entry)
        {
            using (var stream = File.OpenRead(_path))
            {
                stream.Seek(this.DataStart + entry.DataOffset, SeekOrigin.Begin);
                return new BinaryReader(stream).ReadBytes((int)entry.DataSize);
            }
        }

        public byte[] GetMD5(FileEntry entry)
        {
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(GetData(entry));
            }
        }

        public void Extract(FileEntry entry, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, GetData(entry));
        }

        /// <summary>
        /// Writes a new archive at path: the entries in the dictionary's order, each entry's data
        /// taken from its file, closed by the checksum given.
        /// </summary>
        public static void Clone(string path, ProductEntry productEntry, Dictionary<FileEntry, string> entryToFile, byte[] checksum)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                WriteEntryHeader(writer, new byte[0], ProductEntryMethod, 0, 0, 0, 0);
                var texts = new[] { productEntry.Name, productEntry.Prefix, productEntry.ProductVersion }.Concat(productEntry.Addtional);
                foreach (var text in texts.Concat(new[] { "" }))
                {
                    writer.Write(Encoding.UTF8.GetBytes(text));
                    writer.Write((byte)0);
                }

                foreach (var entry in entryToFile.Keys)
                {
                    WriteEntryHeader(writer, entry.OriginalFileName ?? Encoding.UTF8.GetBytes(entry.FileName), entry.PackingMethod, entry.OriginalSize, entry.Unknown, entry.TimeStamp, entry.DataSize);
                }

                WriteEntryHeader(writer, new byte[0], 0, 0, 0, 0, 0);
                foreach (var file in entryToFile.Values)
                {
                    writer.Write(File.ReadAllBytes(file));
                }

                writer.Write((byte)0);
                writer.Write(checksum);
            }
        }

        private static byte[] ReadZeroTerminated(BinaryReader reader)
        {
            var bytes = new List<byte>();
            for (byte next = reader.ReadByte(); next != 0; next = reader.ReadByte())
            {
                bytes.Add(next);
            }

            return bytes.ToArray();
        }

        private static string ReadString(BinaryReader reader)
        {
            return Encoding.UTF8.GetString(ReadZeroTerminated(reader));
        }

        /// <summary>
        /// Reads a name and the five values in header order: packing method, original size,
        /// reserved, timestamp, data size.
        /// </summary>
        private static FileEntry ReadEntryHeader(BinaryReader reader)
        {
            byte[] name = ReadZeroTerminated(reader);
            uint packingMethod = reader.ReadUInt32(), originalSize = reader.ReadUInt32(), reserved = reader.ReadUInt32(), timeStamp = reader.ReadUInt32(), dataSize = reader.ReadUInt32();
            return new FileEntry(Encoding.UTF8.GetString(name), packingMethod, originalSize, timeStamp, dataSize, reserved, name);
        }

        private static void WriteEntryHeader(BinaryWriter writer, byte[] name, params ulong[] values)
        {
            writer.Write(name);
            writer.Write((byte)0);
            foreach (var value in values)
            {
                writer.Write((uint)value);
            }
        }
    }
}
