/*
 * Stand-in for AlphaVSS (Volume Shadow Copy): no snapshot is taken; the snapshot device of a
 * volume is the live volume itself, \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy<N> with N the
 * drive letter's distance from 'A', which the RawDiskLib stand-in opens as HardDisk N.
 */
using System;
using System.Collections.Generic;

namespace Alphaleonis.Win32.Vss
{
    public class VssSnapshotProperties
    {
        public Guid SnapshotId;
        public string SnapshotDeviceObject;
    }

    public interface IVssBackupComponents : IDisposable
    {
        void InitializeForBackup(string bwcd);
        Guid StartSnapshotSet();
        Guid AddToSnapshotSet(string volumeName, Guid providerId);
        void PrepareForBackup();
        void DoSnapshotSet();
        VssSnapshotProperties GetSnapshotProperties(Guid snapshotId);
    }

    public class VssBackupComponents : IVssBackupComponents
    {
        private readonly Dictionary<Guid, string> _volumes = new Dictionary<Guid, string>();

        public void InitializeForBackup(string bwcd)
        {
        }

        public void PrepareForBackup()
        {
        }

        public Guid StartSnapshotSet()
        {
            return Guid.NewGuid();
        }

        public Guid AddToSnapshotSet(string volumeName, Guid providerId)
        {
            char letter = char.ToUpperInvariant(volumeName[0]);
            if (DiskAccessLibrary.Win32.DiskFolder.Volume(letter) == null)
                throw new ArgumentException("Volume " + volumeName + " not found.");
            Guid id = Guid.NewGuid();
            // The number after HarddiskVolumeShadowCopy is the drive letter's distance from 'A',
            // so "C:\" gives 2, whereas Windows numbers shadow copies in the order it creates
            // them.
            _volumes[id] = @"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy" + (letter - 'A');
            return id;
        }

        /// <summary>
        /// Empty here, so no shadow copy exists and the returned device names the live volume,
        /// while VSS creates the point-in-time copy at this call.
        /// </summary>
        public void DoSnapshotSet()
        {
        }

        public VssSnapshotProperties GetSnapshotProperties(Guid snapshotId)
        {
            return new VssSnapshotProperties { SnapshotId = snapshotId, SnapshotDeviceObject = _volumes[snapshotId] };
        }

        public void Dispose()
        {
        }
    }

    public interface IVssFactory
    {
        IVssBackupComponents CreateVssBackupComponents();
    }

    public class VssFactoryProvider : IVssFactory
    {
        public static VssFactoryProvider Default { get; } = new VssFactoryProvider();

        public IVssFactory GetVssFactory()
        {
            return this;
        }

        public IVssBackupComponents CreateVssBackupComponents()
        {
            return new VssBackupComponents();
        }
    }
}
