/*
 * Every public method hands Update a change. Update reads the stored file of the name, or starts a
 * new record, applies the change and writes the file back, all inside one lock. Hello replaces the
 * whole record, Sync replaces one environment, EnvDelete removes environments, and the others set
 * only the status. Any failure, from bad base64 or JSON to a write error, is logged and answered
 * with 400.
 */
namespace dalsavik.RestApi.Worker
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using Information;
    using Newtonsoft.Json;
    using NLog;

    /// <summary>
    /// The central node's side of /status: keeps results/gts_satellite_info_&lt;name&gt;.json of
    /// each reporting branch node or share current. Payloads are base64 of UTF-8 JSON.
    /// </summary>
    public static class GTStatusWorker
    {
        /// <summary>
        /// One lock serves every name, so reports of different nodes are also written one after
        /// another.
        /// </summary>
        private static readonly object FileLock = new object();
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static HttpResponseMessage EnvDelete(string name, string payload)
        {
            return Update(name, info =>
            {
                // Both sides are cut to the last folder name and compared ignoring case, so
                // "D:\caddepot\EnvA\" in the payload removes the key "E:\depot\envA".
                var deleted = Decode<string[]>(payload).Select(env => Path.GetFileName(env.TrimEnd('\\', '/'))).ToList();
                // The keys are copied first because removing from a dictionary while enumerating
                // it throws.
                foreach (var key in info.EnvInfo.Keys.Where(key => deleted.Contains(Path.GetFileName(key.TrimEnd('\\', '/')), StringComparer.OrdinalIgnoreCase)).ToList())
                    info.EnvInfo.Remove(key);
            });
        }

        public static HttpResponseMessage Goodbye(string name, string payload)
        {
            return Update(name, info =>
            {
                var goodbye = Decode<GTShutDownInformation>(payload);
                // With no time and no message, the text "Stopped : " trims to "Stopped"; with a
                // time X and no message, it trims to "Stopped X".
                info.Status = $"Stopped {goodbye.ShutDownTime}: {goodbye.ErrorMessage}".TrimEnd(' ', ':');
            });
        }

        public static HttpResponseMessage Hello(string name, string payload)
        {
            return Update(name, info =>
            {
                var hello = Decode<GTSatelliteInformation>(payload);
                // The name in the URL is used only when the payload has none.
                info.Name = hello.Name ?? name;
                info.Status = hello.Status;
                info.Configuration = hello.Configuration;
                info.NetShareName = hello.NetShareName;
                info.NetSharePath = hello.NetSharePath;
                info.EnvInfo = hello.EnvInfo;
            });
        }

        public static HttpResponseMessage StatusUpdate(string name, string payload)
        {
            return Update(name, info => info.Status = Decode<GTSatelliteInformation>(payload).Status);
        }

        public static HttpResponseMessage StatusUpdate(string name)
        {
            return Update(name, info => info.Status = string.Empty);
        }

        public static HttpResponseMessage Sync(string name, string payload)
        {
            return Update(name, info =>
            {
                var update = Decode<GTUpdateInformation>(payload);
                // Figures are keyed by EnvName as the sender sent it, replacing the earlier
                // figures of that environment.
                info.EnvInfo[update.EnvName] = update;
            });
        }

        /// <summary>
        /// A '+' of the base64 text arrives as a space in an unescaped query string.
        /// </summary>
        private static T Decode<T>(string payload)
        {
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(payload.Replace(' ', '+')));
            // A payload that decodes to JSON null raises FormatException, which Update answers
            // with 400.
            return JsonConvert.DeserializeObject<T>(json) ?? throw new FormatException("Empty payload");
        }

        private static HttpResponseMessage Update(string name, Action<GTSatelliteInformation> change)
        {
            try
            {
                lock (FileLock)
                {
                    var results = Path.Combine(Environment.CurrentDirectory, "results");
                    var file = Path.Combine(results, $"gts_satellite_info_{name}.json");
                    var info = (File.Exists(file) ? JsonConvert.DeserializeObject<GTSatelliteInformation>(File.ReadAllText(file)) : null) ??
                               new GTSatelliteInformation { Name = name };
                    change(info);
                    Directory.CreateDirectory(results);
                    File.WriteAllText(file, JsonConvert.SerializeObject(info, Formatting.Indented));
                }

                return new HttpResponseMessage(HttpStatusCode.OK);
            }
            catch (Exception e)
            {
                Logger.Error("Status of {0} not taken: {1}", name, e.Message);
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }
        }
    }
}
