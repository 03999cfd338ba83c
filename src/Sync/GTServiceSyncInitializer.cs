/*
 * Schedules the repeating synchronization job with the Quartz scheduler wrapper and keeps a
 * dedicated thread parked until shutdown. The thread builds a job and a trigger, both named Main
 * in the scheduler's job group. They fire GTServiceSyncJob at once and then every configured
 * number of minutes. The thread hands them to the scheduler and blocks on a ManualResetEvent. Stop
 * removes the job, releases the event and interrupts the thread; Dispose releases the event and
 * interrupts without removing the job.
 */
namespace dalsavik.Sync
{
    using System;
    using System.Threading;
    using Config;
    using global::Quartz;
    using Quartz = global::Quartz;

    public class GTServiceSyncInitializer : IDisposable
    {
        private readonly Thread _thread;
        private ManualResetEvent _waitEvent;

        public Quartz.IJobDetail Job { get; private set; }

        private Quartz.JobKey JobKey { get; set; }

        public Quartz.ITrigger Trigger { get; private set; }

        public GTServiceSyncInitializer()
        {
            _thread = new Thread(() =>
                {
                    try
                    {
                        // The interval is in minutes and defaults to 10, also for a non-numeric value.
                        var interval = int.TryParse(GTMain.Globals.Config["service.sync.interval"], out var minutes)
                            ? minutes
                            : 10;
                        // Stop uses this key to remove the job from the scheduler.
                        JobKey = new Quartz.JobKey("Main", dalsavik.Quartz.GTQuartzScheduler.JobGroup);

                        Job = Quartz.JobBuilder.Create<GTServiceSyncJob>()
                            .WithIdentity(JobKey)
                            .Build();

                        Trigger = Quartz.TriggerBuilder
                            .Create()
                            .WithIdentity(new Quartz.TriggerKey("Main", dalsavik.Quartz.GTQuartzScheduler.JobGroup))
                            .WithSimpleSchedule(s =>
                            {
                                // Example: an interval of "5" fires GTServiceSyncJob at start and
                                // every 5 minutes after that, with no end.
                                s.WithIntervalInMinutes(interval)
                                    .RepeatForever();
                            })
                            .StartNow()
                            .Build();

                        // Not awaited; the thread goes on to wait while scheduling completes.
                        dalsavik.Quartz.GTQuartzScheduler.GetInstance().StartJobAsync(Job, Trigger, true)
                            .ConfigureAwait(false);
                        // Created only after scheduling, so Stop or Dispose called before this line
                        // finds it null.
                        _waitEvent = new ManualResetEvent(false);
                        _waitEvent.WaitOne();
                    }
                    catch (ThreadInterruptedException)
                    {
                        // Stop and Dispose interrupt the thread, wherever it blocks.
                    }
                }
            );
            _thread.Start();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing) _waitEvent?.Dispose();

            try
            {
                _thread.Interrupt();
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Two separate try blocks, so a failure removing the job or setting a not-yet-created
        /// event still leads to the interrupt. Join then waits at most 10 ms for the thread to end.
        /// </summary>
        public void Stop()
        {
            try
            {
                dalsavik.Quartz.GTQuartzScheduler.GetInstance().StopJob(JobKey);
                _waitEvent.Set();
            }
            catch
            {
                // ignored
            }

            try
            {
                _thread.Interrupt();
                _thread.Join(10);
            }
            catch
            {
                // ignored
            }
        }
    }
}
