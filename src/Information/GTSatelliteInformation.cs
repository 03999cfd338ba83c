using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using dalsavik.Config;
using dalsavik.FileListGenerator.SatelliteShares;
using dalsavik.Sync.Handler;
using dalsavik.Sync.Worker;

namespace dalsavik.Information;

/// <summary>
/// What a branch node or share reports of itself; the central node keeps it in
/// results/gts_satellite_info_&lt;name&gt;.json.
/// </summary>
public class GTSatelliteInformation
{
    public GTServiceConfig? Configuration { get; set; }

    public Dictionary<string, GTSyncInformation> EnvInfo { get; set; } = new();

    public string? Name { get; set; }

    public string? NetShareName { get; set; }

    public string? NetSharePath { get; set; }

    public string? Status { get; set; }

    /// <summary>
    /// This branch node: its settings and the figures of each folder of its caddepot.
    /// </summary>
    public GTSatelliteInformation GetSatelliteInfo()
    {
        var caddepot = GTMain.Globals.CaddepotFolder;
        IGTSyncHandler handler = new GTSyncWorker<GTFileSystemHandler, GTFileSystemHandler>().Destination;
        return new GTSatelliteInformation
        {
            Name = GTServiceConfig.ComputerName,
            Status = Status,
            Configuration = new GTServiceConfig(GTMain.Globals.Config),
            NetShareName = GTServiceConfig.ComputerName,
            NetSharePath = caddepot,
            EnvInfo = Directory.GetDirectories(caddepot).ToDictionary(env => env, env => (GTSyncInformation)new GTUpdateInformation(env).Fill(handler))
        };
    }

    /// <summary>
    /// A share of the central node: its settings (service.type share) and its environments.
    /// </summary>
    public GTSatelliteInformation GetSatelliteInfo(IGTSyncHandler handler, GTSatelliteShare share)
    {
        return new GTSatelliteInformation
        {
            Name = share.ShareName,
            Status = Status,
            Configuration = new GTServiceConfig(new Dictionary<string, string>
            {
                { "service.type", "share" },
                { "service.share.path", share.UncPath },
                { "service.sync.handler", share.Handler },
                { "service.environment.whitelist", string.Join(",", share.WhiteList) }
            }),
            NetShareName = share.ShareName,
            NetSharePath = share.UncPath,
            EnvInfo = handler.GetSyncEnvInfo(share)
        };
    }

    /// <summary>
    /// Sends info to &lt;service.main.url&gt;/status/&lt;status&gt; under its name.
    /// </summary>
    public async Task SendStatusAsync(GTSatelliteInformation info, GTServiceConfig config, string status)
    {
        await GTStatusSender.SendAsync(config["service.main.url"], status, info.Name, info);
    }
}
