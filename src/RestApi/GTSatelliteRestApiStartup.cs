/*
 * OWIN startup for a satellite node. It maps attribute routes, a root redirect and a command route
 * to GTSatelliteController, and applies the same camelCase JSON settings as the main node. Basic
 * authentication reuses the main startup's Authenticate, so both kinds of node accept the same
 * admin credentials.
 */
using System.Net.Http.Formatting;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Owin;
using Thinktecture.IdentityModel.Owin;

namespace dalsavik.RestApi
{
    public class GTSatelliteRestApiStartup
    {
        public void Configuration(IAppBuilder appBuilder)
        {
            var httpConfiguration = new HttpConfiguration();
            httpConfiguration.MapHttpAttributeRoutes();

            httpConfiguration.Routes.MapHttpRoute(
                "Root",
                "",
                new {id = RouteParameter.Optional, controller = new GTRootController() });

            httpConfiguration.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "command/{id}",
                defaults: new { id = RouteParameter.Optional, controller = new GTSatelliteController() });

            ConfigureJsonHandling(httpConfiguration.Formatters.JsonFormatter);

            // The main node forwards its caller's Authorization header, so the satellite must
            // check the same hashed admin password for forwarded commands to pass Authorize.
            appBuilder.UseBasicAuthentication(new BasicAuthenticationOptions("SecureApi", GTMainRestApiStartup.Authenticate));

            appBuilder.UseWebApi(httpConfiguration);
        }

        /// <summary>
        /// These settings mirror the main startup's JSON settings; change both together to keep the
        /// JSON format the same across nodes.
        /// </summary>
        private static void ConfigureJsonHandling(BaseJsonMediaTypeFormatter json)
        {
            json.SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            json.SerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
            json.SerializerSettings.DefaultValueHandling = DefaultValueHandling.Ignore;
            json.SerializerSettings.NullValueHandling = NullValueHandling.Ignore;
        }
    }
}
