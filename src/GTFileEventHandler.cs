/*
 * Watches a root folder tree and passes the surviving events, as GTFileEvent objects, to a
 * GTFileWorkerQueue. Events for the listing output, lock files, temporary files and thumbnails are
 * dropped, and in the service folder so are logs, results and Ui entries. The queue is created
 * even when watch is false, so the first listing is still written; in that case no watcher exists.
 * A rename to an excluded name becomes a delete of the old name, and a watcher error becomes a
 * Created event with an empty name. Stop halts the queue's worker, while Dispose disposes only the
 * watcher.
 */
namespace dalsavik {
    using System;
    using System.IO;
    using NLog;

    public class GTFileEventHandler : IDisposable {

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly FileSystemWatcher _fileSystemWatcher;

        private readonly bool _isService;

        private readonly GTFileWorkerQueue _workerQueue;

        public GTFileEventHandler(string rootDir, bool watch, bool hash) {
            // Trimming backslashes lets a root given as "...\gardenor-service-latest\" match as
            // well. The flag chooses ExcludedService over Excluded for every event.
            _isService = rootDir.Trim('\\').EndsWith("gardenor-service-latest", StringComparison.OrdinalIgnoreCase);
            _workerQueue = new GTFileWorkerQueue(rootDir, hash);
            Logger.Info("Starting FileSystemWatcher {0}", rootDir);
            // With watch false the constructor returns after the queue has written the first
            // listing, and _fileSystemWatcher stays null; Dispose allows for this with the
            // null-conditional call.
            if (!watch) return;

            // A larger internal buffer holds more pending events before an overflow raises Error
            // and so OnError.
            _fileSystemWatcher = new FileSystemWatcher(rootDir) { InternalBufferSize = 65536, 
                                                                  //use NotifyFilters because only then Rename works
                                                                  NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite, 
                                                                  IncludeSubdirectories = true };

            _fileSystemWatcher.Changed += OnChanged;
            _fileSystemWatcher.Created += OnChanged;
            _fileSystemWatcher.Deleted += OnChanged;
            _fileSystemWatcher.Renamed += OnRenamed;
            _fileSystemWatcher.Error += OnError;
            _fileSystemWatcher.EnableRaisingEvents = true;
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the watcher is released here; the queue's worker thread is stopped through Stop.
        /// </summary>
        protected virtual void Dispose(bool disposing) { _fileSystemWatcher?.Dispose(); }

        public void Stop() { _workerQueue.StopThread(); }

        private static bool Excluded(FileSystemEventArgs e) {
            // A missing event or name counts as excluded, so the event is dropped.
            if (e?.Name == null) return true;

            // Name is relative to the watched root, so the StartsWith tests match only paths that
            // begin with the prefix. For example, "serveronly\a.txt" is excluded but
            // "sub\serveronly\a.txt" is not. The EndsWith tests match at any depth, and all of
            // these comparisons ignore case.
            return e.Name.StartsWith("gardenor_filetree_structure", StringComparison.OrdinalIgnoreCase)
                   || e.Name.StartsWith(".syncLock", StringComparison.OrdinalIgnoreCase) || e.Name.StartsWith("serveronly", StringComparison.OrdinalIgnoreCase) ||
                   e.Name.ToLower().EndsWith("Thumbs.db", StringComparison.OrdinalIgnoreCase)
                   || e.Name.ToLower().EndsWith("~tmp", StringComparison.OrdinalIgnoreCase) || e.Name.ToLower().EndsWith(".lock", StringComparison.OrdinalIgnoreCase);
        }

        private static bool ExcludedService(FileSystemEventArgs e) {
            if (e?.Name == null) return true;
            if (Excluded(e) || e.Name.StartsWith("results", StringComparison.OrdinalIgnoreCase)) return true;
            // This test is case-sensitive, unlike the others. It drops names such as
            // "gardenor-service-2.log".
            if (e.Name.StartsWith("gardenor-service") && e.Name.EndsWith(".log")) return true;
            if (e.Name.StartsWith("Ui", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private bool IsExcluded(FileSystemEventArgs e) { return _isService ? ExcludedService(e) : Excluded(e); }

        private void OnChanged(object sender, FileSystemEventArgs e) {
            if (IsExcluded(e)) return;

            // A Changed event on a directory that still exists is dropped. Created, deleted and
            // renamed directories still pass.
            if (Directory.Exists(e.FullPath) && e.ChangeType == WatcherChangeTypes.Changed) return;

            _workerQueue.Enqueue(new GTFileEvent(e));
        }

        private void OnRenamed(object sender, RenamedEventArgs e) {
            if (IsExcluded(e)) {
                // Renamed to an excluded name: the old entry goes as if deleted.
                var old = new FileSystemEventArgs(WatcherChangeTypes.Deleted, _fileSystemWatcher.Path, e.OldName);
                // Checking the old name as well means a rename between two excluded names produces
                // no event.
                if (!IsExcluded(old)) _workerQueue.Enqueue(new GTFileEvent(old));
                return;
            }

            // A rename to a kept name passes whole, even when its old name was excluded.
            _workerQueue.Enqueue(new GTFileEvent(e));
        }

        /// <summary>
        /// Events were lost (the buffer overflowed or the folder went away): the listing is built
        /// anew from the disk.
        /// </summary>
        private void OnError(object sender, ErrorEventArgs e) {
            Logger.Error(e.GetException());
            // An empty name makes FullPath the root itself. A Created event falls into the default
            // branch of the queue's Dequeue, which marks the tree invalid so it is rebuilt.
            _workerQueue.Enqueue(new GTFileEvent(new FileSystemEventArgs(WatcherChangeTypes.Created, _fileSystemWatcher.Path, string.Empty)));
        }

    }
}
