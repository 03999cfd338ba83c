/*
 * Starts the built service as a child process for each node type and checks its banner and its
 * REST status. It also checks that an empty settings file is reported. GTServiceConfig's parsing
 * of a settings file is pinned in this process. Settings returns the lines of a complete node so
 * that startup gets past its configuration checks.
 */
using System.IO;
using System.Net.Http;
using dalsavik.Config;
using Xunit;

namespace gts_service.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The first line is a comment, which the parser skips. The sync source is the temp folder,
        /// so it exists on any machine.
        /// </summary>
        private static string[] Settings(string type, int port)
        {
            return new[]
            {
                "# test node", "service.type=" + type, "service.rest.port=" + port, "service.main.url=http://127.0.0.1:" + port,
                "service.lic.server=27000@127.0.0.1", "service.sync.source=" + Path.GetTempPath(), "service.sync.handler=file",
                "service.generateMd5=false", "service.sync.interval=10"
            };
        }

        [Theory]
        [InlineData("main")]
        [InlineData("satellite")]
        public void NodeStartsFromItsSettings(string type)
        {
            var port = TestNode.FreePort();
            using (var service = new ServiceProcess(new TestNode().Root, Settings(type, port)).Start())
            {
                service.WaitForLog("Computername:");
                Assert.Contains("Version: 1.0.0.0", service.Log);
                Assert.Contains("Build: 1.0.0.1", service.Log);
                Assert.Contains("Mode: " + type, service.Log);
                // The REST host may come up after the banner, so status is polled. Get turns a
                // failed request into null so the wait tries again.
                using (var client = new HttpClient())
                    TestNode.WaitFor(() => Get(client, $"http://127.0.0.1:{port}/command/status") == "1");
            }
        }

        [Fact]
        public void EmptySettingsAreNotFilledProperly()
        {
            using (var service = new ServiceProcess(new TestNode().Root).Start())
                service.WaitForLog("The configuration file is not filled properly");
        }

        [Fact]
        public void SettingsFileRules()
        {
            // Only three keys count: service.type (with the spaces around key and value trimmed),
            // service.rest.port and service.main.url. The line without "=", the one with an empty
            // key, the blank line and the "#" lines are all dropped.
            var node = new TestNode("# a comment", "", "service.type = main ", "no equals sign", "=no key", "service.rest.port=8080",
                "service.main.url=http://h:1/a=b", "#service.develop=1");
            var config = new GTServiceConfig();
            Assert.True(config.ConfRight);
            Assert.True(config.IsMain);
            // Only the first "=" splits the key from the value, so the "=" inside the URL stays in
            // the value.
            Assert.Equal("http://h:1/a=b", config["service.main.url"]);
            // A missing key reads as an empty string rather than failing, and a commented-out key
            // counts as missing.
            Assert.Equal(string.Empty, config["service.develop"]);
            Assert.Equal(3, config.Count);

            // A bare file name is looked up in conf below the working directory, which TestNode
            // set to the service folder.
            File.WriteAllLines(Path.Combine(node.ServiceFolder, "conf", "other.cfg"), new[] { "service.type=satellite" });
            // A file with only service.type set is not filled properly, so ConfRight is false.
            Assert.False(new GTServiceConfig("other.cfg").ConfRight);
            // An absolute path is accepted as well, and this file names a satellite.
            Assert.False(new GTServiceConfig(Path.Combine(node.ServiceFolder, "conf", "other.cfg")).IsMain);
            // A file that does not exist gives a config with no entries.
            Assert.Empty(new GTServiceConfig("missing.cfg"));
        }

        private static string Get(HttpClient client, string url)
        {
            // Through Result, a connection or HTTP failure arrives wrapped in AggregateException.
            // Returning null lets the caller's wait try again.
            try { return client.GetStringAsync(url).Result; }
            catch (System.AggregateException) { return null; }
        }
    }
}
