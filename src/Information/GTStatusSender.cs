using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;

namespace dalsavik.Information;

/// <summary>
/// Sends a report to the central node's /status routes: base64 of the UTF-8 JSON in the query
/// string, as the other senders write it. Failures are only logged.
/// </summary>
internal static class GTStatusSender
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    internal static async Task SendAsync(string baseUrl, string status, string name, object payload)
    {
        try
        {
            using var client = new HttpClient();
            var base64 = Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload))));
            using var response = await client.GetAsync(baseUrl + "/status/" + status + "/?name=" + name + "&payload=" + base64);
            await response.Content.ReadAsStringAsync();
        }
        catch (Exception e)
        {
            Logger.Error("Status {0} could not be sent to {1}: {2}", status, baseUrl, e.Message);
        }
    }
}
