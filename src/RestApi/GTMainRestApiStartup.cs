/*
 * OWIN startup for the main node. It builds a Web API configuration with attribute routes plus
 * conventional routes, sets camelCase JSON output, and places Basic authentication ahead of Web
 * API in the pipeline. Authenticate is shared with the satellite startup and accepts only the user
 * name admin with a password whose hash matches the configured admin hash.
 */
using System.Collections.Generic;
using System.Net.Http.Formatting;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web.Http;
using dalsavik.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Owin;
using Thinktecture.IdentityModel.Owin;

namespace dalsavik.RestApi
{
    public class GTMainRestApiStartup
    {
        public void Configuration(IAppBuilder appBuilder)
        {
            var httpConfiguration = new HttpConfiguration();
            // Attribute routes carry the actual paths declared with Route attributes on the
            // controllers, such as cmd/restart and status/hello.
            httpConfiguration.MapHttpAttributeRoutes();

            httpConfiguration.Routes.MapHttpRoute(
                "Root",
                "",
                new { id = RouteParameter.Optional, controller = new GTRootController() });

            httpConfiguration.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional, controller = new GTServiceController() });

            httpConfiguration.Routes.MapHttpRoute(
                name: "Web",
                routeTemplate: "ui/{controller}/{file}",
                defaults: new { file = RouteParameter.Optional, controller = new GTWebController() });

            httpConfiguration.Routes.MapHttpRoute(
                name: "Status",
                routeTemplate: "status/{controller}",
                defaults: new { controller = new GTStatusController() });
            
            httpConfiguration.Routes.MapHttpRoute(
                name: "Commands",
                routeTemplate: "command/{controller}",
                defaults: new { controller = new GTMainCommandController() });

            ConfigureJsonHandling(httpConfiguration.Formatters.JsonFormatter);

            // Authentication is registered before UseWebApi, so the principal is already set when
            // Authorize attributes are evaluated.
            appBuilder.UseBasicAuthentication(new BasicAuthenticationOptions("SecureApi", Authenticate));

            appBuilder.UseWebApi(httpConfiguration);
        }

        internal static async Task<IEnumerable<Claim>> Authenticate(string username, string password)
        {
            // Only hashes are compared: the password is hashed with the configuration's function
            // and checked against the stored AdminPwd hash.
            var hashedPwd = GTServiceConfig.GenerateHash(password);

            if (username == "admin" && hashedPwd == GTServiceConfig.AdminPwd)
            {
                var claims = new List<Claim>
                {
                    new Claim("name", username),
                };
                return claims;
            }
            // A null result leaves the request unauthenticated, so actions marked Authorize refuse
            // it.
            return null;
        }

        private static void ConfigureJsonHandling(BaseJsonMediaTypeFormatter json)
        {
            json.SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            json.SerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
            // Properties holding default values such as 0 or false, and nulls, are left out of the
            // JSON, so clients must treat a missing field as its default.
            json.SerializerSettings.DefaultValueHandling = DefaultValueHandling.Ignore;
            json.SerializerSettings.NullValueHandling = NullValueHandling.Ignore;
        }
    }
}
