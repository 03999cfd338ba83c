/*
 * Syncs one environment from a central caddepot into the node's caddepot through the file, HTTP
 * and FTP source handlers, and checks that the trees match. It then covers the scheduled sync
 * job's deletions, a running service's self-update and the end of the sync thread. CentralEnv
 * builds the source with fixed write times and its listing zip, Sync runs a GTSyncher to its end,
 * and AssertSameTree compares content, the empty folder and one kept write time. The node's
 * settings carry the user and password that the FTP server is started with.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using dalsavik;
using dalsavik.Information;
using dalsavik.Quartz;
using dalsavik.RestApi;
using dalsavik.Sync;
using dalsavik.Sync.Handler;
using dalsavik.Sync.Worker;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using Xunit;

namespace gts_service.Tests
{
    public class SyncTests
    {
        /// <summary>
        /// A fixed time lets AssertSameTree check that a synced file keeps its source write time
        /// rather than taking the time of copying.
        /// </summary>
        private static readonly DateTime Written = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        private readonly TestNode _node = new TestNode("service.sync.user=tester", "service.sync.password=secret");

        private string CentralCaddepot => Path.Combine(_node.Root, "central", "caddepot");

        /// <summary>
        /// The listing is written last so it covers every file and the empty folder. The central
        /// root lies under the node's temp root but outside its caddepot.
        /// </summary>
        private string CentralEnv()
        {
            var env = Path.Combine(CentralCaddepot, "envA");
            TestNode.WriteFiles(env, Written, "a.txt", "alpha", "sub/b.txt", "bravo", "sub/deep/c.txt", "charlie");
            Directory.CreateDirectory(Path.Combine(env, "empty"));
            TestNode.WriteListing(env);
            return env;
        }

        private string Sync(IGTSyncWorker worker, string source)
        {
            var destination = Path.Combine(_node.Caddepot, "envA");
            Directory.CreateDirectory(destination);
            var done = new CountdownEvent(1);
            // GTSyncher runs the whole sync inside its constructor, so done is already signalled
            // when it returns.
            new GTSyncher(source, destination, worker, done, null, false, true);
            Assert.True(done.IsSet);
            return destination;
        }

        private static void AssertSameTree(string expected, string actual)
        {
            // Tree leaves out .zip and .syncLock files, so listings and lock files don't count.
            // The keys are sorted because dictionary order is not fixed.
            Assert.Equal(TestNode.Tree(expected).OrderBy(x => x.Key), TestNode.Tree(actual).OrderBy(x => x.Key));
            Assert.True(Directory.Exists(Path.Combine(actual, "empty")));
            Assert.Equal(Written, File.GetLastWriteTimeUtc(Path.Combine(actual, "sub", "deep", "c.txt")));
        }

        [Fact]
        public void FileSourceIntoEmptyDestination()
        {
            var source = CentralEnv();
            var destination = Sync(new GTSyncWorker<GTFileSystemHandler, GTFileSystemHandler>(), source);
            AssertSameTree(source, destination);
        }

        [Fact]
        public void FileSourceIntoStaleDestination()
        {
            var source = CentralEnv();
            var destination = Path.Combine(_node.Caddepot, "envA");
            // In the destination, a.txt has the same time but different content, and gone.txt and
            // gonefolder exist only here. The next line makes c.txt hold the same content but five
            // minutes older. After the sync, all of this must match the source, which also gains
            // sub/new.txt.
            TestNode.WriteFiles(destination, Written, "a.txt", "old alpha", "sub/b.txt", "bravo", "gone.txt", "x", "gonefolder/y.txt", "y");
            TestNode.WriteFiles(destination, Written.AddMinutes(-5), "sub/deep/c.txt", "charlie");
            File.WriteAllText(Path.Combine(source, "sub", "new.txt"), "new");
            File.SetLastWriteTimeUtc(Path.Combine(source, "sub", "new.txt"), Written);
            // The listing is rewritten after new.txt is added so that it includes the new file.
            TestNode.WriteListing(source);

            Sync(new GTSyncWorker<GTFileSystemHandler, GTFileSystemHandler>(), source);

            AssertSameTree(source, destination);
            Assert.False(Directory.Exists(Path.Combine(destination, "gonefolder")));
        }

        [Fact]
        public void HttpSourceIntoEmptyDestination()
        {
            var source = CentralEnv();
            var port = TestNode.FreePort();
            using (var server = new HttpListener())
            {
                server.Prefixes.Add($"http://127.0.0.1:{port}/");
                server.Start();
                // The server runs on a background thread so that a GetContext still waiting cannot
                // keep the process alive. Disposing the listener ends its loop.
                new Thread(() => ServeFiles(server, CentralCaddepot)) { IsBackground = true }.Start();
                // The HTTP handler reads the source through this server, and the file handler
                // writes the destination.
                var destination = Sync(new GTSyncWorker<GTHttpHandler, GTFileSystemHandler>(), $"http://127.0.0.1:{port}/envA");
                AssertSameTree(source, destination);
            }
        }

        [Fact]
        public void FtpSourceIntoEmptyDestination()
        {
            var source = CentralEnv();
            var port = TestNode.FreePort();
            // Starts an FTP server on the central caddepot with write permission (-w) and the
            // node's credentials. Stderr is drained below so a full pipe cannot stall the server.
            using (var server = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {port} -d {CentralCaddepot} -u tester -P secret -w") { UseShellExecute = false, RedirectStandardError = true }))
            {
                try
                {
                    server.ErrorDataReceived += (s, e) => { };
                    server.BeginErrorReadLine();
                    // The server counts as ready once a TCP connection to its port succeeds.
                    TestNode.WaitFor(() => { try { using (new System.Net.Sockets.TcpClient("127.0.0.1", port)) return true; } catch { return false; } });
                    var worker = new GTSyncWorker<GTFtpHandler, GTFileSystemHandler>();
                    var destination = Sync(worker, $"ftp://127.0.0.1:{port}/envA");
                    AssertSameTree(source, destination);

                    // Deleting through the FTP handler removes the folder and its contents on the
                    // server, which is the central folder on disk.
                    worker.Source.DeleteFolder($"ftp://127.0.0.1:{port}/envA/sub", true);
                    Assert.False(Directory.Exists(Path.Combine(source, "sub")));
                }
                finally
                {
                    // The kill sits in finally because disposing a Process object does not end the
                    // process.
                    server.Kill();
                }
            }
        }

        [Fact]
        public void JobDeletesEnvironmentsGoneFromSourceOrOutsideWhitelist()
        {
            var port = TestNode.FreePort();
            // A second node replaces the globals. Its source is the central caddepot, and the
            // whitelist keeps envA and the service folder.
            var node = new TestNode("service.sync.source=" + CentralCaddepot, "service.sync.handler=file", "service.main.url=http://127.0.0.1:" + port,
                "service.environment.whitelist=envA,gardenor-service-latest");
            foreach (var env in new[] { "envA", "envB" }) TestNode.WriteFiles(Path.Combine(CentralCaddepot, env), Written, "f.txt", env);
            // The structure zip holds one JSON entry listing the environments at the source: envA,
            // envB and the service folder.
            using (var archive = ZipFile.Open(Path.Combine(CentralCaddepot, "gardenor_caddepot_structure.zip"), ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("gardenor_caddepot_structure.json").Open()))
                writer.Write("[\"envA\", \"envB\", \"gardenor-service-latest\"]");
            // Locally, envB is at the source but not whitelisted, and old is not at the source at
            // all, so the job must remove both.
            foreach (var env in new[] { "envB", "old" }) TestNode.WriteFiles(Path.Combine(node.Caddepot, env), Written, "f.txt", env);
            var results = Path.Combine(node.ServiceFolder, "results", $"gts_satellite_info_{Environment.MachineName}.json");
            Directory.CreateDirectory(Path.GetDirectoryName(results));
            // A results file from before, holding three environments. After the job, only envA's
            // entry should remain.
            File.WriteAllText(results, "{\"EnvInfo\": {\"/x/caddepot/envA\": {}, \"/x/caddepot/envB\": {}, \"/x/caddepot/old\": {}}}");

            using (WebApp.Start<GTMainRestApiStartup>($"http://+:{port}/"))
                Assert.True(new GTServiceSyncJob().Execute(null).Wait(60000));

            Assert.Equal(new[] { "envA", "gardenor-service-latest" }, Directory.GetDirectories(node.Caddepot).Select(Path.GetFileName).OrderBy(x => x));
            // The node sets no licence server, so the envA sync logs that no licence was found,
            // yet the deletions above still happen.
            Assert.Contains(TestNode.Logs, l => l.Contains("No valid license found"));
            // A late report may be rewriting the file: it is read once it is whole.
            GTSatelliteInformation info = null;
            TestNode.WaitFor(() => (info = JsonConvert.DeserializeObject<GTSatelliteInformation>(File.ReadAllText(results))) != null);
            Assert.Equal(new[] { "/x/caddepot/envA" }, info.EnvInfo.Keys);
        }

        [Fact]
        public void UpdateLandsInServiceFolderAndRestarts()
        {
            // Both processes get these settings. The update source is the service folder inside
            // the central caddepot, which the release object below fills.
            var settings = new[] { "service.type=satellite", "service.rest.port=" + TestNode.FreePort(), "service.sync.interval=1", "service.generateMd5=false",
                "service.sync.source=" + CentralCaddepot, "service.sync.handler=file", "service.update.source=" + Path.Combine(CentralCaddepot, "gardenor-service-latest") };
            // This one is only constructed, not started: it copies the build into the central
            // caddepot so that folder can serve as the update source.
            var release = new ServiceProcess(Path.Combine(_node.Root, "central"), settings);
            // A file added to the release and included in its listing is what marks the update.
            TestNode.WriteFiles(release.ServiceFolder, Written, "update.txt", "new release");
            TestNode.WriteListing(release.ServiceFolder);

            using (var branch = new ServiceProcess(Path.Combine(_node.Root, "branch"), settings).Start())
            {
                // The branch is expected to exit by itself after taking the update, and its log
                // serves as the failure message.
                Assert.True(branch.Process.WaitForExit(60000), branch.Log);
                Assert.Contains("Shutting down", branch.Log);
                Assert.Equal("new release", File.ReadAllText(Path.Combine(branch.ServiceFolder, "update.txt")));
                Assert.Contains("Service needs update", branch.Log);
                // gtsupdater.log in the branch's service folder records that the updater ran.
                Assert.Contains("GTSUpdater", File.ReadAllText(Path.Combine(branch.ServiceFolder, "gtsupdater.log")));
            }
        }

        [Fact]
        public void SyncThreadEndsWhenDisposedWhileItWaits()
        {
            new TestNode("service.sync.interval=1");
            // The test takes the scheduler's private static lock, so a sync thread reaching for it
            // waits there. Dispose then runs while the thread waits, and Join shows that it ends
            // within ten seconds.
            var schedulerLock = typeof(GTQuartzScheduler).GetField("Lock", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            GTServiceSyncInitializer initializer;
            Thread thread;
            lock (schedulerLock)
            {
                initializer = new GTServiceSyncInitializer();
                // The initializer's thread is read by reflection from its private field _thread.
                thread = (Thread)typeof(GTServiceSyncInitializer).GetField("_thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(initializer);
                TestNode.WaitFor(() => thread.ThreadState == System.Threading.ThreadState.WaitSleepJoin);
                initializer.Dispose();
                Assert.True(thread.Join(10000));
            }
        }

        private static void ServeFiles(HttpListener server, string folder)
        {
            while (server.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once the listener is stopped or disposed, and that ends the
                // loop.
                try { context = server.GetContext(); } catch { return; }
                // The unescaped URL path, stripped of its leading "/", is taken relative to
                // folder. For example, /envA/sub/b.txt maps to <folder>/envA/sub/b.txt.
                var file = Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
                if (File.Exists(file))
                {
                    var bytes = File.ReadAllBytes(file);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else context.Response.StatusCode = 404;
                // Closing sends the response: 200 with the file's bytes, or 404 with no body.
                context.Response.Close();
            }
        }
    }
}
