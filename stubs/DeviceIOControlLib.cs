/*
 * Stand-in for DeviceIOControlLib (the IOCTL wrappers): the drive layout is read from the disk's
 * own MBR or GPT partition table, and the volume bitmap reports every cluster of the volume in
 * use, since this stand-in reads no file system (a full copy is correct).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32.SafeHandles;
using DeviceIOControlLib.Objects.Disk;
using DeviceIOControlLib.Objects.Enums;
using DeviceIOControlLib.Objects.FileSystem;

namespace DeviceIOControlLib.Objects.Enums
{
    public enum PartitionStyle
    {
        MBR = 0,
        GPT = 1,
        RAW = 2
    }
}

namespace DeviceIOControlLib.Objects.Disk
{
    public struct PARTITION_INFORMATION_MBR
    {
        public byte PartitionType;
        public bool BootIndicator;
    }

    public struct PARTITION_INFORMATION_GPT
    {
        public Guid PartitionType;
        public Guid PartitionId;
        public ulong Attributes;
        public string Name;
    }

    public struct PARTITION_INFORMATION_EX
    {
        public PartitionStyle PartitionStyle;
        public long StartingOffset;
        public long PartitionLength;
        public int PartitionNumber;
        public PARTITION_INFORMATION_MBR Mbr;
        public PARTITION_INFORMATION_GPT Gpt;
    }

    public class DRIVE_LAYOUT_INFORMATION_EX
    {
        public PartitionStyle PartitionStyle;
        public int PartitionCount;
        /// <summary>MBR disk signature, or 0 on GPT.</summary>
        public uint Signature;
        /// <summary>GPT disk GUID, or empty on MBR.</summary>
        public Guid DiskId;
        public PARTITION_INFORMATION_EX[] PartitionEntry;
    }
}

namespace DeviceIOControlLib.Objects.FileSystem
{
    public class VOLUME_BITMAP_BUFFER
    {
        public ulong StartingLcn;
        public ulong BitmapSize;
        public bool[] Buffer = new bool[0];
    }
}

namespace DeviceIOControlLib.Wrapper
{
    public class DiskDeviceWrapper : IDisposable
    {
        private readonly SafeFileHandle _handle;

        public DiskDeviceWrapper(SafeFileHandle handle, bool ownsHandle = false)
        {
            _handle = handle;
        }

        public DRIVE_LAYOUT_INFORMATION_EX DiskGetDriveLayoutEx()
        {
            // The layout comes from parsing the disk file itself with 512-byte sectors assumed,
            // not from IOCTL_DISK_GET_DRIVE_LAYOUT_EX as in the library, so a disk's real sector
            // size plays no part.
            return ReadLayout(RawDiskLib.RawDiskIO.DeviceOf(_handle.DangerousGetHandle()).Path);
        }

        /// <summary>Reads the partition table of a disk file: GPT behind a protective MBR, else MBR, else RAW.</summary>
        public static DRIVE_LAYOUT_INFORMATION_EX ReadLayout(string diskPath)
        {
            var layout = new DRIVE_LAYOUT_INFORMATION_EX { PartitionStyle = PartitionStyle.RAW, PartitionEntry = new PARTITION_INFORMATION_EX[0] };
            byte[] head = new byte[512 * 34];
            using (var fs = new FileStream(diskPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                int read = 0, n;
                while (read < head.Length && (n = fs.Read(head, read, head.Length - read)) > 0) read += n;
            }
            if (head[510] != 0x55 || head[511] != 0xAA)
                return layout;
            if (head[446 + 4] == 0xEE && Encoding.ASCII.GetString(head, 512, 8) == "EFI PART")
            {
                layout.PartitionStyle = PartitionStyle.GPT;
                layout.DiskId = new Guid(new ReadOnlySpan<byte>(head, 512 + 56, 16));
                long entryLba = BitConverter.ToInt64(head, 512 + 72);
                int count = BitConverter.ToInt32(head, 512 + 80);
                int size = BitConverter.ToInt32(head, 512 + 84);
                var entries = new List<PARTITION_INFORMATION_EX>();
                for (int i = 0; i < count; i++)
                {
                    int at = (int)(entryLba * 512) + i * size;
                    // Only entries inside the 34 sectors read are returned, so a GPT table that
                    // starts past sector 2 or holds more than 128 entries of 128 bytes loses
                    // partitions, which the Windows drive-layout call would list.
                    if (at + 128 > head.Length) break;
                    var type = new Guid(new ReadOnlySpan<byte>(head, at, 16));
                    if (type == Guid.Empty) continue;
                    long first = BitConverter.ToInt64(head, at + 32), last = BitConverter.ToInt64(head, at + 40);
                    entries.Add(new PARTITION_INFORMATION_EX
                    {
                        PartitionStyle = PartitionStyle.GPT,
                        StartingOffset = first * 512,
                        PartitionLength = (last - first + 1) * 512,
                        PartitionNumber = entries.Count + 1,
                        Gpt = new PARTITION_INFORMATION_GPT
                        {
                            PartitionType = type,
                            PartitionId = new Guid(new ReadOnlySpan<byte>(head, at + 16, 16)),
                            Attributes = BitConverter.ToUInt64(head, at + 48),
                            Name = Encoding.Unicode.GetString(head, at + 56, 72).TrimEnd('\0')
                        }
                    });
                }
                layout.PartitionEntry = entries.ToArray();
            }
            else
            {
                layout.PartitionStyle = PartitionStyle.MBR;
                layout.Signature = BitConverter.ToUInt32(head, 440);
                layout.PartitionEntry = new PARTITION_INFORMATION_EX[4];
                for (int i = 0; i < 4; i++)
                {
                    int at = 446 + i * 16;
                    long sectors = BitConverter.ToUInt32(head, at + 12);
                    layout.PartitionEntry[i] = new PARTITION_INFORMATION_EX
                    {
                        PartitionStyle = PartitionStyle.MBR,
                        StartingOffset = (long)BitConverter.ToUInt32(head, at + 8) * 512,
                        PartitionLength = head[at + 4] == 0 ? 0 : sectors * 512,
                        PartitionNumber = head[at + 4] == 0 ? 0 : i + 1,
                        Mbr = new PARTITION_INFORMATION_MBR { PartitionType = head[at + 4], BootIndicator = head[at] == 0x80 }
                    };
                }
            }
            layout.PartitionCount = layout.PartitionEntry.Length;
            return layout;
        }

        public void Dispose()
        {
        }
    }

    public class FilesystemDeviceWrapper : IDisposable
    {
        private readonly SafeFileHandle _handle;

        public FilesystemDeviceWrapper(SafeFileHandle handle, bool ownsHandle = false)
        {
            _handle = handle;
        }

        /// <summary>One entry per cluster of the volume from startingLcn on, all in use.</summary>
        public VOLUME_BITMAP_BUFFER FileSystemGetVolumeBitmap(ulong startingLcn = 0)
        {
            var device = RawDiskLib.RawDiskIO.DeviceOf(_handle.DangerousGetHandle());
            long clusters = device.DeviceLength / device.BytePerCluster;
            var bitmap = new VOLUME_BITMAP_BUFFER { StartingLcn = startingLcn, BitmapSize = (ulong)clusters };
            bitmap.Buffer = new bool[Math.Max(0, clusters - (long)startingLcn)];
            // Every cluster is marked in use, unlike FSCTL_GET_VOLUME_BITMAP, which reports the
            // file system's real allocation, so a copy driven by this bitmap reads the whole
            // volume.
            Array.Fill(bitmap.Buffer, true);
            return bitmap;
        }

        public void Dispose()
        {
        }
    }
}
