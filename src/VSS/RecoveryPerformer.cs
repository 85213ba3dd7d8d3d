/*
 * Writes a packed image made by BackupPerformer back to a physical disk. The image holds, in this
 * order, what BackupPerformer wrote: on MBR disks the disk's first 512 bytes, the raw partitions
 * ahead of the system index and the used clusters of each mounted volume; on GPT disks the raw
 * EFI system and recovery (and, on NVMe, MSR) partitions and the used clusters of basic data
 * volumes, with the disk's first 34 sectors kept in the header. Every piece goes back to its
 * partition's starting offset; used clusters return to their place in the volume through the run
 * lists in the header. Progress, failure and completion are reported through events, and the copy
 * loops poll HasBeenCanceled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using K4os.Hash.Crc;
using RawDiskLib;
using Duplicator.Models;

namespace Duplicator.VSS
{
    public class RecoveryPerformer
    {
        public bool IsRunning = false;
        public bool HadError = false;
        public bool HasBeenCanceled = false;

        private ImageHeader _imageHeader;
        private string _imagePath;
        private DiskInfo _targetInfo;
        private bool _cloneBigToSmall;
        /// <summary>Only the partitions up to the system volume are written; later ones leave the table.</summary>
        private bool _justCloneOS;
        /// <summary>
        /// A shrunk system volume is already shrunk in the image's partition table, so these two
        /// need no step of their own; they are logged with the run.
        /// </summary>
        private bool _isNeededResize;
        private bool _shrinkUsed;
        private byte[] _buffer = new byte[1024 * 1024];

        public delegate void FinishedRecoveryItemHandler();
        /// <summary>Raised when the run ends without an exception, cancelled runs included.</summary>
        public event FinishedRecoveryItemHandler RecoveryFinished;

        /// <summary>totalSectors is the volume's packed byte count; a (0, 0) call announces each new volume.</summary>
        public delegate void RecoveriedSectorsOfItemHandler(ulong totalSectors, ulong blockSectors);
        public event RecoveriedSectorsOfItemHandler RecoveriedSectorsOfItem;

        public delegate void RecoveryFailedHandler(Exception e);
        public event RecoveryFailedHandler RecoveryFailed;

        /// <summary>current is the 1-based table slot, total the number of non-empty slots.</summary>
        public delegate void RecoveryPartitionCountHandler(int current, int total);
        public event RecoveryPartitionCountHandler RecoveryPartitionCount;

        public RecoveryPerformer(ImageHeader imageHeader, string imagePath, DiskInfo targetInfo, bool cloneBigToSmall, bool justCloneOS, bool isNeededResize, bool shrinkUsed)
        {
            _imageHeader = imageHeader;
            // The image is named by its own path or by its header's.
            _imagePath = imagePath.Replace("_partition.img", ".img");
            _targetInfo = targetInfo;
            _cloneBigToSmall = cloneBigToSmall;
            _justCloneOS = justCloneOS;
            _isNeededResize = isNeededResize;
            _shrinkUsed = shrinkUsed;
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
        public void PerformRecovery()
        {
            try
            {
                HadError = false;
                IsRunning = true;
                Console.WriteLine("Recovery: bigToSmall {0}, OS only {1}, resize {2}, shrink {3}", _cloneBigToSmall, _justCloneOS, _isNeededResize, _shrinkUsed);

                bool gpt = _imageHeader.partitionStyle == 1;
                List<PartitionItem> entries = (gpt ? _imageHeader.gptPartition : _imageHeader.mbrPartition).PartitionEntry;
                int systemIndex = _imageHeader.systemFileIndex;
                int totalCount = entries.Count(e => e.PartitionLength != 0);
                int deviceCount = 0;
                long imageOffset = 0;
                var dropped = new List<long>();

                using (FileStream image = new FileStream(_imagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (RawDiskIO writeDisk = new RawDiskIO(_buffer))
                {
                    writeDisk.OpenForWriting(@"\\.\PhysicalDrive" + _targetInfo.diskItem.diskValue);

                    byte[] table = gpt ? (byte[])_imageHeader.gptTable.Clone() : new byte[512];
                    if (!gpt)
                    {
                        image.Position = 0;
                        image.ReadExactly(table, 0, table.Length);
                        imageOffset = 512;
                    }

                    for (int r = 0; r < entries.Count; r++)
                    {
                        if (HasBeenCanceled)
                        {
                            break;
                        }
                        PartitionItem entry = entries[r];
                        if (entry.PartitionLength == 0)
                        {
                            continue;
                        }
                        RecoveryPartitionCount(r + 1, totalCount);
                        bool write = !_justCloneOS || r <= systemIndex;
                        if (!write)
                        {
                            dropped.Add(entry.StartingOffset);
                        }

                        Pieces(gpt, r, systemIndex, entry.MbrType, entry.GptType, _imageHeader.busType, deviceCount < _imageHeader.mountDevices.Count,
                            out bool raw, out bool volume, out bool rawAfterVolume);

                        if (raw)
                        {
                            if (write)
                            {
                                CopyImage(image, imageOffset, writeDisk, entry.StartingOffset, entry.PartitionLength, 0);
                            }
                            imageOffset += entry.PartitionLength;
                        }
                        if (volume)
                        {
                            MountDevice device = _imageHeader.mountDevices[deviceCount];
                            if (write)
                            {
                                RecoveriedSectorsOfItem(0, 0);
                                RecoverVolume(image, imageOffset, writeDisk, entry.StartingOffset, device);
                            }
                            imageOffset += (long)device.bitmapAllocated;
                            deviceCount++;
                        }
                        if (rawAfterVolume)
                        {
                            if (write)
                            {
                                CopyImage(image, imageOffset, writeDisk, entry.StartingOffset, entry.PartitionLength, 0);
                            }
                            imageOffset += entry.PartitionLength;
                        }
                    }

                    FitTable(table, gpt, _targetInfo.physicalDisk.Size, dropped);
                    Buffer.BlockCopy(table, 0, _buffer, 0, table.Length);
                    writeDisk.Position = 0;
                    writeDisk.WriteBlocks(table.Length);
                }
            }
            catch (Exception e)
            {
                HadError = true;
                RecoveryFailed?.Invoke(e);
            }
            finally
            {
                IsRunning = false;
                if (!HadError)
                {
                    RecoveryFinished?.Invoke();
                }
            }
        }

        /// <summary>
        /// The pieces that BackupPerformer writes for table slot r, in this order: a raw copy that
        /// moves the image position on, the used clusters of the next mounted volume (volumeLeft:
        /// one is still unpaired), and, for an MBR recovery type at or after the system index, a
        /// raw copy after the volume data that moves the image position on as well.
        /// </summary>
        internal static void Pieces(bool gpt, int r, int systemIndex, byte mbrType, Guid gptType, string busType, bool volumeLeft, out bool raw, out bool volume, out bool rawAfterVolume)
        {
            if (gpt)
            {
                raw = gptType == Constants.PARTITION_SYSTEM_GUID || gptType == Constants.PARTITION_RECOVERY_GUID
                    || (gptType == Constants.PARTITION_MSR_GUID && "NVME".Equals(busType));
                volume = gptType == Constants.PARTITION_BASIC_DATA_GUID && volumeLeft;
                rawAfterVolume = false;
            }
            else
            {
                raw = systemIndex > r;
                volume = systemIndex <= r && volumeLeft;
                rawAfterVolume = systemIndex <= r && mbrType == Constants.PARTITION_MBR_RECOVERY;
            }
        }

        /// <summary>
        /// Puts each used run of the volume, packed back to back in the image, at its cluster
        /// position in the partition; free runs are skipped. The cluster size is the packed byte
        /// count over the used cluster count.
        /// </summary>
        private void RecoverVolume(FileStream image, long imageOffset, RawDiskIO writeDisk, long partitionOffset, MountDevice device)
        {
            if (device.bitmapInfos == null)
            {
                return;
            }
            long usedClusters = device.bitmapInfos.Where(b => b.allocateStatus).Sum(b => b.allocateCount);
            if (usedClusters == 0)
            {
                return;
            }
            long clusterSize = (long)device.bitmapAllocated / usedClusters;
            long clusterPosition = 0;
            long packedPosition = 0;
            foreach (BitmapInfo run in device.bitmapInfos)
            {
                if (HasBeenCanceled)
                {
                    break;
                }
                if (run.allocateStatus)
                {
                    CopyImage(image, imageOffset + packedPosition * clusterSize, writeDisk, partitionOffset + clusterPosition * clusterSize, run.allocateCount * clusterSize, device.bitmapAllocated);
                    packedPosition += run.allocateCount;
                }
                clusterPosition += run.allocateCount;
            }
        }

        /// <summary>Copies length bytes of the image to the disk in chunks of up to 1 MiB; totalBytes above 0 reports progress.</summary>
        private void CopyImage(FileStream image, long imageAt, RawDiskIO writeDisk, long diskAt, long length, ulong totalBytes)
        {
            image.Position = imageAt;
            writeDisk.Position = diskAt;
            for (long done = 0; done < length && !HasBeenCanceled;)
            {
                int ret = image.Read(_buffer, 0, (int)Math.Min(_buffer.Length, length - done));
                if (ret == 0)
                {
                    break;
                }
                writeDisk.WriteBlocks(ret);
                done += ret;
                if (totalBytes > 0)
                {
                    RecoveriedSectorsOfItem(totalBytes, (ulong)ret);
                }
            }
        }

        /// <summary>
        /// Fits a copied partition table to the target disk: the entries of partitions that were not
        /// written (found by starting offset) are cleared, and on GPT the header's backup and last
        /// usable sectors follow the target's size and both CRCs are made anew.
        /// </summary>
        internal static void FitTable(byte[] table, bool gpt, long diskSize, List<long> dropped)
        {
            if (!gpt)
            {
                for (int at = 446; at < 510; at += 16)
                {
                    if (table[at + 4] != 0 && dropped.Contains(BitConverter.ToUInt32(table, at + 8) * 512L))
                    {
                        Array.Clear(table, at, 16);
                    }
                }
                return;
            }
            const int header = 512;
            long lastSector = diskSize / 512 - 1;
            int entriesAt = (int)(BitConverter.ToInt64(table, header + 72) * 512);
            int entryCount = BitConverter.ToInt32(table, header + 80);
            int entrySize = BitConverter.ToInt32(table, header + 84);
            for (int i = 0; i < entryCount && entriesAt + (i + 1) * entrySize <= table.Length; i++)
            {
                int at = entriesAt + i * entrySize;
                if (dropped.Contains(BitConverter.ToInt64(table, at + 32) * 512))
                {
                    Array.Clear(table, at, entrySize);
                }
            }
            BitConverter.TryWriteBytes(new Span<byte>(table, 446 + 12, 4), (uint)Math.Min(lastSector, uint.MaxValue));
            BitConverter.TryWriteBytes(new Span<byte>(table, header + 32, 8), lastSector);
            BitConverter.TryWriteBytes(new Span<byte>(table, header + 48, 8), lastSector - 33);
            BitConverter.TryWriteBytes(new Span<byte>(table, header + 88, 4), Crc(table, entriesAt, Math.Min(entryCount * entrySize, table.Length - entriesAt)));
            BitConverter.TryWriteBytes(new Span<byte>(table, header + 16, 4), 0u);
            BitConverter.TryWriteBytes(new Span<byte>(table, header + 16, 4), Crc(table, header, BitConverter.ToInt32(table, header + 12)));
        }

        private static uint Crc(byte[] bytes, int offset, int count)
        {
            Crc32 crc32 = new Crc32();
            crc32.Update(new ArraySegment<byte>(bytes, offset, count).ToArray());
            return crc32.Digest();
        }
    }
}
