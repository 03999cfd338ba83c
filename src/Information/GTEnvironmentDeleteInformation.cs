using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using dalsavik.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace dalsavik.Information;

/// <summary>
/// Reports a deleted environment to the status server.
/// </summary>
public class GTEnvironmentDeleteInformation
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// The deleted environments that SendStatusEnvDeleteAsync reports.
    /// </summary>
    public static List<string> DeletedEnvironments { get; } = new();

    /// <summary>
    /// Any failure, including network errors, is logged and swallowed, so callers never see an
    /// exception from this method.
    /// </summary>
    public async Task SendStatusEnvDeleteAsync()
    {
        try
        {
            using var client = new HttpClient();
            var payloadJson = JsonConvert.SerializeObject(DeletedEnvironments);
            // The JSON is sent Base64-encoded in the query string, URL-escaped for its '+', '/'
            // and '='.
            string payload = Uri.EscapeDataString(System.Convert.ToBase64String(Encoding.UTF8.GetBytes(payloadJson)));

            // The payload travels in a GET query string, so very large payloads can exceed URL
            // length limits on the server or proxies.
            var url = GTServiceConfig.BaseUrl + "/status/envdelete/?name=" + GTServiceConfig.ComputerName +
                      "&payload=" + payload;
            using var response = await client.GetAsync(url);
            //HTTP response is currently not evaluated
            await response.Content.ReadAsStringAsync();
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }
}
