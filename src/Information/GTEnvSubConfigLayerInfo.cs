/*
 * Summarises one configuration layer folder: its subfolder count, per-extension counts of .bat,
 * .pro and .sup files, and the .ui template keys per folder with a user, admin or both flavour.
 * The constructor sets the scan scope: "standard" is scanned at its own level and checked for
 * SEARCHMODE and gt_modules.cfg, while any other layer has each direct subfolder scanned.
 * FileCount routes each file either to AddFile, which bumps a counter, or to EvaluateFile, which
 * records a template key. Both dictionaries are created before FileCount runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NLog;

namespace dalsavik.Information;

public class GTEnvSubConfigLayerInfo
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public Dictionary<string, long> LayerFileCounts { get; set; }

    public Dictionary<string, Dictionary<string, string>> LayerSubFolderUi { get; set; }

    public bool ModuleCfg { get; set; }

    public bool SearchMode { get; set; }

    public long SubFolderCount { get; set; }

    public GTEnvSubConfigLayerInfo(string path, string folderName)
    {
        // A blank argument leaves every property at its default, including both dictionaries as
        // null.
        if (string.IsNullOrWhiteSpace(folderName) || string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        SubFolderCount = CountFolders(path);
        LayerFileCounts = new Dictionary<string, long>();
        LayerSubFolderUi = new Dictionary<string, Dictionary<string, string>>();
        // special handling for standard
        if (folderName == "standard")
        {
            SearchMode = Directory.Exists(Path.Combine(path, "SEARCHMODE"));
            if (SearchMode)
            {
                // The SEARCHMODE folder is not counted as a layer subfolder; e.g. three
                // directories including SEARCHMODE give SubFolderCount 2.
                SubFolderCount--;
            }

            ModuleCfg = File.Exists(Path.Combine(path, "gt_modules.cfg"));

            FileCount(path);
        }
        else
        {
            var folders = Directory.GetDirectories(path);
            foreach (var folder in folders)
            {
                FileCount(folder);
            }
        }
    }

    private void AddFile(string extension)
    {
        // The key drops the leading dot, so ".bat" is counted under "bat".
        string fileType = extension.TrimStart('.');
        try
        {
            if (LayerFileCounts.ContainsKey(fileType))
            {
                LayerFileCounts[fileType]++;
            }
            else
            {
                LayerFileCounts.Add(fileType, 1);
            }
        }
        catch(Exception e)
        {
            Logger.Error("\r\nError: \r\nFileType: {0}", fileType);
            Logger.Error(e);
        }
    }

    private static long CountFolders(string path)
    {
        return path == null ? 0 : Directory.GetDirectories(path).LongCount();
    }

    private void EvaluateFile(string path, string fileName)
    {
        // The folder's name is lower-cased, so folders whose names differ only in case share one
        // entry.
        var layerName = new DirectoryInfo(path.Trim('\\')).Name.ToLower();

        // Check if layer is allready in UI Collection otherweise add it
        if (!LayerSubFolderUi.ContainsKey(layerName))
        {
            LayerSubFolderUi.Add(layerName, new Dictionary<string, string>());
        }

        // The key is the second '_' part of the name; a name with no underscore has none.
        var arg = fileName.Split('_');
        if (arg.Length < 2) return;

        // Evaluate UI Flavour for Template File
        if (LayerSubFolderUi[layerName].ContainsKey(arg[1]))
        {
            // A key seen a second time becomes "both", whatever the flavours; e.g. "x_main" gives
            // main as user, then "x_main_admin" turns it into both.
            LayerSubFolderUi[layerName][arg[1]] = "both";
        }
        else
        {
            // Only the last underscore part decides the flavour, compared without case; e.g.
            // "a_b_Admin" records b as admin, and "a_b" records b as user.
            LayerSubFolderUi[layerName].Add(arg[1], arg.Last().ToLower() == "admin" ? "admin" : "user");
        }
    }
    
    private void FileCount(string path)
    {
        string currentFileToEvaluate = "none";
        string currentFileTypeToEvaluate = ".nothing";
        try
        {
            // Scan Path and do a filecount of quirky types
            var files = Directory.GetFiles(path);

            foreach (var file in files)
            {
                currentFileToEvaluate = file;
                var ext = Path.GetExtension(file);
                currentFileTypeToEvaluate = ext;
                // Extensions are matched case-sensitively, and any other extension is ignored.
                switch (ext)
                {
                    case ".bat":
                        AddFile(ext);
                        break;

                    case ".pro":
                        AddFile(ext);
                        break;

                    case ".sup":
                        AddFile(ext);
                        break;

                    case ".ui":
                        EvaluateFile(path, Path.GetFileNameWithoutExtension(file));
                        break;
                }
            }
        }
        catch (Exception e)
        {
            // A failure stops the scan of this folder and logs the last file reached; counts made
            // before it are kept.
            Logger.Error("\r\nError: \r\nPath: {0} \r\nFile: {1} \r\nFileType: {2}", path, currentFileToEvaluate, currentFileTypeToEvaluate);
            Logger.Error(e);
        }
    }
}
