/*
 * Implements the sync handler operations for local and UNC paths through System.IO. A sync worker
 * reads through GetFileReader and writes through WriteFile, which stages the data in a temporary
 * file before overwriting the target. SetTimeAndSecurityContext then copies timestamps and, on
 * Windows, grants Everyone read access, as CreateDirectory does for folders. The other members
 * inspect an environment folder's apps, configuration, data and userdata subfolders and its
 * GARDENOR.exe version. GetEnvironmentNames and GetMetaData call back into the worker to copy a
 * zip locally before reading it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using lanvivik;
using dalsavik.FileListGenerator.SatelliteShares;
using dalsavik.Information;
using dalsavik.Sync.Worker;
using dalsavik.Update;

namespace dalsavik.Sync.Handler
{
    public class GTFileSystemHandler : GTAbstractFileHandler
    {
        public GTFileSystemHandler(IGTSyncWorker worker) : base(worker)
        {
        }

        /// <summary>
        /// Path.GetFullPath resolves relative parts against the current directory and collapses
        /// '..', so Combine(C:\a, .., b) yields C:\b.
        /// </summary>
        public override string Combine(params string[] folders)
        {
            return Path.GetFullPath(Path.Combine(folders));
        }

        public override long CountFiles(string dirName)
        {
            return GTFileUtil.CountFiles(new DirectoryInfo(dirName));
        }

        public override long CountFolders(string dirName)
        {
            return GTFileUtil.CountFolders(new DirectoryInfo(dirName));
        }

        public override void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
            // The Everyone read grant is Windows-only.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;

            var directoryInfo = Directory.GetAccessControl(path);
            var account = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            // ObjectInherit and ContainerInherit make the ReadAndExecute grant apply to files and
            // subfolders created inside later. The rule only takes effect once SetAccessControl
            // writes it back.
            directoryInfo.AddAccessRule(
                new FileSystemAccessRule(account, FileSystemRights.ReadAndExecute,
                    InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                    PropagationFlags.None, AccessControlType.Allow));

            Directory.SetAccessControl(path, directoryInfo);
        }

        public override void DeleteFolder(string folder, bool recursive = false)
        {
            try
            {
                // Folders rejected by CheckSafeFolder are silently left alone: nothing is deleted
                // and nothing is logged.
                if (Directory.Exists(folder) && CheckSafeFolder(folder))
                {
                    // Without recursive, Directory.Delete throws on a non-empty folder; that error
                    // is logged below, not rethrown.
                    Directory.Delete(folder, recursive);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Could not delete {0}", folder);
                Logger.Error(e);
            }
        }

        public override bool DirExists(string path)
        {
            return Directory.Exists(path);
        }

        public override long DirSize(string dirName)
        {
            return GTFileUtil.DirSize(new DirectoryInfo(dirName));
        }

        public override void FileDelete(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    // Spart nur unnötige Fehlermeldungen
                    return;
                }

                Logger.Debug("Deleting file {0}", path);
                GTFileUtil.Delete(path);
            }
            catch (Exception e)
            {
                // Failures on .syncLock files are dropped without logging. Every other failure is
                // logged and swallowed, so callers get no exception from here.
                if (path.EndsWith(".syncLock")) return;

                Logger.Error("Could not delete {0}", path);
                Logger.Error(e);
            }
        }

        public override bool FileExists(string syncLockSource)
        {
            return File.Exists(syncLockSource);
        }

        public override string GenerateSourceFolderPath(string source, string environment)
        {
            return Path.Combine(source, environment);
        }

        public override Dictionary<string, GTEnvAppsFolderInfo> GetAppsContent(string path)
        {
            var ret = new Dictionary<string, GTEnvAppsFolderInfo>();
            var appsFolder = Path.Combine(path, "apps");
            if (!Directory.Exists(appsFolder))
            {
                return ret;
            }

            foreach (var app in Directory.GetDirectories(appsFolder))
            {
                // GetDirectories returns full paths; trimming backslashes before taking Name gives
                // the bare folder name as key, e.g. C:\env\apps\viewer gives viewer.
                ret.Add(new DirectoryInfo(app.Trim(new[] {'\\'})).Name, new GTEnvAppsFolderInfo(app));
            }

            return ret;
        }

        public override GTEnvSubFolderConfiguration GetConfigInfos(string path)
        {
            string configFolder = Path.Combine(path, "configuration");
            if (!Directory.Exists(configFolder))
            {
                // A missing configuration folder yields an empty GTEnvSubFolderConfiguration
                // rather than null.
                return new GTEnvSubFolderConfiguration();
            }

            return new GTEnvSubFolderConfiguration(configFolder);
        }

        public override Dictionary<string, GTFolderBasics> GetDataFolderInfo(string path)
        {
            var ret = new Dictionary<string, GTFolderBasics>();

            var dataFolder = Path.Combine(path, "data");
            if (!Directory.Exists(dataFolder))
            {
                return ret;
            }

            foreach (var folder in Directory.GetDirectories(dataFolder))
            {
                ret.Add(new DirectoryInfo(folder.Trim(new[] {'\\'})).Name, new GTFolderBasics(new DirectoryInfo(folder)));
            }

            return ret;
        }

        public override IEnumerable<string> GetEnvironmentNames(string source, string destination)
        {
            // The worker reads through its source handler at Combine(source, key.Name), so the
            // GTFileInfo built from the zip's metadata supplies the name appended to source. The
            // copy lands in destination under the same file name.
            Worker.CopyFile(source, Path.Combine(destination, "gardenor_caddepot_structure.zip"),
                new GTFileInfo(
                    new GTMetaData(Path.Combine(source, "gardenor_caddepot_structure.zip"), GTPathType.File, source, false), source,
                    Combine));
            Logger.Info("Copy {0} zu {1}", Path.Combine(source, "gardenor_caddepot_structure.zip"),
                Path.Combine(destination, "gardenor_caddepot_structure.zip"));

            // The environment names come from unpacking the local copy, not from listing source.
            return DepotStructureUnzipper(Path.Combine(destination, "gardenor_caddepot_structure.zip"));
        }

        /// <summary>
        /// Returns an empty string when the executable is missing, unlike GetStarterVersion, which
        /// returns N/A for the same path.
        /// </summary>
        public override string GetEnvVersion(string env)
        {
            var path = Path.Combine(env, "software", "GARDENOR.exe");
            if (!File.Exists(path))
            {
                return String.Empty;
            }

            return FileVersionInfo.GetVersionInfo(path).FileVersion;
        }

        public override Stream GetFileReader(string file)
        {
            // FileShare.ReadWrite lets the file be opened even while another process holds it open
            // for writing. The caller owns the stream; the file system and FTP WriteFile
            // implementations close it.
            return File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        public override List<string> GetFolderNames(string path)
        {
            return Directory.GetDirectories(path).Select(name => new DirectoryInfo(name.Trim(new[] {'\\'})).Name)
                .ToList();
        }

        public override GTMetaData GetMetaData(string sourceFolder, string fileName, string env)
        {
            try
            {
                // The zip is copied into the env folder under GTMain.Globals.CaddepotFolder and
                // read from there. Any failure in copying or reading returns null instead of
                // throwing.
                var destinationFile = Path.Combine(GTMain.Globals.CaddepotFolder, env, fileName);

                Worker.CopyFile(sourceFolder, destinationFile, new GTFileInfo(new FileInfo(Path.Combine(sourceFolder, fileName))));

                return ReadFileListZip(destinationFile);
            }
            catch
            {
                return null;
            }
        }

        public override string GetParent(string sourceFolder)
        {
            // Directory.GetParent returns null for a root path, so this throws
            // NullReferenceException there.
            return Directory.GetParent(sourceFolder).FullName;
        }

        public override string GetRelative(string fullName, string sourceRoot)
        {
            // Skips the separator after the root: fullName C:\src\a\b.txt with sourceRoot C:\src
            // gives a\b.txt. A sourceRoot ending in a separator would cut off the first character
            // of the result.
            return fullName.Substring(sourceRoot.Length + 1);
        }

        public override IEnumerable<string> GetShareEnvs(string path)
        {
            // Returns only the names of the immediate subfolders; GetSyncEnvInfo keys by full
            // paths instead.
            return new DirectoryInfo(path).GetDirectories().Select(x => x.Name);
        }

        public override string GetStarterVersion(string path)
        {
            string starterExe = Path.Combine(path, "software", "GARDENOR.exe");
            if (!File.Exists(starterExe))
            {
                return "N/A";
            }

            return FileVersionInfo.GetVersionInfo(starterExe).FileVersion;
        }

        public override Dictionary<string, GTSyncInformation> GetSyncEnvInfo(GTSatelliteShare share)
        {
            var envInfos = new Dictionary<string, GTSyncInformation>();

            // Keys are full environment folder paths as returned by GetDirectories, not bare
            // names. Each environment tree is walked three times: once for the folder count, once
            // for the size and once for the file count.
            foreach (var environment in Directory.GetDirectories(share.UncPath))
            {
                envInfos.Add(environment, new GTSyncInformation());

                envInfos[environment].Folders = GTFileUtil.CountFolders(new DirectoryInfo(environment));
                envInfos[environment].TotalSize = GTFileUtil.DirSize(new DirectoryInfo(environment));
                envInfos[environment].FileCount = GTFileUtil.CountFiles(new DirectoryInfo(environment));
                envInfos[environment].ToolkitApplications = ListApps(environment);
                envInfos[environment].GeniusToolsVersion = GetEnvVersion(environment);
                // The change and error counts start at zero; nothing here compares files.
                envInfos[environment].ChangedFiles = 0L;
                envInfos[environment].ErrorCount = 0L;
                envInfos[environment].EnvDetails = new GTEnvironmentDetailInformation();
            }

            return envInfos;
        }

        public override long GetUserDataCount(string path)
        {
            var userdata = Path.Combine(path, "userdata");
            if (!Directory.Exists(userdata))
            {
                return 0;
            }

            // Counts the user folders under userdata; a missing userdata folder counts as 0.
            return Directory.GetDirectories(userdata).Length;
        }

        public override List<string> GetUserDataNames(string path)
        {
            var userdata = Path.Combine(path, "userdata");
            var userIds = new List<string>();
            if (!Directory.Exists(userdata))
            {
                return new List<string>();
            }
            
            userIds.AddRange(Directory.GetDirectories(userdata)
                .Select(p => Path.GetFullPath(p)
                    .TrimEnd(Path.DirectorySeparatorChar)).Select(fullPath =>
                    fullPath
                        .Split(Path.DirectorySeparatorChar)
                        .Last()));
            
            return userIds;
        }

        public override List<string> ListApps(string env)
        {
            var ret = new List<string>();

            if (Directory.Exists(Path.Combine(env, "apps")))
            {
                // dir is already a full path, so Path.Combine returns it unchanged and Name gives
                // the app folder name.
                ret.AddRange(Directory.GetDirectories(Path.Combine(env, "apps"))
                    .Select(dir => new DirectoryInfo(Path.Combine(env, "apps", dir)).Name));
            }

            return ret;
        }

        public override void SetTimeAndSecurityContext(string destinationFile, GTFileInfo key)
        {
            if (key != null)
            {
                // Mirrors the rename in WriteFile, so timestamps go to the file that was actually
                // written. Replace acts on every occurrence of the name in the path.
                if (destinationFile.EndsWith(GTMain.ExeFileName))
                {
                    destinationFile = destinationFile.Replace(GTMain.ExeFileName, GTUpdateManager.UpdateExe);
                }

                File.SetLastAccessTime(destinationFile, key.LastAccessTime);
                File.SetLastAccessTime(destinationFile, key.LastAccessTimeUtc);
                File.SetLastWriteTime(destinationFile, key.LastWriteTime);
                File.SetLastWriteTime(destinationFile, key.LastWriteTimeUtc);
            }

            // The Everyone read grant is Windows-only.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            var info = new FileInfo(destinationFile);
            var account = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

            var fileSecurity = info.GetAccessControl();
            // Unlike the folder grant in CreateDirectory, this rule has no inheritance flags. It
            // is applied even when key is null and no times were set.
            fileSecurity.AddAccessRule(
                new FileSystemAccessRule(account, FileSystemRights.ReadAndExecute, AccessControlType.Allow));
            info.SetAccessControl(fileSecurity);
        }

        public override void WriteFile(Stream reader, string destination)
        {
            // Data first goes to destination.~tmp, and a leftover temp file from an earlier
            // attempt is removed first.
            var tmpDestination = destination + ".~tmp";
            if (File.Exists(tmpDestination))
            {
                GTFileUtil.Delete(tmpDestination);
            }

            using (var writer = File.Create(tmpDestination))
            {
                reader.CopyTo(writer);
            }

            // The reader is closed here, so the caller must not reuse it.
            reader.Close();

            // A target ending in the program's own executable name is written under
            // GTUpdateManager.UpdateExe instead.
            if (destination.EndsWith(GTMain.ExeFileName))
            {
                destination = destination.Replace(GTMain.ExeFileName, GTUpdateManager.UpdateExe);
            }

            // The target is overwritten only after the whole stream has reached the temp file.
            File.Copy(tmpDestination, destination, true);
            GTFileUtil.Delete(tmpDestination);
        }

        private static bool CheckSafeFolder(string folder)
        {
            // Returns false for a root folder (Parent null), for any path starting with the
            // Windows folder, and for paths exactly equal to AppData, the user profile, Desktop or
            // either Program Files folder. The Windows check is skipped when that folder resolves
            // to an empty string, since every path starts with one. The comparisons are exact
            // string matches, so a subfolder of Program Files passes.
            return new DirectoryInfo(folder).Parent != null &&
                   !(Environment.GetFolderPath(Environment.SpecialFolder.Windows) is var windows && windows != "" && folder.StartsWith(windows)) &&
                   folder != Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) &&
                   folder != Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) &&
                   folder != Environment.GetFolderPath(Environment.SpecialFolder.Desktop) &&
                   folder != Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) &&
                   folder != Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        }
    }
}
