/*
 * Base class for sync handlers. It declares the file-system operations that the syncher calls on
 * source and destination (metadata loading, deletion, existence checks, stream reading and
 * writing, path handling). It gives a default forward-slash Combine, file and folder counts of
 * zero, and two helpers that read the first entry of a zip archive as JSON. Subclasses receive the
 * worker through the constructor and can use it through the Worker field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

using lanvivik;
using dalsavik.Information;
using dalsavik.Sync.Worker;

using Newtonsoft.Json;
using NLog;

namespace dalsavik.Sync.Handler {
    public abstract class GTAbstractFileHandler : IGTSyncHandler {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        protected readonly IGTSyncWorker Worker;

        public abstract GTMetaData GetMetaData(string sourceFolder, string fileName, string env);

        public abstract void CreateDirectory(string path);

        public abstract void FileDelete(string path);

        public abstract void DeleteFolder(string folder, bool recursive = false);
        public abstract IEnumerable<string> GetEnvironmentNames(string source, string destination);

        public abstract string GenerateSourceFolderPath(string source, string environment);

        public abstract Stream GetFileReader(string file);

        public abstract bool FileExists(string syncLockSource);

        public abstract bool DirExists(string path);

        public abstract IEnumerable<string> GetShareEnvs(string path);

        public abstract Dictionary<string, GTSyncInformation> GetSyncEnvInfo(FileListGenerator.SatelliteShares.GTSatelliteShare share);

        public abstract long DirSize(string dirName);

        public abstract List<string> ListApps(string env);

        public abstract void SetTimeAndSecurityContext(string destinationFile, GTFileInfo key);
        public abstract void WriteFile(Stream reader, string destination);
        public abstract string GetParent(string sourceFolder);
        public abstract string GetRelative(string fullName, string sourceRoot);

        public abstract string GetEnvVersion(string env);

        public abstract List<string> GetUserDataNames(string path);

        /// <summary>
        /// Returns a dictionary, with keys as app names and value with relevant subfolder informations
        /// </summary>
        public abstract Dictionary<string, GTEnvAppsFolderInfo> GetAppsContent(string path);

        public abstract GTEnvSubFolderConfiguration GetConfigInfos(string path);

        public abstract Dictionary<string, GTFolderBasics> GetDataFolderInfo(string path);

        protected GTAbstractFileHandler(IGTSyncWorker worker) {
            Worker = worker;
        }

        /// <summary>
        /// Trims trailing '/' from the first element, joins every element with '/' and then turns
        /// all backslashes into '/': ("a/", "b\\c") gives "a/b/c". At least one non-null element is
        /// required, because the first one is read directly.
        /// </summary>
        public virtual string Combine(params string[] folders) {
            var sb = new StringBuilder();
            sb.Append(folders[0].TrimEnd('/'));
            foreach (var folder in folders.Skip(1)) {
                sb.Append("/");
                sb.Append(folder);
            }

            return sb.ToString().Replace("\\", "/");
        }

        /// <summary>
        /// Counts default to zero unless a subclass overrides them.
        /// </summary>
        public virtual long CountFiles(string dirName) {
            return 0;
        }

        public virtual long CountFolders(string dirName) {
            return 0;
        }

        /// <summary>
        /// Reads the first zip entry as a JSON list of strings. An empty archive or a missing file
        /// throws to the caller.
        /// </summary>
        protected static IEnumerable<string> DepotStructureUnzipper(string source) {
            using (var archive = ZipFile.Open(source, ZipArchiveMode.Read))
            using (var sr = new StreamReader(archive.Entries.First().Open()))
                return JsonConvert.DeserializeObject<List<string>>(sr.ReadToEnd());
        }

        /// <summary>
        /// Reads the first zip entry as JSON metadata. Any failure, such as a missing file, an
        /// empty archive or invalid JSON, returns null instead of throwing.
        /// </summary>
        protected static GTMetaData ReadFileListZip(string zipFile) {
            try {
                using (var archive = ZipFile.Open(zipFile, ZipArchiveMode.Read)) {
                    string metaData;
                    using (var sr = new StreamReader(archive.Entries.First().Open())) {
                        metaData = sr.ReadToEnd();
                    }
                    return JsonConvert.DeserializeObject<GTMetaData>(metaData);
                }
            }
            catch {
                return null;
            }
        }

        public abstract string GetStarterVersion(string path);

        public abstract long GetUserDataCount(string path);

        public abstract List<string> GetFolderNames(string path);
    }
}
