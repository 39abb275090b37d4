/*
 * Tests SydaTra end to end over HTTP. The constructor picks a free port, starts RepositoryServer
 * on _root/repo, writes index.json through AddMod, and fills the local mods, TeamSpeak and game
 * folders. xUnit builds a new instance for each test, so every test gets its own root, server, mod
 * list, log and progress handler, and Dispose removes them afterwards. Each test builds its
 * SydaTra through Make, which passes the shared _progress and this class as the logger, so
 * assertions can read both the progress values and the logged messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SELDAVO.Example;
using SELDAVO.Logging;
using SELDAVO.WebApi;
using SwiftPbo;
using Xunit;

namespace SELDAVO.Syncer.Tests
{
    /// <summary>
    /// Each job of SydaTra as a caller joins it, against the repository server stand-in on a free
    /// 127.0.0.1 port, on a repository and folders that each test writes under its own root.
    /// </summary>
    public class SydaTraTests : IDisposable, ISELDAVO2Logger
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string _address;
        private readonly HttpListener _server;
        private readonly List<ModViewModel> _mods = new List<ModViewModel>();
        private readonly List<string> _log = new List<string>();
        private readonly ProgressHandler _progress = new ProgressHandler();

        public SydaTraTests()
        {
            // Binding to port 0 lets the OS pick a free port. Only the number is kept; the
            // listener is stopped before the server binds that port.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            _address = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            // The server answers from _root/repo, which holds index.json and one folder per ModId,
            // each split into FileSet, TeamSpeakFiles and UserConfig.
            _server = RepositoryServer.RepositoryServer.Start(_root + "/repo", _address);

            // @a has a changed and a missing file, a plugin and a UserConfig file, and an extra
            // file and folder; the plugins and UserConfig folders hold other mods' files too.
            AddMod(1, "@a", plugin: true, userConfig: true);
            Write(_root + "/repo/1/FileSet/mod.cpp", "new");
            Write(_root + "/repo/1/FileSet/addons/x.txt", "addon");
            Write(_root + "/repo/1/TeamSpeakFiles/plug.dll", "plugin");
            Write(_root + "/repo/1/UserConfig/a/cfg.hpp", "config");
            Write(_root + "/mods/@a/mod.cpp", "old");
            Write(_root + "/mods/@a/old.txt", "old");
            Directory.CreateDirectory(_root + "/mods/@a/stale/deeper");
            Write(_root + "/ts3/plugins/other.dll", "other");
            Write(_root + "/game/UserConfig/keep.hpp", "keep");

            // The other mods leave their plugin and UserConfig flags unset (null), as an index may.
            // What FindChanges leaves out for a server without membership: members-only,
            // client-only, up to date.
            AddMod(2, "@members", membersOnly: true);
            AddMod(3, "@client", onServer: false);
            AddMod(4, "@current");
            foreach (var id in new[] { 2, 3, 4 })
            {
                Write(_root + "/repo/" + id + "/FileSet/mod.cpp", "mod");
            }

            // Of mods 2 to 4, only @current gets a local folder, and its mod.cpp matches the
            // repository's copy.
            Write(_root + "/mods/@current/mod.cpp", "mod");
            Directory.CreateDirectory(_root + "/temp");
        }

        [Fact]
        public async Task FindChangesListsWhatEachFolderNeedsAndLeavesOutModsThatDontApply()
        {
            // isServer is on and membership is off, so mod 1 is expected to be the only entry
            // listed.
            var change = Assert.Single(await Make(isServer: true).FindChanges());

            Assert.Equal(1, change.ModId);
            // Paths from all three of mod 1's file sets come back in one list, each starting with
            // two backslashes.
            Assert.Equivalent(new[] { "\\\\mod.cpp", "\\\\addons\\x.txt", "\\\\plug.dll", "\\\\a\\cfg.hpp" }, change.FilesToDownload);
            // Only old.txt is listed, so other.dll and keep.hpp, which lie outside the mod folder,
            // are not expected among the deletions.
            Assert.Equal(new[] { "\\\\old.txt" }, change.FilesToDelete);
            Assert.Equal(new[] { "\\\\stale\\deeper", "\\\\stale" }, change.FoldersToDelete);
            // 20 bytes is "new" 3 + "addon" 5 + "plugin" 6 + "config" 6.
            Assert.Equal(20, change.BytesToDownload);
            Assert.Equal(20, _progress.TotalSize);
        }

        [Fact(Timeout = 60000)]
        public async Task UpdateBringsWholeFilesAndDeletesWhatTheModLacks()
        {
            var sydaTra = Make(isServer: true);
            await sydaTra.Update(new[] { "@a" });

            Assert.Equal("new", File.ReadAllText(_root + "/mods/@a/mod.cpp"));
            Assert.Equal("addon", File.ReadAllText(_root + "/mods/@a/addons/x.txt"));
            Assert.False(File.Exists(_root + "/mods/@a/old.txt") || Directory.Exists(_root + "/mods/@a/stale"));
            Assert.Equal("plugin", File.ReadAllText(_root + "/ts3/plugins/plug.dll"));
            Assert.Equal("config", File.ReadAllText(_root + "/game/UserConfig/a/cfg.hpp"));
            // Other mods' files in the plugins and UserConfig folders must survive, so extras are
            // expected to be deleted only inside the mod's own folder.
            Assert.True(File.Exists(_root + "/ts3/plugins/other.dll") && File.Exists(_root + "/game/UserConfig/keep.hpp"));
            Assert.Equal(20, _progress.TotalSize);
            Assert.Equal(20, _progress.CompletedSize);
            // Once the update has run, a second FindChanges is expected to list nothing.
            Assert.Empty(await sydaTra.FindChanges());

            // A file that the server can't serve is given up after a few tries and logged.
            Write(_root + "/repo/1/FileSet/addons/bad.pbo", "not an archive");
            await sydaTra.Update(new[] { "@a" });
            // The logger stores only the message text, so Contains must match a whole logged line
            // exactly.
            Assert.Contains("Failed to load file", _log);
            Assert.False(File.Exists(_root + "/mods/@a/addons/bad.pbo"));

            // Syncdata that can't be had stops Update, and nothing is deleted.
            Directory.Delete(_root + "/repo/1/FileSet", true);
            // With the FileSet folder gone, MakeFile returns null for every FileSet request. The
            // server then answers 404, which EnsureSuccessStatusCode turns into the expected
            // HttpRequestException.
            await Assert.ThrowsAsync<HttpRequestException>(() => sydaTra.Update(new[] { "@a" }));
            Assert.Equal("new", File.ReadAllText(_root + "/mods/@a/mod.cpp"));
        }

        [Fact(Timeout = 60000)]
        public async Task UpdatePatchesArchivesEntryByEntryAndDownloadsObfuscatedOnesWhole()
        {
            AddMod(5, "@p");
            // Equal count and seed give equal content, so big and small appear unchanged in both
            // the repository and local archives.
            byte[] big = Bytes(120000, 1), small = Bytes(10, 2);
            var entries = new Dictionary<string, byte[]>() { { "big.bin", big }, { "data\\big2.bin", Bytes(150000, 3) }, { "small.txt", small }, { "small2.txt", Bytes(20, 4) } };
            // Compared with the repository archives, big.bin and small.txt match, while
            // data\big2.bin and small2.txt differ in both content and size.
            var old = new Dictionary<string, byte[]>() { { "big.bin", big }, { "data\\big2.bin", Bytes(140000, 5) }, { "small.txt", small }, { "small2.txt", Bytes(30, 6) } };
            MakePbo("/repo/5/FileSet/addons/p.pbo", "1.0", entries);
            MakePbo("/repo/5/FileSet/addons/o.pbo", "1.0 obfuscated", entries);
            MakePbo("/mods/@p/addons/p.pbo", "1.0", old);
            MakePbo("/mods/@p/addons/o.pbo", "1.0 obfuscated", old);

            await Make(useSwiftPbo: true).Update(new[] { "@p" });

            Assert.Equal(File.ReadAllBytes(_root + "/repo/5/FileSet/addons/p.pbo"), File.ReadAllBytes(_root + "/mods/@p/addons/p.pbo"));
            Assert.Equal(File.ReadAllBytes(_root + "/repo/5/FileSet/addons/o.pbo"), File.ReadAllBytes(_root + "/mods/@p/addons/o.pbo"));
            // Only p.pbo's matching entries are expected to count: big.bin 120000 + small.txt 10.
            // o.pbo's matching entries are not counted because that archive comes down whole.
            Assert.Equal(120000UL + 10, _progress.DownloadBytesSkipped);
            // No working folder for p.pbo is expected to be left under the temp folder.
            Assert.False(Directory.Exists(_root + "/temp/@p/addons/p.pbo"));
        }

        [Fact]
        public async Task ValidateFoldersThrowsForEachMissingFolderBeforeAnythingIsTouched()
        {
            // Each SydaTra here gets exactly one missing folder: mods, TeamSpeak or game.
            foreach (var sydaTra in new[] { Make(mods: "/none"), Make(ts3: "/none"), Make(game: "/none") })
            {
                var error = await Assert.ThrowsAsync<Exception>(() => sydaTra.Update(new[] { "@a" }));
                Assert.StartsWith("Could not find ", error.Message);
                // The message is expected to end with the missing path exactly as it was passed to
                // SydaTra.
                Assert.EndsWith(_root + "/none", error.Message);
            }

            Assert.True(File.Exists(_root + "/mods/@a/old.txt"));
            // Nothing from mod 1's plugin or UserConfig set may have been copied before the
            // exception.
            Assert.False(File.Exists(_root + "/ts3/plugins/plug.dll") || Directory.Exists(_root + "/game/UserConfig/a"));
        }

        [Fact(Timeout = 60000)]
        public async Task UpdateLogsModNamesThatTheIndexLacksAndTouchesNothing()
        {
            await Make().Update(new[] { "@nope" });

            Assert.Contains("Could not find mods: @nope", _log);
            // An empty handler list and a TotalSize of 0 show that no download was started or
            // planned.
            Assert.Empty(_progress.DownloadHandlers);
            Assert.Equal(0, _progress.TotalSize);
            // Only the folders the constructor made remain; no folder is created for the unknown
            // name.
            Assert.Equal(new[] { "@a", "@current" }, Directory.GetDirectories(_root + "/mods").Select(Path.GetFileName).OrderBy(t => t));
        }

        [Fact]
        public async Task RepositoryClientKeepsItsHandlerUpToDateAndThrowsForAnUnknownFile()
        {
            var client = new Clients(_address).RepositoryClient;
            var progress = new DownloadProgressHandler();
            // RepositoryFileType defaults to FileSet, the enum's first member, so this asks for
            // repo/1/FileSet. A name ending in ".zip" makes RepositoryServer zip the file that the
            // name minus ".zip" points to, here mod.cpp.
            var request = new FileDownloadRequestModel() { FileName = "\\mod.cpp.zip", ModId = 1 };

            byte[] data = await client.DownloadFileToMemoryAsync(request, progress);
            Assert.Equal("\\mod.cpp.zip", progress.DownloadTask);
            // RepositoryServer sets ContentLength64, so DownloadSize equals the zip's full length.
            Assert.Equal((ulong)data.Length, progress.DownloadSize);
            Assert.Equal((ulong)data.Length, progress.DownloadedAmount);

            request.FileName = "\\nothing.txt.zip";
            // nothing.txt does not exist, so MakeFile returns null and the server answers 404.
            await Assert.ThrowsAsync<HttpRequestException>(() => client.DownloadFileToMemoryAsync(request, progress));
            // EnsureSuccessStatusCode throws before any progress value is set, so the running
            // total still equals the first download's length.
            Assert.Equal((ulong)data.Length, progress.DownloadedTotalBytes);
        }

        internal static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        private static byte[] Bytes(int count, int seed)
        {
            // Byte i is i * seed truncated to 8 bits; for example, seed 3 gives 0, 3, 6, and so
            // on.
            return Enumerable.Range(0, count).Select(i => (byte)(i * seed)).ToArray();
        }

        private void AddMod(int id, string folder, bool membersOnly = false, bool onServer = true, bool? plugin = null, bool? userConfig = null)
        {
            // Every mod runs on clients, and the plugin and UserConfig flags stay null unless they
            // are given. The index is rewritten in full on each call, so it always lists every mod
            // added so far.
            _mods.Add(new ModViewModel() { ModId = id, Name = folder, FolderName = folder, MembersOnly = membersOnly, RunOnClients = true, RunOnServer = onServer, HasTeamSpeakPlugin = plugin, HasUserConfig = userConfig });
            Write(_root + "/repo/index.json", JsonConvert.SerializeObject(new RepositoryIndexViewModel() { Mods = _mods }));
        }

        private void MakePbo(string path, string version, Dictionary<string, byte[]> entries)
        {
            var files = new Dictionary<FileEntry, string>();
            foreach (var entry in entries)
            {
                // Each entry's data goes to its own numbered file under _root/data. Numbering
                // restarts with each call, so a later MakePbo overwrites these files, but only
                // after Clone at the end of this call has read them.
                string data = _root + "/data/" + files.Count;
                // Write creates the parent folder, and the entry's bytes then replace the empty
                // text.
                Write(data, "");
                File.WriteAllBytes(data, entry.Value);
                // Packing method 0 is reported by RepositoryServer as uncompressed. Original size
                // and data size are both the byte count, and the timestamp is the same for every
                // entry.
                files.Add(new FileEntry(entry.Key, 0, (ulong)entry.Value.Length, 1700000000, (ulong)entry.Value.Length, 0, Encoding.UTF8.GetBytes(entry.Key)), data);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_root + path));
            // Every archive made here gets the same product entry apart from its version, and the
            // same trailing 20 bytes. A repository archive and its local copy therefore differ
            // only in their entries.
            PboArchive.Clone(_root + path, new ProductEntry("mod", "x\\p", version, null), files, Bytes(20, 7));
        }

        private SydaTra Make(bool isServer = false, bool useSwiftPbo = false, string mods = "/mods", string ts3 = "/ts3", string game = "/game")
        {
            // Membership is always off here; every instance shares _progress and logs to this
            // class.
            return new SydaTra(new Clients(_address), _progress, this, _root + mods, _root + ts3, _root + game, _root + "/temp", false, isServer, useSwiftPbo);
        }

        void ISELDAVO2Logger.Log(LogLevel level, string message)
        {
            // The lock stops two Log calls from adding to the list at the same moment.
            lock (_log)
            {
                _log.Add(message);
            }
        }

        void ISELDAVO2Logger.Log(LogLevel level, Exception exception)
        {
            lock (_log)
            {
                _log.Add(exception.Message);
            }
        }

        public void Dispose()
        {
            // Stopping the listener ends RepositoryServer's accept loop, and the root folder is
            // then deleted with everything the test wrote.
            _server.Stop();
            Directory.Delete(_root, true);
        }
    }
}
