/*
 * Brings local mod folders, a plugins folder and a UserConfig folder in line with a remote
 * repository by comparing checksum databases and downloading what differs. FindChanges only
 * measures the differences per mod, while Update deletes extra files and queues each missing file,
 * either as one zip or, for pbo archives, as entry zips unpacked into a temp folder and later
 * rebuilt into the pbo. Update starts downloadThreadCount worker loops and one rebuild loop before
 * it scans, so downloads overlap the scan, and all of them share the pending queues and _progress
 * under locks. Setting _done in Update's finally lets the loops leave once the queues drain, and
 * Update waits for them before it returns.
 */
using SELDAVO.Logging;
using SELDAVO.WebApi;
using ChecksumDB;
using SwiftPbo;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace SELDAVO.Syncer
{
    /// <summary>
    /// Each instance is bound to the folders and flags given to its constructor. The queue fields
    /// are shared between the scanning code in Update and the worker loops it starts.
    /// </summary>
    public class SydaTra
    {
        private Clients _clients;
        private IUpdateProgressHandler _progress;
        private ISELDAVO2Logger _logger;
        private string _modFolder;
        private string _ts3Folder;
        private string _arma3exefolder;
        private string _tempFolder;
        /// <summary>
        /// Receives progress for syncdata and pboinfo downloads, apart from the per-worker handlers
        /// made in Update. Update adds it to DownloadHandlers only when it is missing, since it
        /// lives as long as the instance.
        /// </summary>
        private DownloadProgressHandler _indexProgress = new DownloadProgressHandler();

        private bool _isMember;
        private bool _isServer;
        /// <summary>
        /// Switches on per-entry pbo patching in Update. When it is off, every file becomes a
        /// direct download.
        /// </summary>
        private bool _useSwiftPbo;
        /// <summary>
        /// Update starts this many DownloadThread loops, each with its own DownloadProgressHandler.
        /// </summary>
        private int downloadThreadCount = 4;
        /// <summary>
        /// A queued entry is dropped after failing this many times. With 3, the failure count goes
        /// 1, 2, 3 and the entry leaves the queue on the third failure.
        /// </summary>
        private int downloadTryCount = 3;
        /// <summary>
        /// Set in Update's finally once scanning stops. DownloadThread and RebuildThread keep
        /// looping until it is true and their queues are empty.
        /// </summary>
        private bool _done = false;
        private bool _downloadDone = false;
        private bool _rebuildDone = false;


        /// <summary>
        /// Maps each pbo being patched to the entry archives still to fetch for it. An entry leaves
        /// its list after extraction, and once a list is empty DownloadNextPbo moves the pbo to
        /// pendingRebuilds. Access locks the dictionary itself.
        /// </summary>
        private Dictionary<PboInfo,List<PendingPboDownload>> pendingPboDownloads = new Dictionary<PboInfo, List<PendingPboDownload>>();
        private List<PendingDirectDownload> pendingDirectDownloads = new List<PendingDirectDownload>();
        private List<PboInfo> IncompletePbos = new List<PboInfo>();
        /// <summary>
        /// Pbos whose entries are all in their temp folder. RebuildThread takes them from the front
        /// in order.
        /// </summary>
        private List<PboInfo> pendingRebuilds = new List<PboInfo>();

        /// <summary>
        /// One zip holding one or more pbo entries, extracted into the pbo's temp folder.
        /// </summary>
        public class PendingPboDownload
        {
            /// <summary>
            /// Set while a worker holds the entry, so other workers pass over it. It is cleared
            /// again on failure.
            /// </summary>
            public bool Active;
            public int Failures;
            public string Dest;
            public FileDownloadRequestModel Request;
        }

        /// <summary>
        /// One zip that unpacks to a final file. It is used for non-pbo files, pbos that are not
        /// patched, and plugin and UserConfig files.
        /// </summary>
        public class PendingDirectDownload
        {
            public bool Active;
            public int Failures;
            /// <summary>
            /// Full destination file path. The zip is extracted into its directory, so the entry
            /// names inside the zip decide the file name.
            /// </summary>
            public string Dest;
            /// <summary>
            /// Repository size of the file, added to CompletedSize on success.
            /// </summary>
            public long FileSize { get; set; }
            public FileDownloadRequestModel Request;
        }

        /// <summary>
        /// Only stores its arguments. The folders are checked later by ValidateFolders at the start
        /// of FindChanges and Update.
        /// </summary>
        public SydaTra(Clients clients, IUpdateProgressHandler progress, ISELDAVO2Logger logger, string modFolder, string ts3folder, string arma3exefolder,string tempFolder, bool isMember, bool isServer, bool useSwiftPbo)
        {
            _logger = logger;
            _clients = clients;
            _progress = progress;
            _modFolder = modFolder;
            _ts3Folder = ts3folder;
            _tempFolder = tempFolder;
            _arma3exefolder = arma3exefolder;
            _isMember = isMember;
            _isServer = isServer;
            _useSwiftPbo = useSwiftPbo;
        }

        /// <summary>
        /// Works out, per mod, what Update would change without touching mod or plugin files; only
        /// the UserConfig folder may be created. Mods with nothing to download or delete are left
        /// out, and _progress.TotalSize is set to the summed byte counts.
        /// </summary>
        public async Task<List<ChangedModViewModel>> FindChanges()
        {

            await ValidateFolders();

            var ret = new List<ChangedModViewModel>();

            var index = await _clients.RepositoryClient.GetIndexAsync();

            // The filter below keeps a mod only when it is not members-only or the user is a
            // member, and it runs on this side. For example, a members-only mod with RunOnServer
            // alone is kept only for a member running as server.
            var mods = index.Mods.ToList();

            //Exclude mods that the user shuldn't have
            mods = mods.Where(t => (!t.MembersOnly.Value || _isMember) && ((t.RunOnClients.Value && !_isServer) || (t.RunOnServer.Value && _isServer))).ToList();

            // With nothing left after filtering, an empty list is returned and TotalSize is not
            // touched.
            if (mods.Count == 0)
            {
                _logger.Log(LogLevel.Debug, "No mods found.");
                return ret;
            }

            for (int i = 0; i < mods.Count; i++)
            {
                var changes = new ChangedModViewModel();
                changes.BytesToDownload = 0;
                changes.ModId = mods[i].ModId.Value;

                // GetRepoChecksumDB throws on any download or read failure, so one unreachable mod
                // ends the whole scan.
                var repoBaseChecksum = await GetRepoChecksumDB(mods[i]);

                string localBaseFolder = System.IO.Path.Combine(_modFolder, mods[i].FolderName);

                ChecksumDB.ChecksumDB localBaseChecksum;

                // A mod that was never installed is compared against an empty database, so every
                // repository file lands in filesToDownload.
                if (System.IO.Directory.Exists(localBaseFolder))
                {
                    localBaseChecksum = ChecksumDB.ChecksumDB.ReadFolder(localBaseFolder, _progress);
                }
                else
                {
                    localBaseChecksum = new ChecksumDB.ChecksumDB();
                }

                List<string> filesToDownload = new List<string>();
                List<string> filesToDelete = new List<string>();
                List<string> foldersToDelete = new List<string>();


                repoBaseChecksum.Compare(localBaseChecksum, filesToDownload, filesToDelete, foldersToDelete, true, "\\");
                // BytesRequired is a static on ChecksumDB. It is read straight after each Compare
                // and added to this mod's total, before the next Compare runs.
                changes.BytesToDownload += ChecksumDB.ChecksumDB.BytesRequired;
                

                // Plugin and UserConfig differences go into the same three lists, so a mod whose
                // only change is a plugin file still appears in the result. A null flag counts as
                // false.
                if (mods[i].HasTeamSpeakPlugin.HasValue)
                {
                    if (mods[i].HasTeamSpeakPlugin.Value)
                    {
                        string localTS3Folder = _ts3Folder + "\\plugins";
                        localBaseChecksum = ChecksumDB.ChecksumDB.ReadFolder(localTS3Folder, _progress);
                        var repoTS3Checksum = await GetRepoChecksumDB(mods[i], RepositoryFileType.TeamSpeakFiles);
                        repoTS3Checksum.Compare(localBaseChecksum, filesToDownload, filesToDelete, foldersToDelete,false, "\\");
                        changes.BytesToDownload += ChecksumDB.ChecksumDB.BytesRequired;
                    }
                }

                if (mods[i].HasUserConfig.HasValue)
                {
                    if (mods[i].HasUserConfig.Value)
                    {
                        // The folder is created when missing, so ReadFolder has a folder to scan
                        // even on a fresh install.
                        string userConfigFolder = _arma3exefolder + "\\UserConfig";
                        if (!System.IO.Directory.Exists(userConfigFolder))
                        {
                            System.IO.Directory.CreateDirectory(userConfigFolder);
                        }
                        localBaseChecksum = ChecksumDB.ChecksumDB.ReadFolder(userConfigFolder, _progress);
                        var repo = await GetRepoChecksumDB(mods[i], RepositoryFileType.UserConfig);
                        repo.Compare(localBaseChecksum, filesToDownload, filesToDelete, foldersToDelete, false, "\\");
                        changes.BytesToDownload += ChecksumDB.ChecksumDB.BytesRequired;
                    }
                }


                if (filesToDownload.Count > 0 || filesToDelete.Count > 0 || foldersToDelete.Count > 0)
                {
                    changes.FilesToDelete = filesToDelete;
                    changes.FoldersToDelete = foldersToDelete;
                    changes.FilesToDownload = filesToDownload;
                    ret.Add(changes);
                }

            }

            // TotalSize is overwritten rather than added to, so it reflects only this scan.
            _progress.TotalSize = ret.Sum(t => t.BytesToDownload);

            return ret;

        }

        /// <summary>
        /// Throws on the first of the three folders that is missing. For _ts3Folder the check is on
        /// its plugins subfolder, while the message names _ts3Folder itself. No asynchronous work
        /// is done.
        /// </summary>
        public async Task ValidateFolders()
        {
            if (!System.IO.Directory.Exists(_modFolder))
            {
                throw new Exception("Could not find mod folder: " + _modFolder);
            }

            if (!System.IO.Directory.Exists(_ts3Folder + "\\plugins"))
            {
                throw new Exception("Could not find TeamSpeak plugins folder: " + _ts3Folder);
            }

            if (!System.IO.Directory.Exists(_arma3exefolder))
            {
                throw new Exception("Could not find Arma 3 folder: " + _arma3exefolder);
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// An IAsyncResult that always reports completion, with "Ok" as its state and a new wait
        /// handle on every read.
        /// </summary>
        private class AsyncResult : IAsyncResult
        {
            private class ResultWaitHandle : System.Threading.WaitHandle { }
            public object AsyncState { get { return "Ok"; } }
            public System.Threading.WaitHandle AsyncWaitHandle { get { return new ResultWaitHandle(); } }
            public bool CompletedSynchronously { get { return false; } }
            public bool IsCompleted { get { return true; } }
        }

        /// <summary>
        /// Records whether the passed result has completed. RebuildDone does the same for
        /// _rebuildDone.
        /// </summary>
        private void DownloadDone(IAsyncResult result)
        {
            _downloadDone = result.IsCompleted;
        }

        private void RebuildDone(IAsyncResult result)
        {
            _rebuildDone = result.IsCompleted;
        }

        /// <summary>
        /// Takes the _progress lock, so scan text writes do not interleave with the workers'
        /// updates to the same object.
        /// </summary>
        private void SetProgressText(string progress)
        {
            lock (_progress)
            {
                _progress.ScanTask = progress;
            }
        }

        /// <summary>
        /// Brings the folders of the named mods in line with the repository. Deletions happen
        /// during the scan itself, while downloads and rebuilds run on the loops started here and
        /// finish before the finally block lets Update return.
        /// </summary>
        public async Task Update(IEnumerable<string> modset)
        {
            await ValidateFolders();
            //Reset progress
            lock (_progress)
            {
                _progress.TotalSize = 0;
                _progress.DownloadBytesSkipped =0;
                _progress.CompletedSize = 0;
            }
            // Must be false before the loops start, otherwise a worker that found the queues empty
            // would exit at once.
            _done = false;

            List<Task> DownloadTasks = new List<Task>();

            // Each worker gets its own progress handler, registered in DownloadHandlers alongside
            // _indexProgress.
            for(int i = 0; i < downloadThreadCount; i++)
            {
                var myProgress = new DownloadProgressHandler();
                _progress.DownloadHandlers.Add(myProgress);

                DownloadTasks.Add(Task.Run(async () => await DownloadThread(myProgress))); // Queue Download task threads
            }

           
            // The rebuild loop joins the same task list, so the finally block waits for it as
            // well.
            DownloadTasks.Add(Task.Run(async () => await RebuildThread())); // Queue Rebuild task threads

            if(!_progress.DownloadHandlers.Contains(_indexProgress))
            {
                _progress.DownloadHandlers.Add(_indexProgress);
            }

            // One MD5 instance hashes temp files during the scan. Only this scanning flow uses it;
            // the workers never do.
            MD5 md5 = MD5.Create();

            // However the scan ends, with no mods, an error or all queued, the workers and the
            // rebuild loop are stopped before Update returns.
            try
            {
                var index = await _clients.RepositoryClient.GetIndexAsync();
            
                // Names missing from the index map to null and are kept through the filter so
                // RemoveAll can count them. Mods dropped by the member or client/server rule are
                // removed without any log entry.
                var mods = modset.Select(m => index.Mods.FirstOrDefault(t => t.FolderName == m)).ToList();
                                                                        
                mods = mods.Where(t => t == null || ((!t.MembersOnly.Value || _isMember) && ((t.RunOnClients.Value && !_isServer) || (t.RunOnServer.Value && _isServer)))).ToList();


                if(mods.RemoveAll(t=> t == null) > 0)
                {
                    var missing = modset.Where(t => index.Mods.Any(k => k.FolderName == t) == false).ToList();
                    _logger.Log(LogLevel.Debug, "Could not find mods: " + string.Join(", ",missing));
                }


                // Returning here still runs the finally block, which sets _done and waits for the
                // idle loops to exit.
                if (mods.Count == 0)
                {
                    _logger.Log(LogLevel.Debug, "No mods in modset.");
                    return;
                }

                    // Mods are scanned one at a time, and each mod's deletions run before its
                    // downloads are queued.
                    for (int i = 0; i < mods.Count; i++)
                {
                    var repoBaseChecksum = await GetRepoChecksumDB(mods[i]);

                    string localBaseFolder = System.IO.Path.Combine(_modFolder, mods[i].FolderName);

                    ChecksumDB.ChecksumDB localBaseChecksum;

                    try
                    {
                        // A folder that cannot be read is treated as empty, so every repository
                        // file is queued again.
                        localBaseChecksum = ChecksumDB.ChecksumDB.ReadFolder(localBaseFolder, _progress);
                    }
                    catch(Exception E)
                    {
                        _logger.Log(LogLevel.Debug, new Exception("Could not read log folder: ",E));
                        localBaseChecksum = new ChecksumDB.ChecksumDB();
                    }

                    List<string> filesToDownload = new List<string>();
                    List<string> filesToDelete = new List<string>();
                    List<string> foldersToDelete = new List<string>();


                    repoBaseChecksum.Compare(localBaseChecksum, filesToDownload, filesToDelete, foldersToDelete, true, "");


                    // Delete Files
                    foreach (var file in filesToDelete)
                    {
                        // Every deletion target is checked with IsInsideFolder first. An entry
                        // that resolves outside the mod folder is logged and skipped.
                        string filePath = localBaseFolder + "\\" + file;
                        if (!IsInsideFolder(localBaseFolder, filePath))
                        {
                            _logger.Log(LogLevel.Error, "Skipping delete of file outside mod folder: " + file);
                            continue;
                        }
                        System.IO.File.Delete(filePath);

                    }

                    // Delete Folders
                    foreach (var folder in foldersToDelete)
                    {
                        string folderPath = localBaseFolder + "\\" + folder;
                        if (!IsInsideFolder(localBaseFolder, folderPath))
                        {
                            _logger.Log(LogLevel.Error, "Skipping delete of folder outside mod folder: " + folder);
                            continue;
                        }
                        // Deleted recursively, together with anything still inside it.
                        System.IO.Directory.Delete(folderPath, true);
                    }

                    lock (_progress)
                    {
                        // TotalSize grows one mod at a time as the scan goes on, so the workers
                        // may report against a total that is still rising.
                        _progress.TotalSize += ChecksumDB.ChecksumDB.BytesRequired;
                    }

                    //Download Mods
                    foreach (var pbo in filesToDownload)
                    {

                        SetProgressText("Scanning " + pbo + " (Working out paths)");

                        string destPath = _modFolder + "\\" + mods[i].FolderName + pbo;

                        // A download path outside the mod folder is logged and never queued.
                        if (!IsInsideFolder(localBaseFolder, destPath))
                        {
                            _logger.Log(LogLevel.Error, "Skipping file outside mod folder: " + pbo);
                            continue;
                        }

                        // The last path segment, so \addons\x.pbo gives x.pbo. It is used in the
                        // archive names below.
                        string pboName = pbo.Split('\\').LastOrDefault();

                        bool useDirectDownload = true;

                        //Check for pbo patching
                        SetProgressText("Scanning " + pbo + " (Checking whether or not to use pbo patching)");

                        // Patching applies only to names ending in .pbo, compared without case,
                        // and only when _useSwiftPbo is set. Any other file goes straight to the
                        // direct queue.
                        if (pbo.EndsWith(".pbo", StringComparison.InvariantCultureIgnoreCase) && _useSwiftPbo)
                        {
                            useDirectDownload = false;
                            SetProgressText("Scanning " + pbo + " (Downloading PBO Info)");
                            var pboinfo = await GetPboInfo(mods[i], pbo);

                            // A product version holding this marker means ReadPboArchive did not
                            // read the entry list. Such a pbo is not patched, and its local copy
                            // is not opened.
                            bool IsObfuscated = pboinfo.ProductEntry.ProductVersion.ToLower().Contains("obfuscated");

                            string tempdest = _tempFolder + "\\" + mods[i].FolderName;


                            PboArchive pboArchive = null;

                            if(System.IO.File.Exists(destPath) && IsObfuscated ==  false)
                            {
                                try
                                {
                                    SetProgressText("Scanning " + pbo + " (Opening existing PBO)");
                                    // A local pbo that cannot be opened leaves pboArchive null,
                                    // which falls back to a direct download of the whole file.
                                    pboArchive = new PboArchive(destPath, true);
                                }catch{ }
                            }

                            // Patching also needs every entry name to resolve inside the pbo's
                            // temp folder, because entries are extracted there and RebuildThread
                            // reads them back from there.
                            if (pboArchive == null || IsObfuscated || !pboinfo.Files.All(f => IsInsideFolder(tempdest + pbo, tempdest + pbo + "\\" + f.FileName)))
                            {
                                useDirectDownload = true;
                                SetProgressText("Scanning " + pbo + " (Skipping PBO Patching)");
                            }
                            else
                            {


                                SetProgressText("Scanning " + pbo + " (Using PBO Patching)");


                                // Mod and Destination let GetTempPath and GetDestPath work for
                                // this pbo. FileSize is what RebuildThread adds to CompletedSize
                                // once the pbo is rebuilt.
                                pboinfo.Mod = mods[i];
                                pboinfo.Destination = pbo;
                                pboinfo.FileSize = repoBaseChecksum.SizeOf(pbo);

                                List<PendingPboDownload> pboChainDownload = new List<PendingPboDownload>();

                                bool hasSmallFiles = false;

                                foreach (var fileEntry in pboinfo.Files)
                                {

                                    SetProgressText("Scanning " + pbo + " (Comparing" + fileEntry.FileName + ")");

                                    bool doDownload = true;

                                    // For example, mod folder modA and pbo \addons\x.pbo give
                                    // _tempFolder\modA\addons\x.pbo, the same folder as tempdest +
                                    // pbo below.
                                    string tempPath = GetTempPath(pboinfo);
                                    var existingEntry = pboArchive?.Files.FirstOrDefault(t => t.FileName == fileEntry.FileName);
                                    // An entry already in the local pbo with a matching MD5 is
                                    // extracted to the temp folder instead of downloaded, so the
                                    // rebuild finds every entry on disk.
                                    if (existingEntry != null)
                                    {
                                        SetProgressText("Scanning " + pbo + " (Readng existing " + fileEntry.FileName + ")");
                                        byte[] existingMD5 = pboArchive.GetMD5(existingEntry);
                                        if (CrcsMatch(existingMD5, fileEntry.Checksum))
                                        {
                                            _progress.DownloadBytesSkipped += fileEntry.DataSize;
                                            doDownload = false;
                                            pboArchive.Extract(existingEntry, GetTempPath(pboinfo) + "\\" + fileEntry.FileName);
                                        }
                                    }

                                    if (doDownload)
                                    {
                                        SetProgressText("Scanning " + pbo + " (Comparing " + fileEntry.FileName + " Checksums)");

                                        // An entry left in the temp folder by an earlier run is
                                        // reused when its MD5 still matches. If it does not match,
                                        // the file is left for the download to overwrite.
                                        if (System.IO.File.Exists(tempPath + "\\" + fileEntry.FileName))
                                        {
                                            using (var existingFile = System.IO.File.OpenRead(tempPath + "\\" + fileEntry.FileName))
                                            {
                                                if (CrcsMatch(md5.ComputeHash(existingFile), fileEntry.Checksum))
                                                {
                                                    doDownload = false;
                                                    _progress.DownloadBytesSkipped += fileEntry.DataSize;
                                                }
                                            }
                                        }
                                    }
                                    if (doDownload)
                                    {
                                        // Entries under 100000 bytes are not fetched one by one.
                                        // One of 99999 bytes only sets hasSmallFiles, while one of
                                        // 100000 gets its own zip, for example
                                        // \addons\x.pbo\data.bin.zip.
                                        if(fileEntry.DataSize < 100000)
                                        {
                                            SetProgressText("Scanning " + pbo + " (Small files required)");
                                            hasSmallFiles = true;
                                        }
                                        else
                                        {
                                            SetProgressText("Scanning " + pbo + " (Adding " + fileEntry.FileName + " to Queue)");
                                            lock (pboChainDownload)
                                            {
                                                pboChainDownload.Add(new PendingPboDownload()
                                                {
                                                    Dest = GetTempPath(pboinfo),
                                                    Request = new FileDownloadRequestModel()
                                                    {
                                                        FileName = pbo + "\\" + fileEntry.FileName+ ".zip",
                                                        ModId = mods[i].ModId,
                                                        RepositoryFileType = FileDownloadRequestModelRepositoryFileType.FileSet
                                                    }
                                                });
                                            }
                                        }
                                    }
                                }

                                // When any small entry is needed, one shared archive named after
                                // the pbo, such as \addons\x.pbo\x.pbo.smallfiles.zip, is queued
                                // and extracted into the same temp folder.
                                if (hasSmallFiles)
                                {
                                    SetProgressText("Scanning " + pbo + " (Adding small files to Queue)");
                                    lock (pboChainDownload)
                                    {
                                        pboChainDownload.Add(new PendingPboDownload()
                                        {
                                            Dest = tempdest + pbo,
                                            Request = new FileDownloadRequestModel()
                                            {
                                                FileName = pbo + "\\" + pboName + ".smallfiles.zip",
                                                ModId = mods[i].ModId,
                                                RepositoryFileType = FileDownloadRequestModelRepositoryFileType.FileSet
                                            }
                                        });
                                    }
                                }

                                SetProgressText("Scanning " + pbo + " (Adding to Queue)");
                                lock (pendingPboDownloads)
                                {
                                    // The pbo is queued even when its list is empty because every
                                    // entry matched. DownloadNextPbo then finds the empty list and
                                    // passes the pbo straight to pendingRebuilds.
                                    pendingPboDownloads.Add(pboinfo, pboChainDownload);
                                }
                            }
                        }

                        // Covers non-pbo files and every pbo that patching fell back from.
                        if (useDirectDownload)
                        {
                            SetProgressText("Scanning " + pbo + " (Adding Direct Download to Queue)");
                            lock (pendingDirectDownloads)
                            {
                                pendingDirectDownloads.Add(new PendingDirectDownload()
                                {
                                    FileSize = repoBaseChecksum.SizeOf(pbo),
                                    Dest = destPath,
                                    Request = new FileDownloadRequestModel()
                                    {
                                        FileName = pbo.EndsWith(".pbo",StringComparison.InvariantCultureIgnoreCase) ? pbo + "\\" + pboName + ".zip" : pbo + ".zip",
                                        ModId = mods[i].ModId,
                                        RepositoryFileType = FileDownloadRequestModelRepositoryFileType.FileSet
                                    }
                                });
                            }
                        }

                        SetProgressText("Finished Scanning " + pbo);

                    }

                    //Download/Compare TS3 Plugin
                    SetProgressText("Scanning " + mods[i].Name + " TeamSpeak Plugin");

                    // A null flag counts as false. The three lists are cleared first because they
                    // still hold the mod folder's results.
                    if (mods[i].HasTeamSpeakPlugin == true)
                    {
                        filesToDelete.Clear();
                        filesToDownload.Clear();
                        foldersToDelete.Clear();

                        string localTS3Folder = _ts3Folder + "\\plugins";
                        localBaseChecksum = ChecksumDB.ChecksumDB.ReadFolder(localTS3Folder, _progress);
                        var repoTS3Checksum = await GetRepoChecksumDB(mods[i], RepositoryFileType.TeamSpeakFiles);
                        repoTS3Checksum.Compare(localBaseChecksum, filesToDownload, filesToDelete, foldersToDelete, false, "\\");
                        lock (_progress)
                        {
                            _progress.TotalSize += ChecksumDB.ChecksumDB.BytesRequired;
                        }

                        // Delete Files
                        foreach (var file in filesToDelete)
                        {
                            string filePath = localTS3Folder + "\\" + file;
                            if (!IsInsideFolder(localTS3Folder, filePath))
                            {
                                _logger.Log(LogLevel.Error, "Skipping delete of file outside TeamSpeak plugins folder: " + file);
                                continue;
                            }
                            System.IO.File.Delete(filePath);

                        }

                        // Delete Folders
                        foreach (var folder in foldersToDelete)
                        {
                            string folderPath = localTS3Folder + "\\" + folder;
                            if (!IsInsideFolder(localTS3Folder, folderPath))
                            {
                                _logger.Log(LogLevel.Error, "Skipping delete of folder outside TeamSpeak plugins folder: " + folder);
                                continue;
                            }
                            System.IO.Directory.Delete(folderPath, true);
                        }


                        foreach (var item in filesToDownload)
                        {
                            // Plugin files always go through the direct queue, tagged
                            // TeamSpeakFiles, with their size taken from the plugin database.
                            string destPath = localTS3Folder + item;
                            if (!IsInsideFolder(localTS3Folder, destPath))
                            {
                                _logger.Log(LogLevel.Error, "Skipping file outside TeamSpeak plugins folder: " + item);
                                continue;
                            }
                        
                            lock (pendingDirectDownloads)
                            {
                                pendingDirectDownloads.Add(new PendingDirectDownload()
                                {
                                    FileSize = repoTS3Checksum.SizeOf(item),
                                    Dest = destPath,
                                    Request = new FileDownloadRequestModel()
                                    {
                                        FileName = item + ".zip",
                                        ModId = mods[i].ModId,
                                        RepositoryFileType = FileDownloadRequestModelRepositoryFileType.TeamSpeakFiles
                                    }
                                });
                            }
                        }
                    }


                
                    //Download/Compare User Config
                    SetProgressText("Scanning " + mods[i].Name + " User Config.");

                    // The UserConfig folder under _arma3exefolder is handled like the plugins
                    // folder, with requests tagged UserConfig.
                    if (mods[i].HasUserConfig == true)
                    {
                        filesToDelete.Clear();
                        filesToDownload.Clear();
                        foldersToDelete.Clear();

                        string userConfigFolder = _arma3exefolder + "\\UserConfig";
                        if (!System.IO.Directory.Exists(userConfigFolder))
                        {
                            System.IO.Directory.CreateDirectory(userConfigFolder);
                        }
                        localBaseChecksum = ChecksumDB.ChecksumDB.ReadFolder(userConfigFolder, _progress);
                        var repo = await GetRepoChecksumDB(mods[i], RepositoryFileType.UserConfig);
                        repo.Compare(localBaseChecksum, filesToDownload, filesToDelete, foldersToDelete, false, "\\");
                        lock (_progress)
                        {
                            _progress.TotalSize += ChecksumDB.ChecksumDB.BytesRequired;
                        }

                        // Delete Files
                        foreach (var file in filesToDelete)
                        {
                            string filePath = userConfigFolder + "\\" + file;
                            if (!IsInsideFolder(userConfigFolder, filePath))
                            {
                                _logger.Log(LogLevel.Error, "Skipping delete of file outside UserConfig folder: " + file);
                                continue;
                            }
                            System.IO.File.Delete(filePath);

                        }

                        // Delete Folders
                        foreach (var folder in foldersToDelete)
                        {
                            string folderPath = userConfigFolder + "\\" + folder;
                            if (!IsInsideFolder(userConfigFolder, folderPath))
                            {
                                _logger.Log(LogLevel.Error, "Skipping delete of folder outside UserConfig folder: " + folder);
                                continue;
                            }
                            System.IO.Directory.Delete(folderPath, true);
                        }

                        foreach (var item in filesToDownload)
                        {
                            string destPath = userConfigFolder + item;
                            if (!IsInsideFolder(userConfigFolder, destPath))
                            {
                                _logger.Log(LogLevel.Error, "Skipping file outside UserConfig folder: " + item);
                                continue;
                            }
                        
                            lock (pendingDirectDownloads)
                            {
                                pendingDirectDownloads.Add(new PendingDirectDownload()
                                {
                                    FileSize = repo.SizeOf(item),
                                    Dest = destPath,
                                    Request = new FileDownloadRequestModel()
                                    {
                                        FileName = item + ".zip",
                                        ModId = mods[i].ModId,
                                        RepositoryFileType = FileDownloadRequestModelRepositoryFileType.UserConfig
                                    }
                                });
                            }
                        }
                    }
                    SetProgressText("Finished Scanning " + mods[i].Name);
                }

                lock (_progress)
                {
                    // Clearing ScanTask marks the end of the scan, though the queues may still be
                    // draining.
                    _progress.ScanTask = null;
                }
            }
            finally
            {
                // Setting _done before waiting is what lets the loops leave once their queues are
                // empty.
                _done = true;

                // WaitAll blocks the calling thread until every worker and the rebuild loop have
                // finished. By then each queued file has been placed or dropped.
                Task.WaitAll(DownloadTasks.ToArray()); // Wait for all tasks to complete.

                // Removes the per-worker handlers and _indexProgress alike, which is why
                // _indexProgress is checked and added again at the next Update.
                _progress.DownloadHandlers.Clear();
            }
        }
        
        /// <summary>
        /// Worker loop. It tries the pbo queue first, then the direct queue, and sleeps a second
        /// when neither gave it work. An exception is logged and the loop carries on. It exits only
        /// when _done is set and both queues are empty, checked under both queue locks, taken in
        /// the same order on every pass.
        /// </summary>
        public async Task DownloadThread(DownloadProgressHandlerBase downloadProgress)
        {
            bool downloadDone = false;
            while (!downloadDone)
            {

                bool downloadedSomething = false;

                try
                {
                        downloadedSomething = await DownloadNextPbo(downloadProgress);
                        if (!downloadedSomething)
                        {
                            downloadedSomething = await DownloadNextDirect(downloadProgress);
                        }
                }
                catch(Exception E)
                {
                    _logger.Log(LogLevel.Error, E.Message);
                }

                if (!downloadedSomething)
                {
                    System.Threading.Thread.Sleep(1000);
                }

                lock (pendingDirectDownloads)
                {
                    lock (pendingPboDownloads)
                    {
                        if(_done && pendingPboDownloads.Count == 0 && pendingDirectDownloads.Count == 0)
                        {
                            downloadDone = true;
                            continue;
                        }
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Returns false only when no inactive entry exists. A failed download still returns true
        /// after clearing Active, so another pass can pick the same entry up again, until it has
        /// failed downloadTryCount times and leaves the queue.
        /// </summary>
        public async Task<bool> DownloadNextDirect(DownloadProgressHandlerBase downloadProgress)
        {
            PendingDirectDownload file;
            lock (pendingDirectDownloads)
            {

                // The entry is claimed under the list lock, so two workers never take the same
                // one.
                file = pendingDirectDownloads.FirstOrDefault(t => t.Active == false);
                if (file == null)
                {
                    return false;
                }
                lock (file)
                {
                    file.Active = true;
                }
            }

                try
                {
                    // The whole zip is held in memory before it is extracted.
                    byte[] data = await _clients.RepositoryClient.DownloadFileToMemoryAsync(file.Request, downloadProgress);
                    var archive = new System.IO.Compression.ZipArchive(new System.IO.MemoryStream(data));
                    lock (_progress)
                    {
                        downloadProgress.DownloadTask = "Unzipping " + System.IO.Path.GetFileName(file.Request.FileName);
                        _progress.RebuildProgress = 0;
                    }
                    // Extracts into the folder of Dest with overwriting, so an older copy of the
                    // file is replaced.
                    archive.ExtractToDirectory(System.IO.Path.GetDirectoryName(file.Dest), true);
                    lock (pendingDirectDownloads)
                    {
                        // The entry leaves the queue after a successful extract. A failure resets
                        // Active in the catch block, and the entry is retried until it has failed
                        // downloadTryCount times.
                        pendingDirectDownloads.Remove(file);
                    }
                    lock (_progress)
                    {
                        // CompletedSize gains the repository size of the file, not the size of the
                        // downloaded zip.
                        _progress.CompletedSize += file.FileSize;
                    }
                }
                catch (Exception E)
                {
                    _logger.Log(LogLevel.Error, new Exception("Failed to load file", E)); // Resume on failure
                    lock (pendingDirectDownloads)
                    {
                        file.Active = false;
                        if (++file.Failures == downloadTryCount)
                        {
                            pendingDirectDownloads.Remove(file);
                        }
                    }
                }


            lock (_progress)
            {
                downloadProgress.DownloadTask = null;
            }
            // Returns true whether or not the download worked, so the worker goes on without
            // sleeping.
            return true;
        }


        /// <summary>
        /// Takes one archive from the pbo queue and extracts it into the pbo's temp folder. When a
        /// pbo has no archives left, the method moves it to pendingRebuilds. It returns false only
        /// when no pbo is queued at all.
        /// </summary>
        public async Task<bool> DownloadNextPbo(DownloadProgressHandlerBase downloadProgress)
        {

            PboInfo pbo;
            PendingPboDownload file;
            List<PendingPboDownload> downloads;

            lock (pendingPboDownloads)
            {

                // Prefers a pbo with an unclaimed archive. Failing that, it takes the first pbo at
                // all, whose list may be empty or fully claimed, so the empty-list check below
                // still runs for it.
                pbo = pendingPboDownloads.FirstOrDefault(t => t.Value.Any(v => v.Active == false)).Key;


                if (pbo == null)
                {
                    pbo = pendingPboDownloads.FirstOrDefault().Key;
                }



                if (pbo == null)
                {
                    return false;
                }
            
                downloads = pendingPboDownloads[pbo];
                file = downloads.FirstOrDefault(t => t.Active == false);

                // File stays null when other workers hold every archive of the chosen pbo. In that
                // case only the rebuild check runs.
                if(file != null)
                {                   
                    lock (file)
                    {
                        file.Active = true;
                    }
                }

            }
            
                if(file!=null)
                {
                    try
                    {
                        byte[] data = await _clients.RepositoryClient.DownloadFileToMemoryAsync(file.Request, downloadProgress);
                        var archive = new System.IO.Compression.ZipArchive(new System.IO.MemoryStream(data));
                        lock (_progress)
                        {
                            downloadProgress.DownloadTask = "Unzipping " + System.IO.Path.GetFileName(pbo.PboPath);
                            _progress.RebuildProgress = 0;
                        }
                        // Archives extract straight into the temp folder named in Dest,
                        // overwriting older copies of the same entries.
                        archive.ExtractToDirectory(file.Dest, true);
                        lock (pendingPboDownloads)
                        {
                            downloads.Remove(file);
                        }
                    }
                    catch (Exception E)
                    {
                        _logger.Log(LogLevel.Error, new Exception("Failed to load file", E)); // Resume on failure
                        lock (pendingPboDownloads)
                        {
                            file.Active = false;
                            // An archive whose entry fails downloadTryCount times is left as it is.
                            if (++file.Failures == downloadTryCount)
                            {
                                pendingPboDownloads.Remove(pbo);
                            }
                        }
                    }
                }

            // Several workers can see the same empty list. The QueuedForRebuild flag, tested under
            // the pbo's lock, makes sure the pbo enters pendingRebuilds only once.
            lock (downloads)
            {
                if(downloads.Count == 0)
                {
                    lock (pbo)
                    {
                        if (!pbo.QueuedForRebuild)
                        {
                            pbo.QueuedForRebuild = true;
                            lock (pendingRebuilds)
                            {
                                pendingRebuilds.Add(pbo);
                            }
                            // Removing the pbo from pendingPboDownloads lets DownloadThread see an
                            // empty queue and exit.
                            lock (pendingPboDownloads)
                            {
                                pendingPboDownloads.Remove(pbo);
                            }                           
                        }
                    }
                }
            }

            lock (_progress)
            {
                downloadProgress.DownloadTask = null;
            }

            // Returns true even when nothing was downloaded, since a pbo was still queued.
            return true;
        }

        /// <summary>
        /// Rebuild loop. While scanning is running or either pbo queue has work, it rebuilds pbos
        /// from the front of pendingRebuilds and then sleeps a second. It must stay alive while
        /// pendingPboDownloads has entries, because those pbos still reach pendingRebuilds later.
        /// </summary>
        public async Task RebuildThread()
        {
            _rebuildDone = false;
            while (!_done || pendingPboDownloads.Count > 0 || pendingRebuilds.Count > 0)
            {

                try
                {
                    while(pendingRebuilds.Count > 0)
                    {
                        // The entry is removed only after Clone returns, so an exception leaves it
                        // at the head of the queue and the next pass tries it again.
                        var pbo = pendingRebuilds.First();

                        lock (_progress)
                        {
                            _progress.RebuildTask = "Rebuilding " + System.IO.Path.GetFileName(pbo.PboPath);

                        }

                        string destPath = GetDestPath(pbo);

                        // Clone writes the pbo at its place in the mod folder from the product
                        // entry, each entry's temp file and the checksum read from pboinfo.
                        PboArchive.Clone(destPath, pbo.ProductEntry, pbo.Files.ToDictionary(key => key.ToFileEntry(), value => GetTempPath(pbo) + "\\" + value.FileName), pbo.CheckSum);

                        lock (pendingRebuilds)
                        {
                            pendingRebuilds.RemoveAt(0);
                        }
                        lock (_progress)
                        {
                            _progress.CompletedSize += pbo.FileSize;
                            _progress.RebuildTask = null;
                        }
                        // The temp folder is deleted only after a successful rebuild, so a failed
                        // rebuild keeps the downloaded entries for the next try.
                        if (System.IO.Directory.Exists(GetTempPath(pbo)))
                        {
                            System.IO.Directory.Delete(GetTempPath(pbo),true);
                        }
                    }
                    System.Threading.Thread.Sleep(1000);
                }
                catch (Exception E)
                {
                    _logger.Log(LogLevel.Error, E.Message);
                }
            }

            await Task.CompletedTask;
            _rebuildDone = true;
        }

        /// <summary>
        /// Destination is appended to the mod folder name as it is, so it must start with a
        /// separator to form a subfolder. For example, modA and \addons\x.pbo give
        /// _tempFolder\modA\addons\x.pbo.
        /// </summary>
        public string GetTempPath(PboInfo pbo)
        {
            return _tempFolder + "\\" + pbo.Mod.FolderName + pbo.Destination;
        }

        /// <summary>
        /// Same shape as GetTempPath but rooted at _modFolder, giving the live pbo path that Clone
        /// writes.
        /// </summary>
        public string GetDestPath(PboInfo pbo)
        {
            return _modFolder + "\\" + pbo.Mod.FolderName + pbo.Destination;
        }

        /// <summary>
        /// Resolves both paths with GetFullPath so .. segments are applied, then requires the
        /// result to start with the base plus a separator, ignoring case. For base C:\mods\a,
        /// C:\mods\a\..\b\x resolves to C:\mods\b\x and fails. C:\mods\ab\x fails because of the
        /// trailing separator, and the base folder itself is not counted as inside.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string root = System.IO.Path.GetFullPath(baseFolder).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
            return System.IO.Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares byte by byte over the length of a and returns false at the first difference. A
        /// length difference is only logged at debug level.
        /// </summary>
        public bool CrcsMatch(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
            {
                _logger.Log(LogLevel.Debug, "Incorrect length CRC.");
            }
            for(int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Any failure is logged and thrown, so that it is never taken for an empty repository,
        /// whose Compare would list every local file as extra.
        /// </summary>
        public async Task<ChecksumDB.ChecksumDB> GetRepoChecksumDB(ModViewModel mod, RepositoryFileType type = RepositoryFileType.FileSet)
        {
            try
            {

                // Each database is the file syncdata.seldavo2 in the chosen set, and its progress
                // goes to _indexProgress. The enum is cast by number, so RepositoryFileType and
                // the request enum must keep matching values.
                byte[] data = await _clients.RepositoryClient.DownloadFileToMemoryAsync(new FileDownloadRequestModel() { FileName = "syncdata.seldavo2", ModId = mod.ModId, RepositoryFileType = (FileDownloadRequestModelRepositoryFileType)type }, _indexProgress);
                using (var stream = new System.IO.MemoryStream(data))
                {
                    return ChecksumDB.ChecksumDB.ReadFromStream(stream);
                }
            }
            catch (Exception E)
            {
                _logger.Log(LogLevel.Error, new Exception("Failed to download " + mod.Name + "'s  syncdata for " + Enum.GetName(typeof(RepositoryFileType), type), E));
                throw;
            }



        }


        /// <summary>
        /// Reads a 4-byte little-endian length and then that many bytes, for example a length of 16
        /// followed by a 16-byte checksum. Near the end of the stream, fewer bytes may come back.
        /// </summary>
        public static byte[] ReadByteArray(System.IO.BinaryReader reader)
        {
            int size = reader.ReadInt32();
            return reader.ReadBytes(size);
        }


        /// <summary>
        /// Fetches the pboinfo.seldavo2 file stored under the pbo's own repository path, for
        /// example \addons\x.pbo\pboinfo.seldavo2, and parses it.
        /// </summary>
        public async Task<PboInfo> GetPboInfo(ModViewModel mod, string pboFile)
        {
            byte[] data = await _clients.RepositoryClient.DownloadFileToMemoryAsync(new FileDownloadRequestModel() { FileName = pboFile + "\\pboinfo.seldavo2", ModId = mod.ModId, RepositoryFileType = FileDownloadRequestModelRepositoryFileType.FileSet }, _indexProgress);

            return await ReadPboArchive(data);
        }

        /// <summary>
        /// Reads fields in the order they were written: checksum, data start, pbo path, three
        /// product strings, the extra strings, the file count, then one record per file. Strings
        /// use BinaryReader's length-prefixed format. When the product version holds the marker, no
        /// file records are read and Files stays empty.
        /// </summary>
        public async Task<PboInfo> ReadPboArchive(byte[] data)
        {

            var ret = new PboInfo();

            using (var stream = new System.IO.MemoryStream(data))
            {
                using (System.IO.BinaryReader reader = new System.IO.BinaryReader(stream))
                {
                    ret.CheckSum = ReadByteArray(reader);
                    ret.DataStart = reader.ReadInt64();
                    ret.PboPath = reader.ReadString();
                    // The three strings fill ProductEntry in the order they are read. The extra
                    // strings are added to it below.
                    ret.ProductEntry = new ProductEntry(reader.ReadString(), reader.ReadString(), reader.ReadString(), null);

                    int addCount = reader.ReadInt32();

                    for(int i = 0; i < addCount; i++)
                    {
                        ret.ProductEntry.Addtional.Add(reader.ReadString());
                    }

                    int fileCount = reader.ReadInt32();

                    if (!ret.ProductEntry.ProductVersion.ToLower().Contains("obfuscated"))
                    {
    
                        for (int i = 0; i < fileCount; i++)
                        {
                            PboFileInfo fileInfo = new PboFileInfo();
                            // Each record has eight fields in a fixed order. Reading one out of
                            // order shifts every field and record after it.
                            fileInfo.DataSize = reader.ReadUInt64();
                            fileInfo.FileName = reader.ReadString();
                            fileInfo.OriginalFileName = ReadByteArray(reader);
                            fileInfo.OrigSize = reader.ReadUInt64();
                            fileInfo.PackingMethod = (PackingType)reader.ReadInt32();
                            fileInfo.TimeStamp = reader.ReadUInt64();
                            fileInfo.Unknown = reader.ReadUInt64();
                            fileInfo.Checksum = ReadByteArray(reader);
                            ret.Files.Add(fileInfo);
                        }

                    }
                }
            }
            
            await Task.CompletedTask;

            return ret;
        }
    }
}
