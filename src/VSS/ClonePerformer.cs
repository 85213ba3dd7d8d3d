/*
 * Copies a disk to another disk, partition by partition at the same offsets, with the same choice
 * of pieces as BackupPerformer: on MBR disks the first 512 bytes, the partitions ahead of the
 * system index raw and each mounted volume's used clusters from a fresh shadow copy; on GPT disks
 * the first 34 sectors, the EFI system and recovery (and, on NVMe, MSR) partitions raw and the
 * used clusters of basic data volumes. Progress, failure and completion are reported through
 * events, and the copy loops poll HasBeenCanceled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DeviceIOControlLib.Objects.Disk;
using DeviceIOControlLib.Objects.Enums;
using DeviceIOControlLib.Objects.FileSystem;
using DeviceIOControlLib.Wrapper;
using Duplicator.LogicCore;
using Duplicator.Models;
using Microsoft.Win32.SafeHandles;
using RawDiskLib;

namespace Duplicator.VSS
{
    public class ClonePerformer
    {
        public bool IsRunning = false;
        public bool HadError = false;
        public bool HasBeenCanceled = false;

        private DiskInfo _sourceInfo;
        private DiskInfo _targetInfo;
        private bool _cloneBigToSmall;
        /// <summary>Only the partitions up to the system volume are copied; later ones leave the table.</summary>
        private bool _justCloneOS;
        /// <summary>The source was shrunk and its layout read again before the run, so nothing more is resized here.</summary>
        private bool _isNeededResize;
        private long _targetSize;
        private byte[] _buffer = new byte[1024 * 1024];

        public delegate void FinishedCloneItemHandler();
        /// <summary>Raised when the run ends without an exception, cancelled runs included.</summary>
        public event FinishedCloneItemHandler CloneFinished;

        /// <summary>totalSectors is the volume's used byte count; a (0, 0) call announces each new volume.</summary>
        public delegate void ClonedSectorsOfItemHandler(ulong totalSectors, ulong blockSectors);
        public event ClonedSectorsOfItemHandler ClonedSectorsOfItem;

        public delegate void CloneFailedHandler(Exception e);
        public event CloneFailedHandler CloneFailed;

        /// <summary>current is the 1-based table slot, total the number of non-empty slots.</summary>
        public delegate void ClonePartitionCountHandler(int current, int total);
        public event ClonePartitionCountHandler ClonePartitionCount;

        public ClonePerformer(DiskInfo sourceInfo, DiskInfo targetInfo, bool cloneBigToSmall, bool justCloneOS, bool isNeededResize, long targetSize)
        {
            _sourceInfo = sourceInfo;
            _targetInfo = targetInfo;
            _cloneBigToSmall = cloneBigToSmall;
            _justCloneOS = justCloneOS;
            _isNeededResize = isNeededResize;
            _targetSize = targetSize;
        }

        /// <summary>Sets the flag and waits until the running method has returned.</summary>
        public async Task CancelAsync()
        {
            HasBeenCanceled = true;
            while (IsRunning)
            {
                await Task.Delay(100);
            }
        }

        /// <summary>Runs on the caller's thread; the outcome is reported only through the events.</summary>
        public void PerformClone()
        {
            try
            {
                HadError = false;
                IsRunning = true;
                Console.WriteLine("Clone: bigToSmall {0}, OS only {1}, resize {2}", _cloneBigToSmall, _justCloneOS, _isNeededResize);

                CysariaUtils cysariaUtils = new CysariaUtils();
                int systemIndex = cysariaUtils.getFileSystemIndex(_sourceInfo);
                bool gpt = _sourceInfo.diskLayout.PartitionStyle == PartitionStyle.GPT;
                PARTITION_INFORMATION_EX[] entries = _sourceInfo.diskLayout.PartitionEntry;
                int totalCount = entries.Count(e => e.PartitionLength != 0);
                int deviceCount = 0;
                var dropped = new List<long>();

                using (RawDiskIO readDisk = new RawDiskIO(_buffer))
                using (RawDiskIO writeDisk = new RawDiskIO(_buffer))
                {
                    readDisk.OpenForReading(DiskType.PhysicalDrive, _sourceInfo.diskItem.diskValue, FileAccess.Read);
                    writeDisk.OpenForWriting(@"\\.\PhysicalDrive" + _targetInfo.diskItem.diskValue);

                    for (int r = 0; r < entries.Length; r++)
                    {
                        if (HasBeenCanceled)
                        {
                            break;
                        }
                        PARTITION_INFORMATION_EX entry = entries[r];
                        if (entry.PartitionLength == 0)
                        {
                            continue;
                        }
                        ClonePartitionCount(r + 1, totalCount);
                        if (_justCloneOS && r > systemIndex)
                        {
                            dropped.Add(entry.StartingOffset);
                            continue;
                        }

                        RecoveryPerformer.Pieces(gpt, r, systemIndex, entry.Mbr.PartitionType, entry.Gpt.PartitionType, _sourceInfo.BusType, deviceCount < _sourceInfo.mountDevice.Count,
                            out bool raw, out bool volume, out bool rawAfterVolume);
                        if (raw || rawAfterVolume)
                        {
                            Copy(readDisk, entry.StartingOffset, writeDisk, entry.StartingOffset, entry.PartitionLength, 0);
                        }
                        if (volume)
                        {
                            ClonedSectorsOfItem(0, 0);
                            CloneVolume(_sourceInfo.mountDevice[deviceCount].volumeName, writeDisk, entry.StartingOffset);
                            deviceCount++;
                        }
                    }

                    // The partition table goes last, fitted to the target's size.
                    byte[] table = new byte[gpt ? 34 * 512 : 512];
                    readDisk.Position = 0;
                    readDisk.Length = table.Length;
                    readDisk.ReadBlocks(table.Length);
                    Buffer.BlockCopy(_buffer, 0, table, 0, table.Length);
                    RecoveryPerformer.FitTable(table, gpt, _targetSize, dropped);
                    Buffer.BlockCopy(table, 0, _buffer, 0, table.Length);
                    writeDisk.Position = 0;
                    writeDisk.WriteBlocks(table.Length);
                }
            }
            catch (Exception e)
            {
                HadError = true;
                CloneFailed?.Invoke(e);
            }
            finally
            {
                IsRunning = false;
                if (!HadError)
                {
                    CloneFinished?.Invoke();
                }
            }
        }

        /// <summary>
        /// Copies the used clusters of a shadow copy of the volume to the same cluster positions of
        /// the target partition, one run of consecutive used clusters at a time.
        /// </summary>
        private void CloneVolume(string volumeName, RawDiskIO writeDisk, long partitionOffset)
        {
            using (VssBackup backup = new VssBackup())
            {
                backup.Setup(string.Format(@"{0}:\", volumeName.Replace(":", "")));
                string root = backup._snap.Root;
                int deviceIndex = int.Parse(root.Substring(root.IndexOf("ShadowCopy") + "ShadowCopy".Length));
                using (RawDiskIO srcVol = new RawDiskIO(_buffer))
                {
                    srcVol.OpenForReading(DiskType.HardDisk, deviceIndex, FileAccess.Read);
                    VOLUME_BITMAP_BUFFER bitmap;
                    using (FilesystemDeviceWrapper wrapper = new FilesystemDeviceWrapper(new SafeFileHandle(srcVol.pHandleRead, false), false))
                    {
                        bitmap = wrapper.FileSystemGetVolumeBitmap(0);
                    }
                    long cluster = srcVol.BytePerCluster;
                    ulong totalBytes = (ulong)(bitmap.Buffer.Count(b => b) * cluster);
                    for (long start = 0; start < bitmap.Buffer.Length && !HasBeenCanceled;)
                    {
                        long end = start;
                        while (end < bitmap.Buffer.Length && bitmap.Buffer[end] == bitmap.Buffer[start])
                        {
                            end++;
                        }
                        if (bitmap.Buffer[start])
                        {
                            Copy(srcVol, start * cluster, writeDisk, partitionOffset + start * cluster, (end - start) * cluster, totalBytes);
                        }
                        start = end;
                    }
                }
            }
        }

        /// <summary>Copies length bytes from the reader to the disk in chunks of up to 1 MiB; totalBytes above 0 reports progress.</summary>
        private void Copy(RawDiskIO reader, long readAt, RawDiskIO writeDisk, long writeAt, long length, ulong totalBytes)
        {
            reader.Position = readAt;
            reader.Length = length;
            writeDisk.Position = writeAt;
            for (long done = 0; done < length && !HasBeenCanceled;)
            {
                int ret = reader.ReadBlocks(_buffer.Length);
                if (ret == 0)
                {
                    break;
                }
                writeDisk.WriteBlocks(ret);
                done += ret;
                if (totalBytes > 0)
                {
                    ClonedSectorsOfItem(totalBytes, (ulong)ret);
                }
            }
        }
    }
}
