using System.Threading.Tasks;
using dalsavik.Config;

namespace dalsavik.Information;

/// <summary>
/// Why and when a node stopped, sent to the central node's /status/goodbye.
/// </summary>
public class GTShutDownInformation
{
    public string? ErrorMessage { get; set; }

    public string? ShutDownTime { get; set; }

    public async Task SendStatusShutDownAsync()
    {
        await GTStatusSender.SendAsync(GTServiceConfig.BaseUrl, "goodbye", GTServiceConfig.ComputerName, this);
    }
}
