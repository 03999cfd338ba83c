// Stand-in for the OWIN packages (Owin, Microsoft.Owin, Microsoft.Owin.Hosting,
// Microsoft.AspNet.WebApi.Owin, Thinktecture.IdentityModel.Owin.BasicAuthentication), which no
// registry serves here. The host listens with HttpListener and hands every request to
// ASP.NET Web API's own System.Web.Http.HttpServer; basic auth checks the Authorization header
// with the application's validation function and answers a 401 with a Basic challenge.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Routing;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Thinktecture.IdentityModel.Owin;

namespace Owin
{
    /// <summary>
    /// Katana's IAppBuilder builds a middleware pipeline through Use, where order matters; this
    /// stub only records one Web API configuration and one set of basic-auth options, so the order
    /// of the Use calls is ignored and a second call replaces the first.
    /// </summary>
    public interface IAppBuilder
    {
        BasicAuthenticationOptions BasicAuthentication { get; set; }

        HttpConfiguration WebApi { get; set; }
    }

    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            app.WebApi = configuration;
            return app;
        }

        public static IAppBuilder UseBasicAuthentication(this IAppBuilder app, BasicAuthenticationOptions options)
        {
            app.BasicAuthentication = options;
            return app;
        }
    }
}

namespace Thinktecture.IdentityModel.Owin
{
    public class BasicAuthenticationOptions
    {
        public BasicAuthenticationOptions(string realm, Func<string, string, Task<IEnumerable<Claim>>> validationFunction)
        {
            Realm = realm;
            ValidationFunction = validationFunction;
        }

        public string Realm { get; }

        public Func<string, string, Task<IEnumerable<Claim>>> ValidationFunction { get; }
    }
}

namespace Microsoft.Owin
{
    /// <summary>
    /// A class in this stub, whereas Microsoft.Owin.HostString is a struct, so an unset Host here
    /// is null rather than an empty value.
    /// </summary>
    public class HostString
    {
        public HostString(string value) { Value = value; }

        public string Value { get; }
    }

    public class OwinRequest
    {
        public HostString Host { get; set; }
    }

    /// <summary>
    /// Holds only Request.Host and the authenticated user; Katana's OwinContext also exposes
    /// Response, Environment and the rest of the OWIN dictionary.
    /// </summary>
    public class OwinContext
    {
        public OwinRequest Request { get; } = new OwinRequest();

        public Security.AuthenticationManager Authentication { get; } = new Security.AuthenticationManager();
    }
}

namespace Microsoft.Owin.Security
{
    public class AuthenticationManager
    {
        public ClaimsPrincipal User { get; set; }

        /// <summary>Drops the user of this request; basic auth keeps no session to end.</summary>
        public void SignOut(params string[] authenticationTypes) { User = null; }
    }
}

namespace System.Net.Http
{
    public static class OwinHttpRequestMessageExtensions
    {
        internal const string OwinContextKey = "MS_OwinContext";

        public static OwinContext GetOwinContext(this HttpRequestMessage request)
        {
            return request.Properties.TryGetValue(OwinContextKey, out var context) ? (OwinContext)context : null;
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        /// <summary>
        /// Runs TStartup.Configuration, then serves url ("http://+:port/") until the result is
        /// disposed.
        /// </summary>
        public static IDisposable Start<TStartup>(string url)
        {
            var app = new AppBuilder();
            var startup = Activator.CreateInstance<TStartup>();
            typeof(TStartup).GetMethod("Configuration").Invoke(startup, new object[] { app });
            return new WebAppHost(url, app);
        }

        private class AppBuilder : global::Owin.IAppBuilder
        {
            public BasicAuthenticationOptions BasicAuthentication { get; set; }

            public HttpConfiguration WebApi { get; set; }
        }

        private class WebAppHost : IDisposable
        {
            private readonly global::Owin.IAppBuilder _app;
            private readonly HttpMessageInvoker _invoker;
            private readonly HttpListener _listener = new HttpListener();

            public WebAppHost(string url, global::Owin.IAppBuilder app)
            {
                _app = app;
                _invoker = new HttpMessageInvoker(new HttpServer(app.WebApi ?? new HttpConfiguration()));
                _listener.Prefixes.Add(url);
                _listener.Start();
                new Thread(Listen) { IsBackground = true }.Start();
            }

            public void Dispose()
            {
                _listener.Close();
                _invoker.Dispose();
            }

            private void Listen()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); }
                    catch { return; }
                    Task.Run(() => HandleAsync(context));
                }
            }

            private async Task HandleAsync(HttpListenerContext context)
            {
                var response = context.Response;
                try
                {
                    using (var request = await ToRequestMessageAsync(context.Request))
                    using (var answer = await _invoker.SendAsync(request, CancellationToken.None))
                    {
                        var auth = _app.BasicAuthentication;
                        if (auth != null && answer.StatusCode == HttpStatusCode.Unauthorized)
                            answer.Headers.WwwAuthenticate.Add(new AuthenticationHeaderValue("Basic", $"realm=\"{auth.Realm}\""));
                        await WriteResponseAsync(answer, response);
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        response.StatusCode = 500;
                        var body = Encoding.UTF8.GetBytes(ex.Message);
                        response.OutputStream.Write(body, 0, body.Length);
                    }
                    catch { }
                }
                finally
                {
                    try { response.Close(); } catch { }
                }
            }

            private async Task<HttpRequestMessage> ToRequestMessageAsync(HttpListenerRequest source)
            {
                var request = new HttpRequestMessage(new HttpMethod(source.HttpMethod), source.Url);
                if (source.HasEntityBody)
                {
                    var body = new System.IO.MemoryStream();
                    await source.InputStream.CopyToAsync(body);
                    request.Content = new ByteArrayContent(body.ToArray());
                }

                foreach (var name in source.Headers.AllKeys)
                {
                    var values = source.Headers.GetValues(name);
                    if (!request.Headers.TryAddWithoutValidation(name, values))
                        request.Content?.Headers.TryAddWithoutValidation(name, values);
                }

                var owin = new OwinContext();
                owin.Request.Host = new HostString(source.Url.Authority);
                owin.Authentication.User = await AuthenticateAsync(source.Headers["Authorization"]);
                request.Properties[OwinHttpRequestMessageExtensions.OwinContextKey] = owin;

                var configuration = _app.WebApi;
                request.SetConfiguration(configuration);
                request.SetRequestContext(new HttpRequestContext
                {
                    Configuration = configuration,
                    Principal = owin.Authentication.User,
                    IsLocal = source.IsLocal,
                    VirtualPathRoot = "/",
                    Url = new UrlHelper(request)
                });
                return request;
            }

            private async Task<ClaimsPrincipal> AuthenticateAsync(string header)
            {
                var auth = _app.BasicAuthentication;
                if (auth == null || header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                    return null;

                string credentials;
                try { credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())); }
                catch (FormatException) { return null; }

                var colon = credentials.IndexOf(':');
                if (colon < 0) return null;
                var claims = await auth.ValidationFunction(credentials.Substring(0, colon), credentials.Substring(colon + 1));
                return claims == null ? null : new ClaimsPrincipal(new ClaimsIdentity(claims, "Basic", "name", ClaimTypes.Role));
            }

            private static async Task WriteResponseAsync(HttpResponseMessage answer, HttpListenerResponse response)
            {
                response.StatusCode = (int)answer.StatusCode;
                foreach (var header in answer.Headers.Concat(answer.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>()))
                {
                    if (header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) continue;
                    if (header.Key.Equals("Location", StringComparison.OrdinalIgnoreCase))
                        response.RedirectLocation = string.Join(",", header.Value);
                    else
                        response.AddHeader(header.Key, string.Join(",", header.Value));
                }

                if (answer.Content == null) return;
                var body = await answer.Content.ReadAsByteArrayAsync();
                response.ContentLength64 = body.Length;
                await response.OutputStream.WriteAsync(body, 0, body.Length);
            }
        }
    }
}
