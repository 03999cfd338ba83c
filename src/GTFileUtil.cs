namespace dalsavik {
    using System.IO;
    using System.Linq;

    public static class GTFileUtil {
        /// <summary>
        /// Deletes a file, also a read-only one. A missing file is no error.
        /// </summary>
        public static void Delete(string path) {
            if (!File.Exists(path)) return;
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }

        /// <summary>
        /// Bytes of all files in the whole tree.
        /// </summary>
        public static long DirSize(DirectoryInfo d) {
            return d.GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }

        public static long CountFiles(DirectoryInfo d) {
            return d.GetFiles("*", SearchOption.AllDirectories).LongLength;
        }

        public static long CountFolders(DirectoryInfo d) {
            return d.GetDirectories("*", SearchOption.AllDirectories).LongLength;
        }
    }
}
