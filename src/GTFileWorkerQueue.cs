/*
 * Keeps an in-memory GTMetaData tree for one root folder and writes it as
 * gardenor_filetree_structure.zip in that root, rewriting it after each burst of file events.
 * Enqueue, called on watcher threads, creates a .syncLock file, resets a countdown to DefaultDelay
 * seconds, queues the event, forwards it to the satellite share queues and signals the worker. The
 * worker runs WaitForEvent, then DoWork, then Dequeue: it sleeps until the countdown reaches zero,
 * then applies Changed and Renamed events to the tree. Any other event type, or any failure,
 * clears _isValid, and the tree is then rebuilt from disk before the listing is written and the
 * lock file is deleted.
 */
namespace dalsavik {
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using lanvivik;
    using dalsavik;
    using dalsavik.FileListGenerator.SatelliteShares;
    using Information;
    using Newtonsoft.Json;
    using NLog;

    public class GTFileWorkerQueue : IDisposable {
        /// <summary>
        /// Seconds of quiet after the last event before the worker processes the queue. It is read
        /// each time Enqueue resets the countdown and when a queue is created.
        /// </summary>
        public static int DefaultDelay { get; set; } = 10;

        /// <summary>
        /// Static, so shared by every queue instance and keyed by share name. Every event enqueued
        /// on any root is forwarded to all entries.
        /// </summary>
        public static ConcurrentDictionary<string, GTSatelliteShareQueue> SatQueue { get; } = new ConcurrentDictionary<string, GTSatelliteShareQueue>();

        private readonly ConcurrentQueue<GTFileEvent> _fileEventQueue = new ConcurrentQueue<GTFileEvent>();

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly string _caddepotPath;

        private readonly bool _hash;

        private readonly string _rootDir;

        private readonly string _syncLockFile;

        private readonly Thread _workerThread;

        /// <summary>
        /// Seconds left before processing. DoWork counts it down and Enqueue resets it, both
        /// through Interlocked.
        /// </summary>
        private int _delay = DefaultDelay;

        /// <summary>
        /// The tree that is serialized; Dequeue replaces it whole when _isValid is false.
        /// </summary>
        private GTMetaData _dirObjs;

        private bool _isInterrupted;

        /// <summary>
        /// False means the tree may no longer match the disk.
        /// </summary>
        private bool _isValid = true;

        /// <summary>
        /// Null until the worker's first round; WaitForEvent then recreates it on every round.
        /// </summary>
        private ManualResetEvent _signalEvent;

        public GTFileWorkerQueue(string rootDir, bool hash) {
            _rootDir = rootDir;
            _hash = hash;
            // The parent of the root is used as rootPath, so DirectoryName values start with the
            // root's own name. For example, root C:\depot\proj gives C:\depot, and the file
            // C:\depot\proj\a\b.txt gets DirectoryName "proj\a".
            _caddepotPath = Directory.GetParent(_rootDir.Trim('\\')).FullName;
            _syncLockFile = Path.Combine(_rootDir, ".syncLock");
            Logger.Info("Starting Queue {0}", rootDir);
            // The whole tree is scanned synchronously, and the first listing written, before the
            // worker starts.
            _dirObjs = new GTMetaData(_rootDir, GTPathType.Folder, _caddepotPath, _hash);
            WriteJson();
            // The share queues are started in the background and are not awaited; a failure is
            // logged.
            if (_rootDir.Contains(GTMain.Globals.CaddepotFolder)) StartSatelliteSharesAsync(rootDir).ContinueWith(t => Logger.Error(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            // Until this thread has created _signalEvent, signals from Enqueue fail and are
            // retried by ReleaseThreadLock.
            _workerThread = new Thread(WaitForEvent);
            _workerThread.Start();
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {
            // Errors while stopping are ignored so that the event is still disposed.
            try { StopThread(); } catch { }
            _signalEvent?.Dispose();
        }

        public void Enqueue(GTFileEvent fileEvent) {
            //create temporary syncFile for delayed queue worker, so we can wait because something happend in the filesystem
            try { using (File.Create(_syncLockFile)) { Interlocked.Exchange(ref _delay, DefaultDelay); } } catch (Exception x) { Logger.Error("GTFileWorkerQueue could not create syncLock {0}", _syncLockFile); Logger.Error(x); }

            _fileEventQueue.Enqueue(fileEvent);
            try {
                // Every event is forwarded to every share queue, whatever root produced it.
                if (SatQueue != null && SatQueue.Count > 0) foreach (var queue in SatQueue.Values) queue.Enqueue(fileEvent);
            } catch (Exception x) { Logger.Error("Problems with share queue for {0}", fileEvent.FullPath); Logger.Error(x); }

            // This wakes the worker if it is waiting. The first attempt does not sleep.
            ReleaseThreadLock(0);
        }

        public void StopThread() {
            try {
                Logger.Info("Stopping Worker Thread");
                // WaitForEvent checks this after waking. Join waits at most 10 ms, so a round
                // already in progress can outlast this call.
                _isInterrupted = true;
                foreach (var queue in SatQueue.Values) queue.StopThread();
                // Before the worker has created the event, this throws, and the exception is
                // logged.
                _signalEvent.Set();
                _workerThread.Join(10);
            } catch (Exception x) { Logger.Error(x); }
        }

        private bool Dequeue() {
            // After each event, a countdown reset by Enqueue makes the method return false. DoWork
            // then waits out the new delay, and the remaining events stay queued.
            while (_fileEventQueue.Count > 0 && _fileEventQueue.TryDequeue(out GTFileEvent fileEvent)) {
                switch (fileEvent.ChangeType) {
                    case WatcherChangeTypes.Changed:
                        OnChanged(fileEvent);

                        break;
                    case WatcherChangeTypes.Renamed:
                        OnRenamed(fileEvent);

                        break;
                    // Created, Deleted and other types get no incremental update; they only force
                    // the rebuild below.
                    default: _isValid = false; Logger.Debug("DequeueEvent is no Rename and no Change Event IsValid:{0}", _isValid); break;
                }

                if (_delay != 0) return false;
            }

            try {
                Logger.Debug("isValid(Dequeue nach While): " + _isValid.ToString());
                // A full rescan from disk replaces the tree, which then counts as valid again.
                if (!_isValid) { _dirObjs = new GTMetaData(_rootDir, GTPathType.Folder, _caddepotPath, _hash); _isValid = true; Logger.Debug("isValid(Dequeue neues Objekt): " + _isValid.ToString()); }

                WriteJson();
            } catch (Exception x) {
                Logger.Error(x);
                Logger.Error("Can not create Json File");
                // If the rebuild or the write fails, the zip is removed.
                GTFileUtil.Delete(Path.Combine(_rootDir, "gardenor_filetree_structure.zip"));
            }

            // delete the temporary syncFile causing the delay since all notifications from the operating system are processed and the Zip-File has been created again
            if (File.Exists(_syncLockFile)) GTFileUtil.Delete(_syncLockFile);
            // True ends DoWork's loop.
            return true;
        }

        private void DoWork() {
            // The countdown is one second per tick; Enqueue may reset it to DefaultDelay at any
            // time. It counts down again until Dequeue has written the listing; WaitForEvent then
            // waits for the next round.
            do { while (_delay > 0) { Thread.Sleep(1000); Interlocked.Decrement(ref _delay); } }
            while (!Dequeue());
        }

        private void OnChanged(GTFileEvent e) {
            Logger.Info(" ***********************");
            Logger.Debug("OnChangedEvent: ");
            Logger.Info("ChangeType: {0} Name: {1} FullPath: {2}", e.ChangeType, e.Name, e.FullPath);
            Logger.Debug("isValid(Change): {0} ", _isValid);
            // File.Exists is false for directories and for files removed since the event. Either
            // case marks the tree invalid.
            if (!File.Exists(e.FullPath)) {
                Logger.Debug("File/Folder does not exist: {0} Running Eventtype: {1}", e.FullPath, e.ChangeType);
                _isValid = false;
                Logger.Debug("sValid(OnChangedFileExist): " + _isValid.ToString());
                return;
            }

            if (File.GetAttributes(e.FullPath).HasFlag(FileAttributes.Directory)) {
                Logger.Debug("File flagged: {0} Running Eventtype: {1}", e.FullPath, e.ChangeType);
                return;
            }

            try {
                // Removing Name from FullPath leaves the root path with its trailing separator.
                // For example, C:\depot\proj\a\b.txt minus a\b.txt gives C:\depot\proj\.
                string changeBasePath = e.FullPath.Replace(e.Name, string.Empty);
                // The segments, such as ["a", "b.txt"], are walked from the root's children down
                // to the node to refresh. A new file has no node, so the walk ends by marking the
                // tree invalid.
                List<string> nameList = new List<string>(e.Name.Split('\\'));
                Logger.Debug("ParseChangedObjects");
                Logger.Debug("NameList[0]: {0} ToBeRootName: {1} ToBeBasePath: {2} ToBeNuName: {3} ", nameList[0], _dirObjs.Name, changeBasePath, e.FullPath);
                ParseObjects(nameList, _dirObjs, changeBasePath, e.FullPath);
            } catch (Exception x) { Logger.Error("On Change Fail"); Logger.Error(x); _isValid = false; }

            Logger.Debug("IsValid(OnChangedEnde):{0}", _isValid);
        }

        private void OnRenamed(GTFileEvent e) {
            Logger.Info("***********************");
            Logger.Debug("OnRenamedEvent: ");
            Logger.Info("ChangeType: {0} Name: {1} OldName: {2} FullPath: {3} OldFullPath: {4}", e.ChangeType, e.Name, e.OldName, e.FullPath, e.OldFullPath);
            Logger.Debug("isValid(Rename): {0} ", _isValid);
            if (!File.Exists(e.FullPath) && !Directory.Exists(e.FullPath)) {
                Logger.Debug("File does not exist: {0} Running Eventtype: {1}", e.FullPath, e.ChangeType);
                _isValid = false;
                Logger.Debug("IsValid(File.ExistsOnRenamed):" + _isValid.ToString());
                return;
            }

            try {
                Logger.Debug("Running Eventtype: {0}", e.ChangeType);

                // A rename whose old name is the JSON listing file changes nothing.
                if (Path.GetFileName(e.OldFullPath) != "gardenor_filetree_structure.json") {
                    string toBeBasePath = e.FullPath.Replace(e.Name, string.Empty);
                    // The walk follows the old name to find the existing node, which is then
                    // refreshed from the new full path. It only runs when the base path equals the
                    // root's FullName once surrounding backslashes are removed.
                    List<string> nameList = new List<string>(e.OldName.Split('\\'));
                    if (toBeBasePath.Trim('\\') == _dirObjs.FullName.Trim('\\')) ParseObjects(nameList, _dirObjs, toBeBasePath, e.FullPath);
                }
            } catch (Exception x) { Logger.Error("On Renamed Fail"); Logger.Error(x); _isValid = false; }

            Logger.Debug("IsValid(OnRenamedEnde):" + _isValid.ToString());
        }

        private void ParseObjects(IList<string> nameList, GTMetaData root, string basePath, string nuName) {
            try {
                Logger.Debug("InParseObjectsMethode: ");
                Logger.Debug("NameList.First: {0} NameList.Last: {1} Root Name: {2} BasePath: {3} nuName: {4}", nameList[0], nameList.Last(), root.Name, basePath, nuName);
                Logger.Debug("isValid(ParseObjectsAnfang: {0}", _isValid);
                string tBasePath = basePath;
                // Names are matched with an ordinal, case-sensitive comparison.
                GTMetaData data = root.Data.Find(x => string.Equals(x.Name, nameList[0]));

                if (data == null) {
                    Logger.Debug("Objekt nameList[0]: {0} existiert nicht", nameList[0]);
                    // If the segment is missing, a node at this level named like the last segment
                    // of nuName is used instead. If there is none, the tree is marked invalid and
                    // the walk stops.
                    data = root.Data.Find(x => string.Equals(x.Name, nuName.Split('\\').Last()));
                    if (data == null) {
                        _isValid = false;
                        return;
                    }
                } else Logger.Debug("data.Name: {0} .", data.Name);

                // With more segments left, the walk descends into the matched child. tBasePath
                // grows with it but is only logged.
                if (nameList.Count > 1) {
                    tBasePath = Path.Combine(tBasePath, nameList[0]);
                    Logger.Debug("New basePath: {0} Removing from NameList: {1}", tBasePath, nameList[0]);
                    nameList.RemoveAt(0);
                    ParseObjects(nameList, data, tBasePath, nuName);
                } else {
                    switch (data.Type) {
                        case GTPathType.File:
                            Logger.Debug("Trying to create: nuName: {0} Caddepotpath: {1}", nuName, _caddepotPath);
                            Logger.Debug("hash: {0}", _hash);
                            // The matched node is refreshed in place from nuName: size, times and,
                            // if enabled, its MD5.
                            data.CreateAsFile(nuName, _caddepotPath, _hash);
                            break;
                        default:
                            Logger.Debug("Trying to create: nuName: {0} Caddepotpath: {1}", nuName, _caddepotPath);
                            Logger.Debug("hash: {0}", _hash);
                            // A folder node is rebuilt from disk with a fresh Data list, so
                            // everything beneath it is rescanned.
                            data.CreateAsFolder(nuName, _caddepotPath, _hash);
                            Logger.Debug("data.Name = {0} data.Type = {1} data.Data.Count = {2}", data.FullName, data.Type, data.Data.Count);

                            if (data.Data.Count > 0) {
                                Logger.Debug("GTMetaData in {0}", data.Name);
                                foreach (var x in data.Data) Logger.Debug("x.Name = {0} x.Type = {1} x.Data.Count = {2}", x.FullName, x.Type, x.Data.Count);
                            }

                            break;
                    }
                }
            } catch (Exception x) {
                // Any failure during the walk marks the tree invalid so that it is rebuilt.
                _isValid = false;
                Logger.Error("NameList[0]  " + nameList[0] + " NameList.Last:  " + nameList.Last() + " Root Name: " + root.Name + " BasePath: " + basePath + " nuName: " + nuName);
                Logger.Error("ParseRenameObjects Fail");
                Logger.Error(x);
                Logger.Error("IsValid(ParseObjectCatch):" + _isValid.ToString());
            }

            Logger.Debug("IsValid(ParseObjectEnde):" + _isValid.ToString());
        }

        private void ReleaseThreadLock(int attempt) {
            // 6000 attempts, each after a 10 ms sleep, give about 60 seconds of retries before the
            // signal is abandoned.
            if (attempt >= 6000) return;
            try {
                if (attempt > 0) Thread.Sleep(10); //wait until signalEvent.CLosed()
                // WaitOne(0) tests the event without blocking, and Set is called only if it is not
                // yet set. An exception starts a recursive retry, for example on a still-null
                // event or one disposed while WaitForEvent replaces it.
                if (!_signalEvent.WaitOne(0)) _signalEvent.Set();
            } catch { this.ReleaseThreadLock(attempt + 1); }
        }

        private async Task StartSatelliteSharesAsync(string rootDir) {
            await Task.Run(() => {
                // An empty whitelist accepts every folder. A share already in SatQueue is not
                // added again, because SatQueue is shared by all watched roots; the lock keeps the
                // roots that start at once from each adding one.
                lock (SatQueue)
                foreach (var share in GTMain.Globals.SatelliteShares.Where(share => share.WhiteList.Count == 0 || share.WhiteList.Contains(Path.GetFileName(_rootDir).ToLower()))
                                                                                               .Where(share => !SatQueue.ContainsKey(share.ShareName))) {
                    Logger.Debug("UNC: {0}, _rootDir: {1}, Handler: {2}, dirObjs.Name: {3}", share.UncPath, _rootDir, share.Handler, _dirObjs.Name);
                    // Each share queue receives the root's folder name and this root's tree.
                    // Because entries are never replaced, the first root to register a share keeps
                    // it.
                    SatQueue[share.ShareName] = new GTSatelliteShareQueue(share, Path.GetFileName(rootDir), _dirObjs);
                }
            });
        }

        private void WaitForEvent() {
            while (!_isInterrupted) {
                // A new event is made for each wait, so a Set left over from an earlier round does
                // not wake the worker early; an event queued since Dequeue's loop ended sets it.
                _signalEvent?.Dispose();
                _signalEvent = new ManualResetEvent(!_fileEventQueue.IsEmpty);
                // Blocks with no timeout until Enqueue or StopThread sets the event.
                _signalEvent.WaitOne(-1);
                // A stop request ends the thread without processing the queued events.
                if (_isInterrupted) return;
                DoWork();
            }

            Logger.Info("Queue is interrupted.");
        }

        private void WriteJson() {
            string tempdir = null;
            try {
                string jsonFileName = Path.Combine(_rootDir, "gardenor_filetree_structure.json");
                // The JSON is written into the root and copied into a new temporary folder, and
                // that folder is zipped into the root. The temporary folder and the JSON in the
                // root are then deleted, so only the zip remains. The handler excludes by name the
                // events these writes raise.
                if (File.Exists(jsonFileName)) GTFileUtil.Delete(jsonFileName);
                using (StreamWriter sw = File.CreateText(jsonFileName)) { sw.Write(JsonConvert.SerializeObject(_dirObjs, Formatting.Indented)); }

                string zipFileName = Path.Combine(_rootDir, "gardenor_filetree_structure.zip");
                if (File.Exists(zipFileName)) GTFileUtil.Delete(zipFileName);
                // A GUID-named folder keeps queues for different roots from sharing one temporary
                // folder.
                tempdir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                Directory.CreateDirectory(tempdir);
                File.Copy(Path.Combine(_rootDir, "gardenor_filetree_structure.json"), Path.Combine(tempdir, "gardenor_filetree_structure.json"));
                // ZipFile.CreateFromDirectory throws if the target file already exists.
                if (File.Exists(zipFileName)) File.Delete(zipFileName);
                ZipFile.CreateFromDirectory(tempdir, zipFileName);
                Directory.Delete(tempdir, true);
                GTFileUtil.Delete(Path.Combine(_rootDir, "gardenor_filetree_structure.json"));
                Logger.Info("Created JSON Written Zip File {0}", zipFileName);
            } catch (Exception x) {
                Logger.Error("Writing Json or Creating Zip: RootDir: {0} ", _rootDir); Logger.Error(x);
                // Only the temporary folder is cleaned up; a partly written JSON or zip in the
                // root remains.
                try { if (tempdir != null && Directory.Exists(tempdir)) Directory.Delete(tempdir, true); } catch { }
            }

            //force Garbage Collection due to memory issues
            GC.Collect();
            // Also waits for finalizers, so this call blocks the worker until they have run.
            GC.WaitForPendingFinalizers();
        }

    }
}
