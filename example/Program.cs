/*
 * Command-line front end that builds one SydaTra from five positional arguments and optional
 * flags. It first prints each mod's pending downloads and deletions from FindChanges, then runs
 * Update if any mod folder names follow the fifth argument. The sizes printed after each call are
 * read back from the ProgressHandler that SydaTra was given. Exit code 0 means success, 1 means an
 * exception whose message was printed, and 2 means too few arguments.
 */
namespace SELDAVO.Example
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using SELDAVO.Logging;
    using SELDAVO.Syncer;
    using SELDAVO.WebApi;

    /// <summary>
    /// Lists what the repository would change in the given folders, then updates the named mods.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.WriteLine("Usage: Example.exe <server address> <mod folder> <TeamSpeak folder> <game folder> <temp folder> [--member] [--server] [--swiftpbo] [mod folder name ...]");
                return 2;
            }

            // Arguments after the fifth are split on a leading "--". For example, "--server @a @b"
            // gives flags [--server] and modset [@a, @b]. Except also drops a repeated mod name,
            // and a flag that no Contains check below looks for is ignored.
            var flags = args.Skip(5).Where(t => t.StartsWith("--")).ToList();
            var modset = args.Skip(5).Except(flags).ToList();
            var progress = new ProgressHandler();
            // Positional order is server address, mod folder, TeamSpeak folder, game folder and
            // temp folder, followed by the membership, server and SwiftPbo switches.
            var sydaTra = new SydaTra(new Clients(args[0]), progress, new ConsoleLogger(), args[1], args[2], args[3], args[4], flags.Contains("--member"), flags.Contains("--server"), flags.Contains("--swiftpbo"));
            try
            {
                foreach (var mod in await sydaTra.FindChanges())
                {
                    Console.WriteLine("Mod " + mod.ModId + ": " + mod.BytesToDownload + " bytes");
                    Console.WriteLine("  download: " + string.Join(", ", mod.FilesToDownload));
                    Console.WriteLine("  delete files: " + string.Join(", ", mod.FilesToDelete));
                    Console.WriteLine("  delete folders: " + string.Join(", ", mod.FoldersToDelete));
                }

                // TotalSize is read right after FindChanges, so it shows the value that call left
                // in the handler.
                Console.WriteLine("TotalSize: " + progress.TotalSize);
                // With no mod names given, the run only reports and changes nothing.
                if (modset.Count > 0)
                {
                    await sydaTra.Update(modset);
                    Console.WriteLine("Updated " + progress.CompletedSize + " of " + progress.TotalSize + " bytes, " + progress.DownloadBytesSkipped + " bytes skipped");
                }

                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }
    }

    public class ConsoleLogger : ISELDAVO2Logger
    {
        public void Log(LogLevel level, string message)
        {
            Console.WriteLine(level + ": " + message);
        }

        public void Log(LogLevel level, Exception exception)
        {
            // With no inner exception the ?. gives null, and concatenation prints null as nothing,
            // so only the outer message appears.
            Console.WriteLine(level + ": " + exception.Message + " " + exception.InnerException?.Message);
        }
    }

    /// <summary>
    /// Holds the values that SydaTra sets; a program with a window would show them.
    /// </summary>
    public class ProgressHandler : IUpdateProgressHandler
    {
        public long TotalSize { get; set; }

        public long CompletedSize { get; set; }

        public ulong DownloadBytesSkipped { get; set; }

        public string ScanTask { get; set; }

        public string RebuildTask { get; set; }

        public int RebuildProgress { get; set; }

        public List<DownloadProgressHandlerBase> DownloadHandlers { get; } = new List<DownloadProgressHandlerBase>();
    }
}
