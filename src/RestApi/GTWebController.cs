/*
 * Serves the authenticated web interface under the "ui" route prefix: HTML pages rendered from
 * Velocity templates, plus CSS, JavaScript and images read from the Ui folder under the working
 * directory. Each page action compares the requested service to the machine name, ignoring case.
 * On a match it describes this host from the local depot and config files; otherwise it describes
 * a satellite from the snapshot results/gts_satellite_info_{service}.json. Environment detail
 * pages build HTML fragments with the Build*String helpers and put them, with the raw data
 * objects, into a VelocityContext. Every rendered page goes through RenderPage and RenderTemplate.
 * Most actions log exceptions and answer 400, while a template evaluation error becomes 500.
 * User-supplied names are checked with GTSecurityUtil.HasBadCharacters or IsInsideFolder before
 * they become part of a file path.
 */
using dalsavik.Config;
using dalsavik.Information;
using dalsavik.Sync.Handler;
using NLog;
using NVelocity;
using NVelocity.App;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Text;
using System.Web.Http;
using static dalsavik.GTMain;
using Microsoft.Owin.Security;
using Newtonsoft.Json;
using System.Net.Http;
using dalsavik.Sync.Worker;
using System.Security.Claims;

namespace dalsavik.RestApi
{
    /// <summary>
    /// implements a apiController for the frontend, which displays the user interface
    /// </summary>
    [System.Web.Http.RoutePrefix("ui")]
    [System.Web.Http.Authorize]
    public class GTWebController : ApiController
    {
        /// <summary>
        /// our logger for writing logfiles
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// method, builds the user interface for our configuration files
        /// </summary>
        /// <returns>returns a http response which contains our web page</returns>
        /// <param name="service">the service this ui/MachineName should show</param>
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("config/{service}")]
        public HttpResponseMessage ConfigUi(string service)
        {
            // Any failure below is logged and answered with 400 instead of a partial page, such as
            // a missing or malformed satellite snapshot or config file.
            try
            {
                // The context collects the values that confTemplate.vm can read: shares, Name,
                // ServiceName and cfgs.
                VelocityContext c = new VelocityContext();
                // cfgs maps a display key to a configuration. "current" starts as a
                // GTServiceConfig built from the running global config, and the satellite branch
                // below replaces it.
                Dictionary<string, GTServiceConfig> cfgs = new Dictionary<string, GTServiceConfig>()
                {
                    { "current", new GTServiceConfig(GTMain.Globals.Config) }
                };
                // The main config file is added for this host and for satellites alike, so it sits
                // next to whichever "current" entry ends up in the dictionary.
                GTServiceConfig mainCfg = new GTServiceConfig("gt_service_main.cfg");
                cfgs["gt_service_main.cfg"] = mainCfg;

                // The comparison ignores case, so "host01" and "HOST01" both select this machine.
                // Any other value is treated as a satellite name.
                if (!String.Equals(service, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                {
                    // The path is built from the raw service name, but the file is read only after
                    // the character check below has passed.
                    string path = Path.Combine(
                        Environment.CurrentDirectory,
                        "results",
                        $"gts_satellite_info_{service}.json");

                    // A rejected name returns 400 before either file name built from service is
                    // opened, and it is not logged because it never reaches the catch block.
                    if (GTSecurityUtil.HasBadCharacters(service))
                    {
                        return new HttpResponseMessage(HttpStatusCode.BadRequest);
                    }

                    // A missing snapshot file throws and ends in the catch block's 400. This
                    // action has no empty fallback, unlike SatelliteEnv and SatelliteUi.
                    GTSatelliteInformation satInfo =
                    JsonConvert.DeserializeObject<GTSatelliteInformation>(File.ReadAllText(path));

                    // For a satellite, "current" shows the configuration recorded in its snapshot,
                    // not this host's settings.
                    cfgs["current"] = satInfo.Configuration;

                    // The comparison is case-sensitive. Only a recorded service.type of exactly
                    // "share" skips the local gt_service_{service}.cfg entry; any other value
                    // loads that file as well.
                    if (!satInfo.Configuration["service.type"].Equals("share"))
                    {
                        cfgs[$"gt_service_{service}.cfg"] =
                            new GTServiceConfig($"gt_service_{service}.cfg");
                    }
                }

                // SatelliteShares is taken from the global state and passed through unchanged.
                c.Put("shares", Globals.SatelliteShares);
                // For this host the machine name appears in its real casing instead of the casing
                // used in the URL.
                c.Put("Name", String.Equals(service, Environment.MachineName, StringComparison.OrdinalIgnoreCase) ? Environment.MachineName : service);
                // ServiceName keeps the spelling from the request, even when it matched this
                // machine.
                c.Put("ServiceName", service);
                c.Put("cfgs", cfgs);

                // The template path is relative to the working directory, and RenderTemplate opens
                // it. If the file is missing, the error surfaces in the catch block below.
                return RenderPage(c, Path.Combine("Ui", "confTemplate.vm"));
            } catch (Exception e)
            {
                // The full exception goes to the log, while the client only sees a bare 400.
                Logger.Error(e);
                return new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
            }

        }

        /// <summary>
        /// method, signs out the current user
        /// </summary>
        /// <returns>returns if that action worked or not</returns>
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("Logout")]
        public IHttpActionResult Logout()
        {
            // SignOut is called without scheme names on this request's OWIN authentication
            // manager, and the action then answers 200 with an empty body.
            Request.GetOwinContext().Authentication.SignOut();
            return Ok();
        }

        /// <summary>
        /// method, builds the user interface for a certain cad environment folder
        /// </summary>
        /// <returns>returns a http response which contains our web page</returns>
        /// <param name="service">the service where the environment might be located (main or satellites)</param>
        /// <param name="environment">folder or environment,
        /// which configuration should be shown (relative from cad depot folder)</param>
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("environment/{service}/{environment}")]
        public HttpResponseMessage EnvironmentFolder(string service, string environment)
        {
            // Exceptions from MainEnv or SatelliteEnv, including a missing template file, are
            // caught here and become 400.
            try
            {
                // The same case-insensitive machine-name test as in ConfigUi chooses between local
                // depot data and a satellite snapshot.
                if (String.Equals(service, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                {
                    // Leading and trailing backslashes are stripped, so "\envA\" and "envA" reach
                    // MainEnv as the same relative name. MainEnv then checks that the name stays
                    // inside the depot folder.
                    return MainEnv(environment.Trim(new[] { '\\' }));
                } else
                {
                    // The satellite branch receives the trimmed name too and looks it up as a
                    // suffix of the snapshot's environment keys.
                    return SatelliteEnv(service, environment.Trim(new[] { '\\' }));
                }
            } catch (Exception e)
            {
                // Helper errors are logged once here, so MainEnv and SatelliteEnv do not catch
                // their own exceptions.
                Logger.Error(e);
                return new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
            }
        }

        /// <summary>
        /// method, builds the user interface for the whole (all depot environments) cad depot folder on one host
        /// <para></para>
        /// or builds the ui for the cad depot folder on a satellite service
        /// </summary>
        /// <returns>returns a http response which contains our web page</returns>
        /// <param name="service">the service which cad environments should be shown</param>
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("environment/{service}")]
        public HttpResponseMessage EnvironmentUi(string service)
        {
            // Wraps both overviews, so an exception from MainUi or SatelliteUi, such as a failing
            // share query or a bad snapshot, yields 400.
            try
            {
                if (String.Equals(service, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                {
                    // This host's overview lists its depot environments and pairs each with its
                    // entry from the stored JSON information.
                    return MainUi();
                } else
                {
                    // The satellite overview is built from that satellite's snapshot file, and
                    // SatelliteUi checks that the file name stays inside the results folder.
                    return SatelliteUi(service);
                }
            }
            catch(Exception e)
            {
                // Logged here because neither overview helper catches its own errors outside the
                // per-environment lookups.
                Logger.Error(e);
                return new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
            }
        }

        /// <summary>
        /// method, which gets the css file content and sends it back
        /// </summary>
        /// <returns>returns a response with the content of the css file</returns>
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("css")]
        public HttpResponseMessage GetCss()
        {
            // The stylesheet is read from disk on each request, so changes to the file take effect
            // without a restart. A missing file gives 400.
            try
            {
                HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
                string cssContent = File.ReadAllText(Path.Combine("Ui", "bootstrap.css"));
                // The content type is set explicitly, so browsers accept the response as a
                // stylesheet.
                result.Content = new StringContent(cssContent, Encoding.UTF8, "text/css");

                return result;
            } catch (Exception e)
            {
                Logger.Error(e);
                return new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
            }

        }

        /// <summary>
        /// method, which gets the logo of the environment, if it is provided (must have same name as the environment)
        /// <para></para>
        /// works for .png, .jpg, .jpeg .gif
        /// </summary>
        /// <returns>returns a response with the content of the logo file or a placeholder logo</returns>
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("env/{file}")]
        public HttpResponseMessage GetEnvLogo(string file)
        {
            // This check runs before the try block, so a rejected name returns 400 without a log
            // entry.
            if (GTSecurityUtil.HasBadCharacters(file))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }

            // Logos are looked up in the _Images folder of the environment folder of the same
            // name. For example, file "envA" looks for envA.png inside <depot>\envA\_Images.
            string envImgPath = Path.Combine(
                Globals.CaddepotFolder,
                file,
                "_Images");
            // The placeholder from the Ui folder is served when none of the four extensions
            // exists.
            string envImg = Path.Combine("Ui", "environment.png");

            try
            {
                // Extensions are tried in the order png, jpg, jpeg, gif, and the first existing
                // file wins.
                if (File.Exists(Path.Combine(envImgPath, file + ".png")))
                {
                    envImg = Path.Combine(envImgPath, file + ".png");
                } else if (File.Exists(Path.Combine(envImgPath, file + ".jpg")))
                {
                    envImg = Path.Combine(envImgPath, file + ".jpg");
                }
                else if (File.Exists(Path.Combine(envImgPath, file + ".jpeg")))
                {
                    envImg = Path.Combine(envImgPath, file + ".jpeg");
                }
                else if (File.Exists(Path.Combine(envImgPath, file + ".gif")))
                {
                    envImg = Path.Combine(envImgPath, file + ".gif");
                }

                // The check runs again on the name of the file actually chosen, placeholder
                // included, just before it is opened.
                if (GTSecurityUtil.HasBadCharacters(Path.GetFileName(envImg)))
                {
                    return new HttpResponseMessage(HttpStatusCode.BadRequest);
                }

                HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);

                // The stream is not closed here. StreamContent takes it over and closes it when
                // the response content is disposed. No Content-Type header is set.
                var imageFileStream = new FileStream(envImg, FileMode.Open, FileAccess.Read);

                result.Content = new StreamContent(imageFileStream);

                return result;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
            }

        }

        /// <summary>
        /// method, which gets a png image from the ui folder
        /// <para></para>
        /// works for .png
        /// </summary>
        /// <returns>returns a response with the content of the image file</returns>
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("png/{file}")]
        public HttpResponseMessage GetImage(string file)
        {
            // As in GetEnvLogo, a rejected name is refused before the try block and is not logged.
            if (GTSecurityUtil.HasBadCharacters(file))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }

            try
            {
                HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);

                // ".png" is appended to the route value, so only PNG files directly in the Ui
                // folder can be served. The URL therefore names the image without its extension.
                var imageFileStream = new FileStream(Path.Combine("Ui", file + ".png"), FileMode.Open, FileAccess.Read);

                result.Content = new StreamContent(imageFileStream);
                
                // The response carries no Content-Type header, so the client has to infer the
                // image type itself.
                return result;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
            }

        }

        /// <summary>
        /// method, sends back the host address of the request
        /// </summary>
        /// <returns>returns a response containing the host address as text</returns>
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("info")]
        public HttpResponseMessage GetInfo()
        {
            try
            {
                // This is the Host header value of the incoming request, including the port when
                // the client sent one, for example "server:9000".
                string address = Request.GetOwinContext().Request.Host.Value;

                HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);

                // ASCII encoding turns any non-ASCII character in the host into '?'.
                var textStream = new MemoryStream(Encoding.ASCII.GetBytes(address));

                // No content type is set, so the body is plain bytes of the host text.
                result.Content = new StreamContent(textStream);

                return result;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
            }
        }

        /// <summary>
        /// another method for css content
        /// </summary>
        /// <returns>returns a response with the content of the css file</returns>
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("galroraCss")]
        public HttpResponseMessage GetGalroraCss()
        {
            try
            {
                HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
                // This is a second stylesheet, served the same way as bootstrap.css with a
                // text/css type.
                string cssContent = File.ReadAllText(Path.Combine("Ui", "galrora.css"));
                result.Content = new StringContent(cssContent, Encoding.UTF8, "text/css");

                return result;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
            }
        }

        /// <summary>
        /// method, which gets the javascript function content and sends it back
        /// </summary>
        /// <returns>returns a response with the content of the javascript file</returns>
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("galroraJs")]
        public HttpResponseMessage GetGalroraJs()
        {
            try
            {
                HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
                // Scripts are read as text and sent with a text/javascript type. A missing file
                // gives 400.
                string galroraContent = File.ReadAllText(Path.Combine("Ui", "galrora.js"));
                result.Content = new StringContent(galroraContent, Encoding.UTF8, "text/javascript");

                return result;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
            }
        }

        /// <summary>
        /// method, which gets the jquery function content and sends it back
        /// </summary>
        /// <returns>returns a response with the content of the jquery file</returns>
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("jquery")]
        public HttpResponseMessage GetJquery()
        {
            try
            {
                HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
                // The script library is served locally from the Ui folder instead of from an
                // external location.
                string jqueryContent = File.ReadAllText(Path.Combine("Ui", "jquery.js"));
                result.Content = new StringContent(jqueryContent, Encoding.UTF8, "text/javascript");

                return result;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
            }
        }

        /// <summary>
        /// method, which gets the javascript function content and sends it back
        /// </summary>
        /// <returns>returns a response with the content of the javascript file</returns>
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("js")]
        public HttpResponseMessage GetJs()
        {
            try
            {
                HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
                // This is the script counterpart of the bootstrap stylesheet served by GetCss.
                string jsContent = File.ReadAllText(Path.Combine("Ui", "bootstrap.js"));
                result.Content = new StringContent(jsContent, Encoding.UTF8, "text/javascript");

                return result;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
            }
        }

        /// <summary>
        /// method, which gets the galrora logo from our local folder, and sends the content back
        /// </summary>
        /// <returns>returns a response with the logo picture</returns>
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("logo")]
        public HttpResponseMessage GetLogo()
        {
            try
            {
                HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);

                // The logo name is fixed, so this route takes no parameter and needs no character
                // check.
                var imageFileStream = new FileStream(Path.Combine("Ui", "galrora.png"), FileMode.Open, FileAccess.Read);

                result.Content = new StreamContent(imageFileStream);

                // The FileStream is released when the response content is disposed, as in
                // GetImage.
                return result;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
            }
        }

        /// <summary>
        /// method, builds user interface index
        /// </summary>
        /// <returns>returns a html table showing all services with a link to their cad environment folders</returns>
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("index")]
        public HttpResponseMessage IndexUi()
        {
            try
            {
                // The list starts with one entry from the parameterless GTServiceInformation
                // constructor, which comes ahead of all satellite entries.
                List<GTServiceInformation> services = new List<GTServiceInformation>()
                    {
                        new GTServiceInformation()
                    };

                VelocityContext c = new VelocityContext();

                // The context holds a reference to the list, so entries added after this Put still
                // reach the template when it is rendered below.
                c.Put("services", services);
                c.Put("BaseUrl", GTServiceConfig.BaseUrl);

                // Without a results folder there are no satellite snapshots, and the page lists
                // only the initial entry.
                if (!Directory.Exists(Path.Combine(Environment.CurrentDirectory, "results")))
                {
                    return RenderPage(c, Path.Combine("Ui", "indexTemplate.vm"));
                }

                // Only files in results whose names start with gts_satellite_info_ and end with
                // .json are read. A single unreadable or malformed file makes the whole page fail
                // with 400.
                services.AddRange(Directory.GetFiles(
                        Path.Combine(Environment.CurrentDirectory, "results"))
                    .Where(satJson =>
                        Path.GetFileName(satJson).StartsWith("gts_satellite_info_") && satJson.EndsWith(".json"))
                    .Select(satJson =>
                        new GTServiceInformation(JsonConvert.DeserializeObject<GTSatelliteInformation>(File.ReadAllText(satJson)))));

                // Entries whose Name is null, empty or whitespace are removed, including the
                // initial entry if its Name is blank.
                services.RemoveAll(x => string.IsNullOrWhiteSpace(x.Name));

                return RenderPage(c, Path.Combine("Ui", "indexTemplate.vm"));
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
            }
        }

        /// <summary>
        /// method, renders the apps content delivered for sync
        /// </summary>
        /// <param name="appsContent">the dict containing our info about the apps</param>
        /// <returns>returns a string containing the apps content in html</returns>
        private static string BuildAppsString(Dictionary<string, GTEnvAppsFolderInfo> appsContent)
        {
            // This fallback text is returned only if the built markup is blank.
            string possibleContent = "<p style=\"margin-left:10px; margin-bottom: 0px;\">No relevant content</p>";
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("<div id=\"apps\">");

            // Each app gets a header-only card that is closed at once, followed by an indented
            // card deck holding one card per DLL.
            foreach (string appKey in appsContent.Keys)
            {
                sb.AppendLine("<div class=\"card nohover\" style=\"min-width:300px; max-width:300px; margin-top:15px;\">" +
                        "<div class=\"header\">" +
                        "<p style=\"margin-bottom: 0px; color:#fff;background-color:var(--galroraBlue);text-align: center;\">" +
                        $"<strong>{appKey}</strong>" +
                        "</p>" +
                        "</div>" +
                        "</div>" +
                        "<div style=\"margin-left:15px;\">" +
                        "<div class=\"card-deck\">");

                // DLL cards follow the enumeration order of that app's Dlls dictionary.
                foreach (string dllKey in appsContent[appKey].Dlls.Keys)
                {
                    sb.AppendLine("<div class=\"card nohover\" style=\"min-width:300px; max-width:300px; margin-top:15px;\">" +
                        "<div class=\"header\">" +
                        "<p style=\"margin-bottom: 0px; color:#fff;background-color:var(--galroraBlue);text-align: center;\">" +
                        $"<strong>{dllKey}</strong>" +
                        "</p>" +
                        "</div>" +
                        "<div class=\"card-body nohover\" style=\"font-size:12pt;\">" +
                        "<div class=\"card-text\">");

                    foreach (string dllInnerKey in appsContent[appKey].Dlls[dllKey].Keys)
                    {
                        // Blank or whitespace values are shown as N/A. For example, key "X" with
                        // value "" becomes "X: N/A".
                        if (!string.IsNullOrWhiteSpace(appsContent[appKey].Dlls[dllKey][dllInnerKey]))
                        {
                            sb.AppendLine("<p style=\"margin-left:25px; margin-bottom: 0px;\">" +
                                        $"<strong>{dllInnerKey}:</strong> {appsContent[appKey].Dlls[dllKey][dllInnerKey]}" +
                                        "</p>");
                        } else
                        {
                            sb.AppendLine("<p style=\"margin-left:25px; margin-bottom: 0px;\">" +
                                        $"<strong>{dllInnerKey}:</strong> N/A" +
                                        "</p>");
                        }
                        
                    }

                    // These close the card-text, card-body and card divs of one DLL card.
                    sb.AppendLine("</div>" +
                        "</div>" +
                        "</div>");
                }

                // These close the card deck and the indented wrapper opened for this app.
                sb.AppendLine("</div>" +
                        "</div>");
            }

            // This closes the outer apps div opened before the loop.
            sb.AppendLine("</div>");

            if (!string.IsNullOrWhiteSpace(sb.ToString()))
            {
                possibleContent = sb.ToString();
            }

            return possibleContent;
        }

        /// <summary>
        /// method, renders the configurations content delivered for sync
        /// </summary>
        /// <param name="configurations">the configurations</param>
        /// <returns>returns a string containing the configurations content in html</returns>
        private string BuildCfgString(GTEnvSubFolderConfiguration configurations)
        {
            // A null configuration yields an empty string, so the page shows nothing here rather
            // than the "No relevant content" text.
            if (configurations == null)
            {
                return string.Empty;
            }

            // Each layer's lines are gathered first so they can be written later in a fixed order,
            // whatever the order of the LayerInfo keys.
            Dictionary<string, List<string>> layerContents = new Dictionary<string, List<string>>();

            // This fallback text is used only when the built markup is blank.
            string possibleContent = "<p style=\"margin-left:10px; margin-bottom: 0px; \">No relevant content</p>";
            StringBuilder sb = new StringBuilder();

            // This opens the cfg wrapper and the Startup Tools card, whose body shows the last
            // database change time.
            sb.AppendLine("<div id=\"cfg\">" +
                            "<div class=\"card nohover\" style=\"min-width:300px; max-width:300px; margin-top:15px;\">" +
                            "<div class=\"header\">" +
                            "<p style=\"margin-bottom: 0px; color:#fff;background-color:var(--galroraBlue);text-align: center;\">" +
                            "<strong>Startup Tools</strong>" +
                            "</p>" +
                            "</div>" +
                            "<div class=\"card-body nohover\" style=\"font-size:12pt;\">" +
                            "<div class=\"card-text\">" +
                            "<p style=\"margin-left:10px; margin-bottom: 0px;\"><strong>Last database change (UTC):</strong></p>");

            // DateTime.MinValue means no date was recorded and is shown as N/A. Other values use
            // the default DateTime text format of the server's culture.
            if (configurations.SutDbChangeDate != DateTime.MinValue)
            {
                sb.AppendLine("<p style=\"margin-left:15px; margin-bottom: 0px; \">" +
                                        $"{configurations.SutDbChangeDate}" +
                                        "</p>");
            } else
            {
                sb.AppendLine("<p style=\"margin-left:15px; margin-bottom: 0px; \">" +
                                        "N/A" +
                                        "</p>");
            }

                // These close the Startup Tools card's text, body and card divs, then open the
                // indented wrapper and the card deck that hold the layer cards.
                sb.AppendLine("</div>" +
                            "</div>" +
                            "</div>" +
                            "<div style=\"margin-left:15px;\">" +
                            "<div class=\"card-deck\">");

            // With null LayerInfo, only the Startup Tools card is written, and the wrappers are
            // closed at the end.
            if (configurations.LayerInfo != null)
            {
                foreach (string cfgKey in configurations.LayerInfo.Keys)
                {
                    // LayerInfo's keys are unique, so Add meets no duplicate key here.
                    layerContents.Add(cfgKey, new List<string>());

                    // The layer card is left open here. Its three closing divs are appended when
                    // the layer is written out below.
                    layerContents[cfgKey].Add("<div class=\"card nohover\" style=\"min-width:300px; max-width:300px; margin-top:15px;\">" +
                        "<div class=\"header\">" +
                        "<p style=\"margin-bottom: 0px; color:#fff;background-color:var(--galroraBlue);text-align: center;\">" +
                        $"<strong>{cfgKey}</strong>" +
                        "</p>" +
                        "</div>" +
                        "<div class=\"card-body nohover\" style=\"font-size:12pt;\">" +
                        "<div class=\"card-text\">" +
                        "<p style=\"margin-left:20px; margin-bottom: 0px; \"><strong>Filecount by type:</strong></p>");

                    // Each file type becomes one line with a leading dot. For example, key "cfg"
                    // with count 12 becomes ".cfg: 12". An empty count map gives a "No
                    // corresponding files" line instead.
                    if (configurations.LayerInfo[cfgKey].LayerFileCounts.Keys.Count > 0)
                    {
                        foreach (string lfcKey in configurations.LayerInfo[cfgKey].LayerFileCounts.Keys)
                        {
                            layerContents[cfgKey].Add(
                                $"<p style=\"margin-left:25px; margin-bottom: 0px;\">.{lfcKey}: {configurations.LayerInfo[cfgKey].LayerFileCounts[lfcKey]}</p>");
                        }
                    } else
                    {
                        layerContents[cfgKey].Add("<p style=\"margin-left:25px; margin-bottom: 0px;\">" +
                                $"No corresponding files" +
                                "</p>");
                    }

                    // Each flag adds a line only when it is true; there is no line for false.
                    if (configurations.LayerInfo[cfgKey].SearchMode)
                    {
                        layerContents[cfgKey].Add("<p style=\"margin-left:20px; margin-bottom: 0px;\">SEARCHMODE exists</p>");
                    }

                    if (configurations.LayerInfo[cfgKey].ModuleCfg)
                    {
                        layerContents[cfgKey].Add("<p style=\"margin-left:20px; margin-bottom: 0px;\">gt_modules.cfg exists</p>");
                    }

                    // Subfolder details appear only for a count above zero. A count of zero or
                    // less shows "No subfolders".
                    if (configurations.LayerInfo[cfgKey].SubFolderCount > 0)
                    {
                        layerContents[cfgKey].Add("<p style=\"margin-left:20px; margin-bottom: 0px;\">" +
                                        $"<strong>Subfolder count: </strong>{configurations.LayerInfo[cfgKey].SubFolderCount}" +
                                        "</p>");

                        // Project customization is nested two levels deep: each subfolder name,
                        // then its key: value lines indented further.
                        if (configurations.LayerInfo[cfgKey].LayerSubFolderUi.Keys.Count > 0)
                        {
                            layerContents[cfgKey].Add("<p style=\"margin-left:20px; margin-bottom: 0px;\"><strong>Project customization:</strong></p>");

                            foreach (string layerSubFolderItem in configurations.LayerInfo[cfgKey].LayerSubFolderUi.Keys)
                            {
                                layerContents[cfgKey].Add($"<p style=\"margin-left:25px; margin-bottom: 0px;\"><strong>{layerSubFolderItem}:</strong></p>");

                                foreach (string sfUiKey in configurations.LayerInfo[cfgKey].LayerSubFolderUi[layerSubFolderItem].Keys)
                                {
                                    layerContents[cfgKey].Add($"<p style=\"margin-left:30px; margin-bottom: 0px;\">{sfUiKey}: {configurations.LayerInfo[cfgKey].LayerSubFolderUi[layerSubFolderItem][sfUiKey]}</p>");
                                }
                            }
                        }
                    } else
                    {
                        layerContents[cfgKey]
                            .Add("<p style=\"margin-left:20px; margin-bottom: 0px;\"><strong>Subfolder Count: </strong>No subfolders</p>");
                    }
                }

                // Only the layers standard, units, projects and users are written, in that order
                // and with exact-case keys. Any other LayerInfo key is collected but not written.
                if (layerContents.ContainsKey("standard"))
                {
                    foreach (string layerItem in layerContents["standard"])
                    {
                        sb.AppendLine(layerItem);
                    }

                    // These close the card-text, card-body and card divs left open by the header
                    // added for this layer.
                    sb.AppendLine("</div>" +
                            "</div>" +
                            "</div>");
                }

                if (layerContents.ContainsKey("units"))
                {
                    foreach (string layerItem in layerContents["units"])
                    {
                        sb.AppendLine(layerItem);
                    }

                    sb.AppendLine("</div>" +
                            "</div>" +
                            "</div>");
                }

                if (layerContents.ContainsKey("projects"))
                {
                    foreach (string layerItem in layerContents["projects"])
                    {
                        sb.AppendLine(layerItem);
                    }

                    sb.AppendLine("</div>" +
                            "</div>" +
                            "</div>");
                }

                if (layerContents.ContainsKey("users"))
                {
                    foreach (string layerItem in layerContents["users"])
                    {
                        sb.AppendLine(layerItem);
                    }

                    sb.AppendLine("</div>" +
                            "</div>" +
                            "</div>");
                }
            }

            // These close the card deck, the indented wrapper and the cfg div.
            sb.AppendLine("</div>" +
                        "</div>" +
                        "</div>");

            if (!string.IsNullOrWhiteSpace(sb.ToString()))
            {
                possibleContent = sb.ToString();
            }

            return possibleContent;
        }

        /// <summary>
        /// method, renders the data sub folders delivered for sync
        /// </summary>
        /// <param name="dataSubFolderInfo">the data sub folders</param>
        /// <returns>returns a string containing the data sub folder content in html</returns>
        private static string BuildDataString(Dictionary<string, GTFolderBasics> dataSubFolderInfo)
        {
            // This placeholder is returned when the dictionary is null or has no entries.
            string result = "<p>This should be content</p>";

            if (dataSubFolderInfo == null || dataSubFolderInfo.Count == 0)
            {
                return result;
            }

            StringBuilder sb = new StringBuilder();

            // This opens the data wrapper, an indented div and a card deck, which are closed after
            // the loop.
            sb.AppendLine("<div id=\"data\">" +
                            "<div style=\"margin-left:15px;\">" +
                            "<div class=\"card-deck\">");

            // There is one card per data subfolder, in the enumeration order of the dictionary.
            foreach (string dsfKey in dataSubFolderInfo.Keys)
            {
                sb.AppendLine("<div class=\"card nohover\" style=\"min-width:300px; max-width:300px; margin-top:15px;\">" +
                        "<div class=\"header\">" +
                        "<p style=\"margin-bottom: 0px; color:#fff;background-color:var(--galroraBlue);text-align: center;\">" +
                        $"<strong>{dsfKey}</strong>" +
                        "</p>" +
                        "</div>" +
                        "<div class=\"card-body nohover\" style=\"font-size:12pt;\">" +
                        "<div class=\"card-text\">");

                // TotalFolderSize is turned into readable text by
                // GTInformationUtil.GetSizeWithUnit.
                sb.AppendLine("<p style=\"margin-left:30px; margin-bottom: 0px;\"><strong>Size:</strong> " +
                    $"{GTInformationUtil.GetSizeWithUnit(dataSubFolderInfo[dsfKey].TotalFolderSize)}" +
                    "</p>");
                sb.AppendLine($"<p style=\"margin-left:30px; margin-bottom: 0px;\"><strong>Files:</strong> {dataSubFolderInfo[dsfKey].TotalFileCount}</p>");
                // The count in the heading comes from SubFolderCount, while the names listed below
                // come from SubFolders. Each is shown exactly as stored.
                sb.AppendLine($"<p style=\"margin-left:30px; margin-bottom: 0px;\"><strong>Subfolders ({dataSubFolderInfo[dsfKey].SubFolderCount}):</strong></p>");

                foreach (string dfSubKey in dataSubFolderInfo[dsfKey].SubFolders)
                {
                    sb.AppendLine($"<p style=\"margin-left:35px; margin-bottom: 0px;\">{dfSubKey}</p>");
                }

                // These close the card-text, card-body and card divs of this subfolder's card.
                sb.AppendLine("</div>" +
                        "</div>" +
                        "</div>");

            }

            // These close the card deck, the indented div and the data wrapper.
            sb.AppendLine("</div>" +
                            "</div>" +
                            "</div>");

            // The placeholder is replaced only on this path, where at least one card was built.
            result = sb.ToString();

            return result;
        }

        /// <summary>
        /// method, renders the navigation bar content delivered for sync
        /// </summary>
        /// <param name="rootFolderNames">the names of the other root folders</param>
        /// <returns>returns a string containing the navigation bar content in html</returns>
        private static string BuildNavbarString(IEnumerable<string> rootFolderNames)
        {
            // navOpen records whether any recognized root folder produced a button, which decides
            // whether the All button is added.
            bool navOpen = false;
            StringBuilder sb = new StringBuilder();

            // This opens a fixed-top navigation bar with an unordered list of button items.
            sb.AppendLine("<nav class=\"navbar navbar-expand-sm badge-secondary navbar-dark fixed-top\">" +
                        "<ul class=\"navbar-nav\">");
            // The Folders button, id bt6, is added whatever the root folder names are.
            sb.AppendLine($"<li class=\"nav-item\"><a style=\"margin-bottom: 0px; \"><button class=\"btn2\" id=\"bt6\">Folders</button></a></li>");

            if (rootFolderNames != null)
            {
                // Buttons follow the order of rootFolderNames. A null sequence leaves only the
                // Folders button.
                foreach (string rootFolderKey in rootFolderNames)
                {
                    // Matching is case-sensitive and exact: "Apps" or "apps2" gets no button. The
                    // five known names map to ids bt5, bt4, bt3, bt2 and bt1, in case order.
                    switch (rootFolderKey)
                    {
                        case "apps":
                            navOpen = true;
                            sb.AppendLine($"<li class=\"nav-item\"><a style=\"margin-left:10px; margin-bottom: 0px; \"><button class=\"btn2\" id=\"bt5\">" +
                                $"{Capitalizer(rootFolderKey)}</button></a></li>");
                            break;
                        case "configuration":
                            navOpen = true;
                            sb.AppendLine($"<li class=\"nav-item\"><a style=\"margin-left:10px; margin-bottom: 0px; \"><button class=\"btn2\" id=\"bt4\">" +
                                $"{Capitalizer(rootFolderKey)}</button></a></li>");
                            break;
                        case "data":
                            navOpen = true;
                            sb.AppendLine($"<li class=\"nav-item\"><a style=\"margin-left:10px; margin-bottom: 0px; \"><button class=\"btn2\" id=\"bt3\">" +
                                $"{Capitalizer(rootFolderKey)}</button></a></li>");
                            break;
                        case "software":
                            navOpen = true;
                            sb.AppendLine($"<li class=\"nav-item\"><a style=\"margin-left:10px; margin-bottom: 0px; \"><button class=\"btn2\" id=\"bt2\">" +
                                $"{Capitalizer(rootFolderKey)}</button></a></li>");
                            break;
                        case "userdata":
                            navOpen = true;
                            sb.AppendLine($"<li class=\"nav-item\"><a style=\"margin-left:10px; margin-bottom: 0px; \"><button class=\"btn2\" id=\"bt1\">" +
                                $"{Capitalizer(rootFolderKey)}</button></a></li>");
                            break;
                    }
                }
            }

            // The All button, id bt7, appears only if at least one known name matched. For
            // example, ["data", "misc"] gives Folders, Data, All, while ["misc"] gives Folders
            // only.
            if (navOpen)
            {
                sb.AppendLine($"<li class=\"nav-item\"><a style=\"margin-left:10px; margin-bottom: 0px; \"><button class=\"btn2\" id=\"bt7\">All</button></a></li>");
            }

            sb.AppendLine("</ul></nav>");

            return sb.ToString();
        }

        /// <summary>
        /// Method which capitalizes the first letter for a given string
        /// </summary>
        /// <param name="capitalToBe">the string to be capitalized</param>
        /// <returns>returns the capitalized string</returns>
        private static string Capitalizer(string capitalToBe)
        {
            // The whole string is uppercased but only its first character is kept, so "userdata"
            // becomes "Userdata". An empty string would throw, but the navbar passes only its five
            // non-empty case labels.
            return capitalToBe.ToUpper().Substring(0, 1) + capitalToBe.Substring(1);
        }

        /// <summary>
        /// method to receive the net share name of the cad depot folder from the windows shares of this host
        /// </summary>
        /// <returns>returns the net share path or info that it cant be found</returns>
        private static string GetNetShare()
        {
            // This queries the local machine's Windows shares through the WMI class Win32_Share.
            // The using block disposes the class object.
            using (ManagementClass shares = new ManagementClass("Win32_Share"))
            {
                foreach (ManagementObject m in shares.GetInstances())
                {
                    // Trailing backslashes are trimmed on both sides and case is ignored, so share
                    // path "D:\Caddepot\" matches CaddepotFolder "d:\caddepot".
                    if (string.Equals(m["Path"].ToString().TrimEnd('\\'), Globals.CaddepotFolder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    {
                        // This builds the UNC path \\<ComputerName>\<share name> from the first
                        // matching share in enumeration order.
                        return $"\\\\{GTServiceConfig.ComputerName}\\{m["Name"]}";
                    }
                }

                // When no share matches, this text is returned in place of a path and shown as is.
                return "Caddepot Net Share not found";
            }
        }

        /// <summary>
        /// method, creates the basic content for the gt_service on this host
        /// </summary>
        /// <param name="environment">the environment for which to get the information for</param>
        /// <returns>returns a http response containing our result page</returns>
        private HttpResponseMessage MainEnv(string environment)
        {
            // This rejects names that leave the depot. For example, "..\other" resolves to a
            // sibling of the depot folder, fails the prefix test and gives 400.
            if (!IsInsideFolder(Globals.CaddepotFolder, Path.Combine(Globals.CaddepotFolder, environment)))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }

            // A new sync worker is created for each request and handed to the detail builder with
            // the environment's full path.
            IGTSyncWorker syncService = new GTSyncWorker<GTFileSystemHandler, GTFileSystemHandler>();
            GTEnvironmentDetailInformation detail = new GTEnvironmentDetailInformation(Path.Combine(Globals.CaddepotFolder, environment), syncService);
            // The share lookup enumerates every Windows share on each call, so it runs once per
            // page.
            string netShareName = GetNetShare();
            // NetSharePath is the local depot path of the environment, not the UNC name from
            // GetNetShare.
            string netSharePath = Path.Combine(Globals.CaddepotFolder, environment);

            VelocityContext c = new VelocityContext();

            // AllBtns is set on both environment detail pages, this one and SatelliteEnv, and
            // ConfigUi and the overviews leave it out.
            c.Put("AllBtns", "1");
            c.Put("NetSharePath", netSharePath);
            c.Put("NetShareName", netShareName);
            // The fragments below are finished HTML strings, built from the same detail object
            // that is also passed whole as envDetail.
            c.Put("SecondNavbar", BuildNavbarString(detail.RootFolderNames));
            c.Put("envDetail", detail);
            c.Put("Name", Environment.MachineName);
            c.Put("DataInfo", BuildDataString(detail.DataSubFolderInfo));
            c.Put("CfgInfo", BuildCfgString(detail.Configurations));
            c.Put("AppsInfo", BuildAppsString(detail.AppsContent));
            // "Main" and the label "Sync:" distinguish this host's page from the satellite
            // version, which uses "Satellite" and "Main:".
            c.Put("ServiceName", "Main");
            c.Put("EnvironmentName", environment);
            c.Put("msg", "Sync:");

            return RenderPage(c, Path.Combine("Ui", "envInfoTemplate.vm"));
        }

        /// <summary>
        /// method, creates the basic content for the gt_service of the caddepot net server
        /// </summary>
        /// <returns>returns a http response</returns>
        private static HttpResponseMessage MainUi()
        {
            /*
            1. check for environments in caddepot net drive
            2. check json file created by ServiceWorker for env information on cad depot server
            3. send html-table markup content with the following information
            */

            GTServiceDetailInformation serverInfo = new GTServiceDetailInformation().Init();
            // The share is looked up once for the whole overview, not once per environment.
            string netShareName = GetNetShare();
            List<Dictionary<string, GTEnvironmentInformation>> envInfos = new List<Dictionary<string, GTEnvironmentInformation>>();

            // Each depot environment becomes a two-entry dictionary: "caddepot" holds the live
            // information and "json" holds the matching stored entry.
            foreach (GTEnvironmentInformation detail in serverInfo.CadDepots)
            {
                Dictionary<string, GTEnvironmentInformation> envInfo = new Dictionary<string, GTEnvironmentInformation>() { { "caddepot", detail } };
                GTEnvironmentInformation envDetail;

                try
                {
                    // First throws when no stored entry has the same name, ignoring case, or when
                    // a stored name is null. The catch block then uses an empty
                    // GTEnvironmentInformation, and ?? only covers a null element.
                    envDetail = serverInfo.CaddepotsByJson.First(x => x.Name.Equals(detail.Name, StringComparison.OrdinalIgnoreCase)) ?? new GTEnvironmentInformation();
                }
                catch (Exception e)
                {
                    // A missing match is logged for each environment but does not stop the
                    // overview.
                    Logger.Error(e);
                    envDetail = new GTEnvironmentInformation();
                }

                envInfo.Add("json", envDetail);
                envInfos.Add(envInfo);
            }

            // The overview shows the depot's local root path next to its UNC share name.
            string netSharePath = Globals.CaddepotFolder;

            VelocityContext c = new VelocityContext();

            // Each list item pairs the "caddepot" and "json" keys for the template.
            c.Put("info", envInfos);
            c.Put("Name", Environment.MachineName);
            c.Put("ServiceName", "Main");
            c.Put("NetShareName", netShareName);
            c.Put("NetSharePath", netSharePath);
            c.Put("msg", "Sync:");

            return RenderPage(c, Path.Combine("Ui", "envTemplate.vm"));
        }

        /// <summary>
        /// method, renders a velocity template with the given context into a html page
        /// </summary>
        /// <param name="pageTemplate">the template file we want to render</param>
        /// <param name="context">the velocity context containing our data</param>
        /// <returns>returns the rendered html page</returns>
        private static HttpResponseMessage RenderPage(VelocityContext context, string pageTemplate)
        {
            // This forwards to RenderTemplate unchanged, with the same context and template path.
            return RenderTemplate(context, pageTemplate);
        }

        /// <summary>
        /// method, checks whether a path lies within the given base folder
        /// </summary>
        /// <param name="baseFolder">the base folder</param>
        /// <param name="path">the path to check</param>
        /// <returns>returns true if the path is the base folder or lies below it</returns>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // Both separator kinds are trimmed, so "C:\depot\" and "C:/depot/" normalize alike.
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            // GetFullPath resolves "." and ".." segments, and a null or empty base becomes the
            // working directory. The appended separator stops "C:\depotX" from counting as inside
            // "C:\depot".
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder).TrimEnd(separators) + Path.DirectorySeparatorChar;
            // The path is normalized the same way, so "C:\depot\..\x" becomes "C:\x\" and fails
            // the test below, while "C:\depot" itself becomes "C:\depot\" and passes.
            string fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path).TrimEnd(separators) + Path.DirectorySeparatorChar;

            // The comparison ignores case, matching the case-insensitive file system paths used
            // elsewhere in this class.
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// method, renders a velocity template with the given context into a html page
        /// </summary>
        /// <param name="pageTemplate">the template file we want to render</param>
        /// <param name="context">the velocity context containing our data</param>
        /// <returns>returns the rendered html page</returns>
        private static HttpResponseMessage RenderTemplate(VelocityContext context, string pageTemplate)
        {
            // A new engine is created and initialized with default settings on every call, so
            // nothing is cached between requests.
            VelocityEngine velocity = new VelocityEngine();
            velocity.Init();

            // The response starts as 200 and is changed only if evaluation fails.
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);

            using (StringWriter writer = new StringWriter())
            {
                // The reader opens the template outside the try block. A missing template throws
                // out to the calling action, whose catch block answers 400.
                using (StreamReader reader = new StreamReader(pageTemplate))
                {
                    try
                    {
                        // This evaluates the template text against the context into the writer,
                        // with a null log tag.
                        velocity.Evaluate(context, writer, null, reader);
                        // The rendered page is sent as UTF-8 text/html.
                        result.Content = new StringContent(writer.ToString(), Encoding.UTF8, "text/html");
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e);
                        // On failure the status becomes 500 and no content is set.
                        result.StatusCode = HttpStatusCode.InternalServerError;
                    }


                    return result;
                }
            }
        }

        /// <summary>
        /// method, creates the basic content for the gt_service of a satellite system
        /// </summary>
        /// <param name="service">the satellite to show the environment for</param>
        /// <param name="environment">the environment to show in the gui</param>
        /// <returns>returns a http response</returns>
        private HttpResponseMessage SatelliteEnv(string service, string environment)
        {
            // The check rejects service names that move the snapshot path out of the results
            // folder. For example, "x\..\..\y" resolves to y.json in the working directory and
            // gives 400.
            if (!IsInsideFolder(
                    Path.Combine(System.IO.Directory.GetCurrentDirectory(), "results"),
                    Path.Combine(System.IO.Directory.GetCurrentDirectory(), "results", $"gts_satellite_info_{service}.json")))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }

            // An empty snapshot object is used when the file does not exist, so a missing
            // satellite file does not fail here.
            GTSatelliteInformation satInfo = new GTSatelliteInformation();

            if (File.Exists(Path.Combine(
                                System.IO.Directory.GetCurrentDirectory(),
                                "results",
                                $"gts_satellite_info_{service}.json"
                                )))
            {
                satInfo = JsonConvert.DeserializeObject<GTSatelliteInformation>(File.ReadAllText(Path.Combine(
                            System.IO.Directory.GetCurrentDirectory(),
                            "results",
                            $"gts_satellite_info_{service}.json")));
            }

            string netShareName = satInfo.NetShareName;
            // This finds the first key whose lowercase form, without surrounding backslashes, ends
            // with the lowercase environment name. For example, "D:\depot\EnvA\" matches "enva".
            // Matching is by suffix, not by whole folder name.
            string key = satInfo.EnvInfo.Keys.FirstOrDefault(k =>
                k.Trim(new[] { '\\' }).ToLower().EndsWith(environment.Trim(new[] { '\\' }).ToLower()));

            // No matching key gives an empty detail object, and a matching key whose EnvDetails is
            // null is handled just below.
            GTEnvironmentDetailInformation detail = string.IsNullOrEmpty(key) ?
                new GTEnvironmentDetailInformation() : satInfo.EnvInfo[key].EnvDetails;

            // The shown path joins the satellite's recorded share path with the trimmed
            // environment name.
            string netSharePath = Path.Combine(satInfo.NetSharePath, environment.Trim(new[] { '\\' }));

            // A null detail is replaced so the helper calls below can read its properties.
            if (detail == null)
            {
                detail = new GTEnvironmentDetailInformation();
            }

            VelocityContext c = new VelocityContext();

            c.Put("AllBtns", "1");
            c.Put("NetSharePath", netSharePath);
            c.Put("NetShareName", netShareName);
            c.Put("SecondNavbar", BuildNavbarString(detail.RootFolderNames));
            c.Put("envDetail", detail);
            // The service name from the URL is shown as the page name, since the satellite is not
            // this machine.
            c.Put("Name", service);
            c.Put("DataInfo", BuildDataString(detail.DataSubFolderInfo));
            c.Put("CfgInfo", BuildCfgString(detail.Configurations));
            c.Put("AppsInfo", BuildAppsString(detail.AppsContent));
            // "Satellite" and the label "Main:" mark this as the satellite version of the page
            // rendered by MainEnv.
            c.Put("ServiceName", "Satellite");
            c.Put("EnvironmentName", environment);
            c.Put("msg", "Main:");

            return RenderPage(c, Path.Combine("Ui", "envInfoTemplate.vm"));
        }

        /// <summary>
        /// method, creates the basic content for the gt_service of a satellite system
        /// </summary>
        /// <param name="service">the satellite to show the environments for</param>
        /// <returns>returns a http response</returns>
        private static HttpResponseMessage SatelliteUi(string service)
        {
            // Same containment check as in SatelliteEnv, applied to the snapshot path before any
            // file access.
            if (!IsInsideFolder(
                    Path.Combine(System.IO.Directory.GetCurrentDirectory(), "results"),
                    Path.Combine(System.IO.Directory.GetCurrentDirectory(), "results", $"gts_satellite_info_{service}.json")))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }

            // Without a snapshot file, an empty object is used and the overview lists whatever its
            // EnvInfo holds.
            GTSatelliteInformation satInfo = new GTSatelliteInformation();

            if (File.Exists(Path.Combine(
                System.IO.Directory.GetCurrentDirectory(),
                "results",
                $"gts_satellite_info_{service}.json"
                )))
            {
                satInfo = JsonConvert.DeserializeObject<GTSatelliteInformation>(
                File.ReadAllText(Path.Combine(
                    System.IO.Directory.GetCurrentDirectory(),
                    "results",
                    $"gts_satellite_info_{service}.json")));
            }

            List<Dictionary<string, GTEnvironmentInformation>> envInfos = new List<Dictionary<string, GTEnvironmentInformation>>();

            // Each environment recorded in the satellite snapshot becomes one row of the overview.
            foreach (KeyValuePair<string, GTSyncInformation> infos in satInfo.EnvInfo)
            {
                // The key is the last folder name of the recorded path. TrimEnd makes
                // "D:\depot\envA\" give "envA" instead of an empty name.
                string key = Path.GetFileName(infos.Key.TrimEnd(new[] { '\\' }));

                // One fixed folder name is left out of the listing, compared ignoring case.
                if (string.Equals(key, "gardenor-service-latest", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The "caddepot" side is built from the satellite's own sync information for that
                // environment.
                Dictionary<string, GTEnvironmentInformation> dic = new Dictionary<string, GTEnvironmentInformation>() { { "caddepot", new GTEnvironmentInformation(key, infos.Value) } };
                GTEnvironmentInformation detail;

                try
                {
                    // The "json" side reads the folder with the same name under this host's depot.
                    // If that fails, it is logged and replaced with an empty object.
                    detail = new GTEnvironmentInformation(Path.Combine(Globals.CaddepotFolder, key), true);
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    detail = new GTEnvironmentInformation();
                }

                dic.Add("json", detail);
                envInfos.Add(dic);
            }

            // Share name and path come from the snapshot, since GetNetShare only sees this
            // machine's shares.
            string netShareName = satInfo.NetShareName;
            string netSharePath = satInfo.NetSharePath;

            VelocityContext c = new VelocityContext();

            c.Put("NetSharePath", netSharePath);
            c.Put("NetShareName", netShareName);
            c.Put("info", envInfos);
            c.Put("Name", service);
            c.Put("ServiceName", "Satellite");
            // The "Main:" label mirrors SatelliteEnv, while this host's overview uses "Sync:".
            c.Put("msg", "Main:");

            return RenderPage(c, Path.Combine("Ui", "envTemplate.vm"));
        }
    }
}
