/*
 * Synchronizes one environment folder from a source handler to a destination handler through an
 * IGTSyncWorker. DoWork checks the license, waits for the source lock file to clear, creates an
 * environment lock file and runs DoSync. DoSync flattens the source and local metadata trees into
 * folder and file lists, deletes what the source lacks, creates new folders, queues new or changed
 * files, and CopyFiles starts bounded parallel copy tasks. A CountdownEvent holds one count for
 * DoWork plus one per queued file, so DoWork waits until every copy task has signalled. At the
 * end, DoWork unregisters the environment, signals the caller's wait handle, reports the result
 * and runs the callback if anything changed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using lanvivik;

using dalsavik.Information;
using dalsavik.Sync.Handler;
using dalsavik.Sync.Worker;

using NLog;

namespace dalsavik.Sync {
    public class GTSyncher : IDisposable {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly string _name;

        private readonly bool _needsLicense;

        /// <summary>
        /// True only when the first constructor added the environment to EnvironmentAtSync; only
        /// then does DoWork remove it again.
        /// </summary>
        private readonly bool _registered;

        private readonly IGTSyncWorker _syncWorker;

        /// <summary>
        /// Maps each source file to be copied to its full destination path.
        /// </summary>
        private readonly ConcurrentDictionary<GTFileInfo, string> _toCopy;

        /// <summary>
        /// Set when a folder or file is deleted or a file is queued for copy; it decides whether
        /// DoWork's callback runs.
        /// </summary>
        private bool _depotChanged;

        private int _filesToCopy;

        private long _sizeToCopy;

        private GTUpdateInformation _updateInfo;

        /// <summary>
        /// Created by DoWork with count 1; SearchFilesToCopy adds one per queued file and each copy
        /// task signals once.
        /// </summary>
        private CountdownEvent _waitEvent;

        /// <summary>
        /// If the environment is already being synchronized, the constructor returns at once: no
        /// work starts and waitHandle is not signalled. With sync true, DoWork runs on the calling
        /// thread; otherwise it runs on a new thread.
        /// </summary>
        public GTSyncher(string sourceFolder, string environment, IGTSyncWorker worker, CountdownEvent waitHandle, Action<IGTSyncHandler> action = null, bool needsLicense = true, bool sync = false) {
            if (GTGlobals.Instance.EnvironmentAtSync.Contains(environment)) return;
            GTGlobals.Instance.EnvironmentAtSync.Add(environment);
            _registered = true;
            _needsLicense = needsLicense;
            _syncWorker = worker;
            _name = Config.GTServiceConfig.ComputerName;
            _toCopy = new ConcurrentDictionary<GTFileInfo, string>();
            if (sync)
                DoWork(sourceFolder, environment, waitHandle, action);
            else
                new Thread(() => DoWork(sourceFolder, environment, waitHandle, action)).Start();
        }

        /// <summary>
        /// This overload skips the in-progress check and always requires a license; it leaves the
        /// registration of another sync of the environment in place.
        /// </summary>
        public GTSyncher(string sourceFolder, string environment, IGTSyncWorker worker, CountdownEvent waitHandle, string computerName, Action<IGTSyncHandler> action = null) {
            _needsLicense = true;
            _syncWorker = worker;
            _name = computerName ?? Config.GTServiceConfig.ComputerName;
            _toCopy = new ConcurrentDictionary<GTFileInfo, string>();
            new Thread(() => DoWork(sourceFolder, environment, waitHandle, action)).Start();
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Signals and disposes the wait event. Exceptions are ignored, such as the one thrown when
        /// its count is already zero.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!disposing) {
                return;
            }

            try {
                _waitEvent?.Signal();
            }
            catch { }

            try {
                _waitEvent?.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Adds to the progress totals only; the two named DLLs and "~tmp" files are left out, but
        /// the caller still queues them for copy.
        /// </summary>
        private void AddFileInfo(GTFileInfo fi) {
            if (string.Equals(fi.Name, "gt_user_x86e_win64.dll", StringComparison.OrdinalIgnoreCase)) return;
            if (string.Equals(fi.Name, "SQLite.Interop.dll", StringComparison.OrdinalIgnoreCase)) return;
            if (fi.Name.EndsWith("~tmp", StringComparison.OrdinalIgnoreCase)) return;

            Interlocked.Increment(ref _filesToCopy);
            Interlocked.Add(ref _sizeToCopy, fi.Length);
        }

        /// <summary>
        /// Descends through the first child of each level until a level contains a file. Returns
        /// whether that first file has an MD5 hash; an empty folder on the way gives false.
        /// </summary>
        private static bool CompareMd5Hashes(GTMetaData source) {
            while (true) {
                if (source.Data.Any(x => x.Type == GTPathType.File))
                    return !string.IsNullOrWhiteSpace(source.Data.First(x => x.Type == GTPathType.File).Md5Hash);
                if (!source.Data.Any())
                    return false;
                source = source.Data.First();
            }
        }

        /// <summary>
        /// Returns once every task has been started, not when the copies finish; DoWork waits for
        /// them on _waitEvent.
        /// </summary>
        private void CopyFiles() {
            GTSyncGlobalInformation.Instance.SendStartCopy();
            // The semaphore limits running copy tasks to 2 on machines with fewer than 4
            // processors, and to 20 otherwise.
            var maxThreads = Environment.ProcessorCount < 4 ? 2 : 20;

            var semaphore = new SemaphoreSlim(maxThreads);
            using (var toCopyKeys = _toCopy.GetEnumerator()) {
                while (toCopyKeys.MoveNext()) {
                    var kvp = toCopyKeys.Current;
                    semaphore.Wait();

                    Task.Factory.StartNew(() => {
                        try {
                            // The entry for this DLL is counted as finished without being copied.
                            if (!kvp.Value.EndsWith("gt_user_x86e_win64.dll")) {
                                _syncWorker.CopyFile(kvp.Key.DirectoryName, kvp.Value, kvp.Key);
                            }

                            GTSyncGlobalInformation.Instance.SendFinishedFile(kvp.Key.Length);
                            Logger.Info("Copied File: {0}", kvp.Key.FullName);
                        }
                        catch (Exception e) {
                            Logger.Error(e);
                        }
                        finally {
                            // The release and signal run in finally, so a failed copy still frees
                            // a slot and lowers the count, and DoWork's Wait can return.
                            semaphore.Release();
                            _waitEvent.Signal();
                        }
                    }).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Folders present in the source list but not in the destination list are created under the
        /// destination root; leading backslashes are trimmed first so that Combine does not produce
        /// a doubled separator.
        /// </summary>
        private void CreateNewFolders(IEnumerable<string> sourceFolders, IEnumerable<string> destFolders, string destRootDir, string environment) {
            Logger.Info("Searching for new folders in {0}", Path.Combine(destRootDir, environment));
            var folders = sourceFolders.Except(destFolders).ToList();
            if (folders.Any()) {
                Logger.Info("Found {0} new folders", folders.Count());
            }
            foreach (var newDir in folders.Select(newFolder => _syncWorker.Destination.Combine(destRootDir, newFolder.TrimStart('\\')))) {
                Logger.Info("Creating folder {0}", newDir);
                _syncWorker.Destination.CreateDirectory(newDir);
            }
        }

        /// <summary>
        /// Order matters: deletions run before folder creation and copy selection, and deleted
        /// paths are also removed from sourceFiles so they are not queued.
        /// </summary>
        private void DoSync(string sourceFolder, string environment) {
            var destRootDir = string.Empty;
            var destFiles = new List<GTFileInfo>();
            var destFolders = new List<string>();
            var sourceFiles = new List<GTFileInfo>();
            var sourceFolders = new List<string>();

            // The local structure zip is deleted before the source copy is loaded.
            _syncWorker.Destination.FileDelete(Path.Combine(environment, "gardenor_filetree_structure.zip"));
            Logger.Debug("Loading structure zip from server {0}", sourceFolder);
            var sourceMetaData = _syncWorker.Source.GetMetaData(sourceFolder, "gardenor_filetree_structure.zip", environment);
            var sourceRootDir = _syncWorker.Source.GetParent(sourceFolder);
            GetAllFilesAndFolders(sourceMetaData, sourceRootDir, sourceRootDir, sourceFolders, sourceFiles, _syncWorker.Source);
            var relativeSourceFiles = MakeFilesRelative(sourceFiles, sourceRootDir);
            Logger.Debug("Information from {0} generated.", environment);

            Logger.Debug("Generating local file structure {0}", destRootDir);
            var localMetaData = new GTMetaData(environment);
            destRootDir = _syncWorker.Destination.GetParent(environment);
            GetAllFilesAndFolders(localMetaData, destRootDir, destRootDir, destFolders, destFiles, _syncWorker.Destination);
            var relativeDestFiles = MakeFilesRelative(destFiles, destRootDir);
            Logger.Debug("Information from {0} generated.", destRootDir);

            // Checked after both trees are built; GetAllFilesAndFolders returns at once on null
            // metadata, so a missing source zip leaves the source lists empty instead of throwing.
            if (sourceMetaData == null) {
                var e = "Cannot sync with main server,  " + _syncWorker.Source.Combine(sourceFolder, "gardenor_filetree_structure.zip") + " not found";
                Logger.Error(e);
                _updateInfo.ErrorCount++;
                _updateInfo.Error = e;
                return;
            }

            CompareMd5Hashes(sourceMetaData);

            SearchForDeletedFolders(sourceFiles, sourceFolders, destFolders, destRootDir, environment);
            SearchForDeletedFiles(sourceFiles, destRootDir, relativeDestFiles, relativeSourceFiles, environment);
            CreateNewFolders(sourceFolders, destFolders, destRootDir, environment);
            SearchFilesToCopy(sourceFiles, sourceRootDir, destRootDir, environment);

            CopyFiles();
            // If the structure zip is still not present locally, the source metadata is requested
            // again.
            if (!File.Exists(Path.Combine(destRootDir, environment, "gardenor_filetree_structure.zip")))
                _syncWorker.Source.GetMetaData(sourceFolder, "gardenor_filetree_structure.zip", environment);
        }

        private void DoWork(string sourceFolder, string environment, CountdownEvent waitHandle, Action<IGTSyncHandler> action) {
            if (environment == null || sourceFolder == null) {
                return;
            }
            Thread.Sleep(10);

            // This initial count belongs to DoWork and is signalled only after DoSync has queued
            // every file.
            _waitEvent = new CountdownEvent(1);

            // Without a license, a shutdown status is sent, the environment is unregistered and
            // waitHandle is signalled before returning, so nothing is synchronized.
            if (_needsLicense && !GTMain.Globals.LicenseManager.CheckOutLicense()) {
                var info = new GTShutDownInformation();
                info.ErrorMessage = "No valid license found on server " + GTMain.Globals.Config["service.lic.server"];
                info.ShutDownTime = DateTime.UtcNow.ToString();
                Logger.Error("No valid license found on server {0}", GTMain.Globals.Config["service.lic.server"]);
                Logger.Error("Synchronization disabled!");
                info.SendStatusShutDownAsync().ConfigureAwait(false);
                if (_registered) GTGlobals.Instance.EnvironmentAtSync.Remove(environment);
                waitHandle.Signal();
                return;
            }

            Logger.Info("Starting synchronize {0}", environment);

            var syncLockFile = _syncWorker.Source.Combine(sourceFolder, ".syncLock");
            var syncEnvLockFile = _syncWorker.Source.Combine(environment, ".syncLock");
            var sw = new Stopwatch();

            _updateInfo = new GTUpdateInformation(environment) { EnvName = environment };

            var loopCounter = 0;
            try {
                // Waits up to 31 times for 60 seconds each while the source lock exists, then
                // continues even if the lock is still there.
                while (_syncWorker.Source.FileExists(syncLockFile) && loopCounter <= 30) {
                    Logger.Info("Found syncLock for environment {0}. Waiting 60 sec.", environment);
                    Thread.Sleep(60000);
                    loopCounter++;
                }

                Logger.Debug("Creating syncLock File.");

                using (var syncLock = File.Create(syncEnvLockFile)) {
                    syncLock.Close();
                    sw.Start();
                    // Trailing separators are trimmed so that later Path.Combine and Combine calls
                    // see a bare environment name.
                    DoSync(sourceFolder, environment.TrimEnd('\\', '/'));
                    _waitEvent.Signal();
                    // Blocks until every copy task has signalled. If DoSync throws, this wait is
                    // skipped and the catch records the error.
                    _waitEvent.Wait();
                }
            }
            catch (Exception e) {
                _updateInfo.ErrorCount++;
                _updateInfo.Error = "Couldn't create objects for comparison. most likely source data is updated right now.";
                Logger.Error("Couldn't create objects for comparison. most likely source data is updated right now.");
                Logger.Error(e);
            }
            finally {
                // Always unregisters the environment it registered and signals waitHandle, so a
                // batch waiting on all environments is released even on error.
                if (_registered) GTGlobals.Instance.EnvironmentAtSync.Remove(environment);
                sw.Stop();
                Logger.Info("Synchronization of {0} took : {1}", Path.GetFileName(environment), sw.Elapsed);
                waitHandle.Signal();
                // CurrentCount is the number of environments in the batch that have not yet
                // signalled.
                Logger.Info("Waiting for {0} environments to update", waitHandle.CurrentCount);
                SendUpdateInfo(_updateInfo);
                if (File.Exists(syncEnvLockFile))
                    _syncWorker.Destination.FileDelete(syncEnvLockFile);
                // The callback receives the source handler and runs only if this sync deleted or
                // queued something.
                if (_depotChanged && action != null)
                    action(_syncWorker.Source);
            }
        }

        /// <summary>
        /// Recursively adds each folder's path relative to root and each file as a GTFileInfo. With
        /// the base Combine, root "/a" and name "env", the folder becomes "/a/env" and is stored as
        /// "env". Replace removes every occurrence of root in the path, not only the prefix.
        /// </summary>
        private static void GetAllFilesAndFolders(GTMetaData metaData, string source, string root, ICollection<string> folders, ICollection<GTFileInfo> files, IGTSyncHandler handler) {
            if (metaData == null)
                return;

            var currentFolderName = handler.Combine(source, metaData.Name);
            folders.Add(currentFolderName.Replace(root, string.Empty).Trim('/').Trim('\\'));

            foreach (var child in metaData.Data) {
                if (child.Type == GTPathType.File) {
                    files.Add(new GTFileInfo(child, root, handler.Combine));
                }
                else {
                    GetAllFilesAndFolders(child, currentFolderName, root, folders, files, handler);
                }
            }
        }

        /// <summary>
        /// A file counts as changed if its length differs or its UTC write times are more than one
        /// second apart: 1.5 s apart is different, 0.8 s is not.
        /// </summary>
        private static bool IsDifferent(GTFileInfo remoteFileInfo, GTFileInfo clientFileInfo) {
            var isDifferent = remoteFileInfo.Length != clientFileInfo.Length ||
                              Math.Abs((clientFileInfo.LastWriteTimeUtc - remoteFileInfo.LastWriteTimeUtc).TotalSeconds) > 1;
            if (isDifferent) {
                Logger.Debug("File {0} is different. Mark for copy", remoteFileInfo.FullName);
            }
            else {
                Logger.Debug("File {0} has not changed.", remoteFileInfo.FullName);
            }
            return isDifferent;
        }

        /// <summary>
        /// Cuts the root prefix by length and trims leading separators: "C:\\root\\env\\x.txt" with
        /// root "C:\\root" gives "env\\x.txt".
        /// </summary>
        private static IEnumerable<string> MakeFilesRelative(IEnumerable<GTFileInfo> directories, string rootPath) {
            return directories.Select(fi => fi.FullName.Substring(rootPath.Length).TrimStart('\\', '/')).ToList();
        }

        private void SearchFilesToCopy(IEnumerable<GTFileInfo> sourceFiles, string sourceRoot, string destRootDir, string environment) {
            Logger.Info("Searching for modified files in {0}", Path.Combine(destRootDir, environment));
            // Uses 2 parallel checks on machines with fewer than 4 processors, and 4 otherwise.
            var options = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount < 4 ? 2 : 4 };

            Parallel.ForEach(sourceFiles, options, (fi, state) => {
                Thread.Sleep(10);
                if (fi == null) return;
                var destFileName = "";
                try {
                    Logger.Debug("Checking file {0} for changes.", fi.FullName);
                    destFileName = _syncWorker.Destination.Combine(destRootDir, _syncWorker.Source.GetRelative(fi.FullName, sourceRoot));
                    // The existence check uses the local file system, so the destination path has
                    // to be a local path.
                    if (!File.Exists(destFileName)) {
                        _depotChanged = true;
                        Logger.Debug("File {0} not exists local. Mark for copy", destFileName);
                        AddFileInfo(fi);
                        _toCopy.TryAdd(fi, destFileName);
                        // Each queued file adds one count, matching the single signal that its
                        // copy task sends.
                        _waitEvent.AddCount();
                        return;
                    }

                    var localFileInfo = new GTFileInfo(new FileInfo(destFileName));

                    if (!IsDifferent(fi, localFileInfo))
                        return;

                    _depotChanged = true;
                    _toCopy.TryAdd(fi, destFileName);
                    AddFileInfo(fi);
                    _waitEvent.AddCount();
                }
                catch (Exception e) {
                    Logger.Error("Error checking difference {0} / {1} Cause: {2}", fi.FullName, destFileName, e.Message);
                    Logger.Debug(e);
                }
            });
            // Passes the totals gathered by AddFileInfo to the shared progress status once all
            // checks are done.
            GTSyncGlobalInformation.Instance.AddFilesToSync(_sizeToCopy, _filesToCopy);
        }

        private void SearchForDeletedFiles(List<GTFileInfo> sourceFiles, string destRootDir, IEnumerable<string> relativeDestFiles, IEnumerable<string> relativeSourceFiles, string environment) {
            Logger.Info("Searching for deleted files in {0}", Path.Combine(destRootDir, environment));
            // Compares relative paths after normalizing separators, so "env\\a.txt" and
            // "env/a.txt" are treated as the same file.
            var relFiles = relativeDestFiles.Where(destFile => relativeSourceFiles.All(sourceFile => ToComparablePath(sourceFile) != ToComparablePath(destFile))).ToList();
            if (relFiles.Any()) {
                Logger.Info("Found {0} deleted files", relFiles.Count());
            }
            foreach (var currentFile in relFiles.Select(deletedFile => _syncWorker.Destination.Combine(destRootDir, deletedFile.TrimStart('\\')))) {
                sourceFiles.RemoveAll(x => x.FullName.EndsWith(currentFile));
                Thread.Sleep(1);
                try {
                    // The structure zip is kept; the other deleted files are still deleted.
                    if (currentFile.EndsWith("gardenor_filetree_structure.zip"))
                        continue;
                    // Deleting the update log, restart.bat or the update executable does not on
                    // its own count as a change.
                    if (!currentFile.EndsWith("gardenor_update.log") && !currentFile.EndsWith("restart.bat") && !currentFile.EndsWith(Update.GTUpdateManager.UpdateExe))
                        _depotChanged = true;
                    Logger.Info("Deleting file {0}", currentFile);
                    _syncWorker.Destination.FileDelete(currentFile);
                }
                catch (Exception e) {
                    Logger.Error("Can not delete file {0}", currentFile);
                    Logger.Debug(e);
                }
            }
        }

        private void SearchForDeletedFolders(List<GTFileInfo> sourceFiles, IEnumerable<string> sourceFolders, IEnumerable<string> destFolders, string destRootDir, string environment) {
            Logger.Info("Searching for deleted folders in {0}", Path.Combine(destRootDir, environment));
            // Destination folders whose normalized path has no match in the source are deleted,
            // but only if they still exist.
            var folders = destFolders.Where(destFolder => sourceFolders.All(sourceFolder => ToComparablePath(sourceFolder) != ToComparablePath(destFolder))).ToList();
            if (folders.Any()) {
                Logger.Info("Found {0} deleted folders", folders.Count());
            }
            foreach (var currentPath in folders.Select(deletedFolder => _syncWorker.Destination.Combine(destRootDir, deletedFolder.TrimStart('\\'))).Where(currentPath => _syncWorker.Destination.DirExists(currentPath))) {
                Thread.Sleep(1);
                // Drops source files under the deleted folder so they are not queued for copy
                // later.
                sourceFiles.RemoveAll(x => x.FullName.StartsWith(currentPath));
                _depotChanged = true;
                try {
                    Logger.Info("Deleting folder {0}", currentPath);
                    _syncWorker.Destination.DeleteFolder(currentPath, true);
                }
                catch (Exception e) {
                    Logger.Error("Can not delete folder {0}", currentPath);
                    Logger.Debug(e);
                    _updateInfo.ErrorCount++;
                    _updateInfo.Error = "Can not delete folder " + currentPath;
                }
            }
        }

        private void SendUpdateInfo(GTUpdateInformation updateInfo) {
            updateInfo.SendStatus(_syncWorker, _name);
        }

        /// <summary>
        /// Normalizes a path for comparison only: "\\env\\sub\\" becomes "env/sub".
        /// </summary>
        private static string ToComparablePath(string path) {
            return path.Replace('\\', '/').Trim('/');
        }
    }
}
