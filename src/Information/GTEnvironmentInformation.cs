/*
 * Summarises an environment folder tree: file and folder counts, total size, the newest file and
 * its write time, app names and the GTS.exe file version. The data comes either from a live scan,
 * which constructs a GTMetaData from the path, or from a JSON tree cached in a zip inside the
 * folder. Both sources then feed the same recursive walk, IterateMetaData, which accumulates the
 * totals. A third constructor copies values that a GTSyncInformation already computed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using lanvivik;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace dalsavik.Information;

public class GTEnvironmentInformation
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public long FileCount { get; set; }
    public string? GeniusToolsVersion { get; set; } = "N/A";
    public long Folders { get; set; }
    public DateTime LastWriteTimeUtc { get; set; } = DateTime.MinValue;
    public string? LastWriteFile { get; set; }
    public string? Name { get; set; }
    public List<string>? ToolkitApplications { get; set; }
    public long TotalSize { get; set; }

    public GTEnvironmentInformation()
    {
    }

    public GTEnvironmentInformation(string? name, GTSyncInformation i)
    {
        Name = name;
        Folders = i.Folders;
        ToolkitApplications = i.ToolkitApplications;
        // A blank version from the source becomes "N/A", matching the property's default.
        GeniusToolsVersion = string.IsNullOrWhiteSpace(i.GeniusToolsVersion) ? "N/A" : i.GeniusToolsVersion;
        LastWriteTimeUtc = i.LastWriteTimeUtc;
        TotalSize = i.TotalSize;
        FileCount = i.FileCount;
        LastWriteFile = i.LastWriteFile;
    }

    /// <summary>
    /// Creates an instance for environment.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="fromJson">indicates just create instance info without FileSystem access</param>
    public GTEnvironmentInformation(string path, bool fromJson)
    {
        // If reading the zip fails, this default root is what IterateMetaData walks.
        var root = new GTMetaData();
        if (!fromJson)
        {
            Name = Path.GetFileName(path);
            ToolkitApplications = new List<string>();
            var appTools = Path.Combine(path, "apps");
            if (Directory.Exists(appTools))
            {
                var apps = Directory.GetDirectories(appTools);
                foreach (var app in apps)
                {
                    ToolkitApplications.Add(Path.GetFileName(app));
                }
            }

            var software = Path.Combine(path, "software", "GTS.exe");
            if (File.Exists(software))
            {
                GeniusToolsVersion = FileVersionInfo.GetVersionInfo(software).FileVersion;
            }

            root = new GTMetaData(path, GTPathType.Folder, path, false);
        }
        else
        {
            var cached = Path.Combine(path, "gardenor_filetree_structure.zip");
            try
            {
                JObject j;
                using (ZipArchive archive =
                       ZipFile.Open(Path.Combine(path, "gardenor_filetree_structure.zip"), ZipArchiveMode.Read))
                {
                    string zippedJson;
                    // Only the first archive entry is read, and its text is parsed twice: once
                    // into the typed tree and once as a JObject to reach DirectoryName for Name.
                    using (var reader = new StreamReader(archive.Entries.First().Open())) zippedJson = reader.ReadToEnd();
                    root = JsonConvert.DeserializeObject<GTMetaData>(zippedJson);
                    j = JObject.Parse(zippedJson);
                }

                Name = (string)j["DirectoryName"];
            }
            catch (Exception e)
            {
                Logger.Error("Couldn't read path {0}", cached);
                Logger.Error(e);
            }
        }

        IterateMetaData(root);
    }

    public string TotalSizeFormatted()
    {
        return GTInformationUtil.GetSizeWithUnit(TotalSize);
    }

    private void CheckLastWriteTime(GTMetaData metadata)
    {
        // Ties keep the earlier file, since only a strictly newer write time replaces it.
        if (LastWriteTimeUtc >= metadata.LastWriteTimeUtc) return;
        LastWriteTimeUtc = metadata.LastWriteTimeUtc;
        LastWriteFile = metadata.FullName;
    }

    private void IterateMetaData(GTMetaData metadata)
    {
        // Each non-file entry counts as one folder and is walked recursively, so Folders covers
        // all nested levels but not the root itself; e.g. a root with one subfolder holding two
        // files gives Folders 1 and FileCount 2.
        foreach (var data in metadata.Data)
        {
            if (data.Type == GTPathType.File)
            {
                FileCount++;
                TotalSize += data.Size;
                CheckLastWriteTime(data);
            }
            else
            {
                Folders++;
                IterateMetaData(data);
            }
        }
    }
}
