/*
 * Runs the main node's REST host in this process and checks what it stores in
 * results/gts_satellite_info_<name>.json. Satellites and shares report hello, sync progress,
 * update, shutdown and environment deletion. The test node is a satellite whose main URL is this
 * same host, so every report the code under test sends lands back here, and Results reads the file
 * the host wrote. Payloads travel as base64 JSON in the query string.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using dalsavik;
using dalsavik.FileListGenerator.SatelliteShares;
using dalsavik.Information;
using dalsavik.RestApi;
using dalsavik.Sync;
using dalsavik.Sync.Handler;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using Xunit;

namespace gts_service.Tests
{
    public class StatusTests : IDisposable
    {
        /// <summary>
        /// This is static so that the field initializer of _node can use it in the main URL before
        /// the constructor starts the host on it.
        /// </summary>
        private static readonly int Port = TestNode.FreePort();

        private readonly IDisposable _host;

        /// <summary>
        /// Field initializers run before the constructor body, so the node's globals and working
        /// directory are in place before the host starts.
        /// </summary>
        private readonly TestNode _node = new TestNode("service.type=satellite", "service.sync.handler=file", "service.main.url=http://127.0.0.1:" + Port);

        public StatusTests()
        {
            // One folder below apps gives the single toolkit application app1 that the hello
            // report lists.
            TestNode.WriteFiles(Path.Combine(_node.Caddepot, "enva"), DateTime.UtcNow, "apps/app1/x.txt", "x", "f.txt", "file");
            _host = WebApp.Start<GTMainRestApiStartup>($"http://+:{Port}/");
        }

        private GTSatelliteInformation Results(string name)
        {
            return JsonConvert.DeserializeObject<GTSatelliteInformation>(File.ReadAllText(Path.Combine(_node.ServiceFolder, "results", $"gts_satellite_info_{name}.json")));
        }

        [Fact]
        public void ReportsOfABranchNodeKeepItsResultsFile()
        {
            var name = Environment.MachineName;
            var env = Path.Combine(_node.Caddepot, "enva");
            var info = new GTSatelliteInformation().GetSatelliteInfo();
            // The report goes to the host over REST. Wait makes sure the results file is written
            // before it is read.
            info.SendStatusAsync(info, GTMain.Globals.Config, "hello").Wait();
            Assert.Equal("satellite", Results(name).Configuration["service.type"]);
            Assert.Equal(new[] { "app1" }, Results(name).EnvInfo[env].ToolkitApplications);

            // Reset and AddFilesToSync each push a status. 2048 bytes and 3 files read back as
            // "Files 3 / 2 kb", and after a reset the status is empty.
            GTSyncGlobalInformation.Instance.Reset();
            GTSyncGlobalInformation.Instance.AddFilesToSync(2048, 3);
            Assert.EndsWith("Files 3 / 2 kb", Results(name).Status);
            GTSyncGlobalInformation.Instance.Reset();
            Assert.Equal(string.Empty, Results(name).Status);

            File.WriteAllText(Path.Combine(env, "new.txt"), "new");
            // The environment now holds x.txt, f.txt and new.txt, so the update reports 3 files.
            // Only apps is a root folder name, since the other two entries are files.
            new GTUpdateInformation(env).SendStatus(new GTSyncWorker<GTFileSystemHandler, GTFileSystemHandler>(), name);
            Assert.Equal(3, Results(name).EnvInfo[env].FileCount);
            Assert.Equal(new[] { "apps" }, Results(name).EnvInfo[env].EnvDetails.RootFolderNames);

            // A shutdown report replaces the status with its time and message but keeps the
            // environments already stored.
            new GTShutDownInformation { ErrorMessage = "Stopping", ShutDownTime = "12/14/2026 10:00:00" }.SendStatusShutDownAsync().Wait();
            Assert.Equal("Stopped 12/14/2026 10:00:00: Stopping", Results(name).Status);
            Assert.True(Results(name).EnvInfo.ContainsKey(env));

            // The deletion report takes the static list of deleted environments and removes each
            // one from the stored EnvInfo.
            GTEnvironmentDeleteInformation.DeletedEnvironments.Add(env);
            new GTEnvironmentDeleteInformation().SendStatusEnvDeleteAsync().Wait();
            Assert.False(Results(name).EnvInfo.ContainsKey(env));
        }

        [Fact]
        public void HelloOfAShare()
        {
            var cfg = Path.Combine(_node.ServiceFolder, "conf", "gt_service_share_s3.cfg");
            // The share's settings file is named gt_service_share_<name>.cfg, and its name, s3,
            // becomes the name of its results file.
            File.WriteAllLines(cfg, new[] { "service.share.path=" + _node.Caddepot, "service.sync.handler=file" });
            var share = new GTSatelliteShare(cfg);
            var info = new GTSatelliteInformation().GetSatelliteInfo(new GTSyncWorker<GTFileSystemHandler, GTFileSystemHandler>().Destination, share);
            info.SendStatusAsync(info, GTMain.Globals.Config, "hello").Wait();
            Assert.Equal("share", Results("s3").Configuration["service.type"]);
            // The share path is the node's caddepot, which holds enva and the service folder,
            // giving two environments.
            Assert.Equal(2, Results("s3").EnvInfo.Count);
        }

        [Fact]
        public void PayloadWithPlusAndBadName()
        {
            // Tries "status ~0", "status ~1" and so on until the base64 of the payload holds a
            // "+". The query string would otherwise read that "+" as a space, and the test checks
            // that such a payload still comes back as the same status.
            var status = Enumerable.Range(0, 100).Select(i => "status ~" + i).First(s => Base64(s).Contains("+"));
            using (var client = new HttpClient())
            {
                var answer = client.GetAsync($"http://127.0.0.1:{Port}/status/statusUpdate/?name=plus&payload={Base64(status)}").Result;
                Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
                Assert.Equal(status, Results("plus").Status);
                // A name holding an encoded slash is refused, and so is a payload that is not
                // base64 JSON.
                Assert.Equal(HttpStatusCode.BadRequest, client.GetAsync($"http://127.0.0.1:{Port}/status/hello/?name=a%2Fb&payload={Base64(status)}").Result.StatusCode);
                Assert.Equal(HttpStatusCode.BadRequest, client.GetAsync($"http://127.0.0.1:{Port}/status/sync/?name=plus&payload=notjson").Result.StatusCode);
            }
        }

        private static string Base64(string status)
        {
            // The payload is the JSON of a whole GTSatelliteInformation with only Status set,
            // encoded as UTF-8 and then base64.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new GTSatelliteInformation { Status = status })));
        }

        public void Dispose()
        {
            _host.Dispose();
        }
    }
}
