/*
 * Gathers the state of a configuration root: the last write time of database\sut.db and one layer
 * summary for each subfolder whose lower-cased name is standard, units, projects or users. Any
 * other subfolder is skipped. The parameterless constructor gives an empty set stamped with the
 * current UTC time.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace dalsavik.Information;

public class GTEnvSubFolderConfiguration
{
    public Dictionary<string, GTEnvSubConfigLayerInfo> LayerInfo { get; set; }

    public DateTime SutDbChangeDate { get; set; }

    public GTEnvSubFolderConfiguration(string configPath)
    {
        var sutDb = Path.Combine(configPath, "database", "sut.db");
        LayerInfo = new Dictionary<string, GTEnvSubConfigLayerInfo>();
        // A missing sut.db is recorded as DateTime.MinValue rather than causing a failure.
        SutDbChangeDate = File.Exists(sutDb) ? File.GetLastWriteTimeUtc(sutDb) : DateTime.MinValue;
        var subFolders = Directory.GetDirectories(configPath);

        foreach (var folder in subFolders)
        {
            if (folder == null)
            {
                continue;
            }

            var layerName = new DirectoryInfo(folder.Trim('\\')).Name.ToLower();
            if (!layerName.Equals("standard") && !layerName.Equals("units") && !layerName.Equals("projects") &&
                !layerName.Equals("users"))
            {
                continue;
            }

            // Add needs distinct keys, so folder names that differ only by case produce the same
            // lower-case key and the second throws.
            LayerInfo.Add(layerName, GetLayerInfo(folder, layerName));
        }
    }

    public GTEnvSubFolderConfiguration()
    {
        LayerInfo = new Dictionary<string, GTEnvSubConfigLayerInfo>();
        SutDbChangeDate = DateTime.UtcNow;
    }

    /// <summary>
    /// Getter for Layers
    /// </summary>
    /// <param name="path"></param>
    /// <param name="folderName"></param>
    /// <returns></returns>
    private static GTEnvSubConfigLayerInfo GetLayerInfo(string path, string folderName)
    {
        return new GTEnvSubConfigLayerInfo(path, folderName);
    }
}
