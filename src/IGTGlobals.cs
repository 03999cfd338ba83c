/*
 * Describes the process-wide state the node's parts share: the caddepot folder, the settings, the
 * exe path, the satellite shares, the licence manager, a semaphore and a stop callback taking an
 * int.
 */
namespace dalsavik
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using Config;
    using FileListGenerator.SatelliteShares;
    using License;

    public interface IGTGlobals
    {
        string CaddepotFolder { get; set; }

        GTServiceConfig Config { get; set; }

        Action<int> DoStop { get; set; }

        string ExeFilePath { get; set; }

        List<string> EnvironmentAtSync { get; set; }

        GTLicenseManager LicenseManager { get; set; }

        List<GTSatelliteShare> SatelliteShares { get; set; }

        SemaphoreSlim Semaphore { get; }

        string UpdateVersion { get; set; }
    }
}
