/*
 * Serves command endpoints under command/ on a satellite node, matching the calls the main node
 * forwards. The status action needs no credentials, while restart, stop and syncNow do, and all
 * return 1. Restart and stop first report a shutdown time. Restart waits for that report, but stop
 * runs the report and the stop on a background task, so the reply goes out before the process
 * stops.
 */
using System;
using System.Threading.Tasks;
using System.Web.Http;
using dalsavik.Information;
using dalsavik.Update;

namespace dalsavik.RestApi
{
    [RoutePrefix("command")]
    public class GTSatelliteController : ApiController
    {
        [HttpGet]
        [Route("status")]
        public Int32 Info()
        {
            return 1;
        }

        [HttpGet]
        [Route("restart")]
        [Authorize]
        public Int32 Restart()
        {
            SendErrorInfoAsync().Wait();
            GTUpdateManager.RestartThread();
            return 1;
        }

        [HttpGet]
        [Route("stop")]
        [Authorize]
        public Int32 Stop()
        {
            Task.Run(async () =>
            {
                await SendErrorInfoAsync();
                GTMain.Globals.DoStop(0);
            });
            return 1;
        }

        [HttpGet]
        [Route("syncNow")]
        [Authorize]
        public Int32 SyncNow()
        {
            // The returned task is not awaited, so the reply does not wait for the triggered job
            // group.
            Quartz.GTQuartzScheduler.GetInstance().TriggerJobGroupAsync(Quartz.GTQuartzScheduler.JobGroup, null).ConfigureAwait(false);
            return 1;
        }

        private async Task SendErrorInfoAsync()
        {
            // The time is UTC, formatted with the current culture's default DateTime string.
            await new GTShutDownInformation { ShutDownTime = DateTime.UtcNow.ToString() }.SendStatusShutDownAsync();
        }
    }
}
