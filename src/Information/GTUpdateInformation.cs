/*
 * Holds the figures of one environment path. Fill reads the counts, size, apps and version through
 * a sync handler and finds the newest file on the local disk. SendStatus fills from a worker's
 * destination and then posts the result, waiting for the post to finish.
 */
using System;
using System.IO;
using System.Linq;
using dalsavik.Config;
using dalsavik.Sync.Handler;
using dalsavik.Sync.Worker;
using NLog;

namespace dalsavik.Information;

/// <summary>
/// The result of one environment's sync, sent to the central node's /status/sync.
/// </summary>
public class GTUpdateInformation : GTSyncInformation
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public GTUpdateInformation(string environment)
    {
        EnvName = environment;
    }

    public string EnvName { get; set; }

    public string? Error { get; set; }

    /// <summary>
    /// Fills the figures of the synced environment from the destination and sends them under name.
    /// </summary>
    public void SendStatus(IGTSyncWorker worker, string name)
    {
        try
        {
            // A failing Fill is only logged; the report is still sent with whatever figures were
            // set.
            Fill(worker.Destination);
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }

        GTStatusSender.SendAsync(GTServiceConfig.BaseUrl, "sync", name, this).GetAwaiter().GetResult();
    }

    internal GTUpdateInformation Fill(IGTSyncHandler handler)
    {
        Folders = handler.CountFolders(EnvName);
        FileCount = handler.CountFiles(EnvName);
        TotalSize = handler.DirSize(EnvName);
        ToolkitApplications = handler.ListApps(EnvName);
        GeniusToolsVersion = handler.GetEnvVersion(EnvName);
        // When EnvName is not a local folder, LastWriteTimeUtc stays DateTime.MinValue and
        // LastWriteFile and EnvDetails stay null; an empty tree gives the same result through
        // newest being null.
        if (!Directory.Exists(EnvName)) return this;

        var newest = new DirectoryInfo(EnvName).GetFiles("*", SearchOption.AllDirectories).OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
        LastWriteTimeUtc = newest?.LastWriteTimeUtc ?? DateTime.MinValue;
        LastWriteFile = newest?.FullName;
        EnvDetails = new GTEnvironmentDetailInformation(EnvName, new GTSyncWorker<GTFileSystemHandler, GTFileSystemHandler>());
        return this;
    }
}
