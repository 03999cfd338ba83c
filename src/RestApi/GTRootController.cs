/*
 * Answers the bare root path with a 301 redirect to the UI index page under the configured base
 * URL.
 */
using System.Net;
using System.Net.Http;
using System.Web.Http;
using dalsavik.Config;

namespace dalsavik.RestApi
{
    [RoutePrefix("")]
    public class GTRootController : ApiController
    {
        [HttpGet]
        [Route("")]
        public HttpResponseMessage MainUi()
        {
            var response = Request.CreateResponse(HttpStatusCode.MovedPermanently);
            // BaseUrl is expected without a trailing slash, because the added path starts with
            // one.
            response.Headers.Location = new System.Uri(GTServiceConfig.BaseUrl + "/Ui/index");
            return response;
        }
    }
}
