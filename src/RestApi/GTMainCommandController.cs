/*
 * Exposes authenticated GET commands under the cmd prefix, which a main node uses to control other
 * nodes. Restart, Stop and SyncNow decode a Base64 url parameter into a base address and add a
 * command path. They then forward the call over HTTP with the caller's Authorization header, so
 * the remote node checks the same Basic credentials. Start decodes a machine name and runs sc.exe
 * against it, and SyncSatNow triggers a local scheduler group for a decoded share name. Every
 * command turns any exception into 400 and otherwise returns 200, without looking at the remote
 * status code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Http;

namespace dalsavik.RestApi
{
    /// <summary>
    /// Authorize covers every action in the class, so each request needs credentials accepted by
    /// the Basic authentication set up in the startup class.
    /// </summary>
    [RoutePrefix("cmd")]
    [Authorize]
    public class GTMainCommandController : ApiController
    {
        [HttpGet]
        [Route("status")]
        public Int32 Info()
        {
            // The constant 1 lets a caller check that this node answers and that its credentials
            // are accepted.
            return 1;
        }

        [HttpGet]
        [Route("restart")]
        public HttpResponseMessage Restart([FromUri] String url)
        {
            try
            {
                // The decoded value must be a base address with no trailing slash, since the added
                // path starts with one; invalid Base64 throws FormatException and ends in 400.
                var uri = Encoding.Default.GetString(Convert.FromBase64String(url)) + "/command/restart";
                using (var client = new HttpClient())
                {
                    // The branch node takes the admin's credentials of this request.
                    client.DefaultRequestHeaders.Authorization = Request.Headers.Authorization;
                    // Result blocks the request thread until the remote answers; a 4xx or 5xx
                    // reply does not throw, so it still yields 200, and only exceptions such as
                    // connection failures reach the catch.
                    using (var response = client.GetAsync(uri).Result)
                    {
                        // The body is read to the end before the response is disposed, and its
                        // content is discarded.
                        response.Content.ReadAsStringAsync().Wait();
                    }
                }
                return new HttpResponseMessage(HttpStatusCode.OK);
            }
            catch (Exception)
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }
        }

        [HttpGet]
        [Route("start")]
        public HttpResponseMessage Start([FromUri] String url)
        {
            try
            {
                // Here the decoded value is a machine name, not a URL.
                var serviceName = Encoding.Default.GetString(Convert.FromBase64String(url));

                var rgx = new Regex("^[a-zA-Z0-9]+$");
                // Only ASCII letters and digits pass, so the name adds no spaces, quotes or
                // backslashes to the command line; dotted or hyphenated host names get 400.
                if (!rgx.IsMatch(serviceName))
                {
                    return new HttpResponseMessage(HttpStatusCode.BadRequest);
                }

                // sc.exe takes the target machine as \\name before the command, giving arguments
                // of the form " \\NAME start" plus the quoted service name.
                var param = " \\\\" + serviceName + " start " + "\"GENIUS TOOLS " + "Starter Service\"";
                // The process is disposed right after launch; the exit code is never read, so 200
                // only means sc.exe started.
                using (Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(Environment.SystemDirectory, "sc.exe"),
                    Arguments = param,
                    WorkingDirectory = Environment.CurrentDirectory,
                    CreateNoWindow = true,
                    UseShellExecute = false
                }))
                {
                }

                return new HttpResponseMessage(HttpStatusCode.OK);
            }
            catch (Exception)
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }
        }

        [HttpGet]
        [Route("stop")]
        public HttpResponseMessage Stop([FromUri] String url)
        {
            try
            {
                // Same forwarding pattern as Restart, with the stop path.
                var uri = Encoding.Default.GetString(Convert.FromBase64String(url)) + "/command/stop";
                using (var client = new HttpClient())
                {
                    // The branch node takes the admin's credentials of this request.
                    client.DefaultRequestHeaders.Authorization = Request.Headers.Authorization;
                    using (var response = client.GetAsync(uri).Result)
                    {
                        response.Content.ReadAsStringAsync().Wait();
                    }
                }
                return new HttpResponseMessage(HttpStatusCode.OK);
            }
            catch (Exception)
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }
        }

        [HttpGet]
        [Route("syncNow")]
        public HttpResponseMessage SyncNow([FromUri] String url)
        {
            try
            {
                // Same forwarding pattern as Restart, with the syncNow path.
                var uri = Encoding.Default.GetString(Convert.FromBase64String(url)) + "/command/syncNow";
                using (var client = new HttpClient())
                {
                    // The branch node takes the admin's credentials of this request.
                    client.DefaultRequestHeaders.Authorization = Request.Headers.Authorization;
                    using (var response = client.GetAsync(uri).Result)
                    {
                        response.Content.ReadAsStringAsync().Wait();
                    }
                }
                return new HttpResponseMessage(HttpStatusCode.OK);
            }
            catch (Exception)
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }
        }

        [HttpGet]
        [Route("syncSatNow")]
        public HttpResponseMessage SyncSatNow([FromUri] String url)
        {
            try
            {
                // This decoded value is a share name, which selects the scheduler group to
                // trigger.
                var shareName = Encoding.Default.GetString(Convert.FromBase64String(url));

                var scheduler = Quartz.GTQuartzScheduler.GetInstance();
                scheduler.TriggerSatGroup(shareName);

                return new HttpResponseMessage(HttpStatusCode.OK);
            }
            catch (Exception)
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }
        }
    }
}
