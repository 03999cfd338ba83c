/*
 * Runs one synchronization of the caddepot folder with the configured source. It builds a sync
 * worker from service.sync.handler, checks for a service update, validates the configuration,
 * makes sure the caddepot folder exists and removes an old structure zip. It then decides which
 * local environment folders to delete and which environments to sync. The deletions are carried
 * out and reported. A GTSyncher starts for each remaining environment, and the run blocks until a
 * shared CountdownEvent reaches zero. A failure anywhere is logged and ends the run.
 */
namespace dalsavik.Sync
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Config;
    using dalsavik.Information;
    using Newtonsoft.Json;
    using NLog;
    using global::Quartz;
    using RestApi;
    using Sync.Handler;
    using Sync.Worker;
    using Update;
    using Logger = NLog.Logger;

    /// <summary>
    /// Quartz never runs two executions of this job detail at once, so synchronization runs never
    /// overlap.
    /// </summary>
    [DisallowConcurrentExecution]
    public class GTServiceSyncJob : IJob
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Paths recorded by DeleteOldEnvironments and sent by SendEnvDeleteInfoAsync.
        /// </summary>
        private readonly List<string> _deletedEnvironments = new List<string>();

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                // An unknown handler throws here, before the update check, and the outer catch
                // logs it.
                var sync = CreateHandler();

                Logger.Info("############################################################################");
                Logger.Info("##################        Synchronization started         ##################");
                Logger.Info("############################################################################");
                GTUpdateManager.CheckForUpdate(sync);

                if (!GTMain.Globals.Config.ContainsKey("service.sync.source"))
                    throw new ArgumentException("service.sync.source must be filled");

                var sourceFolder = GTMain.Globals.Config["service.sync.source"];

                // A missing handler key is reported as a shutdown notice before the exception ends
                // the run.
                if (!GTMain.Globals.Config.ContainsKey("service.sync.handler"))
                {
                    var shutDownInfo = new GTShutDownInformation();
                    shutDownInfo.ErrorMessage = "service.sync.handler must be filled";
                    shutDownInfo.ShutDownTime = DateTime.UtcNow.ToString();
                    await SendErrorInfoAsync(shutDownInfo);
                    throw new ArgumentException("service.sync.handler must be filled");
                }

                var destinationFolder = GTMain.Globals.CaddepotFolder;

                // A failed create is logged and the run continues.
                if (!Directory.Exists(destinationFolder))
                {
                    Logger.Info("Directory {0} does not exists and will be created", destinationFolder);
                    try
                    {
                        Directory.CreateDirectory(destinationFolder);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Directory {0} could not be created. Please check \"service.sync.handler\" in conf\\gt_service_main.cfg", destinationFolder);
                        Logger.Error(ex);
                    }
                }

                var structure = Path.Combine(destinationFolder, "gardenor_caddepot_structure.zip");
                if (File.Exists(structure))
                {
                    GTFileUtil.Delete(structure);
                }

                var envFolders = new DirectoryInfo(destinationFolder).GetDirectories().Select(x => x.Name).ToList();

                var environmentList = sync.Source.GetEnvironmentNames(sourceFolder, destinationFolder).ToList();

                // Example: local folders A, B, Old; source environments a, B, C; whitelist B,C.
                // Old has no source match and a is not whitelisted, so toDelete is Old and a, and
                // environmentNames is B and C. The whitelist is split on commas only, so entries
                // must match names exactly apart from case.
                var toDelete = envFolders.Except(environmentList, StringComparer.OrdinalIgnoreCase).ToList();

                if (!string.IsNullOrWhiteSpace(GTMain.Globals.Config["service.environment.whitelist"]))
                {
                    var whiteList = GTMain.Globals.Config["service.environment.whitelist"].Split(',');
                    toDelete.AddRange(environmentList.Except(whiteList, StringComparer.OrdinalIgnoreCase));
                }

                var environmentNames = environmentList.Except(toDelete, StringComparer.OrdinalIgnoreCase).ToList();

                // Starts at the number of environments to sync, and the Wait below returns once
                // the count reaches zero. With no environments it starts at zero and Wait returns
                // at once.
                var waitHandle = new CountdownEvent(environmentNames.Count());

                // Deletion finishes before any environment sync starts.
                await DeleteOldEnvironments(destinationFolder, toDelete).ConfigureAwait(false);
                if (toDelete.Any())
                {
                    await SendEnvDeleteInfoAsync();
                }

                StartEnvironmentUpdater(sync, sourceFolder, destinationFolder, environmentNames, waitHandle);

                waitHandle.Wait();
                Logger.Info("All environments up to date....");
                GTSyncGlobalInformation.Instance.Reset();
                Logger.Info("############################################################################");
                Logger.Info("##################        Synchronization finished        ##################");
                Logger.Info("############################################################################");
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                Logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// The source handler follows service.sync.handler, compared ignoring case: file, ftp or
        /// http. The destination is always the file system. Any other value sends a shutdown notice
        /// without awaiting it and throws.
        /// </summary>
        private IGTSyncWorker CreateHandler()
        {
            var protocol = GTMain.Globals.Config["service.sync.handler"];
            if (protocol.Equals("file", StringComparison.OrdinalIgnoreCase))
            {
                return new GTSyncWorker<GTFileSystemHandler, GTFileSystemHandler>();
            }

            if (protocol.Equals("ftp", StringComparison.OrdinalIgnoreCase))
            {
                return new GTSyncWorker<GTFtpHandler, GTFileSystemHandler>();
            }

            if (protocol.Equals("http", StringComparison.OrdinalIgnoreCase))
            {
                return new GTSyncWorker<GTHttpHandler, GTFileSystemHandler>();
            }

            var shutDownInfo = new GTShutDownInformation();
            shutDownInfo.ErrorMessage = "Unknown Protocol";
            shutDownInfo.ShutDownTime = DateTime.UtcNow.ToString();
            SendErrorInfoAsync(shutDownInfo).ConfigureAwait(false);
            throw new ArgumentException("Unknown Protocol");
        }

        private async Task DeleteOldEnvironments(string destinationFolder, List<string> toDelete)
        {
            foreach (var delete in toDelete)
            {
                try
                {
                    var path = Path.Combine(destinationFolder, delete);
                    // Recorded before the existence check, so the report also lists paths that
                    // were already gone.
                    _deletedEnvironments.Add(path);
                    if (!Directory.Exists(path)) continue;
                    await Task.Run(() =>
                    {
                        Directory.Delete(path, true);
                    }).ConfigureAwait(false);

                    Logger.Info("Deleting {0}", path);
                }
                catch (Exception ex)
                {
                    Logger.Error(delete);
                    Logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// Sends the deleted paths with the computer name in a GET to BaseUrl/status/envdelete. The
        /// paths travel as a JSON array, UTF-8 encoded, Base64 encoded and then URL-escaped so '+',
        /// '/' and '=' survive the query string. The response body is read and dropped, and errors
        /// are only logged.
        /// </summary>
        private async Task SendEnvDeleteInfoAsync()
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(_deletedEnvironments));
                    var base64 = Uri.EscapeDataString(Convert.ToBase64String(bytes));

                    using (var response = await client.GetAsync(GTServiceConfig.BaseUrl + "/status/envdelete/?name="
                               + GTServiceConfig.ComputerName + "&payload=" + base64))
                    {
                        await response.Content.ReadAsStringAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private async Task SendErrorInfoAsync(GTShutDownInformation shutDownInfo)
        {
            await shutDownInfo.SendStatusShutDownAsync();
        }

        /// <summary>
        /// Creates each environment's destination folder; a failure is logged and the sync still
        /// starts. A GTSyncher then starts from the handler-specific source path, sharing the
        /// worker and the countdown. CheckForUpdate passes a callback and sets the two flags the
        /// other way round.
        /// </summary>
        private static void StartEnvironmentUpdater(IGTSyncWorker sync, string sourceFolder, string destinationFolder,
            IEnumerable<string> environmentNames, CountdownEvent waitHandle)
        {
            foreach (var e in environmentNames)
            {
                var destinationPath = Path.Combine(destinationFolder, e);
                try
                {
                    Directory.CreateDirectory(destinationPath);
                    Logger.Info("Creating {0}", destinationPath);
                }
                catch (Exception ex)
                {
                    Logger.Error("Cannot create {0}", destinationPath);
                    Logger.Error(ex);
                }

                new GTSyncher(
                    sync.Source.GenerateSourceFolderPath(sourceFolder, e),
                    destinationPath,
                    sync, waitHandle, null, true, false);
            }
        }
    }
}
