/*
 * The disk logic behind the screens: lists disks with their partition tables and mounted volumes,
 * builds and reads the image header (_partition.img), checks the image's CRC, prepares a target
 * disk, and shrinks or extends the system volume with diskpart. Disks are reached through
 * DiskAccessLibrary, RawDiskLib and DeviceIOControlLib (on this machine their stand-ins in stubs/).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.Serialization.Formatters.Binary;
using DeviceIOControlLib.Objects.Disk;
using DeviceIOControlLib.Objects.Enums;
using DeviceIOControlLib.Wrapper;
using DiskAccessLibrary.Win32;
using Duplicator.Helpers;
using Duplicator.Models;
using K4os.Hash.Crc;
using Microsoft.Win32.SafeHandles;
using RawDiskLib;

namespace Duplicator.LogicCore
{
    public class CysariaUtils
    {
        /// <summary>
        /// "System" lists the disks that hold the running system volume; "Disk" lists every disk.
        /// </summary>
        public List<DiskInfo> getDiskInfos(string type)
        {
            string systemDrive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").Substring(0, 1).ToUpperInvariant();
            var volumes = DiskFolder.Volumes();
            var infos = new List<DiskInfo>();
            foreach (PhysicalDisk disk in PhysicalDiskHelper.GetPhysicalDisks())
            {
                int index = disk.PhysicalDiskIndex;
                var info = new DiskInfo { physicalDisk = disk, diskLayout = getDiskPartition(index) };
                foreach (DiskFolderVolume volume in volumes.FindAll(v => v.DiskIndex == index))
                {
                    info.mountDevice.Add(new MountDevice { volumeName = volume.Letter + ":" });
                    info.IsOnlineSystem |= volume.Letter.ToString() == systemDrive;
                }
                info.Signature = info.diskLayout.PartitionStyle == PartitionStyle.GPT ? info.diskLayout.DiskId.ToString() : info.diskLayout.Signature.ToString("X8");
                info.BusType = getBusType(index);
                info.ModelName = getModelName(index);
                info.diskItem = new DiskItem { diskValue = index, diskName = "Disk " + index + "  " + info.ModelName + "  " + Help.GetSizeString(disk.Size) };
                if (type != "System" || info.IsOnlineSystem)
                    infos.Add(info);
            }
            return infos;
        }

        /// <summary>The drive's model from WMI, else the disk's own description.</summary>
        public string getModelName(int diskIndex)
        {
            string model = Wmi(@"root\cimv2", "SELECT Model FROM Win32_DiskDrive WHERE Index = " + diskIndex, "Model");
            return string.IsNullOrEmpty(model) ? new PhysicalDisk(diskIndex).Description : model.Trim();
        }

        /// <summary>The bus of the drive (USB, SATA, NVME, ...) from the storage WMI provider, or "".</summary>
        private string getBusType(int diskIndex)
        {
            string bus = Wmi(@"root\Microsoft\Windows\Storage", "SELECT BusType FROM MSFT_PhysicalDisk WHERE DeviceId = '" + diskIndex + "'", "BusType");
            switch (bus)
            {
                case "7": return "USB";
                case "11": return "SATA";
                case "17": return "NVME";
                case "10": return "SAS";
                case "8": return "RAID";
                case "3": return "ATA";
                default: return bus;
            }
        }

        private static string Wmi(string scope, string query, string property)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(scope, query))
                {
                    foreach (ManagementBaseObject item in searcher.Get())
                        return Convert.ToString(item[property]);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("WMI: " + e.Message);
            }
            return "";
        }

        /// <summary>True while the disk can be opened.</summary>
        public bool CheckDeviceIsValid(int diskIndex)
        {
            try
            {
                return new PhysicalDisk(diskIndex).Size > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public DRIVE_LAYOUT_INFORMATION_EX getDiskPartition(int diskIndex)
        {
            using (RawDiskIO disk = new RawDiskIO(new byte[512]))
            {
                disk.OpenForReading(DiskType.PhysicalDrive, diskIndex, FileAccess.Read);
                using (var wrapper = new DiskDeviceWrapper(new SafeFileHandle(disk.pHandleRead, false), false))
                {
                    return wrapper.DiskGetDriveLayoutEx();
                }
            }
        }

        /// <summary>
        /// The table index of the partition that holds the first mounted volume: the partitions
        /// before it are copied raw, it and those after it volume by volume.
        /// </summary>
        public int getFileSystemIndex(DiskInfo diskInfo)
        {
            var volumes = DiskFolder.Volumes();
            foreach (MountDevice device in diskInfo.mountDevice)
            {
                DiskFolderVolume volume = volumes.Find(v => v.Letter + ":" == device.volumeName && v.DiskIndex == diskInfo.diskItem.diskValue);
                if (volume != null)
                    return volume.PartitionIndex;
            }
            return diskInfo.diskLayout.PartitionEntry.Length;
        }

        /// <summary>The header of a new image: disk size, partition table and the volumes to copy.</summary>
        public ImageHeader backupPartitionToImage(DiskInfo diskInfo, int systemFileIndex, bool usedShrink)
        {
            var header = new ImageHeader
            {
                diskSize = diskInfo.physicalDisk.Size,
                partitionStyle = diskInfo.diskLayout.PartitionStyle == PartitionStyle.GPT ? 1 : 0,
                systemFileIndex = systemFileIndex,
                busType = diskInfo.BusType,
                usedShrink = usedShrink
            };
            var layout = header.partitionStyle == 1 ? header.gptPartition : header.mbrPartition;
            foreach (PARTITION_INFORMATION_EX entry in diskInfo.diskLayout.PartitionEntry)
            {
                layout.PartitionEntry.Add(new PartitionItem { StartingOffset = entry.StartingOffset, PartitionLength = entry.PartitionLength, MbrType = entry.Mbr.PartitionType, GptType = entry.Gpt.PartitionType });
                layout.PartitionCount += entry.PartitionLength != 0 ? 1 : 0;
            }
            foreach (MountDevice device in diskInfo.mountDevice)
            {
                header.mountDevices.Add(new MountDevice { volumeName = device.volumeName, volumeSize = device.volumeSize, volumeUsedSize = device.volumeUsedSize, volumeSizeShrinked = device.volumeSizeShrinked, shrinkSize = device.shrinkSize });
            }
            if (header.partitionStyle == 1)
            {
                header.gptTable = new byte[34 * 512];
                using (RawDiskIO disk = new RawDiskIO(header.gptTable))
                {
                    disk.OpenForReading(DiskType.PhysicalDrive, diskInfo.diskItem.diskValue, FileAccess.Read);
                    disk.Position = 0;
                    disk.Length = header.gptTable.Length;
                    disk.ReadBlocks(header.gptTable.Length);
                }
            }
            return header;
        }

        /// <summary>Reads the header beside an image: disk.img or disk_partition.img gives disk_partition.img; null when unreadable.</summary>
        public ImageHeader recoveryPartitionToImage(string path)
        {
            string headerPath = path.EndsWith("_partition.img") ? path : path.Replace(".img", "_partition.img");
            try
            {
                using (FileStream fs = new FileStream(headerPath, FileMode.Open, FileAccess.Read))
                {
#pragma warning disable SYSLIB0011
                    return new BinaryFormatter().Deserialize(fs) as ImageHeader;
#pragma warning restore SYSLIB0011
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error Message : " + e.Message);
                return null;
            }
        }

        /// <summary>True when the 512 bytes at imageCrcOffset of the image have the header's CRC.</summary>
        public bool getChecksum(ImageHeader header, string path)
        {
            string imagePath = path.Replace("_partition.img", ".img");
            byte[] sector = new byte[512];
            try
            {
                using (FileStream fs = new FileStream(imagePath, FileMode.Open, FileAccess.Read))
                {
                    fs.Position = header.imageCrcOffset;
                    if (fs.Read(sector, 0, sector.Length) != sector.Length)
                        return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            Crc32 crc32 = new Crc32();
            crc32.Update(sector);
            return crc32.Digest() == header.imageCrc32;
        }

        /// <summary>Clears the partition tables of a target disk: its first and last MiB are zeroed.</summary>
        public void InitialPartition(int diskIndex, string label)
        {
            long size = new PhysicalDisk(diskIndex).Size;
            byte[] zeros = new byte[(int)Math.Min(1024 * 1024, size)];
            using (RawDiskIO disk = new RawDiskIO(zeros))
            {
                disk.OpenForWriting(@"\\.\PhysicalDrive" + diskIndex);
                disk.Position = 0;
                disk.WriteBlocks(zeros.Length);
                disk.Position = size - zeros.Length;
                disk.WriteBlocks(zeros.Length);
            }
        }

        /// <summary>Shrinks the system volume C: by sizeMB megabytes.</summary>
        public void shrinkDiskSize(int diskIndex, long sizeMB)
        {
            DiskPart("select volume C\nshrink desired=" + sizeMB + "\n");
        }

        /// <summary>Extends the system volume C: over the free space after it.</summary>
        public void extendSourceDiskSize(int diskIndex)
        {
            DiskPart("select volume C\nextend\n");
        }

        private static void DiskPart(string script)
        {
            string file = Path.Combine(Path.GetTempPath(), "duplicator_diskpart.txt");
            try
            {
                File.WriteAllText(file, script);
                using (Process process = Process.Start(new ProcessStartInfo("diskpart", "/s \"" + file + "\"") { UseShellExecute = false, CreateNoWindow = true }))
                {
                    process.WaitForExit();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error Message : " + e.Message);
            }
        }
    }
}
