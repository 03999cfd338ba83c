/*
 * Declares what each side of a sync has to provide, so that the same worker code can run against
 * any store: metadata and file contents, the creation, writing and deletion of files and folders,
 * sizes and counts, and listings of environments, apps, user data, config and starter version.
 * Building paths is part of the contract as well (Combine, GetParent, GetRelative,
 * GenerateSourceFolderPath), so each side can keep its own separators and layout. A copy moves
 * data as a Stream: the source side's GetFileReader supplies it and the destination side's
 * WriteFile consumes it.
 */
using System.Collections.Generic;
using System.IO;
using lanvivik;
using dalsavik.FileListGenerator.SatelliteShares;
using dalsavik.Information;

namespace dalsavik.Sync.Worker
{
    /// <summary>
    /// One side of a sync (file system, FTP or HTTP); GTAbstractFileHandler implements it.
    /// </summary>
    public interface IGTSyncHandler
    {
        GTMetaData GetMetaData(string sourceFolder, string fileName, string env);

        void CreateDirectory(string path);

        void FileDelete(string path);

        void DeleteFolder(string folder, bool recursive = false);

        IEnumerable<string> GetEnvironmentNames(string source, string destination);

        string GenerateSourceFolderPath(string source, string environment);

        Stream GetFileReader(string file);

        bool FileExists(string syncLockSource);

        bool DirExists(string path);

        IEnumerable<string> GetShareEnvs(string path);

        Dictionary<string, GTSyncInformation> GetSyncEnvInfo(GTSatelliteShare share);

        long DirSize(string dirName);

        List<string> ListApps(string env);

        void SetTimeAndSecurityContext(string destinationFile, GTFileInfo key);

        void WriteFile(Stream reader, string destination);

        string GetParent(string sourceFolder);

        string GetRelative(string fullName, string sourceRoot);

        string GetEnvVersion(string env);

        List<string> GetUserDataNames(string path);

        Dictionary<string, GTEnvAppsFolderInfo> GetAppsContent(string path);

        GTEnvSubFolderConfiguration GetConfigInfos(string path);

        Dictionary<string, GTFolderBasics> GetDataFolderInfo(string path);

        string Combine(params string[] folders);

        long CountFiles(string dirName);

        long CountFolders(string dirName);

        string GetStarterVersion(string path);

        long GetUserDataCount(string path);

        List<string> GetFolderNames(string path);
    }
}
