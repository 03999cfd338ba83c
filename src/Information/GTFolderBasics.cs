using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace dalsavik.Information;

/// <summary>
/// Size, file count and subfolder names of one data folder.
/// </summary>
public class GTFolderBasics
{
    /// <summary>
    /// Gets or sets folder count.
    /// </summary>
    public long SubFolderCount { get; set; }

    /// <summary>
    /// Gets or sets folder names of current folder.
    /// </summary>
    public List<string> SubFolders { get; set; }

    /// <summary>
    /// Gets or sets file count of current folder.
    /// </summary>
    public long TotalFileCount { get; set; }

    /// <summary>
    /// Gets or sets file size of current folder.
    /// </summary>
    public long TotalFolderSize { get; set; }

    /// <summary>
    /// Creates an instance for data folder structure
    /// </summary>
    /// <param name="d">The directory itself</param>
    public GTFolderBasics(DirectoryInfo? d)
    {
        // A null directory leaves SubFolders null and all counts at zero.
        if (d == null)
            return;

        TotalFolderSize = GTFileUtil.DirSize(d);
        TotalFileCount = GTFileUtil.CountFiles(d);
        SubFolders = GetSubFolders(d);
        // The count always equals the length of SubFolders when a directory is given.
        SubFolderCount = SubFolders.Count;
    }

    /// <summary>
    /// Gets list of subfolder names.
    /// </summary>
    /// <param name="d">base folder</param>
    /// <returns></returns>
    private static List<string> GetSubFolders(DirectoryInfo d)
    {
        return d.GetDirectories().Select(name => name.Name).ToList();
    }
}
