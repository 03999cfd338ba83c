/*
 * Models one node of a file tree that is serialized to JSON. A folder node holds its children in
 * Data, built recursively from disk by CreateAsFolder, and a file node records size, times and
 * optionally an MD5 hash. The constructors dispatch on GTPathType, and the same Create methods can
 * be called again on an existing node to refresh it in place. Failures are logged and leave the
 * node partly filled instead of throwing. Entries for the listing, lock, log, temporary and some
 * service-folder files are skipped.
 */
namespace lanvivik {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Security.Cryptography;
    using dalsavik;
    using Newtonsoft.Json;
    using NLog;

    public class GTMetaData {

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A path relative to rootPath, trimmed of slashes. For a file it names the containing
        /// folder, and for a folder the folder itself.
        /// </summary>
        public string DirectoryName { get; set; }

        /// <summary>
        /// Kept in memory to match and refresh nodes, but left out of the JSON.
        /// </summary>
        [JsonIgnore] public string FullName { get; set; }

        public DateTime LastAccessTime { get; set; }

        public DateTime LastAccessTimeUtc { get; set; }

        public DateTime LastWriteTime { get; set; }

        public DateTime LastWriteTimeUtc { get; set; }

        public string Md5Hash { get; set; }

        public string Name { get; set; }

        public long Size { get; set; }

        public GTPathType Type { get; set; }

        public List<GTMetaData> Data { get; set; } = new List<GTMetaData>();

        /// <summary>
        /// Leaves every property at its default with an empty Data list; JSON deserialization can
        /// use this constructor.
        /// </summary>
        public GTMetaData() { }

        /// <summary>
        /// Uses the parent folder as rootPath. Hashing is on when the config value
        /// "service.generateMd5" equals "true", ignoring case.
        /// </summary>
        public GTMetaData(string path) : this(path, GTPathType.Folder, Directory.GetParent(path.TrimEnd('\\')).FullName, string.Equals(GTGlobals.Instance.Config["service.generateMd5"], "true", StringComparison.OrdinalIgnoreCase)) { }

        public GTMetaData(string path, GTPathType type, string rootPath, bool hash) {
            if (type == GTPathType.Folder) CreateAsFolder(path, rootPath, hash);
            else CreateAsFile(path, rootPath, hash);
        }

        public void CreateAsFile(string file, string rootPath, bool hash) {
            try {
                FileInfo fileInfo = new FileInfo(file);
                FullName = fileInfo.FullName;
                Name = Path.GetFileName(file);
                Type = GTPathType.File;
                // For example, with rootPath C:\depot the file C:\depot\proj\a.txt gives "proj".
                // Replace removes the rootPath text wherever it occurs.
                DirectoryName = Path.GetDirectoryName(this.FullName)?.Replace(rootPath, string.Empty).Trim('\\', '/');
                LastAccessTime = fileInfo.LastAccessTime;
                LastAccessTimeUtc = fileInfo.LastAccessTimeUtc;
                LastWriteTime = fileInfo.LastWriteTime;
                LastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
                try {
                    // A hashing failure leaves Md5Hash empty but keeps the other fields.
                    Md5Hash = hash ? CalculateMd5(file) : string.Empty;
                } catch (Exception ex) { Logger.Error(" MD5Hash failed at {0} ", Name); Logger.Error(ex); Md5Hash = string.Empty; }
                // FileInfo.Length throws for a missing file; the outer catch then keeps the fields
                // already set.
                Size = fileInfo.Length;
            } catch (Exception ex) { Logger.Error(" ERROR: Cannot create file {0} ", FullName); Logger.Error(ex); }
        }

        public void CreateAsFolder(string path, string rootPath, bool hash) {
            try {
                // Data is replaced first, so a refresh drops the old children even if the scan
                // fails later.
                Data = new List<GTMetaData>();
                DirectoryInfo directoryInfo = new DirectoryInfo(path);
                FullName = directoryInfo.FullName;
                Name = directoryInfo.Name;
                Type = GTPathType.Folder;
                DirectoryName = this.FullName?.Replace(rootPath, string.Empty).Trim('\\', '/');
                LastAccessTime = directoryInfo.LastAccessTime;
                LastAccessTimeUtc = directoryInfo.LastAccessTimeUtc;
                LastWriteTime = directoryInfo.LastWriteTime;
                LastWriteTimeUtc = directoryInfo.LastWriteTimeUtc;
                Md5Hash = string.Empty;
                Size = 0;
                // Files whose full path contains the listing or .syncLock name, in any case, are
                // skipped. So are files whose path contains "gardenor-service." (case-sensitive)
                // and ends in "log".
                foreach (var filePath in Directory.GetFiles(path).Where(file => File.Exists(file))
                                                  .Where(file => !file.ToLower().Contains("gardenor_filetree_structure")
                                                                  && !file.ToLower().Contains(".syncLock".ToLower()))
                                                  .Where(file => !file.Contains("gardenor-service.") || !file.EndsWith("log", StringComparison.OrdinalIgnoreCase))
                                                  .Where(file => !file.EndsWith("gt_user_x86e_win64.dll", StringComparison.OrdinalIgnoreCase))
                                                  .Where(file => !file.EndsWith("Thumbs.db", StringComparison.OrdinalIgnoreCase))
                                                  .Where(file => !file.EndsWith(".lock", StringComparison.OrdinalIgnoreCase))
                                                  .Where(file => !file.EndsWith("~tmp", StringComparison.OrdinalIgnoreCase))
                                                  .Select(file => new {file, folder = Path.GetDirectoryName(file)?.TrimEnd('\\') ?? string.Empty})
                                                  .Where(entry => !entry.folder.EndsWith("Ui", StringComparison.OrdinalIgnoreCase) || !entry.folder.ToLower().Contains("gardenor-service-latest"))
                                                  .Where(entry => !entry.folder.EndsWith("results", StringComparison.OrdinalIgnoreCase) || !entry.folder.ToLower().Contains("gardenor-service-latest"))
                                                  .Select(entry => entry.file))
                    Data.Add(new GTMetaData(filePath, GTPathType.File, rootPath, hash));
                // Skips subfolders whose full path ends in "serveronly", a case-sensitive test,
                // and those ExcludedServiceFolders rejects. Every other subfolder becomes a
                // recursively scanned child node.
                foreach (var subPath in Directory.GetDirectories(path).Where(sub => !sub.EndsWith("serveronly") && !ExcludedServiceFolders(sub)))
                    Data.Add(new GTMetaData(subPath, GTPathType.Folder, rootPath, hash));
            } catch (Exception ex) { Logger.Error("ERROR: Cannot create folder {0} ", FullName); Logger.Error(ex); }
        }

        private static string CalculateMd5(string file) {
            using (MD5 md5 = MD5.Create()) {
                // The 16-byte digest becomes 32 lowercase hex characters once the hyphens are
                // removed.
                using (FileStream stream = File.OpenRead(file)) { return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
            }
        }

        private bool ExcludedServiceFolders(string sub) {
            // Folders named Ui or results (any case) under the service folder are excluded.
            return sub.ToLower().Contains("gardenor-service-latest") && (Path.GetFileName(sub).Equals("ui", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(sub).Equals("results", StringComparison.OrdinalIgnoreCase));
        }

    }
}
