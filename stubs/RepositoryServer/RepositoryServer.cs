// Stand-in for the repository server, which can't be had here. It answers the two calls that
// RepositoryClient makes, making each answer when asked from a repository folder: index.json, and
// per mod <ModId>/FileSet, <ModId>/TeamSpeakFiles and <ModId>/UserConfig.
// Start: mono RepositoryServer.exe <repository folder> <address, e.g. http://127.0.0.1:5077/>
namespace SELDAVO.RepositoryServer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;

    using Newtonsoft.Json;

    using SELDAVO.WebApi;

    using SwiftPbo;

    public static class RepositoryServer
    {
        public static void Main(string[] args)
        {
            Start(args[0], args[1]);
            Console.WriteLine("Serving " + args[0] + " on " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens at address until the returned listener is stopped.
        /// </summary>
        public static HttpListener Start(string repositoryFolder, string address)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    Task.Run(() => Answer(repositoryFolder, context));
                }
            });
            return listener;
        }

        private static void Answer(string repositoryFolder, HttpListenerContext context)
        {
            byte[] body = null;
            try
            {
                if (context.Request.Url.AbsolutePath == "/api/Repository/Index")
                {
                    body = File.ReadAllBytes(Path.Combine(repositoryFolder, "index.json"));
                }
                else if (context.Request.Url.AbsolutePath == "/api/Repository/DownloadFile")
                {
                    var request = JsonConvert.DeserializeObject<FileDownloadRequestModel>(new StreamReader(context.Request.InputStream).ReadToEnd());
                    body = MakeFile(Path.Combine(repositoryFolder, request.ModId.ToString(), request.RepositoryFileType.ToString()), request.FileName);
                }

                context.Response.StatusCode = body == null ? 404 : 200;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                context.Response.StatusCode = 500;
                body = null;
            }

            if (body != null)
            {
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }

            context.Response.Close();
        }

        /// <summary>
        /// The answer to a requested name, whose separators are '\'; null where the name leaves the
        /// folder or names nothing.
        /// </summary>
        private static byte[] MakeFile(string folder, string name)
        {
            char separator = Path.DirectorySeparatorChar;
            string root = Path.GetFullPath(folder) + separator;
            string path = Path.GetFullPath(root + name.Replace('\\', separator).TrimStart(separator));
            if (!path.StartsWith(root) || !Directory.Exists(root))
            {
                return null;
            }

            if (path == root + "syncdata.seldavo2")
            {
                var stream = new MemoryStream();
                ChecksumDB.ChecksumDB.ReadFolder(root, null).WriteToStream(stream);
                return stream.ToArray();
            }

            string file = path.EndsWith(".zip") ? path.Substring(0, path.Length - 4) : null;
            if (File.Exists(file))
            {
                return Zip(new Dictionary<string, byte[]>() { { Path.GetFileName(file), File.ReadAllBytes(file) } });
            }

            int split = path.IndexOf(".pbo" + separator, StringComparison.OrdinalIgnoreCase) + 4;
            string archivePath = split < 4 ? null : path.Substring(0, split);
            if (!File.Exists(archivePath))
            {
                return null;
            }

            var archive = new PboArchive(archivePath, true);
            string rest = path.Substring(split + 1), archiveName = Path.GetFileName(archivePath);
            if (rest == "pboinfo.seldavo2")
            {
                return DescribeArchive(archive, archivePath.Substring(root.Length - 1).Replace(separator, '\\'));
            }

            if (rest == archiveName + ".zip")
            {
                return Zip(new Dictionary<string, byte[]>() { { archiveName, File.ReadAllBytes(archivePath) } });
            }

            var entries = rest == archiveName + ".smallfiles.zip"
                ? archive.Files.Where(t => t.DataSize < 100000)
                : archive.Files.Where(t => t.FileName.Replace('\\', separator) + ".zip" == rest).Take(1);
            return entries.Any() ? Zip(entries.ToDictionary(t => t.FileName, t => archive.GetData(t))) : null;
        }

        private static byte[] Zip(Dictionary<string, byte[]> files)
        {
            var stream = new MemoryStream();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (var file in files)
                {
                    using (var entry = zip.CreateEntry(file.Key.Replace('\\', '/')).Open())
                    {
                        entry.Write(file.Value, 0, file.Value.Length);
                    }
                }
            }

            return stream.ToArray();
        }

        /// <summary>
        /// Writes the archive's description in the layout that SydaTra.ReadPboArchive reads.
        /// </summary>
        private static byte[] DescribeArchive(PboArchive archive, string path)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(archive.Checksum.Length);
            writer.Write(archive.Checksum);
            writer.Write(archive.DataStart);
            writer.Write(path);
            writer.Write(archive.ProductEntry.Name);
            writer.Write(archive.ProductEntry.Prefix);
            writer.Write(archive.ProductEntry.ProductVersion);
            writer.Write(archive.ProductEntry.Addtional.Count);
            archive.ProductEntry.Addtional.ForEach(writer.Write);
            writer.Write(archive.Files.Count);
            if (!archive.ProductEntry.ProductVersion.ToLower().Contains("obfuscated"))
            {
                foreach (var entry in archive.Files)
                {
                    byte[] md5 = archive.GetMD5(entry);
                    writer.Write(entry.DataSize);
                    writer.Write(entry.FileName);
                    writer.Write(entry.OriginalFileName.Length);
                    writer.Write(entry.OriginalFileName);
                    writer.Write(entry.OriginalSize);
                    writer.Write((int)(entry.PackingMethod == 0x43707273 ? PackingType.Compressed : PackingType.Uncompressed));
                    writer.Write(entry.TimeStamp);
                    writer.Write(entry.Unknown);
                    writer.Write(md5.Length);
                    writer.Write(md5);
                }
            }

            writer.Flush();
            return stream.ToArray();
        }
    }
}
