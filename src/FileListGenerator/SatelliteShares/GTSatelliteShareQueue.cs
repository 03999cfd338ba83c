/*
 * The constructor picks a file-system-to-FTP or file-system-to-file-system worker from the share's
 * handler, marks the starting environment and schedules a repeating job under the share's name.
 * Enqueue turns file events into environment names in a concurrent set. SyncNow drains that set,
 * starts one GTSyncher per environment and blocks on a shared countdown until it has been
 * signalled once per environment. StopThread deletes the scheduled job.
 */
namespace dalsavik.FileListGenerator.SatelliteShares
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using global::Quartz;
    using lanvivik;
    using NLog;
    using Quartz;
    using Sync;
    using Sync.Handler;
    using Sync.Worker;

    /// <summary>
    /// Collects the environments of the caddepot whose files changed and replicates them to one
    /// share when GTSatelliteSyncJob runs SyncNow: every service.sync.interval minutes and on
    /// /cmd/syncSatNow.
    /// </summary>
    public class GTSatelliteShareQueue
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Used as a set: the value is never read, so many events for one environment leave a
        /// single key and lead to one replication.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _changedEnvironments = new ConcurrentDictionary<string, bool>();
        private readonly JobKey _jobKey;
        private readonly GTSatelliteShare _share;
        private readonly IGTSyncWorker _worker;

        /// <summary>
        /// The environment that the queue is started for is replicated at the first run.
        /// </summary>
        public GTSatelliteShareQueue(GTSatelliteShare share, string envName, GTMetaData dirObjs)
        {
            _share = share;
            _worker = share.Handler.Equals("ftp", StringComparison.OrdinalIgnoreCase)
                ? (IGTSyncWorker)new GTSyncWorker<GTFileSystemHandler, GTFtpHandler>()
                : new GTSyncWorker<GTFileSystemHandler, GTFileSystemHandler>();
            _changedEnvironments[envName] = true;
            Logger.Info("Starting share queue {0} with {1} ({2} entries)", share.ShareName, envName, dirObjs?.Data.Count);

            // A missing or non-numeric setting gives 10 minutes; "15" gives a run every 15
            // minutes.
            var interval = int.TryParse(GTMain.Globals.Config["service.sync.interval"], out var minutes) ? minutes : 10;
            // The key is the share name in the satellite group, the same key TriggerSatGroup
            // builds, so a run can be forced early; replace=true below swaps out a job already
            // scheduled under that key.
            _jobKey = new JobKey(share.ShareName, GTQuartzScheduler.SatGroup);
            var job = JobBuilder.Create<GTSatelliteSyncJob>().WithIdentity(_jobKey).Build();
            var trigger = TriggerBuilder.Create().WithIdentity(share.ShareName, GTQuartzScheduler.SatGroup)
                .WithSimpleSchedule(s => s.WithIntervalInMinutes(interval).RepeatForever()).StartNow().Build();
            GTQuartzScheduler.GetInstance().StartJobAsync(job, trigger, true).ConfigureAwait(false);
        }

        /// <summary>
        /// Notes the environment of the event, when the share takes it.
        /// </summary>
        public void Enqueue(GTFileEvent fileEvent)
        {
            var caddepot = GTMain.Globals.CaddepotFolder;
            if (!fileEvent.FullPath.StartsWith(caddepot)) return;

            // With caddepot D:\caddepot and path D:\caddepot\envA\sub\a.dwg, the rest splits to
            // "", "envA", "sub", "a.dwg", and the first non-empty part, envA, is the environment.
            var env = fileEvent.FullPath.Substring(caddepot.Length).Split('\\', '/').FirstOrDefault(x => x.Length > 0);
            // A file lying directly in the caddepot yields its own name, which is no directory, so
            // the event is dropped.
            if (env == null || !Directory.Exists(Path.Combine(caddepot, env))) return;
            if (_share.WhiteList.Count > 0 && !_share.WhiteList.Contains(env.ToLower())) return;

            _changedEnvironments[env] = true;
        }

        public void StopThread()
        {
            try
            {
                GTQuartzScheduler.GetInstance().StopJob(_jobKey);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Replicates each changed environment to &lt;UncPath&gt;/&lt;environment&gt; and waits for all.
        /// </summary>
        public void SyncNow()
        {
            // Only keys that this call removes are taken, so an environment enqueued again during
            // the sync stays for the next run, and two overlapping calls never take the same one.
            var environments = _changedEnvironments.Keys.Where(env => _changedEnvironments.TryRemove(env, out _)).ToList();
            Logger.Info("Share {0}: {1} changed environments", _share.ShareName, environments.Count);
            if (environments.Count == 0) return;

            using (var waitHandle = new CountdownEvent(environments.Count))
            {
                foreach (var env in environments)
                {
                    new GTSyncher(Path.Combine(GTMain.Globals.CaddepotFolder, env), _worker.Destination.Combine(_share.UncPath, env),
                        _worker, waitHandle, _share.ShareName);
                }

                waitHandle.Wait();
            }
        }
    }
}
