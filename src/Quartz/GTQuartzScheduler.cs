namespace dalsavik.Quartz
{
    using System.Threading.Tasks;
    using global::Quartz;
    using global::Quartz.Impl;
    using global::Quartz.Impl.Matchers;

    /// <summary>
    /// The one Quartz scheduler of the process: the branch node's sync job (group JobGroup) and
    /// the central node's share jobs (group SatGroup, keyed by share name).
    /// </summary>
    public class GTQuartzScheduler
    {
        public const string JobGroup = "Syncher";
        internal const string SatGroup = "Satellite";
        private static readonly object Lock = new object();
        private static GTQuartzScheduler _instance;
        private readonly IScheduler _scheduler;

        private GTQuartzScheduler()
        {
            _scheduler = new StdSchedulerFactory().GetScheduler().GetAwaiter().GetResult();
            _scheduler.Start().GetAwaiter().GetResult();
        }

        public static GTQuartzScheduler GetInstance()
        {
            lock (Lock) return _instance ?? (_instance = new GTQuartzScheduler());
        }

        public async Task StartJobAsync(IJobDetail job, ITrigger trigger, bool replace)
        {
            await _scheduler.ScheduleJob(job, new[] { trigger }, replace);
        }

        public void StopJob(JobKey key)
        {
            _scheduler.DeleteJob(key).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Runs every job of the group now, with data for the run where it is given.
        /// </summary>
        public async Task TriggerJobGroupAsync(string group, JobDataMap data)
        {
            foreach (var key in await _scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(group)))
            {
                if (data == null) await _scheduler.TriggerJob(key);
                else await _scheduler.TriggerJob(key, data);
            }
        }

        public void TriggerSatGroup(string shareName)
        {
            _scheduler.TriggerJob(new JobKey(shareName, SatGroup)).GetAwaiter().GetResult();
        }
    }
}
