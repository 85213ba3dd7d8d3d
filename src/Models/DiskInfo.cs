/*
 * What the screens and performers know of one physical disk: its list entry, the opened disk, its
 * partition table, the mounted volumes in partition order, and whether it holds the running OS.
 */
using System;
using System.Collections.Generic;
using DeviceIOControlLib.Objects.Disk;
using DiskAccessLibrary;

namespace Duplicator.Models
{
    public class DiskInfo
    {
        public DiskItem diskItem;
        public Disk physicalDisk;
        public DRIVE_LAYOUT_INFORMATION_EX diskLayout;
        public List<MountDevice> mountDevice = new List<MountDevice>();
        public bool IsOnlineSystem;
        public string Signature;
        public string BusType = "";
        public string ModelName = "";

        /// <summary>True only for a disk whose model name is the maker's own (Cysaria) drive.</summary>
        public bool IsCysaria()
        {
            return ModelName != null && ModelName.IndexOf("Cysaria", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    /// <summary>One entry of a disk combo box: the physical disk number and the text shown.</summary>
    public class DiskItem
    {
        public int diskValue;
        public string diskName;

        public override string ToString()
        {
            return diskName;
        }
    }

    [Serializable]
    public class MountDevice
    {
        public string volumeName;
        public ulong volumeSize;
        public ulong volumeUsedSize;
        public ulong volumeSizeShrinked;
        public ulong shrinkSize;
        /// <summary>Bytes of the volume's used clusters, as packed into the image.</summary>
        public ulong bitmapAllocated;
        /// <summary>Alternating used and free cluster runs, in volume order.</summary>
        public List<BitmapInfo> bitmapInfos;
    }

    [Serializable]
    public class BitmapInfo
    {
        public bool allocateStatus;
        public long allocateCount;
    }

    /// <summary>A partition table entry as the image header keeps it.</summary>
    [Serializable]
    public class PartitionItem
    {
        public long StartingOffset;
        public long PartitionLength;
        public byte MbrType;
        public Guid GptType;
    }

    [Serializable]
    public class PartitionLayout
    {
        public int PartitionCount;
        public List<PartitionItem> PartitionEntry = new List<PartitionItem>();
    }

    /// <summary>Written beside the image as its _partition.img file.</summary>
    [Serializable]
    public class ImageHeader
    {
        public List<MountDevice> mountDevices = new List<MountDevice>();
        public uint imageCrc32;
        public long imageCrcOffset;
        public long diskSize;
        /// <summary>0 for MBR, 1 for GPT.</summary>
        public int partitionStyle;
        public PartitionLayout mbrPartition = new PartitionLayout();
        public PartitionLayout gptPartition = new PartitionLayout();
        /// <summary>0 for a disk image; 1 is an image whose CRC is not checked.</summary>
        public int deviceType;
        public int systemFileIndex;
        public string busType;
        public bool usedShrink;
        /// <summary>On GPT, the disk's first 34 sectors: protective MBR, GPT header and entries.</summary>
        public byte[] gptTable;
    }

    public static class Constants
    {
        public static readonly Guid PARTITION_LDM_GUID = new Guid("5808c8aa-7e8f-42e0-85d2-e1e90434cfb3");
        public static readonly Guid PARTITION_SYSTEM_GUID = new Guid("c12a7328-f81f-11d2-ba4b-00a0c93ec93b");
        public static readonly Guid PARTITION_RECOVERY_GUID = new Guid("de94bba4-06d1-4d40-a16a-bfd50179d6ac");
        public static readonly Guid PARTITION_BASIC_DATA_GUID = new Guid("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7");
        public static readonly Guid PARTITION_MSR_GUID = new Guid("e3c9e316-0b5c-4db8-817d-f92df00215ae");
        public const byte PARTITION_MBR_RECOVERY = 0x27;
    }
}
