/*
 * Builds a map with one entry for each file whose extension is exactly ".dll" directly inside one
 * folder, keyed by file name, holding its file version and product name. The constructor runs the
 * scan once. A null path yields an empty map.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace dalsavik.Information;

public class GTEnvAppsFolderInfo
{
    public Dictionary<string, Dictionary<string, string>> Dlls { get; set; }

    public GTEnvAppsFolderInfo(string path)
    {
        Dlls = GetFileInfo(path);
    }

    private static Dictionary<string, Dictionary<string, string>> GetFileInfo(string path)
    {
        var result = new Dictionary<string, Dictionary<string, string>>();
        if (path == null)
        {
            return result;
        }

        // just report of dlls and not services
        var files = Directory.GetFiles(path);
        foreach (var file in files)
        {
            // The comparison is case-sensitive, so a file named "X.DLL" is skipped.
            if (Path.GetExtension(file) != ".dll") continue;
            var info = new Dictionary<string, string> { {"File version", FileVersionInfo.GetVersionInfo(file).FileVersion }, { "Product name", FileVersionInfo.GetVersionInfo(file).ProductName } };

            result.Add(Path.GetFileName(file), info);
        }

        return result;
    }


}
