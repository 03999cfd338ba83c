/*
 * Checks three things. Checking out a licence from a server that cannot be reached fails and logs
 * the server's text. A sync that needs a licence ends without copying anything. Startup writes a
 * firewall rule only for a numeric REST port. Each test builds a new TestNode, which resets the
 * process-wide globals and clears the captured log, so assertions on TestNode.Logs see only this
 * test's lines.
 */
using System.IO;
using System.Linq;
using System.Threading;
using dalsavik;
using dalsavik.Sync;
using dalsavik.Sync.Handler;
using Xunit;

namespace gts_service.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void CheckOutIsRefusedWithItsText()
        {
            // The instance is discarded: its constructor alone installs the settings and a new
            // licence manager in GTMain.Globals, which the next line reads.
            new TestNode("service.lic.server=27000@licence-host");
            Assert.False(GTMain.Globals.LicenseManager.CheckOutLicense());
            Assert.Contains(TestNode.Logs, l => l.Contains("27000@licence-host") && l.Contains("Cannot connect to server"));
        }

        [Fact]
        public void SyncThatNeedsALicenceStopsAtIt()
        {
            var node = new TestNode("service.lic.server=27000@licence-host");
            var source = Path.Combine(node.Root, "central", "envA");
            TestNode.WriteFiles(source, System.DateTime.UtcNow, "a.txt", "a");
            TestNode.WriteListing(source);
            var destination = Path.Combine(node.Caddepot, "envA");
            Directory.CreateDirectory(destination);

            var done = new CountdownEvent(1);
            // Here the sixth argument is true, where SyncTests passes false. With it the run stops
            // at the licence check, yet done is still signalled and the destination stays empty.
            new GTSyncher(source, destination, new GTSyncWorker<GTFileSystemHandler, GTFileSystemHandler>(), done, null, true, true);

            Assert.True(done.IsSet);
            Assert.Empty(Directory.GetFiles(destination));
            Assert.Contains(TestNode.Logs, l => l.Contains("No valid license found on server 27000@licence-host"));
            Assert.DoesNotContain(destination, GTMain.Globals.EnvironmentAtSync);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FirewallRuleAtStart(bool added)
        {
            // A free port should give one delete line and one add line. The word "port" is not a
            // number, so then only the delete line is expected and the log must say why.
            var port = added ? TestNode.FreePort().ToString() : "port";
            using (var service = new ServiceProcess(new TestNode().Root, "service.type=main", "service.rest.port=" + port,
                       "service.add.firewall=1", "service.generateMd5=false").Start())
            {
                var netshLog = Path.Combine(service.ServiceFolder, "netsh.log");
                service.WaitForLog("Computername:");
                // Waits for the exact line count (2 when the rule is added, 1 otherwise), so a
                // file still being written is retried rather than asserted on.
                TestNode.WaitFor(() => File.Exists(netshLog) && File.ReadAllLines(netshLog).Length == (added ? 2 : 1));
                var lines = File.ReadAllLines(netshLog);
                Assert.StartsWith("netsh advfirewall firewall delete rule name=", lines[0]);
                if (added) Assert.Contains("advfirewall firewall add rule", lines[1]);
                if (added) Assert.Contains($"localport={port} ", lines[1]);
                else service.WaitForLog("The REST port is not a number");
            }
        }
    }
}
