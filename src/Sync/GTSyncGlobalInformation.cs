/*
 * Keeps one shared progress counter of files and bytes still to synchronize and pushes each change
 * to the status server as a short status line. A sync adds the totals it found, switches the
 * prefix from "Found" to "Remaining" when copying begins, and subtracts each finished file. Every
 * status is sent as a GET request with the text as a Base64, URL-escaped JSON payload.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;

using dalsavik.Information;

using NLog;

using cfg = dalsavik.Config.GTServiceConfig;

namespace dalsavik.Sync {
    public class GTSyncGlobalInformation {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Serializes AddFilesToSync calls, so each sent line shows the totals of one whole
        /// addition.
        /// </summary>
        private static readonly SemaphoreSlim SemaphoreSlim = new SemaphoreSlim(1);

        public static GTSyncGlobalInformation Instance { get; } = new GTSyncGlobalInformation();

        private int _filesToCopy;

        private long _sizeToCopy;

        /// <summary>
        /// Status prefix, set back to the "Found" form by the constructor and by Reset.
        /// </summary>
        private string _text;

        private GTSyncGlobalInformation() {
            _text = "Prepare Synchronization <br>Found ";
        }

        public void AddFilesToSync(long length, int files) {
            try {
                SemaphoreSlim.Wait();
                Interlocked.Add(ref _filesToCopy, files);
                Interlocked.Add(ref _sizeToCopy, length);
                SendStatus($"{_text} Files {_filesToCopy} / {GetSizeWithUnit(_sizeToCopy)}");
            }
            catch (Exception e) {
                Logger.Debug(e);
            }
            finally {
                SemaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Clears the totals and sends an empty status, which leaves the payload parameter out of
        /// the request.
        /// </summary>
        public void Reset() {
            _text = "Prepare Synchronization <br>Found ";
            _filesToCopy = 0;
            _sizeToCopy = 0;
            SendStatus(string.Empty);
        }

        /// <summary>
        /// Subtracts one file and its length, e.g. 3 files / 3000 bytes minus a 1000-byte file
        /// gives 2 files / 2000 bytes.
        /// </summary>
        public void SendFinishedFile(long length) {
            Interlocked.Decrement(ref _filesToCopy);
            Interlocked.Add(ref _sizeToCopy, length * -1);
            SendStatus($"{_text} Files {_filesToCopy} / {GetSizeWithUnit(_sizeToCopy)}");
        }

        /// <summary>
        /// From here on, every status line says "Remaining" instead of "Found", until Reset.
        /// </summary>
        public void SendStartCopy() {
            _text = "Synchronizing <br>Remaining ";
        }

        /// <summary>
        /// Picks the largest 1024-based unit not above the value and formats it with one optional
        /// decimal and a '.' separator: 500 gives "500 b", 1536 gives "1.5 kb", 3,000,000 gives
        /// "2.9 MB"; zero or negative gives "0".
        /// </summary>
        private static string GetSizeWithUnit(long bytes) {
            if (bytes <= 0)
                return "0";

            var suffix = new[] { "b", "kb", "MB", "GB", "TB" };
            var mag = (int)(Math.Log10(bytes) / Math.Log10(1024));
            var adj = Convert.ToDecimal(bytes / Math.Pow(1024, mag));
            var nfi = new NumberFormatInfo { NumberDecimalSeparator = "." };

            return adj.ToString("#,##0.#", nfi) + " " + suffix[mag];
        }

        private static void SendStatus(string txt) {
            // No status is sent when the sync handler is configured as "http".
            if (GTMain.Globals.Config["service.sync.handler"].Equals("http"))
                return;

            // The global semaphore lets only one status request run at a time; it is released in
            // finally even if the request fails.
            GTMain.Globals.Semaphore.Wait();

            try {
                var satInfo = new GTSatelliteInformation { Status = txt };
                using (var client = new HttpClient()) {
                    byte[] data = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(satInfo));
                    string payload = Uri.EscapeDataString(Convert.ToBase64String(data));
                    string url = string.IsNullOrWhiteSpace(txt) ? cfg.BaseUrl + "/status/statusUpdate/?name=" + System.Environment.MachineName : cfg.BaseUrl + "/status/statusUpdate/?name=" + System.Environment.MachineName + "&payload=" + payload;
                    using (var result = client.GetAsync(url).Result) {
                        result.Content.ReadAsStringAsync();
                    }
                }
            }
            catch (Exception e) {
                Logger.Error("Server not reachable");
                Logger.Debug(e);
            }
            finally {
                GTMain.Globals.Semaphore.Release();
            }
        }
    }
}
