/*
 * Starts the service process and runs it in one of two modes chosen from configuration. The
 * constructor loads the configuration into the shared static Globals, writes a framed banner to
 * the log, optionally refreshes a firewall rule for the REST port, resolves the executable and
 * caddepot paths, then starts licensing. In main mode it loads satellite share files, prunes each
 * share and sends per-share status before starting the file watcher; in satellite mode it sends a
 * status report and starts the periodic sync scheduler. OnStop releases the license and stops what
 * was started, and a startup failure ends the process through Globals.DoStop.
 */
namespace dalsavik
{
    using Config;
    using FileListGenerator.SatelliteShares;
    using gts_service;
    using Information;
    using License;
    using Logging;
    using NLog;
    using RestApi;
    using Sync;
    using Sync.Handler;
    using Sync.Worker;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Threading.Tasks;

    public class GTMain : IDisposable
    {
        public const string ExeFileName = "gts_service.exe";
        public const string DepotNameKey = "depots";
        public const string ExeVersionKey = "file.version";
        /// <summary>
        /// Used for banner rows: argument 0 is the padded text beginning with "* ", argument 1
        /// fills it to 66 characters, and " *" closes the 68-character row.
        /// </summary>
        private const string HeaderFormat = "{0}{1} *";
        /// <summary>
        /// Backing field of Globals; it is static, so the sync job, the update manager and the
        /// other classes reach the same instance through GTMain.Globals.
        /// </summary>
        private static IGTGlobals _globals;
        private readonly GTAbstractRestApiController _restApi;
        private GTShutDownInformation _shutDownInfo = new GTShutDownInformation();
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private GTFileWatcherController _fileWatcherController;
        private GTSatelliteInformation _satInfo = new GTSatelliteInformation();
        private IGTSyncWorker _shareWorker;
        private GTServiceSyncInitializer _syncher;

        public GTMain(Action<int> stopMethod)
        {
            // Registered before anything else runs, so unhandled exceptions from the threads and
            // tasks started below reach the log configuration's handler.
            AppDomain.CurrentDomain.UnhandledException +=
                GTLogConfiguration.CurrentDomain_UnhandledException;
            Globals = GTGlobals.Instance;

            // The host's stop callback takes the exit code: -9 for a license manager failure and
            // -1 for any other startup exception caught here.
            Globals.DoStop = stopMethod;
            try
            {
                // Config has to be loaded first, because the banner, the firewall step and every
                // later branch read values from it.
                ReadConfig();

                PrintLogHeader();

                CheckFirewallSetting();

                // Path.GetDirectoryName drops the trailing separator of BaseDirectory, so a base
                // of C:\svc\bin\ yields C:\svc\bin\gts_service.exe; a null result throws into the
                // outer catch.
                Globals.ExeFilePath = Path.Combine(
                    Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory) ??
                    throw new InvalidOperationException(), ExeFileName);

                // When the configuration is incomplete, the service neither licenses nor starts a
                // mode and goes straight to OnStop.
                if (Globals.Config.ConfRight)
                {
                    try
                    {
                        Globals.LicenseManager = new GTLicenseManager(false);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Problems with licence-server");
                        Logger.Error(ex);
                        Globals.DoStop(-9);
                    }

                    // Directory.GetParent on a path that ends in a separator returns that
                    // directory itself, so the chain lands two levels above the base directory:
                    // C:\x\y\svc\bin\ gives C:\x\y\caddepot. A missing parent at any step throws.
                    Globals.CaddepotFolder = Path.Combine(System.IO.Directory
                        .GetParent(AppDomain.CurrentDomain.BaseDirectory)?.Parent?.Parent?.FullName.TrimEnd(
                            new[] { '\\' }) ??
                    throw new InvalidOperationException("Can not find caddepot"), "caddepot");

                    // Main mode builds the REST controller with the main startup and then loads
                    // shares; satellite mode checks out a license before building its controller
                    // and starting the sync scheduler.
                    if (Globals.Config.IsMain)
                    {
                        _restApi = new GTRestApiController<GTMainRestApiStartup>(Globals.Config["service.rest.port"]);
                        StartMain();
                    }
                    else
                    {
                        Globals.LicenseManager.CheckOutLicense();
                        _restApi = new GTRestApiController<GTSatelliteRestApiStartup>(Globals.Config["service.rest.port"]);
                        StartSatellite();
                    }
                }
                else
                {
                    Logger.Error("The configuration file is not filled properly");
                    OnStop();
                }
            }
            catch (Exception ex)
            {
                // Any exception from the steps above is logged twice, as the full exception and as
                // its message, and the process is stopped with -1.
                Logger.Error(ex);
                Logger.Error(ex.Message);
                Globals.DoStop(-1);
            }
        }

        public static IGTGlobals Globals
        {
            get => _globals;
            private set => _globals = value;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the file watcher is disposed here; the REST controller and the sync initializer are
        /// halted by OnStop, not by Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing) _fileWatcherController?.Dispose();
        }

        /// <summary>
        /// Shuts down in this order: license unload, the satellite shutdown report, then REST,
        /// watcher and scheduler. An exception at any step ends the sequence there without being
        /// logged.
        /// </summary>
        public void OnStop()
        {
            try
            {
                Logger.Info("Stopping service.");
                GTLicenseManager.UnLoad();
                if (!Globals.Config.IsMain)
                {
                    _shutDownInfo.ErrorMessage = "Stopping caddepot watcher " + Globals.Config["service.lic.server"];
                    _shutDownInfo.ShutDownTime = DateTime.UtcNow.ToString();
                    // Not awaited, so the shutdown report is sent while the rest of the stop
                    // sequence continues.
                    SendErrorInfoAsync().ConfigureAwait(true);
                }

                Logger.Info("Stopping caddepot watcher");
                // Null-conditional calls allow OnStop after a startup that never created these
                // objects, such as the incomplete-configuration branch.
                _restApi?.Stop();
                _fileWatcherController?.Stop();
                _syncher?.Stop();
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Runs only when service.add.firewall is exactly "1". A rule of the same name is deleted
        /// before an inbound TCP allow rule for the REST port is added on every profile, so each
        /// start replaces the rule instead of adding another.
        /// </summary>
        private static void CheckFirewallSetting()
        {
            if (GTGlobals.Instance.Config["service.add.firewall"] != "1")
                return;

            var deleter = new Process
            {
                StartInfo =
                {
                    FileName = Path.Combine(Environment.SystemDirectory, "netsh.exe"),
                    Arguments = "advfirewall firewall delete rule name=\"GENIUS TOOLS Starter Service\"",
                    CreateNoWindow = true,
                    UseShellExecute = false
                }
            };
            deleter.Start();
            // The delete ends before the add starts, so it cannot remove the new rule.
            deleter.WaitForExit();
            deleter.Dispose();

            // A non-numeric port ends the step here, after the old rule is already gone, so no
            // rule of that name remains.
            if (!int.TryParse(GTGlobals.Instance.Config["service.rest.port"], out var restPort))
            {
                Logger.Error("The REST port is not a number, the firewall rule is not added");
                return;
            }

            var creater = new Process
            {
                StartInfo =
                {
                    FileName = Path.Combine(Environment.SystemDirectory, "netsh.exe"),
                    Arguments =
                        "advfirewall firewall add rule name=\"GENIUS TOOLS Starter Service\" " +
                        "protocol=TCP " +
                        "dir=in " +
                        "localport=" +
                        $"{restPort} " +
                        "security=notrequired " +
                        "action=allow " +
                        "profile=any " +
                        "enable=yes",
                    CreateNoWindow = true,
                    UseShellExecute = false
                }
            };
            // The add command is launched without waiting for it to finish.
            creater.Start();
            creater.Dispose();
        }
        /// <summary>
        /// Returns true when the share folder exists or could be created through the current
        /// _shareWorker destination handler. Returns false, after logging, when creation fails.
        /// _shareWorker must already be set for the share being checked.
        /// </summary>
        private bool CheckUncPath(string uncPath)
        {
            bool ret;
            if (!_shareWorker.Destination.DirExists(uncPath))
            {
                try
                {
                    _shareWorker.Destination.CreateDirectory(uncPath);
                    ret = true;
                }
                catch (Exception ex)
                {
                    Logger.Error("Share directory {0} does not exist and could not be created", uncPath);
                    Logger.Debug(ex);
                    ret = false;
                }
            }
            else
                return true;

            return ret;
        }

        /// <summary>
        /// Prunes environment folders on a share. Candidates are share folders with no local
        /// caddepot folder of the same name, compared case-sensitively. When the whitelist is not
        /// empty, local environments missing from it are added, compared ignoring case. Example:
        /// local A, B, C; share A, B, D; whitelist a, b gives D and C. Each is deleted recursively
        /// only if it exists on the share.
        /// </summary>
        private async Task DeleteFalseSharesAsync(GTSatelliteShare share)
        {
            // The worker of this share, before the next share file replaces _shareWorker.
            var shareWorker = _shareWorker;
            // Runs on the thread pool; the caller does not await it, so pruning overlaps with
            // reading the next share file.
            await Task.Run(() =>
            {
                var envs = new DirectoryInfo(Globals.CaddepotFolder).GetDirectories().Select(x => x.Name).ToList();
                var toDelete = shareWorker.Destination.GetShareEnvs(share.UncPath).Except(envs).ToList();

                if (share.WhiteList.Count > 0)
                {
                    toDelete.AddRange(envs.Except(share.WhiteList, StringComparer.OrdinalIgnoreCase));
                }

                foreach (var del in toDelete.Where(del =>
                    shareWorker.Destination.DirExists(shareWorker.Destination.Combine(share.UncPath, del))))
                {
                    shareWorker.Destination.DeleteFolder(shareWorker.Destination.Combine(share.UncPath, del), true);
                }
            });
        }

        /// <summary>
        /// Satellite-mode hello report: refreshes _satInfo, then sends it with the configuration.
        /// </summary>
        private async Task GetSatelliteInfoAsync()
        {
            _satInfo = _satInfo.GetSatelliteInfo();
            await _satInfo.SendStatusAsync(_satInfo, Globals.Config, "hello");
        }

        /// <summary>
        /// Per-share hello report, gathered with the share's own destination handler. The send
        /// inside the task is started without awaiting it.
        /// </summary>
        private async Task GetSatelliteInfoAsync(IGTSyncHandler shareHandler, GTSatelliteShare share)
        {
            await Task.Run(() =>
            {
                var satInfo = _satInfo.GetSatelliteInfo(shareHandler, share);
                satInfo.SendStatusAsync(satInfo, Globals.Config, "hello").ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Writes a 68-character framed banner. Each text row is "* ", then (64 - length) / 2
        /// spaces, the text, the same padding again, filler up to 66 characters and " *". A
        /// 28-character text gets 18 spaces on each side and no filler; a 27-character text gets 18
        /// on each side and 1 filler space. Text over 64 characters makes a pad count negative, and
        /// new string then throws.
        /// </summary>
        private static void PrintLogHeader()
        {
            Logger.Info("*{0}*", new string('*', 66));
            Logger.Info("*{0}*", new string(' ', 66));
            Logger.Info("*{0}*", new string(' ', 66));

            var stage = "GENIUS TOOLS Starter Service";
            var stageString = "* " + new string(' ', (64 - stage.Length) / 2) + stage +
                              new string(' ', (64 - stage.Length) / 2);
            Logger.Info(HeaderFormat, stageString,
                new string(' ', 66 - stageString.Length));

            var assemblyVersionString = $"Version: {typeof(GTMain).Assembly.GetName().Version}";
            var myFileVersionInfo = FileVersionInfo.GetVersionInfo(typeof(GTMain).Assembly.Location);
            var productVersionString = $"Build: {myFileVersionInfo.FileVersion}";

            var assemblyString = "* " + new string(' ', (64 - assemblyVersionString.Length) / 2) +
                                 assemblyVersionString + new string(' ', (64 - assemblyVersionString.Length) / 2);
            var productVersion = "* " + new string(' ', (64 - productVersionString.Length) / 2) + productVersionString +
                                 new string(' ', (64 - productVersionString.Length) / 2);
            Logger.Info(HeaderFormat, assemblyString,
                new string(' ', 66 - assemblyString.Length));
            Logger.Info(HeaderFormat, productVersion,
                new string(' ', 66 - productVersion.Length));

            Logger.Info("*{0}*", new string(' ', 66));
            var addString = "Mode: " + Globals.Config["service.type"];
            var modeString = "* " + new string(' ', (64 - addString.Length) / 2) + addString +
                             new string(' ', (64 - addString.Length) / 2);
            Logger.Info(HeaderFormat, modeString, new string(' ', 66 - modeString.Length));
            Logger.Info("*{0}*", new string(' ', 66));

            var dateTimeStringStage = $"{DateTime.Now:G}";
            var dateTimeString = "* " + new string(' ', (64 - dateTimeStringStage.Length) / 2) + dateTimeStringStage +
                                 new string(' ', (64 - dateTimeStringStage.Length) / 2);
            Logger.Info(HeaderFormat, dateTimeString,
                new string(' ', 66 - dateTimeString.Length));

            var processorCountStage = $"Processor count: {System.Environment.ProcessorCount}";
            var processorCountString = "* " + new string(' ', (64 - processorCountStage.Length) / 2) +
                                       processorCountStage + new string(' ', (64 - processorCountStage.Length) / 2);
            Logger.Info(HeaderFormat, processorCountString,
                new string(' ', 66 - processorCountString.Length));
            Logger.Info("*{0}*", new string(' ', 66));

            Logger.Info("*{0}*", new string('*', 66));
            Logger.Info("Computername: {0}", Environment.MachineName);
        }

        private static void ReadConfig()
        {
            Globals.Config = new GTServiceConfig();
        }

        /// <summary>
        /// Loads every file in the conf folder, relative to the current directory, whose name
        /// starts with gt_service_share_. Each file takes a license checkout and gets a new
        /// _shareWorker. Its destination is the file system when the handler is "file" in any case,
        /// and FTP otherwise. A share is registered and pruned only when its UNC path exists or can
        /// be created. Each registered share is then logged and reported, and its whitelist is
        /// listed.
        /// </summary>
        private void ReadSatelliteShares()
        {
            var shareHandlers = new Dictionary<GTSatelliteShare, IGTSyncHandler>();
            foreach (var shareCfg in new DirectoryInfo("conf").GetFiles().Where(shareCfg =>
                shareCfg.Name.StartsWith("gt_service_share_") && !shareCfg.Name.Equals("gt_service_share.cfg",
                    StringComparison
                        .OrdinalIgnoreCase)))
            {
                // One license checkout per share file, taken before the file is parsed.
                Globals.LicenseManager.CheckOutLicense();

                var share = new GTSatelliteShare(shareCfg.FullName);
                // _shareWorker is overwritten per file; the share's own handler is kept in
                // shareHandlers.
                if (share.Handler.ToLower() == "file")
                {
                    _shareWorker = new GTSyncWorker<GTFileSystemHandler, GTFileSystemHandler>();
                }
                else
                {
                    _shareWorker = new GTSyncWorker<GTFileSystemHandler, GTFtpHandler>();
                }

                // A blank UNC path only logs the file; the share is not registered.
                if (!string.IsNullOrWhiteSpace(share.UncPath))
                {
                    if (CheckUncPath(share.UncPath))
                    {
                        Globals.SatelliteShares.Add(share);
                        shareHandlers[share] = _shareWorker.Destination;
                        // Not awaited; the pruning task captures this share's worker and runs
                        // alongside the loop.
                        DeleteFalseSharesAsync(share).ConfigureAwait(false);
                    }
                }
                else
                {
                    Logger.Error("{0} isn't filled properly. The UNC-path is missing", shareCfg.FullName);
                }
            }

            if (Globals.SatelliteShares.Count == 0)
            {
                Logger.Info("No satellite shares");

                return;
            }

            foreach (var sat in Globals.SatelliteShares)
            {
                Logger.Info("Found satellite share {0}, path: {1}, handled via {2}", sat.ShareName, sat.UncPath,
                    sat.Handler);
                // Each share's info is read with the destination handler of its own worker.
                GetSatelliteInfoAsync(shareHandlers[sat], sat).ConfigureAwait(false);

                // Without a whitelist, pruning keeps every share folder that matches a local
                // environment, so only whitelisted shares list their environments.
                if (sat.WhiteList.Count == 0) continue;

                Logger.Info("Following Environments will be shared:");
                foreach (var env in sat.WhiteList) Logger.Info(env);
            }
        }

        private async Task SendErrorInfoAsync()
        {
            await _shutDownInfo.SendStatusShutDownAsync();
        }

        private void StartFileListGenerator()
        {
            _fileWatcherController = new GTFileWatcherController();
        }

        /// <summary>
        /// Shares are read before the file watcher starts.
        /// </summary>
        private void StartMain()
        {
            ReadSatelliteShares();
            StartFileListGenerator();
        }

        /// <summary>
        /// The hello report is sent without waiting, and the sync scheduler starts right after.
        /// </summary>
        private void StartSatellite()
        {
            GetSatelliteInfoAsync().ConfigureAwait(false);
            StartServiceWithLicense();
        }

        /// <summary>
        /// Constructing the initializer is enough to start its scheduling thread.
        /// </summary>
        private void StartServiceWithLicense()
        {
            _syncher = new GTServiceSyncInitializer();
        }
    }
}
