/*
 * Reads files over HTTP or HTTPS with HttpWebRequest and does not support writing. The create,
 * delete, write and metadata-setting members throw NotSupportedException, and the query members
 * return empty or neutral values. GetFileReader and CopyFromWeb share a semaphore that lets at
 * most ten of them hold a request at once. Both install the same certificate check, driven by the
 * service.https.ignore.errors setting. Disposing the handler disposes the semaphore, after which
 * both download paths fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using lanvivik;
using dalsavik.FileListGenerator.SatelliteShares;
using dalsavik.Information;
using dalsavik.Sync.Worker;

namespace dalsavik.Sync.Handler
{
    public class GTHttpHandler : GTAbstractFileHandler, IDisposable
    {
        public GTHttpHandler(IGTSyncWorker worker) : base(worker)
        {
        }
        /// <summary>
        /// Caps concurrent requests at 10; Wait blocks the calling thread until a slot is free.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(10);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _semaphore?.Dispose();
            }
        }

        public override void CreateDirectory(string path)
        {
            throw new NotSupportedException();
        }

        public override void DeleteFolder(string folder, bool recursive = false)
        {
            throw new NotSupportedException();
        }

        public override bool DirExists(string path)
        {
            return false;
        }

        public override long DirSize(string dirName)
        {
            return 0L;
        }

        public override void FileDelete(string path)
        {
             throw new NotSupportedException();
        }

        public override bool FileExists(string syncLockSource)
        {
            // A full GET into a temp file decides existence. Any error, including a certificate
            // rejection or an HTTP error status, counts as missing.
            var tempFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            
            try
            {
                CopyFromWeb(syncLockSource, tempFile);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (File.Exists(tempFile))
                {
                    GTFileUtil.Delete(tempFile);
                }
            }
        }

        public override string GenerateSourceFolderPath(string source, string environment)
        {
            return Combine(source, environment);
        }

        public override Dictionary<string, GTEnvAppsFolderInfo> GetAppsContent(string path)
        {
            return new Dictionary<string, GTEnvAppsFolderInfo>();
        }

        public override GTEnvSubFolderConfiguration GetConfigInfos(string path)
        {
            return new GTEnvSubFolderConfiguration();
        }

        public override Dictionary<string, GTFolderBasics> GetDataFolderInfo(string path)
        {
            return new Dictionary<string, GTFolderBasics>();
        }

        public override IEnumerable<string> GetEnvironmentNames(string source, string destination)
        {
            // Downloaded into destination and unpacked there; an HTTP error status propagates as a
            // WebException.
            var sourceFile = Combine(source, "gardenor_caddepot_structure.zip");
            
            CopyFromWeb(sourceFile, Path.Combine(destination, "gardenor_caddepot_structure.zip"));
            return DepotStructureUnzipper(Path.Combine(destination, "gardenor_caddepot_structure.zip"));
        }

        public override string GetEnvVersion(string env)
        {
            return String.Empty;
        }

        public override Stream GetFileReader(string file)
        {
            try
            {
                // The slot is released in finally as soon as the response stream is returned. The
                // limit therefore covers sending the request and receiving the headers, not
                // reading the body.
                _semaphore.Wait();

                var request = (HttpWebRequest) WebRequest.Create(file);
                request.Method = "GET";
                request.KeepAlive = false;
                request.ProtocolVersion = HttpVersion.Version11;
                // The callback is set per request, not globally. When the setting equals 1, every
                // certificate is accepted with a warning. Otherwise only a certificate without
                // policy errors passes, and a rejection makes GetResponse throw.
                request.ServerCertificateValidationCallback += (sender, cert, chain, sslPolicyErrors) =>
                {
                    if (GTMain.Globals.Config["service.https.ignore.errors"].Equals("1"))
                    {
                        Logger.Warn("Certificate validation disbled!");
                        return true;
                    }

                    if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                    {
                        return true;
                    }

                    Logger.Error("Certificate Error! Because {0}", sslPolicyErrors);
                    return false;
                };

                var response = (HttpWebResponse) request.GetResponse();
                // The caller owns this stream; closing it also releases the response.
                return response.GetResponseStream();
            }

            finally
            {
                _semaphore.Release();
            }
        }

        public override List<string> GetFolderNames(string path)
        {
            return new List<string>();
        }

        public override GTMetaData GetMetaData(string sourceFolder, string fileName, string env)
        {
            try
            {
                var sourceFile = Combine(sourceFolder, fileName);
                // The zip lands directly under env, which is used as a local folder; any failure
                // returns null.
                var destinationFile = Path.Combine(env, fileName);

                CopyFromWeb(sourceFile, destinationFile);

                return ReadFileListZip(destinationFile);
            }
            catch
            {
                return null;
            }
        }

        public override string GetParent(string sourceFolder)
        {
            // Working for web stuff
            var uri = new Uri(sourceFolder);
            return uri.AbsoluteUri.Remove(uri.AbsoluteUri.Length - uri.Segments.Last().Length);
        }

        public override string GetRelative(string fullName, string sourceRoot)
        {
            return fullName.Substring(sourceRoot.Length);
        }

        public override IEnumerable<string> GetShareEnvs(string path)
        {
            return new List<string>();
        }

        public override string GetStarterVersion(string path)
        {
            return "N/A";
        }

        public override Dictionary<string, GTSyncInformation> GetSyncEnvInfo(GTSatelliteShare share)
        {
            return new Dictionary<string, GTSyncInformation>();
        }

        public override long GetUserDataCount(string path)
        {
            return 0;
        }

        public override List<string> GetUserDataNames(string path)
        {
            return new List<string>();
        }

        public override List<string> ListApps(string env)
        {
            return new List<string>();
        }

        /// <summary>
        /// The worker calls this after WriteFile, which already throws when this handler is the
        /// destination.
        /// </summary>
        public override void SetTimeAndSecurityContext(string destinationFile, GTFileInfo key)
        {
            // Das geht nicht beim HTTP :(
            throw new NotSupportedException();
        }

        public override void WriteFile(Stream reader, string destination)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Unlike GetFileReader, this holds a semaphore slot for the whole download.
        /// </summary>
        private void CopyFromWeb(string source, string destFile)
        {
            try
            {
                _semaphore.Wait();

                var request = (HttpWebRequest) WebRequest.Create(source);
                request.Method = "GET";
                request.KeepAlive = false;
                request.ProtocolVersion = HttpVersion.Version11;
                request.ServerCertificateValidationCallback += (sender, cert, chain, sslPolicyErrors) =>
                {
                    if (GTMain.Globals.Config["service.https.ignore.errors"].Equals("1"))
                    {
                        Logger.Warn("Certificate validation disbled!");
                        return true;
                    }

                    if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                    {
                        return true;
                    }

                    Logger.Error("Certificate Error! Because {0}", sslPolicyErrors);
                    return false;
                };

                // An HTTP error status makes GetResponse throw a WebException before the local
                // file is created.
                using (var response = (HttpWebResponse) request.GetResponse())
                using (var reader = response.GetResponseStream())
                using (var writer = File.Create(destFile))
                {
                    reader?.CopyTo(writer);
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }
    }
}
