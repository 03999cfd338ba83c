/*
 * Holds process-wide settings and shared objects behind IGTGlobals. They are reached through
 * Instance, which creates the single object on first use; the private constructor keeps other code
 * from creating another.
 */
namespace dalsavik {
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using dalsavik;
    using dalsavik.Config;
    using dalsavik.FileListGenerator;
    using dalsavik.FileListGenerator.SatelliteShares;
    using dalsavik.License;

    internal class GTGlobals : IGTGlobals {
        private static IGTGlobals _instance;

        public string CaddepotFolder { get; set; }

        public GTServiceConfig Config { get; set; }

        public Action<int> DoStop { get; set; }

        public string ExeFilePath { get; set; }

        /// <summary>
        /// The instance is created on the first read and the same object is returned afterwards.
        /// </summary>
        public static IGTGlobals Instance => _instance ?? (_instance = new GTGlobals());

        public List<string> EnvironmentAtSync { get; set; } = new List<string>();

        public GTLicenseManager LicenseManager { get; set; }

        public List<GTSatelliteShare> SatelliteShares { get; set; } = new List<GTSatelliteShare>();

        /// <summary>
        /// An initial count of one lets one holder enter at a time.
        /// </summary>
        public SemaphoreSlim Semaphore { get; } = new SemaphoreSlim(1);

        public string UpdateVersion { get; set; } = string.Empty;

        private GTGlobals() { }

    }
}
