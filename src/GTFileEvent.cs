/*
 * Copies the fields of a watcher event into an object that the worker queue can hold after the
 * event arguments are gone. Only rename events fill the old name and old path.
 */
namespace dalsavik {
    using System.IO;

    public class GTFileEvent {
        public WatcherChangeTypes ChangeType { get; }

        public string FullPath { get; }

        public string Name { get; }

        public string OldFullPath { get; }

        public string OldName { get; }

        public GTFileEvent(FileSystemEventArgs fileEvent) {
            // For every other event type, OldName and OldFullPath stay null.
            if (fileEvent is RenamedEventArgs renameEvent) {
                OldName = renameEvent.OldName;
                OldFullPath = renameEvent.OldFullPath;
            }

            Name = fileEvent.Name;
            FullPath = fileEvent.FullPath;
            ChangeType = fileEvent.ChangeType;
        }

    }
}
