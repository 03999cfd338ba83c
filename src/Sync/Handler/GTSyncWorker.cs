/*
 * Couples a source and a destination handler for one copy direction. The constructor creates S and
 * D by reflection through their constructor that takes an IGTSyncWorker, passing itself so the
 * handlers can call back into CopyFile. A type without that constructor makes construction throw.
 */
using dalsavik.Information;
using dalsavik.Sync.Worker;

namespace dalsavik.Sync.Handler
{
    public class GTSyncWorker<S, D> : IGTSyncWorker where S : IGTSyncHandler where D : IGTSyncHandler
    {
        public IGTSyncHandler Destination { get; private set; }
        public IGTSyncHandler Source { get; private set; }

        public GTSyncWorker()
        {
            Source = (IGTSyncHandler) typeof(S).GetConstructor(new[] {typeof(IGTSyncWorker)})
                .Invoke(new object[] {this});
            Destination = (IGTSyncHandler) typeof(D).GetConstructor(new[] {typeof(IGTSyncWorker)})
                .Invoke(new object[] {this});
        }

        public void CopyFile(string source, string destination, GTFileInfo key)
        {
            // key.Name is appended to the source folder, while destination is already the full
            // target path. The destination handler closes the reader, then sets times and
            // permissions.
            var reader = Source.GetFileReader(Source.Combine(source, key.Name));
            Destination.WriteFile(reader, destination);

            Destination.SetTimeAndSecurityContext(destination, key);
        }
    }
}
