/*
 * Holds a copy of a file's name, folder, full path, size and access and write times. They come
 * either from a local FileInfo or from a GTMetaData record whose paths are joined by a
 * caller-supplied function.
 */
namespace dalsavik.Sync
{
    using System;
    using System.IO;
    using lanvivik;

    public class GTFileInfo
    {
        public GTFileInfo(FileInfo info)
        {
            FullName = info.FullName;
            // FileInfo.Length throws FileNotFoundException when the file does not exist, so the
            // info must point to an existing file.
            Length = info.Length;
            LastAccessTime = info.LastAccessTime;
            Name = info.Name;
            DirectoryName = info.DirectoryName;
            LastAccessTimeUtc = info.LastAccessTimeUtc;
            LastWriteTime = info.LastWriteTime;
            LastWriteTimeUtc = info.LastWriteTimeUtc;
        }

        /// <summary>
        /// Paths are built in two steps with the given joiner: source plus the metadata folder,
        /// then that result plus the name. With a joiner that inserts '/', source /depot, folder
        /// envA/sub and name x.txt give DirectoryName /depot/envA/sub and FullName
        /// /depot/envA/sub/x.txt.
        /// </summary>
        public GTFileInfo(GTMetaData metaData, string source, Func<string[], string> combine)
        {
            DirectoryName = combine(new[] { source, metaData.DirectoryName });
            FullName = combine(new[] { DirectoryName, metaData.Name });
            Length = metaData.Size;
            Name = metaData.Name;
            LastAccessTime = metaData.LastAccessTime;
            LastAccessTimeUtc = metaData.LastAccessTimeUtc;
            LastWriteTime = metaData.LastWriteTime;
            LastWriteTimeUtc = metaData.LastWriteTimeUtc;
        }

        public string DirectoryName { get; set; }

        public string FullName { get; set; }

        public DateTime LastAccessTime { get; set; }

        public DateTime LastAccessTimeUtc { get; set; }

        public DateTime LastWriteTime { get; set; }

        public DateTime LastWriteTimeUtc { get; set; }

        public long Length { get; set; }

        public string Name { get; set; }
    }
}
