using System.IO;
using dalsavik.Config;

namespace dalsavik.Information;

/// <summary>
/// One row of the index page: this node or a node or share that reported to it.
/// </summary>
public class GTServiceInformation
{
    public GTServiceInformation()
    {
        Name = GTServiceConfig.ComputerName;
        ServiceType = GTMain.Globals.Config["service.type"];
        Status = "running";
        EnvironmentCount = Directory.Exists(GTMain.Globals.CaddepotFolder) ? Directory.GetDirectories(GTMain.Globals.CaddepotFolder).Length : 0;
    }

    public GTServiceInformation(GTSatelliteInformation satInfo)
    {
        Name = satInfo.Name;
        ServiceType = satInfo.Configuration?["service.type"];
        Status = satInfo.Status;
        EnvironmentCount = satInfo.EnvInfo.Count;
    }

    public int EnvironmentCount { get; }

    public string? Name { get; }

    public string? ServiceType { get; }

    public string? Status { get; }
}
