/*
 * Holds a detailed snapshot of one environment and reports it to the status service. The
 * path-based constructor fills every property by asking the worker's source in turn for folder
 * names, user data, starter version, data folder sizes, configuration layers and apps content. The
 * empty constructor gives empty collections instead. SendEnvDetailsAsync serialises the whole
 * object to JSON, Base64-encodes and URL-escapes it, and sends it as a GET query parameter
 * alongside the computer name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using dalsavik.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System.Net.Http;
using dalsavik.Sync.Worker;

namespace dalsavik.Information;

public class GTEnvironmentDetailInformation
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public Dictionary<string, GTEnvAppsFolderInfo> AppsContent { get; private set; }

    public GTEnvSubFolderConfiguration Configurations { get; private set; }

    public Dictionary<string, GTFolderBasics> DataSubFolderInfo { get; private set; }

    public string GtsVersion { get; set; }

    public List<string> RootFolderNames { get; private set; }

    public long UserDataFolderCount { get; set; }

    public List<string> UserDataUsers { get; set; }

    public GTEnvironmentDetailInformation()
    {
        AppsContent = new Dictionary<string, GTEnvAppsFolderInfo>();
        // Configurations gets a real instance, stamped with the current UTC time, rather than
        // null.
        Configurations = new GTEnvSubFolderConfiguration();
        DataSubFolderInfo = new Dictionary<string, GTFolderBasics>();
        GtsVersion = string.Empty;
        RootFolderNames = new List<string>();
        UserDataUsers = new List<string>();
    }

    public GTEnvironmentDetailInformation(string envPath, IGTSyncWorker worker)
    {
        RootFolderNames = worker.Source.GetFolderNames(envPath);
        UserDataFolderCount = worker.Source.GetUserDataCount(envPath);
        UserDataUsers = worker.Source.GetUserDataNames(envPath);
        GtsVersion = worker.Source.GetStarterVersion(envPath);
        DataSubFolderInfo = worker.Source.GetDataFolderInfo(envPath);
        Configurations = worker.Source.GetConfigInfos(envPath);
        AppsContent = worker.Source.GetAppsContent(envPath);
    }

    public async Task SendEnvDetailsAsync()
    {
        try
        {
            using var client = new HttpClient();
            var payloadJson = JsonConvert.SerializeObject(this);
            string payload = Uri.EscapeDataString(System.Convert.ToBase64String(Encoding.UTF8.GetBytes(payloadJson)));

            var url = GTServiceConfig.BaseUrl + "/status/syncdetail/?name=" + GTServiceConfig.ComputerName +
                      "&payload=" + payload;
            using var response = await client.GetAsync(url);
            // The body is read but unused; any exception from serialisation or the request is
            // logged and swallowed, so callers never see a failure.
            await response.Content.ReadAsStringAsync();
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }
}
