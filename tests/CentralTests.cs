/*
 * Runs the central node's listing and replication against folders set up through TestNode: a full
 * listing of one environment, its later updates from file-system events, the depot's environment
 * list, the clean-up of a satellite share when the service starts, and the whitelist filtering of
 * a share queue. Each test writes files with one fixed UTC write time, then reads the zipped
 * structures back and compares them with the expected entries. Tests that start handlers,
 * controllers or queues stop and dispose them in finally blocks. They also reset static state such
 * as GTFileWorkerQueue.DefaultDelay and SatQueue there, because other tests in the same process
 * share it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using dalsavik;
using dalsavik.FileListGenerator.SatelliteShares;
using dalsavik.Information;
using dalsavik.Quartz;
using lanvivik;
using Newtonsoft.Json;
using Xunit;

namespace gts_service.Tests
{
    public class CentralTests
    {
        /// <summary>
        /// Every test file gets this write time, so a listing's LastWriteTimeUtc can be compared
        /// exactly.
        /// </summary>
        private static readonly DateTime Written = new DateTime(2021, 5, 6, 7, 8, 9, DateTimeKind.Utc);

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ListingOfEnvironmentWithNestedFiles(bool hash)
        {
            var node = new TestNode();
            var env = Path.Combine(node.Caddepot, "enva");
            // Paths and contents alternate; sub/skip.lock and .syncLock are written only so that
            // the assertion below can check they are left out of the listing.
            TestNode.WriteFiles(env, Written, "a.txt", "alpha", "sub/deep/c.txt", "charlie", "sub/skip.lock", "x", ".syncLock", "");

            TestNode.WriteListing(env, hash);

            var root = TestNode.ReadZip<GTMetaData>(Path.Combine(env, "gardenor_filetree_structure.zip"));
            // A file is keyed by its folder plus "/" plus its name, and a folder by its own path
            // alone: c.txt becomes "enva/sub/deep/c.txt". ToDictionary throws on a duplicate key,
            // so an entry listed twice fails the test.
            var entries = TestNode.Flatten(root).ToDictionary(x => x.Type == GTPathType.File ? x.DirectoryName + "/" + x.Name : x.DirectoryName);
            // Paths start at the environment folder name, not at the depot. The intermediate
            // folder enva/sub is listed in its own right, and both lock files are missing.
            Assert.Equal(new[] { "enva", "enva/a.txt", "enva/sub", "enva/sub/deep", "enva/sub/deep/c.txt" }, entries.Keys.OrderBy(x => x));
            var c = entries["enva/sub/deep/c.txt"];
            Assert.Equal(GTPathType.File, c.Type);
            Assert.Equal("enva/sub/deep", c.DirectoryName);
            // "charlie" is seven single-byte characters.
            Assert.Equal(7, c.Size);
            Assert.Equal(Written, c.LastWriteTimeUtc);
            // With hashing on, the listing must hold the lowercase hex MD5 without dashes; with
            // hashing off, it must hold an empty string rather than null.
            using (var md5 = MD5.Create())
                Assert.Equal(hash ? BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(Path.Combine(env, "sub", "deep", "c.txt")))).Replace("-", "").ToLower() : "", c.Md5Hash);
        }

        [Fact]
        public void ListingFollowsChangeRenameAndDelete()
        {
            var node = new TestNode();
            var env = Path.Combine(node.Caddepot, "enva");
            TestNode.WriteFiles(env, Written, "a.txt", "alpha", "sub/b.txt", "bravo", "gone.txt", "x");
            // Shortens the queue's delay so the waits below finish sooner. The field is static, so
            // the finally block restores 10 for the other tests.
            GTFileWorkerQueue.DefaultDelay = 1;
            var handler = new GTFileEventHandler(env, true, false);
            try
            {
                // Keyed by file name alone, so two files with the same name in different folders
                // would make ToDictionary throw.
                Func<Dictionary<string, long>> files = () =>
                    TestNode.Flatten(TestNode.ReadZip<GTMetaData>(Path.Combine(env, "gardenor_filetree_structure.zip"))).Where(x => x.Type == GTPathType.File).ToDictionary(x => x.Name, x => x.Size);

                File.AppendAllText(Path.Combine(env, "a.txt"), " and more");
                // "alpha" is 5 bytes and " and more" is 9, which gives 14.
                TestNode.WaitFor(() => files().TryGetValue("a.txt", out var size) && size == 14);
                File.Move(Path.Combine(env, "sub", "b.txt"), Path.Combine(env, "sub", "renamed.txt"));
                // A rename has to add the new name and also drop the old one.
                TestNode.WaitFor(() => files().ContainsKey("renamed.txt") && !files().ContainsKey("b.txt"));
                File.Delete(Path.Combine(env, "gone.txt"));
                TestNode.WaitFor(() => !files().ContainsKey("gone.txt"));

                // Events the watcher lost: its error makes the listing anew from the disk.
                var watcher = (FileSystemWatcher)typeof(GTFileEventHandler).GetField("_fileSystemWatcher", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(handler);
                // With events off, the watcher never sees unseen.txt; only a rebuild from disk can
                // list it.
                watcher.EnableRaisingEvents = false;
                File.WriteAllText(Path.Combine(env, "unseen.txt"), "unseen");
                // OnError is protected, so it is invoked by reflection; it raises the watcher's
                // Error event, as a real buffer overflow would.
                typeof(FileSystemWatcher).GetMethod("OnError", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(watcher, new object[] { new ErrorEventArgs(new InternalBufferOverflowException()) });
                TestNode.WaitFor(() => files().ContainsKey("unseen.txt"));
            }
            finally
            {
                handler.Stop();
                handler.Dispose();
                GTFileWorkerQueue.DefaultDelay = 10;
            }
        }

        [Fact]
        public void EnvironmentListFollowsEnvironmentFolders()
        {
            var node = new TestNode("service.generateMd5=false");
            Directory.CreateDirectory(Path.Combine(node.Caddepot, "enva"));
            var zip = Path.Combine(node.Caddepot, "gardenor_caddepot_structure.zip");
            var controller = new GTFileWatcherController();
            try
            {
                // Only enva was created here, yet the list must already hold exactly enva and
                // gardenor-service-latest, in this order.
                Assert.Equal(new[] { "enva", "gardenor-service-latest" }, TestNode.ReadZip<List<string>>(zip));
                Directory.CreateDirectory(Path.Combine(node.Caddepot, "envb"));
                TestNode.WaitFor(() => TestNode.ReadZip<List<string>>(zip).Contains("envb"));
                Directory.Delete(Path.Combine(node.Caddepot, "enva"), true);
                TestNode.WaitFor(() => !TestNode.ReadZip<List<string>>(zip).Contains("enva"));
                // A newly created environment folder also gets its own filetree listing.
                Assert.True(File.Exists(Path.Combine(node.Caddepot, "envb", "gardenor_filetree_structure.zip")));
            }
            finally
            {
                controller.Stop();
                controller.Dispose();
            }
        }

        [Fact]
        public void ShareFolderIsMadeAndCleanedAtStart()
        {
            var root = new TestNode().Root;
            var port = TestNode.FreePort();
            var share = Path.Combine(root, "share");
            // Each share folder gets an f.txt whose content is the folder's name.
            foreach (var folder in new[] { "EnvA", "envB", "old" }) TestNode.WriteFiles(Path.Combine(share, folder), Written, "f.txt", folder);
            var central = new ServiceProcess(root, "service.type=main", "service.rest.port=" + port, "service.main.url=http://127.0.0.1:" + port, "service.generateMd5=false");
            // The depot holds both EnvA and envB, but the whitelist names only EnvA. The space
            // after its comma means the whitelist entries must be trimmed for
            // gardenor-service-latest to match.
            foreach (var env in new[] { "EnvA", "envB" }) Directory.CreateDirectory(Path.Combine(root, "caddepot", env));
            File.WriteAllLines(Path.Combine(central.ServiceFolder, "conf", "gt_service_share_s1.cfg"),
                new[] { "service.share.path=" + share, "service.sync.handler=file", "service.environment.whitelist=EnvA, gardenor-service-latest" });

            using (central.Start())
            {
                // Both a folder missing from the whitelist (envB) and one missing from the depot
                // (old) must be removed, while EnvA must stay.
                TestNode.WaitFor(() => !Directory.Exists(Path.Combine(share, "old")) && !Directory.Exists(Path.Combine(share, "envB")));
                Assert.True(Directory.Exists(Path.Combine(share, "EnvA")));
                Assert.Contains("Found satellite share s1, path: " + share, central.Log);
            }
        }

        [Fact]
        public void ShareQueueReplicatesChangedEnvironmentsOfItsWhitelist()
        {
            // A licence server is named, yet the test later expects "No valid license found"; the
            // LicenseClient stub refuses every check-out.
            var node = new TestNode("service.lic.server=27000@licence-host");
            var cfg = Path.Combine(node.ServiceFolder, "conf", "gt_service_share_s2.cfg");
            File.WriteAllLines(cfg, new[] { "service.share.path=" + Path.Combine(node.Root, "share"), "service.sync.handler=file", "service.environment.whitelist=EnvA" });
            foreach (var env in new[] { "EnvA", "envb" }) TestNode.WriteFiles(Path.Combine(node.Caddepot, env), Written, "f.txt", env);
            // Registered in the static SatQueue and removed again in finally, so that later tests
            // do not see share s2.
            var queue = GTFileWorkerQueue.SatQueue["s2"] = new GTSatelliteShareQueue(new GTSatelliteShare(cfg), "EnvA", new GTMetaData());
            try
            {
                GTQuartzScheduler.GetInstance().TriggerSatGroup("s2");
                // Of the two environments, only EnvA is on the whitelist, so the triggered run
                // must report one.
                TestNode.WaitFor(() => TestNode.Logs.Any(l => l.Contains("Share s2: 1 changed environments")));
                // Gives the triggered run a second to log its licence result before the check.
                System.Threading.Thread.Sleep(1000);
                Assert.Contains(TestNode.Logs, l => l.Contains("No valid license found"));
                foreach (var file in new[] { "EnvA/f.txt", "envb/f.txt", "../outside.txt" })
                    queue.Enqueue(new GTFileEvent(new FileSystemEventArgs(WatcherChangeTypes.Changed, node.Caddepot, file)));
                queue.SyncNow();
                queue.SyncNow();
                // Takes the counts from the last two "Share s2:" lines in order. The first SyncNow
                // must count one changed environment (only EnvA), and the second must count none,
                // because the first one used up the queued events.
                Assert.Equal(new[] { 1, 0 }, TestNode.Logs.Where(l => l.Contains("Share s2:")).Select(l => int.Parse(l.Split(' ')[3])).Reverse().Take(2).Reverse());
            }
            finally
            {
                // The queue's thread is stopped before the entry is removed, even when an
                // assertion fails.
                queue.StopThread();
                GTFileWorkerQueue.SatQueue.TryRemove("s2", out _);
            }
        }
    }
}
