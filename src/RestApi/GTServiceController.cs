using System.Web.Http;

namespace dalsavik.RestApi
{
    /// <summary>
    /// The controller of the "api/{controller}/{id}" route; it has no actions of its own.
    /// </summary>
    public class GTServiceController : ApiController
    {
    }
}
