/*
 * Stand-in for DiskAccessLibrary and DiskAccessLibrary.Win32: a physical disk is the disk file of
 * DiskFolder, with its size taken from the file and 512-byte sectors.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DiskAccessLibrary
{
    public abstract class Disk
    {
        public abstract int BytesPerSector { get; }
        public abstract long Size { get; }

        public long TotalSectors
        {
            get { return Size / BytesPerSector; }
        }
    }

    /// <summary>Named by the clone screen's usings only.</summary>
    public class VendorInfo
    {
    }
}

namespace DiskAccessLibrary.Win32
{
    public class PhysicalDisk : Disk
    {
        private readonly long _size;

        public PhysicalDisk(int physicalDiskIndex)
        {
            string path = DiskFolder.DiskPath(physicalDiskIndex);
            if (physicalDiskIndex < 0 || !File.Exists(path))
                throw new IOException("Physical disk " + physicalDiskIndex + " not found.");
            PhysicalDiskIndex = physicalDiskIndex;
            _size = new FileInfo(path).Length;
        }

        public int PhysicalDiskIndex { get; }

        public override int BytesPerSector
        {
            get { return DiskFolder.BytesPerSector; }
        }

        public override long Size
        {
            get { return _size; }
        }

        public string Description
        {
            get { return "Disk image PhysicalDrive" + PhysicalDiskIndex; }
        }

        public string SerialNumber
        {
            get { return "PD" + PhysicalDiskIndex; }
        }

        /// <summary>A disk file is always online; nothing to change.</summary>
        public void SetOnlineStatus(bool online, bool persist)
        {
        }
    }

    public static class PhysicalDiskHelper
    {
        public static List<PhysicalDisk> GetPhysicalDisks()
        {
            return DiskFolder.DiskIndexes().ConvertAll(i => new PhysicalDisk(i));
        }
    }
}
