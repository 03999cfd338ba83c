/*
 * Performs the sync handler operations against an FTP server through FtpWebRequest. CreateRequest
 * builds every request with the sync user and password from the global configuration, and each
 * request carries a single command. Uploads and downloads run with KeepAlive off and one
 * connection per endpoint. FileExists, GetEnvironmentNames and GetMetaData download into local
 * files through CopyFromWeb. The query members return empty lists, zero, false or N/A without
 * contacting the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using lanvivik;
using dalsavik.FileListGenerator.SatelliteShares;
using dalsavik.Information;
using dalsavik.Sync.Worker;

namespace dalsavik.Sync.Handler
{
    public class GTFtpHandler : GTAbstractFileHandler
    {
        public GTFtpHandler(IGTSyncWorker worker) : base(worker)
        {
        }

        public override void CreateDirectory(string path)
        {
            // A refusal by the server surfaces as a WebException from GetResponse and is not
            // caught.
            var request = CreateRequest(path);
            request.Method = WebRequestMethods.Ftp.MakeDirectory;
            using (var response = (FtpWebResponse) request.GetResponse())
            {
                response.Close();
            }
        }

        public override void DeleteFolder(string folder, bool recursive = false)
        {
            // This request is sent only after the loop has emptied the folder, because an FTP
            // server generally refuses to remove a non-empty directory.
            var request = CreateRequest(folder);
            // ListDirectory returns bare entry names, so each one is joined to folder with
            // Combine.
            foreach (var file in DirectoryListing(folder))
            {
                // A subfolder is no file: with recursive it is deleted with its content.
                try
                {
                    FileDelete(Combine(folder, file));
                }
                catch (WebException) when (recursive)
                {
                    // Reached only when recursive is set. With recursive false, the filter lets
                    // the WebException pass to the caller and the folder is left in place.
                    DeleteFolder(Combine(folder, file), true);
                }
            }

            request.Method = WebRequestMethods.Ftp.RemoveDirectory;
            using (var response = (FtpWebResponse) request.GetResponse())
            {
                response.Close();
            }
        }

        /// <summary>
        /// Always false; FTP folders are not probed.
        /// </summary>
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
            var request = CreateRequest(path);
            request.Method = WebRequestMethods.Ftp.DeleteFile;
            using (var response = (FtpWebResponse) request.GetResponse())
            {
                response.Close();
            }
        }

        public override bool FileExists(string syncLockSource)
        {
            // Existence is judged by downloading the whole file into a random temp file. Any
            // failure, including network or login errors, counts as missing, and the temp file is
            // removed in every case.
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
            // The structure zip is downloaded into destination and unpacked there to get the
            // environment names.
            CopyFromWeb(Combine(source, "gardenor_caddepot_structure.zip"),
                Path.Combine(destination, "gardenor_caddepot_structure.zip"));
            return DepotStructureUnzipper(Path.Combine(destination, "gardenor_caddepot_structure.zip"));
        }

        public override string GetEnvVersion(string env)
        {
            return String.Empty;
        }

        public override Stream GetFileReader(string file)
        {
            var request = CreateRequest(file);
            request.Method = WebRequestMethods.Ftp.DownloadFile;
            // With KeepAlive off and a connection limit of 1, each download opens its own
            // connection and the endpoint's service point allows one at a time. The caller owns
            // the returned stream; closing it ends the transfer.
            request.KeepAlive = false;
            request.ServicePoint.ConnectionLimit = 1;
            return request.GetResponse().GetResponseStream();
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
                // Unlike the file system handler, the zip lands directly under env, which is used
                // as a local folder. Failures return null.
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

        public override void SetTimeAndSecurityContext(string destinationFile, GTFileInfo key)
        {
            // Das geht nicht beim FTP :(
        }

        public override void WriteFile(Stream reader, string destination)
        {
            var request = CreateRequest(destination);
            request.Method = WebRequestMethods.Ftp.UploadFile;
            request.KeepAlive = false;
            request.ServicePoint.ConnectionLimit = 1;

            // The data is fully written and the request stream is closed before GetResponse. That
            // call completes the upload and raises a WebException if the server rejected it.
            using (var stream = request.GetRequestStream())
            {
                reader.CopyTo(stream);
                stream.Flush();
            }
            reader.Close();

            using (var response = (FtpWebResponse) request.GetResponse())
            {
                response.Close();
            }
        }
        
        /// <summary>
        /// File.Create overwrites an existing local file, and a null response stream leaves it
        /// empty.
        /// </summary>
        private static void CopyFromWeb(string source, string destFile)
        {
            var request = CreateRequest(source);
            request.Method = WebRequestMethods.Ftp.DownloadFile;
            request.KeepAlive = false;
            request.ServicePoint.ConnectionLimit = 1;

            using (var reader = request.GetResponse().GetResponseStream())
            using (var writer = File.Create(destFile))
            {
                reader?.CopyTo(writer);
            }
        }

        /// <summary>
        /// WebRequest.Create chooses the request class from the URI scheme, so a path that is not
        /// ftp makes the cast throw InvalidCastException.
        /// </summary>
        private static FtpWebRequest CreateRequest(string path)
        {
            var request = (FtpWebRequest) WebRequest.Create(path);
            request.Credentials = new NetworkCredential(GTMain.Globals.Config["service.sync.user"], GTMain.Globals.Config["service.sync.password"]);
            return request;
        }

        /// <summary>
        /// Reads the listing reply line by line, one entry per line; a null response stream yields
        /// an empty list.
        /// </summary>
        private static IEnumerable<string> DirectoryListing(string directory)
        {
            var request = CreateRequest(directory);

            request.Method = WebRequestMethods.Ftp.ListDirectory;
            using (var response = (FtpWebResponse) request.GetResponse())
            using (var responseStream = response.GetResponseStream())
            {
                if (responseStream == null)
                {
                    return new List<string>();
                }

                using (var reader = new StreamReader(responseStream))
                {
                    var ret = new List<string>();

                    while (!reader.EndOfStream)
                    {
                        ret.Add(reader.ReadLine());
                    }

                    return ret;
                }
            }
        }
    }
}
