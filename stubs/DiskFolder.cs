/*
 * Stand-in for the Windows disk and volume devices. Physical drive N is the file
 * PhysicalDrive<N>.img in the folder named by the environment variable DUPLICATOR_DISKS (512-byte
 * sectors, the file size is the disk size). A volume is a partition's byte range in such a file:
 * every partition of a type that Windows mounts (basic data on GPT; FAT or NTFS types on MBR)
 * gets a drive letter from C: onwards, in disk order and then partition order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DeviceIOControlLib.Objects.Disk;
using DeviceIOControlLib.Wrapper;

namespace DiskAccessLibrary.Win32
{
    public class DiskFolderVolume
    {
        public char Letter;
        public int DiskIndex;
        public int PartitionIndex;
        public long StartingOffset;
        public long Length;
    }

    public static class DiskFolder
    {
        public const int BytesPerSector = 512;
        static readonly Guid BasicData = new Guid("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7");

        public static string Folder
        {
            get { return Environment.GetEnvironmentVariable("DUPLICATOR_DISKS") ?? Path.Combine(AppContext.BaseDirectory, "Disks"); }
        }

        public static string DiskPath(int index)
        {
            return Path.Combine(Folder, "PhysicalDrive" + index + ".img");
        }

        public static List<int> DiskIndexes()
        {
            var list = new List<int>();
            if (!Directory.Exists(Folder)) return list;
            foreach (string file in Directory.GetFiles(Folder, "PhysicalDrive*.img"))
            {
                string name = Path.GetFileNameWithoutExtension(file).Substring("PhysicalDrive".Length);
                if (int.TryParse(name, out int index)) list.Add(index);
            }
            list.Sort();
            return list;
        }

        /// <summary>Maps a Windows device path such as \\.\PhysicalDrive1 to its file; other paths stay as they are.</summary>
        public static string MapPath(string path)
        {
            const string prefix = @"\\.\PhysicalDrive";
            return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? DiskPath(int.Parse(path.Substring(prefix.Length))) : path;
        }

        public static List<DiskFolderVolume> Volumes()
        {
            var volumes = new List<DiskFolderVolume>();
            char letter = 'C';
            foreach (int disk in DiskIndexes())
            {
                DRIVE_LAYOUT_INFORMATION_EX layout = DiskDeviceWrapper.ReadLayout(DiskPath(disk));
                for (int i = 0; i < layout.PartitionEntry.Length; i++)
                {
                    PARTITION_INFORMATION_EX entry = layout.PartitionEntry[i];
                    bool mounted = layout.PartitionStyle == DeviceIOControlLib.Objects.Enums.PartitionStyle.GPT
                        ? entry.Gpt.PartitionType == BasicData
                        : Array.IndexOf(new byte[] { 0x01, 0x04, 0x06, 0x07, 0x0B, 0x0C, 0x0E }, entry.Mbr.PartitionType) >= 0;
                    if (mounted && entry.PartitionLength > 0 && letter <= 'Z')
                    {
                        volumes.Add(new DiskFolderVolume { Letter = letter++, DiskIndex = disk, PartitionIndex = i, StartingOffset = entry.StartingOffset, Length = entry.PartitionLength });
                    }
                }
            }
            return volumes;
        }

        public static DiskFolderVolume Volume(char letter)
        {
            return Volumes().Find(v => v.Letter == char.ToUpperInvariant(letter));
        }
    }
}
