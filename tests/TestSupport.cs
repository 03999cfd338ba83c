/*
 * Provides the helpers every test class uses. TestNode builds a node folder in the temp directory,
 * makes it the working directory, installs a fresh GTGlobals in GTMain.Globals, and routes every
 * NLog message into an in-memory target that tests read through Logs. ServiceProcess copies the
 * built service into a node folder, starts it as a child process and reads its log file. Because
 * nodes change process-wide state, parallel test runs are turned off for the assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using dalsavik;
using dalsavik.Config;
using dalsavik.License;
using lanvivik;
using Newtonsoft.Json;
using NLog;
using NLog.Targets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace gts_service.Tests
{
    /// <summary>
    /// A node laid out as the service expects it, &lt;root&gt;/caddepot/gardenor-service-latest with
    /// conf/gt_service_main.cfg, made the current node of this process: working directory,
    /// settings, caddepot and GTMain.Globals, as GTMain sets them.
    /// </summary>
    internal sealed class TestNode
    {
        /// <summary>
        /// One target serves the whole process. Each new TestNode clears it, so Logs holds only the
        /// lines written since the last node was created.
        /// </summary>
        private static readonly MemoryTarget Memory = new MemoryTarget { Layout = "${level} ${message} ${exception:format=tostring}" };

        static TestNode()
        {
            var config = new NLog.Config.LoggingConfiguration();
            config.AddRuleForAllLevels(Memory);
            // Replacing LogManager.Configuration sends messages of every level from every logger
            // to Memory.
            LogManager.Configuration = config;
            // The process ends only when the scheduler that the nodes started is shut down.
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                // Shutdown(false) does not wait for running jobs. Each scheduler the factory knows
                // of in the process is shut down.
                foreach (var scheduler in new Quartz.Impl.StdSchedulerFactory().GetAllSchedulers().Result) scheduler.Shutdown(false).Wait();
            };
        }

        public TestNode(params string[] settings)
        {
            // Eight hex characters of a new GUID give each node a root of its own under the temp
            // folder.
            Root = Path.Combine(Path.GetTempPath(), "gts-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Caddepot = Path.Combine(Root, "caddepot");
            ServiceFolder = Path.Combine(Caddepot, "gardenor-service-latest");
            Directory.CreateDirectory(Path.Combine(ServiceFolder, "conf"));
            File.WriteAllLines(Path.Combine(ServiceFolder, "conf", "gt_service_main.cfg"), settings);
            // GTServiceConfig reads conf/gt_service_main.cfg relative to the working directory, so
            // this line must come before the config below is built.
            Environment.CurrentDirectory = ServiceFolder;

            var globals = GTGlobals.Instance;
            globals.Config = new GTServiceConfig();
            globals.CaddepotFolder = Caddepot;
            // The licence manager is built after the new config is in place on globals.
            globals.LicenseManager = new GTLicenseManager(false);
            globals.SatelliteShares.Clear();
            globals.EnvironmentAtSync.Clear();
            // Stop requests are recorded in StopCodes instead of ending the process, so tests can
            // count them and read their codes.
            globals.DoStop = code => StopCodes.Add(code);
            // GTMain.Globals has a non-public setter, reached here by reflection, so that code
            // reading GTMain.Globals sees this node.
            typeof(GTMain).GetProperty(nameof(GTMain.Globals)).GetSetMethod(true).Invoke(null, new object[] { globals });
            // Cleared last, so that log lines from building this node are dropped too.
            Memory.Logs.Clear();
        }

        public string Caddepot { get; }

        public string Root { get; }

        public string ServiceFolder { get; }

        public List<int> StopCodes { get; } = new List<int>();

        /// <summary>
        /// Returns a copy, so a test can enumerate it while the service code keeps logging.
        /// </summary>
        public static IList<string> Logs => Memory.Logs.ToList();

        public static string RepoFolder
        {
            get
            {
                var dir = new DirectoryInfo(Path.GetDirectoryName(typeof(TestNode).Assembly.Location));
                while (!File.Exists(Path.Combine(dir.FullName, "src", "gts_service.csproj"))) dir = dir.Parent;
                return dir.FullName;
            }
        }

        public static int FreePort()
        {
            // Port 0 makes the system pick a free loopback port, which is read back and then
            // released for the caller.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Writes files (relative path, content) below folder, each with the given write time.
        /// </summary>
        public static void WriteFiles(string folder, DateTime writeTimeUtc, params string[] pathsAndContents)
        {
            // Reads the arguments two at a time as path and content, so an odd count fails on the
            // missing content.
            for (var i = 0; i < pathsAndContents.Length; i += 2)
            {
                var file = Path.Combine(folder, pathsAndContents[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, pathsAndContents[i + 1]);
                // The time is set after the text is written, because writing sets it to the
                // current time.
                File.SetLastWriteTimeUtc(file, writeTimeUtc);
            }
        }

        /// <summary>
        /// Writes the listing zip of one environment folder, as the central node does.
        /// </summary>
        public static void WriteListing(string folder, bool hash = false)
        {
            // Creating and then stopping the handler is what writes the listing. The hash flag is
            // passed straight through.
            var handler = new GTFileEventHandler(folder, false, hash);
            handler.Stop();
        }

        public static T ReadZip<T>(string zipFile)
        {
            // Single throws unless the zip holds exactly one entry. That entry's JSON text becomes
            // a T.
            using (var archive = ZipFile.OpenRead(zipFile))
            using (var reader = new StreamReader(archive.Entries.Single().Open()))
                return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
        }

        public static IEnumerable<GTMetaData> Flatten(GTMetaData root)
        {
            // Depth first, with each node coming before its children, starting from root itself.
            return new[] { root }.Concat(root.Data.SelectMany(Flatten));
        }

        /// <summary>
        /// Relative path and content of every file below folder, for comparing two trees.
        /// </summary>
        public static Dictionary<string, string> Tree(string folder)
        {
            // Keys drop the folder prefix and the leading "/", so trees under different roots
            // compare by relative path. For example, <folder>/sub/b.txt becomes sub/b.txt.
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Where(f => !f.EndsWith(".zip") && !f.EndsWith(".syncLock"))
                .ToDictionary(f => f.Substring(folder.Length).TrimStart('/'), File.ReadAllText);
        }

        private static bool Try(Func<bool> condition)
        {
            // Any exception counts as "not yet".
            try { return condition(); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Waits until condition holds; a condition that throws (a file being written) is retried.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var stop = DateTime.UtcNow.AddSeconds(seconds);
            while (!Try(condition))
            {
                // On timeout the message carries the captured log, which shows what the service
                // code did meanwhile.
                if (DateTime.UtcNow > stop) throw new TimeoutException("Condition not met in " + seconds + " s\n" + string.Join("\n", Logs));
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>
    /// The built service (gts_service.exe and its folder) run under Mono as the README starts
    /// it: a copy laid out in &lt;root&gt;/caddepot/gardenor-service-latest, working directory
    /// there, stubs/ on PATH.
    /// </summary>
    internal sealed class ServiceProcess : IDisposable
    {
        public ServiceProcess(string root, params string[] settings)
        {
            // Uses the same layout as TestNode, so the service finds its settings relative to its
            // own folder.
            ServiceFolder = Path.Combine(root, "caddepot", "gardenor-service-latest");
            // The build output is copied on every construction, and then its settings file is
            // overwritten.
            CopyFolder(Path.Combine(TestNode.RepoFolder, "build"), ServiceFolder);
            File.WriteAllLines(Path.Combine(ServiceFolder, "conf", "gt_service_main.cfg"), settings);
        }

        public string ServiceFolder { get; }

        public Process Process { get; private set; }

        public string Log => File.Exists(LogFile) ? ReadShared(LogFile) : string.Empty;

        private string LogFile => Path.Combine(ServiceFolder, "gardenor-service.log");

        public static void CopyFolder(string from, string to)
        {
            foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(to + dir.Substring(from.Length));
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                File.Copy(file, to + file.Substring(from.Length), true);
                // Each copy is given its source file's write time, so the copied tree matches the
                // original in time as well as content.
                File.SetLastWriteTimeUtc(to + file.Substring(from.Length), File.GetLastWriteTimeUtc(file));
            }
        }

        public ServiceProcess Start()
        {
            var info = new ProcessStartInfo("mono", "gts_service.exe")
            {
                WorkingDirectory = ServiceFolder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // The repository's stubs folder goes in front of PATH, so commands the service runs
            // are looked up there first.
            info.EnvironmentVariables["PATH"] = Path.Combine(TestNode.RepoFolder, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            Process = Process.Start(info);
            // Both redirected streams are read and discarded, so the child never blocks on a full
            // pipe.
            Process.OutputDataReceived += (s, e) => { };
            Process.ErrorDataReceived += (s, e) => { };
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
            return this;
        }

        public void WaitForLog(string text, int seconds = 60)
        {
            TestNode.WaitFor(() => Log.Contains(text), seconds);
        }

        public void Dispose()
        {
            try
            {
                // Kills the process only if it is still running. If it exits in between,
                // InvalidOperationException is caught and ignored.
                if (Process != null && !Process.HasExited) Process.Kill();
                Process?.WaitForExit(5000);
            }
            catch (InvalidOperationException)
            {
            }
        }

        private static string ReadShared(string file)
        {
            // FileShare.ReadWrite lets the log be read while the service still holds it open for
            // writing.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
        }
    }
}
