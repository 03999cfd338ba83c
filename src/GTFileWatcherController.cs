/*
 * On construction it starts one GTFileEventHandler per existing top-level folder and writes the
 * structure zip, and only then watches for folders created, deleted or renamed directly in the
 * caddepot. Each such event runs under the lock on the handler dictionary: it stops and drops the
 * handler of a vanished path, adds one for a new path and rewrites the zip. Stop and Dispose walk
 * the same dictionary under that lock.
 */
namespace dalsavik {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using Newtonsoft.Json;
    using NLog;

    /// <summary>
    /// The central node's watchers: one GTFileEventHandler per folder of the caddepot, and
    /// gardenor_caddepot_structure.zip (the JSON list of the folder names) kept current when
    /// folders come and go.
    /// </summary>
    public class GTFileWatcherController : IDisposable {
        private const string StructureName = "gardenor_caddepot_structure";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Field initialisers read GTMain.Globals, so the caddepot folder and the config must be
        /// set before this class is built.
        /// </summary>
        private readonly string _caddepot = GTMain.Globals.CaddepotFolder;

        private readonly FileSystemWatcher _depotWatcher;

        private readonly Dictionary<string, GTFileEventHandler> _handlers = new Dictionary<string, GTFileEventHandler>();

        /// <summary>
        /// Only the text "true", in any case, turns hashing on; "1" or a missing key leaves it off.
        /// </summary>
        private readonly bool _hash = string.Equals(GTMain.Globals.Config["service.generateMd5"], "true", StringComparison.OrdinalIgnoreCase);

        public GTFileWatcherController() {
            foreach (var folder in Directory.GetDirectories(_caddepot)) AddHandler(folder);
            WriteStructure();

            _depotWatcher = new FileSystemWatcher(_caddepot) { NotifyFilter = NotifyFilters.DirectoryName, IncludeSubdirectories = false };
            _depotWatcher.Created += OnDepotChanged;
            _depotWatcher.Deleted += OnDepotChanged;
            _depotWatcher.Renamed += OnDepotChanged;
            _depotWatcher.EnableRaisingEvents = true;
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {
            if (!disposing) return;
            // The watcher goes first, so no event adds a handler while the handlers are being
            // disposed.
            _depotWatcher.Dispose();
            lock (_handlers) foreach (var handler in _handlers.Values) handler.Dispose();
        }

        public void Stop() {
            _depotWatcher.EnableRaisingEvents = false;
            lock (_handlers) foreach (var handler in _handlers.Values) handler.Stop();
        }

        private void AddHandler(string folder) {
            // A handler that fails to start is logged and its folder stays unwatched; the walk
            // over the caddepot goes on.
            try { _handlers[folder] = new GTFileEventHandler(folder, true, _hash); } catch (Exception x) { Logger.Error("Can not watch {0}", folder); Logger.Error(x); }
        }

        private void OnDepotChanged(object sender, FileSystemEventArgs e) {
            lock (_handlers) {
                // Renaming envA to envB sets removed to the old envA path, and the block below
                // then adds envB; a delete yields its own path, and a create yields null.
                var removed = e is RenamedEventArgs renamed ? renamed.OldFullPath : e.ChangeType == WatcherChangeTypes.Deleted ? e.FullPath : null;
                if (removed != null && _handlers.TryGetValue(removed, out var handler)) {
                    Logger.Info("Environment folder {0} is gone", removed);
                    handler.Stop();
                    handler.Dispose();
                    _handlers.Remove(removed);
                }

                if (e.ChangeType != WatcherChangeTypes.Deleted && Directory.Exists(e.FullPath) && !_handlers.ContainsKey(e.FullPath)) {
                    Logger.Info("New environment folder {0}", e.FullPath);
                    AddHandler(e.FullPath);
                }

                // The zip is rewritten on every event, even one that changed no handler.
                WriteStructure();
            }
        }

        /// <summary>
        /// The zip is written beside and then moved in, so a reader never sees half of it.
        /// </summary>
        private void WriteStructure() {
            try {
                var names = Directory.GetDirectories(_caddepot).Select(Path.GetFileName).OrderBy(x => x).ToList();
                var zipFile = Path.Combine(_caddepot, StructureName + ".zip");
                var tempFile = zipFile + ".~tmp";
                GTFileUtil.Delete(tempFile);
                using (var archive = ZipFile.Open(tempFile, ZipArchiveMode.Create))
                using (var writer = new StreamWriter(archive.CreateEntry(StructureName + ".json").Open())) writer.Write(JsonConvert.SerializeObject(names, Formatting.Indented));
                // File.Move does not overwrite an existing target, hence the delete first.
                GTFileUtil.Delete(zipFile);
                File.Move(tempFile, zipFile);
                Logger.Info("Written {0}: {1}", zipFile, string.Join(", ", names));
            } catch (Exception x) { Logger.Error("Can not write the caddepot structure"); Logger.Error(x); }
        }
    }
}
