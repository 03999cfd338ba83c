/*
 * Serves status endpoints under status/ that other nodes call with a name and usually a payload.
 * Each action answers 400 for a name that is null or holds invalid file name characters. Otherwise
 * it passes the values to the matching static method of the status worker and returns that
 * response unchanged. The class has no Authorize attribute, so these routes need no credentials.
 */
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace dalsavik.RestApi
{
    [RoutePrefix("status")]
    public class GTStatusController : ApiController
    {
        [Route("envdelete")]
        [HttpGet]
        public HttpResponseMessage EnvDelete([FromUri] string name, [FromUri] string payload)
        {
            // A missing name binds as null and fails this check too; the payload is passed on
            // without any check.
            if (GTSecurityUtil.HasBadCharacters(name))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }
            // The worker builds the whole HTTP response, including its status code.
            return Worker.GTStatusWorker.EnvDelete(name, payload);
        }

        [Route("goodbye")]
        [HttpGet]
        public HttpResponseMessage Goodbye([FromUri] string name, [FromUri] string payload)
        {
            if (GTSecurityUtil.HasBadCharacters(name))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }
            // Same check as EnvDelete, then the goodbye handler.
            return Worker.GTStatusWorker.Goodbye(name, payload);
        }

        [Route("hello")]
        [HttpGet]
        public HttpResponseMessage Hello([FromUri] string name, [FromUri] string payload)
        {
            if (GTSecurityUtil.HasBadCharacters(name))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }
            // Same check, then the hello handler.
            return Worker.GTStatusWorker.Hello(name, payload);
        }

        [Route("statusUpdate")]
        [HttpGet]
        public HttpResponseMessage StatusUpdate([FromUri] string name, [FromUri] string payload)
        {
            if (GTSecurityUtil.HasBadCharacters(name))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }
            // This overload serves statusUpdate requests that carry a payload.
            return Worker.GTStatusWorker.StatusUpdate(name, payload);
        }

        [Route("statusUpdate")]
        [HttpGet]
        public HttpResponseMessage StatusUpdate([FromUri] string name)
        {
            if (GTSecurityUtil.HasBadCharacters(name))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }
            return Worker.GTStatusWorker.StatusUpdate(name);
        }

        [Route("sync")]
        [HttpGet]
        public HttpResponseMessage Sync([FromUri] string name, [FromUri] string payload)
        {
            if (GTSecurityUtil.HasBadCharacters(name))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }
            // Same check, then the sync handler with name and payload.
            return Worker.GTStatusWorker.Sync(name, payload);
        }
    }

}
