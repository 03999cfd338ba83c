using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace dalsavik.Information;

/// <summary>
/// The environments of this node's caddepot, once read from disk and once from each listing zip.
/// </summary>
public class GTServiceDetailInformation
{
    public List<GTEnvironmentInformation> CadDepots { get; } = new();

    public List<GTEnvironmentInformation> CaddepotsByJson { get; } = new();

    public GTServiceDetailInformation Init()
    {
        foreach (var env in Directory.GetDirectories(GTMain.Globals.CaddepotFolder)
                     .Where(env => !Path.GetFileName(env).Equals("gardenor-service-latest", StringComparison.OrdinalIgnoreCase)))
        {
            CadDepots.Add(new GTEnvironmentInformation(env, false));
            CaddepotsByJson.Add(new GTEnvironmentInformation(env, true));
        }

        return this;
    }
}
