namespace ChecksumDB
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;

    using SELDAVO.WebApi;

    /// <summary>
    /// A folder's files (relative path, byte size, MD5) and folders. Relative paths use '\' and
    /// begin with it, whichever machine scanned the folder, so a server's list and a local scan
    /// compare equal.
    /// </summary>
    public class ChecksumDB
    {
        /// <summary>
        /// Total byte size of the files that the most recent Compare listed for download.
        /// </summary>
        public static long BytesRequired;

        public Dictionary<string, FileChecksum> Files { get; } = new Dictionary<string, FileChecksum>();

        public List<string> Folders { get; } = new List<string>();

        public class FileChecksum
        {
            public long Size;
            public byte[] MD5;
        }

        /// <summary>
        /// Scans the folder and its subfolders, hashing each file. Throws for a folder that
        /// doesn't exist.
        /// </summary>
        public static ChecksumDB ReadFolder(string folder, IUpdateProgressHandler progress)
        {
            var ret = new ChecksumDB();
            using (var md5 = MD5.Create())
            {
                foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    if (progress != null)
                    {
                        progress.ScanTask = "Reading " + file;
                    }

                    using (var stream = File.OpenRead(file))
                    {
                        ret.Files[RelativePath(folder, file)] = new FileChecksum() { Size = stream.Length, MD5 = md5.ComputeHash(stream) };
                    }
                }
            }

            ret.Folders.AddRange(Directory.GetDirectories(folder, "*", SearchOption.AllDirectories).Select(t => RelativePath(folder, t)));
            return ret;
        }

        private static string RelativePath(string folder, string path)
        {
            return "\\" + path.Substring(folder.Length).Replace('/', '\\').TrimStart('\\');
        }

        public static ChecksumDB ReadFromStream(Stream stream)
        {
            var ret = new ChecksumDB();
            var reader = new BinaryReader(stream);
            for (int i = reader.ReadInt32(); i > 0; i--)
            {
                ret.Files[reader.ReadString()] = new FileChecksum() { Size = reader.ReadInt64(), MD5 = reader.ReadBytes(reader.ReadInt32()) };
            }

            for (int i = reader.ReadInt32(); i > 0; i--)
            {
                ret.Folders.Add(reader.ReadString());
            }

            return ret;
        }

        /// <summary>
        /// Writes the layout that ReadFromStream reads.
        /// </summary>
        public void WriteToStream(Stream stream)
        {
            var writer = new BinaryWriter(stream);
            writer.Write(Files.Count);
            foreach (var file in Files)
            {
                writer.Write(file.Key);
                writer.Write(file.Value.Size);
                writer.Write(file.Value.MD5.Length);
                writer.Write(file.Value.MD5);
            }

            writer.Write(Folders.Count);
            foreach (var folder in Folders)
            {
                writer.Write(folder);
            }

            writer.Flush();
        }

        /// <summary>
        /// Called on the repository's list with the local one. Lists each repository file that is
        /// missing locally or whose MD5 differs, and sets BytesRequired to their size. With
        /// deleteExtra it also lists the local files and folders that the repository lacks,
        /// deepest folder first so that deleting one never removes another still listed.
        /// </summary>
        public void Compare(ChecksumDB local, List<string> filesToDownload, List<string> filesToDelete, List<string> foldersToDelete, bool deleteExtra, string prefix)
        {
            var changed = Files.Where(t => !local.Files.TryGetValue(t.Key, out var mine) || !mine.MD5.SequenceEqual(t.Value.MD5)).ToList();
            filesToDownload.AddRange(changed.Select(t => prefix + t.Key));
            BytesRequired = changed.Sum(t => t.Value.Size);

            if (deleteExtra)
            {
                filesToDelete.AddRange(local.Files.Keys.Where(t => !Files.ContainsKey(t)).Select(t => prefix + t));
                foldersToDelete.AddRange(local.Folders.Except(Folders).OrderByDescending(t => t.Length).Select(t => prefix + t));
            }
        }

        /// <summary>
        /// The repository's byte size for a path as Compare listed it.
        /// </summary>
        public long SizeOf(string path)
        {
            return Files["\\" + path.TrimStart('\\')].Size;
        }
    }

}
