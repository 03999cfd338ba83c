namespace dalsavik.Sync.Worker
{
    /// <summary>
    /// A pair of handlers: files are read from Source and written to Destination.
    /// </summary>
    public interface IGTSyncWorker
    {
        IGTSyncHandler Destination { get; }

        IGTSyncHandler Source { get; }

        void CopyFile(string source, string destination, GTFileInfo key);
    }
}
