/*
 * Checks for and applies service updates. When service.update.source is set, CheckForUpdate starts
 * a GTSyncher from that source into the service's base directory, with UpdateService as callback.
 * UpdateService logs and, outside develop mode, launches the updater and stops the service with
 * exit code 0. VersionToLong turns a four-part version into one comparable number.
 */
namespace dalsavik.Update
{
    using System;
    using System.Diagnostics;
    using Config;
    using NLog;
    using Sync;
    using Sync.Handler;
    using Sync.Worker;
    using Logger = NLog.Logger;

    public static class GTUpdateManager
    {
        public const string UpdateExe = "gts_service_update.exe";
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The updater runs in the current working directory, and DoStop(0) follows right after the
        /// launch.
        /// </summary>
        public static void RestartThread()
        {
            Process.Start(new ProcessStartInfo("GTSUpdater.exe")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = Environment.CurrentDirectory
            });
            Logger.Info("Shutting down");
            GTMain.Globals.DoStop(0);
        }

        public static long VersionToLong(string productVersion)
        {
            var versionString = productVersion.Split('.');
            var versionLong = 10000000000000 * int.Parse(versionString[0]) +
                              1000000000L * int.Parse(versionString[1]) +
                              100000L * int.Parse(versionString[2]) +
                              int.Parse(versionString[3]);

            return versionLong;
        }

        internal static void CheckForUpdate(IGTSyncWorker worker)
        {
            if (string.IsNullOrWhiteSpace(GTMain.Globals.Config["service.update.source"]))
                return;

            // Count of one for the single GTSyncher; this method does not wait on it.
            var doneSignal = new System.Threading.CountdownEvent(1);

            new GTSyncher(GTMain.Globals.Config["service.update.source"], AppDomain.CurrentDomain.BaseDirectory, worker,
                doneSignal, UpdateService, false, true);
        }

        private static void UpdateService(IGTSyncHandler handler)
        {
            try
            {
                Logger.Info("Service needs update");
                // Develop mode logs the update but neither starts the updater nor stops the
                // service.
                if (!GTServiceConfig.IsDevelop)
                    RestartThread();
            }
            catch (Exception ex)
            {
                Logger.Error("Update broken");
                Logger.Error(ex);
            }
        }
    }
}
