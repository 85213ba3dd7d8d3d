/*
 * Copies a running system disk into image files and writes a serialized header that describes it.
 * PerformBackup builds one packed image. On MBR disks the image starts with the disk's first 512
 * bytes, followed by raw copies of the partitions ahead of the system index and the in-use
 * clusters of each mounted volume, read from a fresh shadow copy. On GPT disks the image starts at
 * 0, with raw EFI system, recovery and, on NVMe, MSR partitions, plus used clusters of basic data
 * volumes. PerformBackupOneByOne instead writes each partition to its own file through
 * ClonePartition and ExecuteProcess. Both methods fill imageHeader with per-volume run lists and a
 * CRC, serialize it beside the image, and report progress, failure and completion through events,
 * while the copy loops poll HasBeenCanceled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using RawDiskLib;
using System.Linq;
using System.Security.Principal;
using K4os.Hash.Crc;
using DiskAccessLibrary;
using DiskAccessLibrary.Win32;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using DeviceIOControlLib.Objects.Enums;
using DeviceIOControlLib.Objects;
using Microsoft.Win32.SafeHandles;
using DeviceIOControlLib.Wrapper;
using DeviceIOControlLib.Objects.FileSystem;
using Duplicator.Helpers;
using Duplicator.LogicCore;
using Duplicator.Models;

namespace Duplicator.VSS
{
    /// <summary>
    /// One instance drives one backup run; imageHeader, bitmapInfos, SnapshotVolume and ImageOffset
    /// carry that run's state between the main methods and the helpers.
    /// </summary>
    public class BackupPerformer
    {
        /// <summary>
        /// Set true at the start of either backup method and cleared in its finally block;
        /// CancelAsync waits on this flag.
        /// </summary>
        public bool IsRunning = false;
        public bool HadError = false;
        /// <summary>
        /// Polled between partitions and between chunk reads. Setting it stops copying, but the
        /// header file is still written afterwards, and because HadError stays false BackupFinished
        /// is still raised.
        /// </summary>
        public bool HasBeenCanceled = false;
        /// <summary>
        /// Device root of the most recent shadow copy; the number at its end is parsed into the
        /// index used to open the snapshot for raw reading.
        /// </summary>
        private string SnapshotVolume;
        private byte[] ntfsBoot;
        const long ClustersToRead = 100;
        /// <summary>
        /// Built by backupPartitionToImage before any copying; the copy steps fill in the CRC
        /// fields and each volume's run list and allocated byte count, and the object is serialized
        /// to the header file at the end.
        /// </summary>
        private ImageHeader imageHeader;
        /// <summary>
        /// Run list of the volume currently being copied. A new list is created for every volume
        /// and the matching mountDevices entry keeps a reference to it, so lists already stored in
        /// the header are not overwritten by later volumes.
        /// </summary>
        private List<BitmapInfo> bitmapInfos;
        /// <summary>
        /// Partition-table index returned by getFileSystemIndex; in the MBR paths, entries below it
        /// are copied raw and entries at or above it go through the shadow-copy path.
        /// </summary>
        private int srcSystemFileIndex;
        public double _targetSize;
        private string _targetPath;
        /// <summary>
        /// Handed to backupPartitionToImage by PerformBackup and written to the log;
        /// PerformBackupOneByOne passes false instead.
        /// </summary>
        private bool _usedShrink;
        /// <summary>
        /// The log file name and full path are fixed in the constructor, so every log line of this
        /// instance goes to the same file.
        /// </summary>
        private string logFileName;
        private string logFilePath;
        /// <summary>
        /// Holds the whole opening block in the constructor, and is later reused as a buffer for
        /// single lines appended to logFilePath.
        /// </summary>
        private string logText = null;
        private Disk _targetDisk;
        /// <summary>
        /// Byte position in the single image where the next partition or volume is written. The MBR
        /// path starts at 512, just after the copied first sector, then adds each raw partition's
        /// length and each volume's packed used-cluster byte count; the GPT path resets it to 0
        /// first.
        /// </summary>
        private long ImageOffset = 512;

        internal ulong TotalSizeBytes { get; private set; }

        public delegate void FinishedCloneItemHandler();
        /// <summary>
        /// Raised from the finally block of each backup method whenever no exception reached its
        /// catch, which includes runs that were cancelled or whose header check failed.
        /// </summary>
        public event FinishedCloneItemHandler BackupFinished;

        /// <summary>
        /// Progress callback: the first argument is the volume's allocated byte total and the
        /// second is the bytes just copied (per chunk in PerformBackup, per run in ExecuteProcess);
        /// a (0, 0) call announces each new volume.
        /// </summary>
        public delegate void BackupedSectorsOfItemHandler(ulong totalSectors, ulong blockSectors);
        /// <summary>
        /// Raised without a null check, so a handler must be attached before a backup runs;
        /// otherwise the NullReferenceException ends the run through the catch block and
        /// BackupFailed.
        /// </summary>
        public event BackupedSectorsOfItemHandler BackupedSectorsOfItem;

        public delegate void BackupFailedHandler(Exception e);
        /// <summary>
        /// Receives either the exception caught by a backup method, or an ApplicationException when
        /// the header is missing or fails CheckHeaderFile.
        /// </summary>
        public event BackupFailedHandler BackupFailed;

        /// <summary>
        /// current is r + 1, the 1-based slot in the partition table, and total is the number of
        /// non-empty slots; because empty slots are skipped, current can be larger than the number
        /// of partitions already handled. Invoked directly, so a handler is required.
        /// </summary>
        public delegate void BackupPartitionCountHandler(int current, int total);
        public event BackupPartitionCountHandler BackupPartitionCount;

        public Disk TargetDisk
        {
            get { return _targetDisk; }
        }

        public long NumberOfUnrecoveredSectors
        {
            get { return _numberOfUnrecoveredSectors; }
        }

        private long _numberOfUnrecoveredSectors;

        public DiskInfo SourceDiskInfo
        {
            get { return _sourceDiskInfo; }
            set { _sourceDiskInfo = value; }
        }

        private DiskInfo _sourceDiskInfo;

        /// <summary>
        /// Stores the source, the target path and the shrink flag, and writes the opening log block
        /// straight away. sourceDiskInfo.physicalDisk must be a PhysicalDisk, or the casts below
        /// throw out of the constructor.
        /// </summary>
        public BackupPerformer(DiskInfo sourceDiskInfo, string targetPath, bool usedShrink)
        {
            IsRunning = false;
            HadError = false;
            HasBeenCanceled = false;
            _sourceDiskInfo = sourceDiskInfo;
            // The image path must end in ".img", so that its header gets a name of its own
            // (backup.bin becomes backup.bin.img, with the header backup.bin_partition.img).
            _targetPath = targetPath.EndsWith(".img") ? targetPath : targetPath + ".img";
            _usedShrink = usedShrink;

            // Logs go to a Log folder under the application base directory. The file name is
            // "Bckup_" plus the local time to the second, so two performers created in the same
            // second append to one shared file.
            string logPath = AppDomain.CurrentDomain.BaseDirectory + "Log\\";
            logFileName = "Bckup" + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log";
            logFilePath = logPath + logFileName;
            if (!Directory.Exists(logPath))
            {
                // 디렉토리 생성
                Directory.CreateDirectory(logPath);
            }

            logText += "Duplicator Disk Backup " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3) + " \n";
            logText += "Source disk: " + ((PhysicalDisk)sourceDiskInfo.physicalDisk).Description + ", S/N: " + ((PhysicalDisk)sourceDiskInfo.physicalDisk).SerialNumber + " \n";
            logText += "Target path: " + _targetPath + "  \n";
            logText += string.Format("Source disk size: {0} ({1:###,###,###,###,##0} sectors, {2} bytes per sector) \n", Help.GetSizeString(sourceDiskInfo.physicalDisk.Size), sourceDiskInfo.physicalDisk.TotalSectors, sourceDiskInfo.physicalDisk.BytesPerSector);
            // The same Signature value is labelled as a GUID for GPT disks and as a signature for
            // MBR disks.
            if (sourceDiskInfo.diskLayout.PartitionStyle == PartitionStyle.GPT)
            {
                logText += "GUID : " + sourceDiskInfo.Signature + " \n";
            }
            else
            {
                logText += "Signature : " + sourceDiskInfo.Signature + " \n";
            }
            if (usedShrink == true)
            {
                logText += "Shrink Used : YES \n";
            }
            else
            {
                logText += "Shrink Used : NO  \n";
            }
            // AppendAllText creates the file if needed, so the opening block is always the first
            // text in a new log.
            File.AppendAllText(logFilePath, logText);
        }

        /// <summary>
        /// Only sets the flag; copying stops at the next check inside a loop, and the caller is not
        /// told when the running method has actually returned.
        /// </summary>
        public void Cancel()
        {
            HasBeenCanceled = true;
        }

        /// <summary>
        /// Sets the flag, then polls IsRunning every 100 ms, so the task completes only after the
        /// running backup method has passed its finally block; if no backup is running it completes
        /// at once.
        /// </summary>
        public async Task CancelAsync()
        {
            HasBeenCanceled = true;
            while (IsRunning)
            {
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Runs synchronously on the caller's thread and reports its outcome only through events:
        /// exceptions are caught, HadError is set and BackupFailed is raised, with no rethrow.
        /// </summary>
        public void PerformBackup()
        {
            try
            {
                HadError = false;
                IsRunning = true;

                int deviceCount = 0;
                long srcOffset = 0;
                long srcPartialLength = 0;
                char c = 'C';

                CysariaUtils cysariaUtils = new CysariaUtils();
                srcSystemFileIndex = cysariaUtils.getFileSystemIndex(_sourceDiskInfo);

                // The header is built before any data is read, so its mountDevices list must
                // already hold the drive letters that the volume copies below look up to attach
                // their run lists.
                imageHeader = cysariaUtils.backupPartitionToImage(_sourceDiskInfo, srcSystemFileIndex, _usedShrink);

                // Counts the non-empty table entries for the progress event; a layout with four
                // slots of which two are used gives totalCount 2.
                int totalCount = 0;
                for (int i = 0; i < _sourceDiskInfo.diskLayout.PartitionEntry.Length; i++)
                {
                    if (_sourceDiskInfo.diskLayout.PartitionEntry[i].PartitionLength != 0)
                    {
                        totalCount++;
                    }
                }

                // readReqeust is the chunk size in bytes and is shared by every copy loop in this
                // method; each raw loop resets it to 1 MiB first, because the previous loop may
                // have shrunk it to fit a partial tail.
                int readReqeust = 1024 * 1024; //read sector count
                // writeDisk and every reader below are built over this one readBuffer, so
                // WriteBlocks(n) writes the n bytes the last ReadBlocks left in it; no explicit
                // copy between reader and writer is needed.
                byte[] readBuffer = new byte[1024 * 1024];
                //backup Process
                using (RawDiskIO writeDisk = new RawDiskIO(readBuffer))
                {
                    // The target image file is opened once and stays open for the whole run; every
                    // piece is placed by setting writeDisk.Position before writing.
                    writeDisk.OpenForWriting(_targetPath);
                    writeDisk.Position = 0;

                    if (_sourceDiskInfo.diskLayout.PartitionStyle == PartitionStyle.MBR)
                    {
                        using (RawDiskIO readDisk = new RawDiskIO(readBuffer))
                        {
                            readDisk.OpenForReading(RawDiskLib.DiskType.PhysicalDrive, _sourceDiskInfo.diskItem.diskValue, FileAccess.Read);
                            readDisk.Position = 0;
                            // Limits the reader to the first 512 bytes. The loop asks for a full
                            // buffer but steps imageOffset by 1 MiB, so it runs once and copies
                            // that first sector to image offset 0.
                            readDisk.Length = ImageOffset;
                            for (int imageOffset = 0; imageOffset < ImageOffset;)
                            {
                                int bufferLength = readDisk.ReadBlocks(readBuffer.Length);
                                if (bufferLength == 0)
                                {
                                    break;
                                }
                                writeDisk.WriteBlocks(bufferLength);

                                imageOffset += readReqeust;
                            }
                        }

                        // readBuffer still holds the first sector from the read above, so its
                        // first 512 bytes are hashed; imageCrcOffset 0 records that the CRC covers
                        // the image's first sector.
                        var headerBuffer = new byte[512];
                        Buffer.BlockCopy(readBuffer, 0, headerBuffer, 0, headerBuffer.Length);
                        Crc32 crc32 = new Crc32();
                        crc32.Update(headerBuffer);
                        var crc32_crc = crc32.Digest();

                        imageHeader.imageCrc32 = crc32_crc;
                        imageHeader.imageCrcOffset = 0;

                        logText = string.Format("imageCrc32 = {0} \r", crc32_crc);
                        File.AppendAllText(logFilePath, logText);

                        // Walks the partition table in order; a cancel stops the walk, but the
                        // header is still written and checked below.
                        for (int r = 0; r < _sourceDiskInfo.diskLayout.PartitionEntry.Length; r++)
                        {
                            if (HasBeenCanceled)
                            {
                                break;
                            }
                            if (_sourceDiskInfo.diskLayout.PartitionEntry[r].PartitionLength != 0)
                            {
                                BackupPartitionCount(r + 1, totalCount);
                                logText = string.Format("Mbr.PartitionType = {0} \r", _sourceDiskInfo.diskLayout.PartitionEntry[r].Mbr.PartitionType);
                                File.AppendAllText(logFilePath, logText);
                                srcOffset = _sourceDiskInfo.diskLayout.PartitionEntry[r].StartingOffset;
                                // Entries before srcSystemFileIndex are copied byte for byte and
                                // placed right after the data already in the image; the entries
                                // from that index onward go to the volume copy further down.
                                srcPartialLength = _sourceDiskInfo.diskLayout.PartitionEntry[r].PartitionLength;
                                //Recovery copy
                                if (srcSystemFileIndex > r)
                                {
                                    readReqeust = 1024 * 1024; //read sector count

                                    using (RawDiskIO readDisk = new RawDiskIO(readBuffer))
                                    {
                                        readDisk.OpenForReading(RawDiskLib.DiskType.PhysicalDrive, _sourceDiskInfo.diskItem.diskValue, FileAccess.Read);

                                        readDisk.Position = srcOffset;
                                        readDisk.Length = srcPartialLength;
                                        writeDisk.Position = ImageOffset;

                                        // Raw copy loop: each pass reads up to a full buffer from
                                        // the window set by Position and Length and writes
                                        // whatever came back. offset grows by readReqeust, which
                                        // shrinks to the remaining tail, so a 2.5 MiB partition
                                        // passes offsets 0, 1 MiB and 2 MiB, and the 0.5 MiB tail
                                        // ends the loop. A zero-length read also ends it.
                                        for (int offset = 0; offset < srcPartialLength;)
                                        {
                                            int ret = readDisk.ReadBlocks(readBuffer.Length);

                                            if (ret == 0)
                                            {
                                                break;
                                            }
                                            writeDisk.WriteBlocks(ret);

                                            if (srcPartialLength - offset < readReqeust)
                                            {
                                                readReqeust = (int)(srcPartialLength - offset);
                                            }
                                            offset += readReqeust;
                                        }
                                    }

                                    // The image position moves by the full partition length rather
                                    // than by the bytes actually written, so later pieces keep
                                    // fixed positions even if a read stopped early.
                                    ImageOffset += srcPartialLength;
                                }
                                //system,data copy
                                if (srcSystemFileIndex <= r)
                                {
                                    // The n-th partition handled here is paired with
                                    // mountDevice[n] purely by order, so that list must follow
                                    // partition order; partitions beyond its end get no volume
                                    // copy.
                                    if (deviceCount < _sourceDiskInfo.mountDevice.Count)
                                    {
                                        // "C:" becomes 'C'. char.Parse throws if anything other
                                        // than exactly one character is left, which ends the
                                        // backup through the catch block.
                                        c = char.Parse(_sourceDiskInfo.mountDevice[deviceCount].volumeName.Replace(":", ""));

                                        var volumeName = string.Format(@"{0}:\", c);

                                        // Resets the progress display before the new volume
                                        // starts.
                                        BackupedSectorsOfItem(0, 0);
                                        // The shadow copy exists for the lifetime of this using
                                        // block, so every read of the volume happens inside it,
                                        // before backup is disposed.
                                        using (VssBackup backup = new VssBackup())
                                        {
                                            //12. 복사할 이미지 볼륨에 대한 Shadow Copy 를 수행함. C,D,E,F ,...
                                            backup.Setup(volumeName);

                                            SnapshotVolume = backup._snap.Root; //\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy12

                                            // The digits after "ShadowCopy" in the root path
                                            // become the index passed to OpenForReading with
                                            // DiskType.HardDisk; int.Parse throws if anything else
                                            // follows them.
                                            int volumeIndex = SnapshotVolume.IndexOf("ShadowCopy") + "ShadowCopy".Length;
                                            int deviceIndex = int.Parse(SnapshotVolume.Substring(volumeIndex));
                                            using (RawDiskIO srcVol = new RawDiskIO(readBuffer))
                                            {
                                                //13. 이미지에 저장할 볼륨의 VSS 를 Open
                                                srcVol.OpenForReading(RawDiskLib.DiskType.HardDisk, deviceIndex, FileAccess.Read);

                                                // Counters for the run-length pass: the current used
                                                // and free run lengths, and the total used clusters
                                                // already flushed into bitmapInfos.
                                                int allocationCount = 0;  //allocation count
                                                int deallocationCount = 0;  //deallocation count
                                                int totalallocationCount = 0;  //total allocation count
                                                ulong totalallocationSectors = 0;  //Allocated bytes in bitmap
                                                long readOffset = 0;
                                                long writeOffset = 0;
                                                bitmapInfos = new List<BitmapInfo>();

                                                //15. 이미 VSS 의 Root 에 대한 디바이스 이름을 받았으므로, RawDiskIO SafeFileHandle 로, Handle 을 생성한다.
                                                SafeFileHandle safeFileHandle = new SafeFileHandle(srcVol.pHandleRead, false);

                                                // The handle is wrapped with ownsHandle false, so
                                                // the wrapper never closes srcVol's handle. The
                                                // volume bitmap is requested from cluster 0 and
                                                // comes back as one bool per cluster, which the code
                                                // treats as true for in use.
                                                VOLUME_BITMAP_BUFFER bitmapObj;

                                                using (FilesystemDeviceWrapper fileSystemDeviceWrapper = new FilesystemDeviceWrapper(safeFileHandle, false))
                                                {
                                                    bitmapObj = fileSystemDeviceWrapper.FileSystemGetVolumeBitmap(0);
                                                }

                                                // A SafeFileHandle made with ownsHandle false does
                                                // not close the handle on Dispose, so this only
                                                // releases the wrapper object; srcVol keeps the
                                                // handle either way.
                                                if (safeFileHandle.IsInvalid)
                                                {
                                                    safeFileHandle.Dispose();
                                                }

                                                // Turns the bitmap into alternating runs. A run is
                                                // added when the other kind of cluster ends it, and
                                                // a used run still open at the end after the loop:
                                                // the bits 1,1,0,0,0,1,1 give {used 2}, {free 3},
                                                // {used 2} and totalallocationCount 4. Only used
                                                // runs count towards the total.
                                                for (int i = 0; i < bitmapObj.Buffer.Length; i++)
                                                {
                                                    if (bitmapObj.Buffer[i] == true)
                                                    {
                                                        allocationCount++;
                                                        if (deallocationCount > 0)
                                                        {
                                                            //데이터가 아닌 영역, 0
                                                            BitmapInfo deBitmapInfo = new BitmapInfo();
                                                            deBitmapInfo.allocateStatus = false;
                                                            deBitmapInfo.allocateCount = deallocationCount;
                                                            bitmapInfos.Add(deBitmapInfo);
                                                            deallocationCount = 0;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        deallocationCount++;
                                                        if (allocationCount > 0)
                                                        {
                                                            //데이터영역, 1
                                                            BitmapInfo allBitmapInfo = new BitmapInfo();
                                                            allBitmapInfo.allocateStatus = true;
                                                            allBitmapInfo.allocateCount = allocationCount;
                                                            bitmapInfos.Add(allBitmapInfo);
                                                            totalallocationCount += allocationCount;
                                                            allocationCount = 0;
                                                        }
                                                    }
                                                }
                                                // A used run still open at the end of the bitmap has no cluster after it to end it,
                                                // so it is added here.
                                                if (allocationCount > 0)
                                                {
                                                    BitmapInfo allBitmapInfo = new BitmapInfo();
                                                    allBitmapInfo.allocateStatus = true;
                                                    allBitmapInfo.allocateCount = allocationCount;
                                                    bitmapInfos.Add(allBitmapInfo);
                                                    totalallocationCount += allocationCount;
                                                }

                                                //get allocated cluster size (byte)
                                                totalallocationSectors = (ulong)totalallocationCount * (ulong)srcVol.BytePerCluster;

                                                // Stores the allocated byte count (clusters times
                                                // cluster size; 3 clusters of 4096 bytes give 12288)
                                                // and the run list on the header entry whose
                                                // volumeName matches this drive letter; with no
                                                // match, the header gets no run list for the volume.
                                                for (int i = 0; i < imageHeader.mountDevices.Count; i++)
                                                {
                                                    if (c.ToString().Equals(imageHeader.mountDevices[i].volumeName.Replace(":", "")))
                                                    {
                                                        imageHeader.mountDevices[i].bitmapAllocated = totalallocationSectors;
                                                        imageHeader.mountDevices[i].bitmapInfos = bitmapInfos;
                                                    }
                                                }

                                                Console.WriteLine("Bitmap: {0:N0} clusters,  Total clusters:{1},  Allocate clusters: {2}",
                                                    bitmapObj.Buffer.Length, bitmapInfos.Count, totalallocationCount);

                                                // allocateCountPosition counts all clusters up to
                                                // the end of the current run, and
                                                // beforeAllocateCount counts only the used ones, so
                                                // their values at the start of the run give the read
                                                // offset in the volume and the packed write offset
                                                // in the image.
                                                long allocateCountPosition = 0;
                                                long beforeAllocateCount = 0;

                                                //Image data write.
                                                long tempAllocateCount = 0;
                                                // Free runs only advance allocateCountPosition; used
                                                // runs are copied so that they lie back to back in
                                                // the image with no gaps.
                                                foreach (BitmapInfo oBitmapInfo in bitmapInfos)
                                                {
                                                    tempAllocateCount = oBitmapInfo.allocateCount;
                                                    allocateCountPosition += tempAllocateCount;
                                                    if (oBitmapInfo.allocateStatus == true)
                                                    {
                                                        beforeAllocateCount += tempAllocateCount;
                                                        // The previous readOffset and writeOffset act only
                                                        // as flags: while they are still zero the run is
                                                        // read and written at 0. Later runs use run-start
                                                        // clusters times cluster size. For {used 2}, {free
                                                        // 3}, {used 1} with 4096-byte clusters, the second
                                                        // used run reads from (6-1)*4096 = 20480 and writes
                                                        // at (3-1)*4096 = 8192.
                                                        readOffset = (readOffset == 0 ? 0 : (allocateCountPosition - tempAllocateCount) * srcVol.BytePerCluster);
                                                        writeOffset = (writeOffset == 0 ? 0 : (beforeAllocateCount - tempAllocateCount) * srcVol.BytePerCluster);
                                                        srcVol.Position = readOffset;
                                                        // The reader is windowed to exactly this run, so 2
                                                        // clusters of 4096 bytes give Length 8192 and no
                                                        // read goes past the run.
                                                        srcVol.Length = oBitmapInfo.allocateCount * srcVol.BytePerCluster;

                                                        // Used data of the volume lands after everything
                                                        // already in the image, shifted only by the packed
                                                        // offset inside this volume.
                                                        writeDisk.Position = ImageOffset + writeOffset;
                                                        Console.WriteLine(string.Format("Reader cluster count :  {0}, Reader Length : {1}, Reader Position : {2}, Writer Position : {3}",
                                                            oBitmapInfo.allocateCount, srcVol.Length, srcVol.Position, writeDisk.Position));
                                                        long remain = 0;
                                                        long totalWriteLength = 0;
                                                        readReqeust = 1024 * 1024;
                                                        // Reads the run in chunks of up to 1 MiB. The loop
                                                        // actually ends through the remain check below,
                                                        // because offset grows by the shrunken tail size
                                                        // rather than by the bytes read.
                                                        for (long offset = 0; offset < srcVol.Length; offset += readReqeust)
                                                        {
                                                            if (HasBeenCanceled)
                                                            {
                                                                break;
                                                            }

                                                            int ret = srcVol.ReadBlocks(readReqeust);
                                                            if (ret == 0)
                                                            {
                                                                Console.WriteLine(string.Format("Position :  {0}", srcVol.Position));
                                                            }

                                                            writeDisk.WriteBlocks(ret);

                                                            // Reports progress per chunk against the volume's
                                                            // total allocated bytes.
                                                            BackupedSectorsOfItem(totalallocationSectors, (ulong)ret);

                                                            // adjust for total write offset
                                                            totalWriteLength += ret == 0 ? readReqeust : ret;
                                                            // A zero-length read still counts as a full request,
                                                            // so remain keeps falling and the loop cannot spin.
                                                            // For a 1,228,800-byte run, the first read leaves
                                                            // 180,224 bytes, the next request shrinks to that,
                                                            // and remain reaches 0 and breaks.
                                                            remain = srcVol.Length - totalWriteLength;
                                                            if (remain < readReqeust && remain > 0)
                                                            {
                                                                readReqeust = (int)remain;
                                                            }

                                                            if (remain == 0)
                                                            {
                                                                break;
                                                            }
                                                        }

                                                        // Stores cluster counts, not bytes; after this point
                                                        // these values matter only for the non-zero test in
                                                        // the next used run.
                                                        readOffset = writeOffset = allocateCountPosition;
                                                    }
                                                }

                                                // The image advances by the packed size of the
                                                // volume's used clusters, not by the partition
                                                // length, so the next piece follows the packed data
                                                // directly.
                                                ImageOffset += (long)totalallocationSectors;
                                            }
                                        }
                                        deviceCount++;
                                    }

                                    //EFI, recovery copy
                                    if (_sourceDiskInfo.diskLayout.PartitionEntry[r].Mbr.PartitionType == Constants.PARTITION_MBR_RECOVERY)
                                    {
                                        // Recovery-type partitions at or after the system index
                                        // are copied raw at the current ImageOffset, after any
                                        // volume data written above, and the image moves past
                                        // them.
                                        readReqeust = 1024 * 1024; //read sector count

                                        using (RawDiskIO readDisk = new RawDiskIO(readBuffer))
                                        {
                                            readDisk.OpenForReading(RawDiskLib.DiskType.PhysicalDrive, _sourceDiskInfo.diskItem.diskValue, FileAccess.Read);
                                            readDisk.Position = srcOffset;
                                            readDisk.Length = srcPartialLength;
                                            writeDisk.Position = ImageOffset;

                                            for (int offset = 0; offset < srcPartialLength;)
                                            {
                                                int ret = readDisk.ReadBlocks(readBuffer.Length);

                                                if (ret == 0)
                                                {
                                                    break;
                                                }
                                                writeDisk.WriteBlocks(ret);

                                                if (srcPartialLength - offset < readReqeust)
                                                {
                                                    readReqeust = (int)(srcPartialLength - offset);
                                                }
                                                offset += readReqeust;
                                            }
                                        }
                                        ImageOffset += srcPartialLength;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // GPT images start at offset 0, so nothing is written ahead of the first
                        // partition and no first-sector CRC is taken here.
                        ImageOffset = 0;
                        for (int r = 0; r < _sourceDiskInfo.diskLayout.PartitionEntry.Length; r++)
                        {
                            if (HasBeenCanceled)
                            {
                                break;
                            }
                            if (_sourceDiskInfo.diskLayout.PartitionEntry[r].PartitionLength != 0)
                            {
                                BackupPartitionCount(r + 1, totalCount);

                                logText = string.Format("Gpt.PartitionType = {0} ", _sourceDiskInfo.diskLayout.PartitionEntry[r].Gpt.PartitionType);
                                File.AppendAllText(logFilePath, logText);

                                srcOffset = _sourceDiskInfo.diskLayout.PartitionEntry[r].StartingOffset;
                                srcPartialLength = _sourceDiskInfo.diskLayout.PartitionEntry[r].PartitionLength;

                                // On NVMe buses the MSR partition is copied raw as well; on other
                                // buses only the EFI system and recovery partitions are. Apart
                                // from basic data volumes below, other partition types are left
                                // out of the image.
                                if (_sourceDiskInfo.BusType.Equals("NVME"))
                                {
                                    if (_sourceDiskInfo.diskLayout.PartitionEntry[r].Gpt.PartitionType == Constants.PARTITION_MSR_GUID || _sourceDiskInfo.diskLayout.PartitionEntry[r].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || _sourceDiskInfo.diskLayout.PartitionEntry[r].Gpt.PartitionType == Constants.PARTITION_RECOVERY_GUID)
                                    {
                                        readReqeust = 1024 * 1024; //read sector count

                                        using (RawDiskIO readDisk = new RawDiskIO(readBuffer))
                                        {
                                            readDisk.OpenForReading(RawDiskLib.DiskType.PhysicalDrive, _sourceDiskInfo.diskItem.diskValue, FileAccess.Read);
                                            readDisk.Position = srcOffset;
                                            readDisk.Length = srcPartialLength;
                                            writeDisk.Position = ImageOffset;

                                            for (int offset = 0; offset < srcPartialLength;)
                                            {
                                                int ret = readDisk.ReadBlocks(readBuffer.Length);

                                                if (ret == 0)
                                                {
                                                    break;
                                                }
                                                writeDisk.WriteBlocks(ret);

                                                if (srcPartialLength - offset < readReqeust)
                                                {
                                                    readReqeust = (int)(srcPartialLength - offset);
                                                }
                                                offset += readReqeust;
                                            }
                                        }

                                        // Advances by the full partition length, as in the MBR raw
                                        // copies.
                                        ImageOffset += srcPartialLength;
                                    }
                                }
                                else
                                {
                                    if (_sourceDiskInfo.diskLayout.PartitionEntry[r].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || _sourceDiskInfo.diskLayout.PartitionEntry[r].Gpt.PartitionType == Constants.PARTITION_RECOVERY_GUID)
                                    {
                                        readReqeust = 1024 * 1024; //read sector count

                                        using (RawDiskIO readDisk = new RawDiskIO(readBuffer))
                                        {
                                            readDisk.OpenForReading(RawDiskLib.DiskType.PhysicalDrive, _sourceDiskInfo.diskItem.diskValue, FileAccess.Read);
                                            readDisk.Position = srcOffset;
                                            readDisk.Length = srcPartialLength;
                                            writeDisk.Position = ImageOffset;
                                            // Remembers where this partition starts in the image,
                                            // so the CRC step can record that position.
                                            long VolumeBitmapOffset = ImageOffset;

                                            for (int offset = 0; offset < srcPartialLength;)
                                            {
                                                int ret = readDisk.ReadBlocks(readBuffer.Length);

                                                if (ret == 0)
                                                {
                                                    break;
                                                }
                                                writeDisk.WriteBlocks(ret);

                                                if (srcPartialLength - offset < readReqeust)
                                                {
                                                    readReqeust = (int)(srcPartialLength - offset);
                                                }

                                                if (_sourceDiskInfo.diskLayout.PartitionEntry[r].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID)
                                                {
                                                    // On the first pass of the EFI system partition,
                                                    // readBuffer holds that partition's first chunk. Its
                                                    // first 512 bytes are hashed and their image
                                                    // position is stored as imageCrcOffset, replacing
                                                    // any CRC from an earlier entry.
                                                    if (offset == 0)
                                                    {
                                                        uint crc32_crc = 0;

                                                        var headerBuffer = new byte[512];
                                                        Buffer.BlockCopy(readBuffer, 0, headerBuffer, 0, headerBuffer.Length);
                                                        Crc32 crc32 = new Crc32();
                                                        crc32.Update(headerBuffer);
                                                        crc32_crc = crc32.Digest();

                                                        imageHeader.imageCrc32 = crc32_crc;
                                                        imageHeader.imageCrcOffset = VolumeBitmapOffset;

                                                        logText = string.Format("imageCrc32 = {0} \r", crc32_crc);
                                                        File.AppendAllText(logFilePath, logText);
                                                    }
                                                }

                                                offset += readReqeust;
                                            }
                                        }
                                        ImageOffset += srcPartialLength;
                                    }
                                }

                                //Data copy
                                if (_sourceDiskInfo.diskLayout.PartitionEntry[r].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID && deviceCount < _sourceDiskInfo.mountDevice.Count)
                                {
                                    // Same drive-letter pairing and parsing as the MBR branch;
                                    // only basic data partitions take a mount device, and
                                    // deviceCount moves only when one does.
                                    c = char.Parse(_sourceDiskInfo.mountDevice[deviceCount].volumeName.Replace(":", ""));
                                    string volumeName = string.Format(@"{0}:\", c);

                                    BackupedSectorsOfItem(0, 0);

                                    using (VssBackup backup = new VssBackup())
                                    {
                                        backup.Setup(volumeName);
                                        SnapshotVolume = backup._snap.Root;
                                        int volumeIndex = SnapshotVolume.IndexOf("ShadowCopy") + "ShadowCopy".Length;
                                        int deviceIndex = int.Parse(SnapshotVolume.Substring(volumeIndex));
                                        using (RawDiskIO srcVol = new RawDiskIO(readBuffer))
                                        {
                                            srcVol.OpenForReading(RawDiskLib.DiskType.HardDisk, deviceIndex, FileAccess.Read);

                                            int allocationCount = 0;  //allocation count
                                            int deallocationCount = 0;  //deallocation count
                                            int totalallocationCount = 0;  //total allocation count
                                            ulong totalallocationSectors = 0;  //Allocated bytes in bitmap
                                            long readOffset = 0;
                                            long writeOffset = 0;
                                            bitmapInfos = new List<BitmapInfo>();


                                            // As in the MBR branch, the wrapper has ownsHandle
                                            // false, and the bitmap is read from cluster 0 of the
                                            // snapshot volume.
                                            SafeFileHandle safeFileHandle = new SafeFileHandle(srcVol.pHandleRead, false);

                                            VOLUME_BITMAP_BUFFER bitmapObj;

                                            using (FilesystemDeviceWrapper fileSystemDeviceWrapper = new FilesystemDeviceWrapper(safeFileHandle, false))
                                            {
                                                bitmapObj = fileSystemDeviceWrapper.FileSystemGetVolumeBitmap(0);
                                            }

                                            if (safeFileHandle.IsInvalid)
                                            {
                                                safeFileHandle.Dispose();
                                            }

                                            // Same run-length pass as the MBR branch, with the
                                            // last used run added after the loop.
                                            for (int i = 0; i < bitmapObj.Buffer.Length; i++)
                                            {
                                                if (bitmapObj.Buffer[i] == true)
                                                {
                                                    allocationCount++;
                                                    if (deallocationCount > 0)
                                                    {
                                                        BitmapInfo deBitmapInfo = new BitmapInfo();
                                                        deBitmapInfo.allocateStatus = false;
                                                        deBitmapInfo.allocateCount = deallocationCount;
                                                        bitmapInfos.Add(deBitmapInfo);
                                                        deallocationCount = 0;
                                                    }
                                                }
                                                else
                                                {
                                                    deallocationCount++;
                                                    if (allocationCount > 0)
                                                    {
                                                        BitmapInfo allBitmapInfo = new BitmapInfo();
                                                        allBitmapInfo.allocateStatus = true;
                                                        allBitmapInfo.allocateCount = allocationCount;
                                                        bitmapInfos.Add(allBitmapInfo);
                                                        totalallocationCount += allocationCount;
                                                        allocationCount = 0;
                                                    }
                                                }
                                            }
                                            // A used run still open at the end of the bitmap has no cluster after it to end it,
                                            // so it is added here.
                                            if (allocationCount > 0)
                                            {
                                                BitmapInfo allBitmapInfo = new BitmapInfo();
                                                allBitmapInfo.allocateStatus = true;
                                                allBitmapInfo.allocateCount = allocationCount;
                                                bitmapInfos.Add(allBitmapInfo);
                                                totalallocationCount += allocationCount;
                                            }

                                            // Used clusters times cluster size, in bytes; this
                                            // value is both stored in the header and added to
                                            // ImageOffset at the end.
                                            totalallocationSectors = (ulong)totalallocationCount * (ulong)srcVol.BytePerCluster;

                                            for (int i = 0; i < imageHeader.mountDevices.Count; i++)
                                            {
                                                if (c.ToString().Equals(imageHeader.mountDevices[i].volumeName.Replace(":", "")))
                                                {
                                                    imageHeader.mountDevices[i].bitmapAllocated = totalallocationSectors;
                                                    imageHeader.mountDevices[i].bitmapInfos = bitmapInfos;
                                                }
                                            }

                                            long allocateCountPosition = 0;
                                            long beforeAllocateCount = 0;

                                            //Image data write.
                                            long tempAllocateCount = 0;
                                            // Copies each used run to its packed position after
                                            // ImageOffset; the offsets follow the same rules and
                                            // worked numbers as in the MBR branch.
                                            foreach (BitmapInfo oBitmapInfo in bitmapInfos)
                                            {
                                                tempAllocateCount = oBitmapInfo.allocateCount;
                                                allocateCountPosition += tempAllocateCount;
                                                if (oBitmapInfo.allocateStatus == true)
                                                {
                                                    beforeAllocateCount += tempAllocateCount;
                                                    readOffset = (readOffset == 0 ? 0 : (allocateCountPosition - tempAllocateCount) * srcVol.BytePerCluster);
                                                    writeOffset = (writeOffset == 0 ? 0 : (beforeAllocateCount - tempAllocateCount) * srcVol.BytePerCluster);
                                                    srcVol.Position = readOffset;
                                                    srcVol.Length = oBitmapInfo.allocateCount * srcVol.BytePerCluster;

                                                    writeDisk.Position = ImageOffset + writeOffset;
                                                    Console.WriteLine(string.Format("Reader cluster count :  {0}, Reader Length : {1}, Reader Position : {2}, Writer Position : {3}",
                                                        oBitmapInfo.allocateCount, srcVol.Length, srcVol.Position, writeDisk.Position));
                                                    long remain = 0;
                                                    long totalWriteLength = 0;
                                                    readReqeust = 1024 * 1024;
                                                    for (long offset = 0; offset < srcVol.Length; offset += readReqeust)
                                                    {
                                                        if (HasBeenCanceled)
                                                        {
                                                            break;
                                                        }

                                                        int ret = srcVol.ReadBlocks(readReqeust);
                                                        if (ret == 0)
                                                        {
                                                            Console.WriteLine(string.Format("Position :  {0}", srcVol.Position));
                                                        }

                                                        writeDisk.WriteBlocks(ret);

                                                        BackupedSectorsOfItem(totalallocationSectors, (ulong)ret);

                                                        // adjust for total write offset
                                                        totalWriteLength += ret == 0 ? readReqeust : ret;
                                                        // Same zero-read and tail handling as above: remain
                                                        // shrinks the last request and ends the loop at 0.
                                                        remain = srcVol.Length - totalWriteLength;
                                                        if (remain < readReqeust && remain > 0)
                                                        {
                                                            readReqeust = (int)remain;
                                                        }

                                                        if (remain == 0)
                                                        {
                                                            break;
                                                        }
                                                    }

                                                    readOffset = writeOffset = allocateCountPosition;
                                                }
                                            }

                                            // Moves past this volume's packed data so that the
                                            // next partition follows it directly.
                                            ImageOffset += (long)totalallocationSectors;
                                        }
                                    }
                                    deviceCount++;
                                }
                            }
                        }
                    }
                }

                // The header goes to its own file: every ".img" in the path becomes
                // "_partition.img", so backup.img gives backup_partition.img. The field itself is
                // overwritten, so CheckHeaderFile and any later use of _targetPath see the header
                // path.
                if (imageHeader != null)
                {
                    _targetPath = _targetPath.Replace(".img", "_partition.img");

                    using (FileStream fs = new FileStream(_targetPath, FileMode.Create, FileAccess.Write))
                    {
                        // BinaryFormatter writes the whole object graph, including the run lists
                        // referenced from mountDevices, so every type reachable from the header
                        // must be serializable.
                        BinaryFormatter serializer = new BinaryFormatter();
                        serializer.Serialize(fs, imageHeader);
                    }

                    // A failed check raises BackupFailed but leaves HadError false, so the finally
                    // block still raises BackupFinished afterwards.
                    if (CheckHeaderFile(cysariaUtils, _targetPath) == false)
                    {
                        BackupFailed?.Invoke(new ApplicationException("Backup partition failed."));
                    }
                }
                else
                {
                    // A null header also only raises BackupFailed; since no exception is thrown,
                    // BackupFinished follows.
                    BackupFailed?.Invoke(new ApplicationException("Backup partition failed."));
                }

                IsRunning = false;
                return;
            }
            catch (Exception e)
            {
                // Marks the run as failed so that the finally block skips BackupFinished.
                HadError = true;

                BackupFailed?.Invoke(e);

                return;
            }
            finally
            {
                // Runs on every exit: IsRunning is always cleared, and BackupFinished is raised
                // only when no exception was caught.
                IsRunning = false;
                if (!HadError)
                {
                    BackupFinished?.Invoke();
                }
            }
        }

        /// <summary>
        /// Reloads the header just written and rejects it if reading returned null, if the
        /// in-memory header's diskSize is 0, or if the table for its style is empty (style 1 checks
        /// the GPT count, style 0 the MBR count). The path argument goes only to getChecksum; the
        /// reload reads _targetPath, which is the same path when called from PerformBackup.
        /// </summary>
        private bool CheckHeaderFile(CysariaUtils utils, string path)
        {
            var imgHeader = utils.recoveryPartitionToImage(_targetPath);
            if (imgHeader == null || imageHeader.diskSize == 0 || ((imgHeader.partitionStyle == 1) && imgHeader.gptPartition.PartitionCount == 0) || ((imgHeader.partitionStyle == 0) && imgHeader.mbrPartition.PartitionCount == 0))
            {
                return false;
            }

            //backupimage filesize not checking
            if (!imgHeader.deviceType.Equals(1))
            {
                // Unless deviceType is 1, a non-zero CRC and a passing getChecksum are also
                // required.
                if (imgHeader.imageCrc32 == 0 || !utils.getChecksum(imgHeader, path))
                { return false; }
            }

            return true;
        }

        /// <summary>
        /// Same event contract as PerformBackup, but each partition goes to its own file and the
        /// header is written without CheckHeaderFile. Nothing is copied unless IsOnlineSystem is
        /// true; the header file is still written. HasBeenCanceled is checked only inside
        /// ExecuteProcess's read loop, so the partition walk and raw copies run on.
        /// </summary>
        public void PerformBackupOneByOne()
        {
            try
            {
                HadError = false;
                IsRunning = true;

                int deviceCount = 0;
                long srcOffset = 0;
                long srcPartialLength = 0;
                char c = 'C';

                CysariaUtils cysariaUtils = new CysariaUtils();
                srcSystemFileIndex = cysariaUtils.getFileSystemIndex(_sourceDiskInfo);

                // Shrink is always off here, whatever the constructor was given.
                imageHeader = cysariaUtils.backupPartitionToImage(_sourceDiskInfo, srcSystemFileIndex, false);

                if (_sourceDiskInfo.IsOnlineSystem)
                {
                    int totalCount = 0;
                    for (int i = 0; i < _sourceDiskInfo.diskLayout.PartitionEntry.Length; i++)
                    {
                        if (_sourceDiskInfo.diskLayout.PartitionEntry[i].PartitionLength != 0)
                        {
                            totalCount++;
                        }
                    }

                    if (_sourceDiskInfo.diskLayout.PartitionStyle == PartitionStyle.MBR)
                    {
                        for (int r = 0; r < _sourceDiskInfo.diskLayout.PartitionEntry.Length; r++)
                        {
                            if (_sourceDiskInfo.diskLayout.PartitionEntry[r].PartitionLength != 0)
                            {
                                BackupPartitionCount(r + 1, totalCount);

                                Console.WriteLine(string.Format("Type = {0}", _sourceDiskInfo.diskLayout.PartitionEntry[r].Mbr.PartitionType));
                                srcOffset = _sourceDiskInfo.diskLayout.PartitionEntry[r].StartingOffset;
                                srcPartialLength = _sourceDiskInfo.diskLayout.PartitionEntry[r].PartitionLength;

                                // Per-partition file name: disk.img with r = 2 gives disk_2.img.
                                // The path must contain ".img", or Substring receives -1 and
                                // throws into the catch block.
                                string partitionLocation = _targetPath.Substring(0, _targetPath.IndexOf(".img")) + "_" + r.ToString() + ".img";
                                //Recovery copy
                                if (srcSystemFileIndex > r)
                                {
                                    // Entries before the system index are copied raw into their
                                    // own file, starting at offset 0.
                                    ClonePartition(srcOffset, srcPartialLength, partitionLocation);
                                }
                                //system,data copy
                                if (srcSystemFileIndex <= r)
                                {
                                    // The order pairing with mountDevice works as in
                                    // PerformBackup, and each paired partition gets a shadow-copy
                                    // file holding only its used clusters.
                                    if (deviceCount < _sourceDiskInfo.mountDevice.Count)
                                    {
                                        c = char.Parse(_sourceDiskInfo.mountDevice[deviceCount].volumeName.Replace(":", ""));
                                        BackupedSectorsOfItem(0, 0);
                                        ExecuteProcess(c, partitionLocation);
                                        deviceCount++;
                                    }
                                    // A recovery-type entry at or after the system index is also
                                    // copied raw, into the same partitionLocation file, starting
                                    // at offset 0 of that file.
                                    if (_sourceDiskInfo.diskLayout.PartitionEntry[r].Mbr.PartitionType == Constants.PARTITION_MBR_RECOVERY)
                                    { ClonePartition(srcOffset, srcPartialLength, partitionLocation); }
                                }
                            }
                        }
                        Thread.Sleep(100);
                        // After all partitions, the disk's first 512 bytes go to a separate file
                        // whose name ends in _mbr.img.
                        string partitionMBRLocation = _targetPath.Substring(0, _targetPath.IndexOf(".img")) + "_mbr.img";
                        ClonePartition(0, 512, partitionMBRLocation);
                    }
                    else
                    {
                        for (int r = 0; r < _sourceDiskInfo.diskLayout.PartitionEntry.Length; r++)
                        {
                            if (_sourceDiskInfo.diskLayout.PartitionEntry[r].PartitionLength != 0)
                            {
                                BackupPartitionCount(r + 1, totalCount);

                                Console.WriteLine(string.Format("Type = {0}", _sourceDiskInfo.diskLayout.PartitionEntry[r].Gpt.PartitionType));
                                srcOffset = _sourceDiskInfo.diskLayout.PartitionEntry[r].StartingOffset;
                                srcPartialLength = _sourceDiskInfo.diskLayout.PartitionEntry[r].PartitionLength;

                                string partitionLocation = _targetPath.Substring(0, _targetPath.IndexOf(".img")) + "_" + r.ToString() + ".img";

                                // Same bus-based choice of raw-copied GPT types as PerformBackup.
                                if (_sourceDiskInfo.BusType.Equals("NVME"))
                                {
                                    if (_sourceDiskInfo.diskLayout.PartitionEntry[r].Gpt.PartitionType == Constants.PARTITION_MSR_GUID || _sourceDiskInfo.diskLayout.PartitionEntry[r].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || _sourceDiskInfo.diskLayout.PartitionEntry[r].Gpt.PartitionType == Constants.PARTITION_RECOVERY_GUID)
                                    {
                                        ClonePartition(srcOffset, srcPartialLength, partitionLocation);
                                    }
                                }
                                else
                                {
                                    if (_sourceDiskInfo.diskLayout.PartitionEntry[r].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || _sourceDiskInfo.diskLayout.PartitionEntry[r].Gpt.PartitionType == Constants.PARTITION_RECOVERY_GUID)
                                    {
                                        ClonePartition(srcOffset, srcPartialLength, partitionLocation);
                                    }
                                }

                                //Data copy
                                if (_sourceDiskInfo.diskLayout.PartitionEntry[r].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID && deviceCount < _sourceDiskInfo.mountDevice.Count)
                                {
                                    // Basic data partitions with a remaining mount device get a
                                    // shadow-copy file; deviceCount moves only here.
                                    c = char.Parse(_sourceDiskInfo.mountDevice[deviceCount].volumeName.Replace(":", ""));
                                    BackupedSectorsOfItem(0, 0);
                                    ExecuteProcess(c, partitionLocation);
                                    deviceCount++;
                                }
                            }
                        }
                    }
                }

                // Same header file naming and serialization as PerformBackup, without the reload
                // check.
                if (imageHeader != null)
                {
                    _targetPath = _targetPath.Replace(".img", "_partition.img");

                    using (FileStream fs = new FileStream(_targetPath, FileMode.Create, FileAccess.Write))
                    {
                        BinaryFormatter serializer = new BinaryFormatter();
                        serializer.Serialize(fs, imageHeader);
                    }
                }
                else
                {
                    BackupFailed?.Invoke(new ApplicationException("Backup partition failed."));
                }

                IsRunning = false;
                return;
            }
            catch (Exception e)
            {
                HadError = true;

                BackupFailed?.Invoke(e);

                return;
            }
            finally
            {
                IsRunning = false;
                if (!HadError)
                {
                    BackupFinished?.Invoke();
                }
            }
        }

        /// <summary>
        /// 디스크의 파티션을 주어진 로컬 경로에 따라 파티션 데이터(Primary, Logical)를 백업한다.
        /// </summary>
        private void ClonePartition(long srcOffset, long srcPartialLength, string targetPath)
        {
            // Copies srcPartialLength bytes from srcOffset of the physical disk into a new file at
            // targetPath, using the shared-buffer loop from PerformBackup; readSectors is counted
            // in the same units as srcPartialLength. Errors during copying are printed and
            // passed on to the caller, as errors while opening are.
            int readSectors = 1024 * 1024; //read sector count

            byte[] readBuffer = new byte[1024 * 1024];

            using (RawDiskIO readDisk = new RawDiskIO(readBuffer))
            {
                using (RawDiskIO writeDisk = new RawDiskIO(readBuffer))
                {
                    readDisk.OpenForReading(RawDiskLib.DiskType.PhysicalDrive, _sourceDiskInfo.diskItem.diskValue, FileAccess.Read);
                    readDisk.Position = srcOffset;
                    readDisk.Length = srcPartialLength;

                    writeDisk.OpenForWriting(targetPath);
                    writeDisk.Position = 0;
                    try
                    {
                        for (int offset = 0; offset < srcPartialLength;)
                        {
                            int ret = readDisk.ReadBlocks(readBuffer.Length);
                            if (ret == 0)
                            {
                                break;
                            }


                            writeDisk.WriteBlocks(ret);


                            // Shrinks the step to the remaining tail, so that offset lands exactly
                            // on srcPartialLength and the loop ends.
                            if (srcPartialLength - offset < readSectors)
                            {
                                readSectors = (int)(srcPartialLength - offset);
                            }
                            offset += readSectors;
                        }

                        return;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error Message : " + e.Message);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Takes a shadow copy of volumeLetter and writes only its in-use clusters, packed from
        /// offset 0, into targetPath; it also stores the run list and allocated byte count on the
        /// header entry with that letter. imageHeader must already be set, as both backup methods
        /// do before calling it.
        /// </summary>
        private void ExecuteProcess(char volumeLetter, string targetPath)
        {
            string volumeName = string.Format(@"{0}:\", volumeLetter);

            byte[] readBuffer = new byte[1024 * 1024];

            using (RawDiskIO outdata = new RawDiskIO(readBuffer))
            {
                //Vss
                using (VssBackup backup = new VssBackup())
                {
                    // "C" becomes "C:\", the form Setup receives.
                    backup.Setup(volumeName);
                    SnapshotVolume = backup._snap.Root;
                    int volumeIndex = SnapshotVolume.IndexOf("ShadowCopy") + "ShadowCopy".Length;
                    // The snapshot's number is parsed from its root path as in PerformBackup, and
                    // the snapshot is opened as a HardDisk device with that index.
                    int deviceIndex = int.Parse(SnapshotVolume.Substring(volumeIndex));

                    using (RawDiskIO srcVol = new RawDiskIO(readBuffer))
                    {
                        srcVol.OpenForReading(RawDiskLib.DiskType.HardDisk, deviceIndex, FileAccess.Read);

                        // The output file is opened only after the snapshot exists, and is written
                        // from offset 0 with no header space ahead of the data.
                        outdata.OpenForWriting(targetPath);

                        int allocationCount = 0;  //allocation count
                        int deallocationCount = 0;  //deallocation count
                        int totalallocationCount = 0;  //total allocation count
                        ulong totalallocationSectors = 0;  //Allocated bytes in bitmap
                        // Same offset roles as in PerformBackup, held as ulong and converted for
                        // Position.
                        ulong readOffset = 0;
                        ulong writeOffset = 0;
                        bitmapInfos = new List<BitmapInfo>();


                        SafeFileHandle safeFileHandle = new SafeFileHandle(srcVol.pHandleRead, false);

                        VOLUME_BITMAP_BUFFER bitmapObj;

                        using (FilesystemDeviceWrapper fileSystemDeviceWrapper = new FilesystemDeviceWrapper(safeFileHandle, false))
                        {
                            bitmapObj = fileSystemDeviceWrapper.FileSystemGetVolumeBitmap(0);
                        }

                        // Same run-length pass, with the last used run added after the loop; only
                        // used runs add to totalallocationCount.
                        for (int i = 0; i < bitmapObj.Buffer.Length; i++)
                        {
                            if (bitmapObj.Buffer[i] == true)
                            {
                                allocationCount++;
                                if (deallocationCount > 0)
                                {
                                    BitmapInfo deBitmapInfo = new BitmapInfo();
                                    deBitmapInfo.allocateStatus = false;
                                    deBitmapInfo.allocateCount = deallocationCount;
                                    bitmapInfos.Add(deBitmapInfo);
                                    deallocationCount = 0;
                                }
                            }
                            else
                            {
                                deallocationCount++;
                                if (allocationCount > 0)
                                {
                                    BitmapInfo allBitmapInfo = new BitmapInfo();
                                    allBitmapInfo.allocateStatus = true;
                                    allBitmapInfo.allocateCount = allocationCount;
                                    bitmapInfos.Add(allBitmapInfo);
                                    totalallocationCount += allocationCount;
                                    allocationCount = 0;
                                }
                            }
                        }
                        // A used run still open at the end of the bitmap has no cluster after it to end it,
                        // so it is added here.
                        if (allocationCount > 0)
                        {
                            BitmapInfo allBitmapInfo = new BitmapInfo();
                            allBitmapInfo.allocateStatus = true;
                            allBitmapInfo.allocateCount = allocationCount;
                            bitmapInfos.Add(allBitmapInfo);
                            totalallocationCount += allocationCount;
                        }

                        totalallocationSectors = (ulong)totalallocationCount * (ulong)srcVol.BytePerCluster;

                        for (int i = 0; i < imageHeader.mountDevices.Count; i++)
                        {
                            if (volumeLetter.ToString().Equals(imageHeader.mountDevices[i].volumeName.Replace(":", "")))
                            {
                                imageHeader.mountDevices[i].bitmapAllocated = totalallocationSectors;
                                imageHeader.mountDevices[i].bitmapInfos = bitmapInfos;
                            }
                        }

                        Console.WriteLine("Bitmap: {0:N0} clusters,  Total clusters:{1},  Allocate clusters: {2}",
                            bitmapObj.Buffer.Length, bitmapInfos.Count, totalallocationCount);

                        // location counts all clusters up to the end of the current run, and
                        // prevLocation counts used clusters through it; their run-start values
                        // give the read position in the snapshot and the packed write position in
                        // the file.
                        long location = 0;
                        long prevLocation = 0;

                        //Image data write.
                        foreach (BitmapInfo oBitmapInfo in bitmapInfos)
                        {
                            location += oBitmapInfo.allocateCount;
                            if (oBitmapInfo.allocateStatus == true)
                            {
                                prevLocation += oBitmapInfo.allocateCount;
                                // While the previous values are zero the run goes to offset 0;
                                // after that, byte offsets come from run starts, so {used 2},
                                // {free 3}, {used 1} at 4096 bytes reads from 20480 and writes at
                                // 8192.
                                readOffset = (ulong)(readOffset == 0 ? 0 : (location - oBitmapInfo.allocateCount) * srcVol.BytePerCluster);
                                writeOffset = (ulong)(writeOffset == 0 ? 0 : (prevLocation - oBitmapInfo.allocateCount) * srcVol.BytePerCluster);
                                srcVol.Position = (long)readOffset;
                                srcVol.Length = oBitmapInfo.allocateCount * srcVol.BytePerCluster;
                                outdata.Position = (long)writeOffset;
                                int readSize = 1024 * 1024;
                                long remain;
                                long writeLength = 0;

                                // Here offset always steps by a full 1 MiB and there is no early
                                // break, so the loop runs ceil(Length / 1 MiB) times: 1,228,800
                                // bytes reads 1,048,576 bytes, then 180,224, and stops when offset
                                // reaches 2 MiB.
                                for (long offset = 0; offset < srcVol.Length; offset += 1024 * 1024)
                                {
                                    if (HasBeenCanceled)
                                    {
                                        break;
                                    }

                                    int ret = srcVol.ReadBlocks(readSize);
                                    if (ret == 0)
                                    {
                                        Console.WriteLine(string.Format("Position :  {0}", srcVol.Position));
                                    }

                                    outdata.WriteBlocks(ret);

                                    // A zero-length read counts as a full megabyte, so remain
                                    // still falls and the request size is never set from a stale
                                    // value.
                                    writeLength += ret == 0 ? 1024 * 1024 : ret;
                                    remain = srcVol.Length - writeLength;
                                    if (remain < 1024 * 1024 && remain > 0)
                                    {
                                        readSize = (int)remain;
                                    }
                                }

                                readOffset = writeOffset = (ulong)location;
                                // Progress is reported once per run, in bytes, after the whole run
                                // is written.
                                BackupedSectorsOfItem(totalallocationSectors, (ulong)oBitmapInfo.allocateCount * (ulong)srcVol.BytePerCluster);
                            }
                        }

                        // The wrapper is disposed only if invalid; with ownsHandle false this
                        // never closes the snapshot handle held by srcVol.
                        if (safeFileHandle.IsInvalid)
                        {
                            safeFileHandle.Dispose();
                        }
                    }
                }
            }
        }
    }
}
