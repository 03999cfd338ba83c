/*
 * Runs a main REST host and a satellite REST host in this process for a main node with an admin
 * password. It checks authentication, the UI pages and assets, and the commands the main node
 * relays. The constructor builds one environment with its listing, copies the UI folder from the
 * build, writes a results file for a reporting node named branch1, and puts the repository's stubs
 * folder first on this process's PATH. Commands carry their target as base64 in the url parameter.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using dalsavik;
using dalsavik.Quartz;
using dalsavik.RestApi;
using Microsoft.Owin.Hosting;
using Quartz;
using Xunit;

namespace gts_service.Tests
{
    public class WebTests : IDisposable
    {
        private static readonly string Machine = Environment.MachineName;

        /// <summary>
        /// Every page request goes through this client, whose basic credentials match the password
        /// hashed into the settings. Redirects are not followed, so a redirect can be asserted.
        /// </summary>
        private readonly HttpClient _admin = Client("admin:secret");

        private readonly IDisposable _main;

        private readonly TestNode _node;

        private readonly int _port = TestNode.FreePort();

        private readonly IDisposable _satellite;

        private readonly int _satellitePort = TestNode.FreePort();

        public WebTests()
        {
            _node = new TestNode("service.type=main", "service.main.url=http://127.0.0.1:" + _port,
                "service.admin.password=" + dalsavik.Config.GTServiceConfig.GenerateHash("secret"));
            var env = Path.Combine(_node.Caddepot, "enva");
            // Writes one file under each of apps, userdata, data and configuration, plus an image
            // in _Images named after the environment, which ui/env/enva serves.
            TestNode.WriteFiles(env, DateTime.UtcNow, "apps/app1/x.txt", "x", "userdata/u1/y.txt", "y", "data/d1/set1/z.txt", "z",
                "configuration/standard/a.bat", "a", "_Images/enva.png", "custom logo");
            TestNode.WriteListing(env);
            ServiceProcess.CopyFolder(Path.Combine(TestNode.RepoFolder, "build", "Ui"), Path.Combine(_node.ServiceFolder, "Ui"));
            // A results file as a reporting node would leave it: status idle, sync interval 7, and
            // one environment with 42 files and root folder apps.
            TestNode.WriteFiles(Path.Combine(_node.ServiceFolder, "results"), DateTime.UtcNow, "gts_satellite_info_branch1.json",
                "{\"Name\": \"branch1\", \"Status\": \"idle\", \"Configuration\": {\"service.type\": \"satellite\", \"service.sync.interval\": \"7\"}," +
                " \"NetSharePath\": \"/b/caddepot\", \"EnvInfo\": {\"/b/caddepot/enva\": {\"FileCount\": 42, \"EnvDetails\": {\"RootFolderNames\": [\"apps\"]}}}}");
            // This changes PATH for the whole test process, so commands started by either host are
            // looked up in stubs first.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(TestNode.RepoFolder, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
            _main = WebApp.Start<GTMainRestApiStartup>($"http://+:{_port}/");
            _satellite = WebApp.Start<GTSatelliteRestApiStartup>($"http://+:{_satellitePort}/");
        }

        private static HttpClient Client(string credentials)
        {
            // A Basic header is the base64 of user:password. A null credential sends no header at
            // all.
            var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            if (credentials != null)
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
            return client;
        }

        private string Page(string path, HttpStatusCode expected = HttpStatusCode.OK)
        {
            var answer = _admin.GetAsync($"http://127.0.0.1:{_port}/{path}").Result;
            // The failure message carries the actual status and the captured log.
            Assert.True(expected == answer.StatusCode, path + ": " + answer.StatusCode + string.Join("\n", TestNode.Logs));
            return answer.Content.ReadAsStringAsync().Result;
        }

        private static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public void RoutesNeedTheAdmin()
        {
            // No credentials, a wrong password and a wrong user are each refused on every route of
            // both hosts with the same challenge header.
            foreach (var credentials in new[] { null, "admin:wrong", "someone:secret" })
            foreach (var path in new[] { $"{_port}/ui/index", $"{_port}/cmd/status", $"{_satellitePort}/command/syncNow", $"{_satellitePort}/command/stop", $"{_satellitePort}/command/restart" })
            {
                var answer = Client(credentials).GetAsync($"http://127.0.0.1:{path}").Result;
                Assert.Equal(HttpStatusCode.Unauthorized, answer.StatusCode);
                Assert.Equal("Basic realm=\"SecureApi\"", answer.Headers.WwwAuthenticate.ToString());
            }

            // With the admin's credentials, the same status route answers 1.
            Assert.Equal("1", Page("cmd/status"));
        }

        [Fact]
        public void PagesShowThisNodeAndItsReporters()
        {
            var root = _admin.GetAsync($"http://127.0.0.1:{_port}/").Result;
            // The root redirects to Ui/index with a capital U, while the tests request the pages
            // in lower case.
            Assert.Equal(HttpStatusCode.MovedPermanently, root.StatusCode);
            Assert.Equal($"http://127.0.0.1:{_port}/Ui/index", root.Headers.Location.ToString());

            var index = Page("ui/index");
            Assert.Contains($">{Machine}</a>", index);
            Assert.Contains(">branch1</a>", index);
            Assert.Contains("<td>idle</td>", index);

            var depot = Page($"ui/environment/{Machine}");
            Assert.Contains($"/ui/environment/{Machine}/enva", depot);
            // <td>5</td> is the count of the five files written in the constructor.
            Assert.Contains("<td>5</td>", depot);

            var env = Page($"ui/environment/{Machine}/enva");
            // ".bat: 1" counts the single batch file under configuration/standard.
            foreach (var shown in new[] { "<strong>app1</strong>", "<li>u1</li>", "<strong>d1</strong>", ">set1</p>", "<strong>standard</strong>", ".bat: 1", "id=\"bt5\"" })
                Assert.Contains(shown, env);

            // Pages for branch1 come from its results file alone, shown by the file count of 42.
            var branch = Page("ui/environment/branch1");
            Assert.Contains("/ui/environment/branch1/enva", branch);
            Assert.Contains("<td>42</td>", branch);
            Assert.Contains("<li>apps</li>", Page("ui/environment/branch1/enva"));

            // This node's config page shows its own settings, while branch1's comes from the
            // Configuration in its results file.
            Assert.Contains("<td>service.main.url</td><td>http://127.0.0.1:" + _port + "</td>", Page($"ui/config/{Machine}"));
            Assert.Contains("<td>service.sync.interval</td><td>7</td>", Page("ui/config/branch1"));
        }

        [Fact]
        public void AssetsAreServed()
        {
            Assert.Contains("Bootstrap v4", Page("ui/css"));
            Assert.Contains("Bootstrap v4", Page("ui/js"));
            Assert.Contains("jQuery JavaScript Library v3", Page("ui/jquery"));
            Assert.Contains("--galroraBlue", Page("ui/galroraCss"));
            Assert.Contains("bt6", Page("ui/galroraJs"));
            // Decoding as ISO-8859-1 maps each byte to one character, so the PNG signature's first
            // byte 0x89 can be compared.
            Assert.StartsWith("\u0089PNG", Encoding.GetEncoding("ISO-8859-1").GetString(_admin.GetByteArrayAsync($"http://127.0.0.1:{_port}/ui/logo").Result));
            Assert.StartsWith("\u0089PNG", Encoding.GetEncoding("ISO-8859-1").GetString(_admin.GetByteArrayAsync($"http://127.0.0.1:{_port}/ui/png/environment").Result));
            // enva's own image is served as is, and an environment without one still gets a PNG.
            Assert.Equal("custom logo", Page("ui/env/enva"));
            Assert.StartsWith("\u0089PNG", Encoding.GetEncoding("ISO-8859-1").GetString(_admin.GetByteArrayAsync($"http://127.0.0.1:{_port}/ui/env/gardenor-service-latest").Result));
            // ui/info answers with the host and port that the request was sent to.
            Assert.Equal($"127.0.0.1:{_port}", Page("ui/info"));
            Page("ui/Logout");
        }

        [Fact]
        public async Task CommandsReachTheBranchNode()
        {
            var branch = Base64($"http://127.0.0.1:{_satellitePort}");
            // A job named Test in the service's job group, with a trigger set for a day ahead, so
            // any run during the test comes from syncNow.
            await GTQuartzScheduler.GetInstance().StartJobAsync(JobBuilder.Create<RecordingJob>().WithIdentity("Test", GTQuartzScheduler.JobGroup).Build(),
                TriggerBuilder.Create().StartAt(DateTimeOffset.UtcNow.AddDays(1)).Build(), true);

            // The main node relays syncNow to the satellite host, which runs the Test job now, and
            // RecordingJob counts the run.
            Page("cmd/syncNow?url=" + branch);
            TestNode.WaitFor(() => RecordingJob.Runs > 0);

            Page("cmd/stop?url=" + branch);
            // The satellite host runs in this process, so its stop lands in the node's DoStop with
            // code 0.
            TestNode.WaitFor(() => _node.StopCodes.Count == 1);
            Page("cmd/restart?url=" + branch);
            // Restart also stops with code 0 and runs the updater, whose log then appears in the
            // service folder.
            TestNode.WaitFor(() => File.Exists(Path.Combine(_node.ServiceFolder, "gtsupdater.log")));
            Assert.Equal(new[] { 0, 0 }, _node.StopCodes);

            // Start takes a machine name rather than a URL, and sc.log shows the start command
            // sent for branch1.
            Page("cmd/start?url=" + Base64("branch1"));
            TestNode.WaitFor(() => File.Exists(Path.Combine(_node.ServiceFolder, "sc.log")));
            Assert.Contains("sc \\branch1 start GENIUS TOOLS Starter Service", File.ReadAllText(Path.Combine(_node.ServiceFolder, "sc.log")));
            // A name with a space is refused, and so is a share that is not configured.
            Page("cmd/start?url=" + Base64("bad name"), HttpStatusCode.BadRequest);
            Page("cmd/syncSatNow?url=" + Base64("no such share"), HttpStatusCode.BadRequest);
            // The job is removed so that later tests don't find it in the process-wide scheduler.
            GTQuartzScheduler.GetInstance().StopJob(new JobKey("Test", GTQuartzScheduler.JobGroup));
        }

        public void Dispose()
        {
            _main.Dispose();
            _satellite.Dispose();
        }

        public class RecordingJob : IJob
        {
            /// <summary>
            /// Static because Quartz builds a new job instance for each run by default.
            /// </summary>
            public static int Runs;

            public Task Execute(IJobExecutionContext context)
            {
                Runs++;
                return Task.CompletedTask;
            }
        }
    }
}
