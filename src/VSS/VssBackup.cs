/*
 * One Volume Shadow Copy of one volume, alive for the lifetime of the object: Setup takes the
 * snapshot through AlphaVSS, _snap.Root is the snapshot's device path
 * (\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy<N>), and Dispose releases it.
 */
using System;
using Alphaleonis.Win32.Vss;

namespace Duplicator.VSS
{
    public class VssBackup : IDisposable
    {
        private IVssBackupComponents _backup;
        public Snapshot _snap;

        /// <summary>volumeName is a drive root such as "C:\".</summary>
        public void Setup(string volumeName)
        {
            _backup = VssFactoryProvider.Default.GetVssFactory().CreateVssBackupComponents();
            _backup.InitializeForBackup(null);
            _snap = new Snapshot(_backup, volumeName);
        }

        public void Dispose()
        {
            _backup?.Dispose();
        }

        public class Snapshot
        {
            public string Root { get; private set; }

            public Snapshot(IVssBackupComponents backup, string volumeName)
            {
                backup.StartSnapshotSet();
                Guid snapshotId = backup.AddToSnapshotSet(volumeName, Guid.Empty);
                backup.PrepareForBackup();
                backup.DoSnapshotSet();
                Root = backup.GetSnapshotProperties(snapshotId).SnapshotDeviceObject;
            }
        }
    }
}
