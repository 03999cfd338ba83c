/*
 * Quartz job that triggers an immediate sync for one satellite share. The job key's name serves as
 * the share name for a lookup in GTFileWorkerQueue.SatQueue. A name with no queue does nothing,
 * and any exception is logged instead of reaching the scheduler.
 */
namespace dalsavik.Sync
{
    using Information;
    using NLog;
    using global::Quartz;
    using Sync.Worker;
    using System;
    using System.Threading.Tasks;
    using Update;

    /// <summary>
    /// Quartz never runs two executions of the same job detail at once, so two fires for one share
    /// never call SyncNow concurrently.
    /// </summary>
    [DisallowConcurrentExecution]
    public class GTSatelliteSyncJob : IJob
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                var share = context.JobDetail.Key.Name;
                if (GTFileWorkerQueue.SatQueue.ContainsKey(share))
                    GTFileWorkerQueue.SatQueue[share].SyncNow();

                await Task.Delay(1);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                Logger.Error(ex.Message);
            }
        }
    }
}
