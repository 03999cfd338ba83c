namespace dalsavik.FileListGenerator.SatelliteShares
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Config;

    /// <summary>
    /// A share that the central node replicates its caddepot to, read from
    /// conf/gt_service_share_&lt;name&gt;.cfg.
    /// </summary>
    public class GTSatelliteShare
    {
        private const string FilePrefix = "gt_service_share_";

        public GTSatelliteShare(string cfgFile)
        {
            var config = new GTServiceConfig(cfgFile);
            var name = Path.GetFileNameWithoutExtension(cfgFile);
            ShareName = name.StartsWith(FilePrefix) ? name.Substring(FilePrefix.Length) : name;
            UncPath = config["service.share.path"];
            Handler = config["service.sync.handler"];
            WhiteList = config["service.environment.whitelist"].Split(',').Select(env => env.Trim().ToLower())
                .Where(env => env.Length > 0).ToList();
        }

        public string Handler { get; }

        public string ShareName { get; }

        public string UncPath { get; }

        /// <summary>
        /// Lower-cased environment names; empty means every environment is shared.
        /// </summary>
        public List<string> WhiteList { get; }
    }
}
