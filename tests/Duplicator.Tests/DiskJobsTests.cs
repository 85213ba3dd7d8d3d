/*
 * End-to-end tests that build disk images in a temporary folder, run the program's partition
 * reading, backup, recovery and clone code against them, and then compare the bytes of source and
 * target. Disk 0, where written, holds C: and is the source; disk 1, where used, is a blank target
 * of a chosen size. The Backup, Recovery and Clone helpers run a performer and fail the test if it
 * reports a failure through its event. Tests run one at a time because DiskFiles changes a
 * process-wide environment variable.
 */
using System;
using System.IO;
using System.Linq;
using DeviceIOControlLib.Objects.Enums;
using Duplicator.LogicCore;
using Duplicator.Models;
using Duplicator.ViewModel;
using Duplicator.VSS;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Duplicator.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so every test starts
    /// with its own empty disk folder.
    /// </summary>
    public class DiskJobsTests : IDisposable
    {
        const long MiB = DiskFiles.MiB;
        readonly DiskFiles disks = new DiskFiles();
        readonly CysariaUtils utils = new CysariaUtils();

        public void Dispose() => disks.Dispose();

        /// <summary>Disk 0: a raw recovery partition, then the system volume C:.</summary>
        void MbrSystemDisk(int index = 0) => disks.Mbr(index, 4 * MiB, (0x27, 1 * MiB, MiB / 2), (0x07, 3 * MiB / 2, 2 * MiB));

        /// <summary>Disk 0: EFI system partition, C:, and a data volume D: behind it.</summary>
        void GptSystemDisk() => disks.Gpt(0, 6 * MiB, (DiskFiles.Esp, 1 * MiB, MiB / 2), (DiskFiles.BasicData, 3 * MiB / 2, 2 * MiB), (DiskFiles.BasicData, 7 * MiB / 2, 2 * MiB));

        /// <summary>Runs BackupPerformer as BackupViewModel starts it, on the system disk.</summary>
        string Backup(string name = "backup.img")
        {
            // Single throws unless exactly one disk holds C:, which is disk 0 in these tests.
            DiskInfo source = utils.getDiskInfos("System").Single();
            string path = Path.Combine(disks.Folder, name);
            var performer = new BackupPerformer(source, path, false);
            Exception failure = null;
            performer.BackupFailed += e => failure = e;
            performer.BackupFinished += () => { };
            performer.BackupedSectorsOfItem += (total, block) => { };
            performer.BackupPartitionCount += (current, total) => { };
            performer.PerformBackup();
            // Failures come back through BackupFailed rather than as an exception, so they are
            // checked here.
            Assert.Null(failure);
            return path;
        }

        RecoveryPerformer Recovery(string path, Action<RecoveryPerformer, ulong> onProgress = null)
        {
            ImageHeader header = utils.recoveryPartitionToImage(path);
            Assert.True(utils.getChecksum(header, path));
            // Disk 1 must exist and be valid before it is partitioned and written; each caller
            // blanks it first.
            Assert.True(utils.CheckDeviceIsValid(1));
            DiskInfo target = utils.getDiskInfos("Disk").Single(d => d.diskItem.diskValue == 1);
            utils.InitialPartition(1, "");
            var performer = new RecoveryPerformer(header, path, target, false, false, false, false);
            Exception failure = null;
            bool finished = false;
            performer.RecoveryFailed += e => failure = e;
            performer.RecoveryFinished += () => finished = true;
            // The performer and the block count go to onProgress, so a test can cancel from inside
            // a progress report.
            performer.RecoveriedSectorsOfItem += (total, block) => onProgress?.Invoke(performer, block);
            performer.RecoveryPartitionCount += (current, total) => { };
            performer.PerformRecovery();
            Assert.Null(failure);
            // Finished must be raised even for a canceled run, since CancelStopsTheRecovery also
            // passes through this check.
            Assert.True(finished);
            return performer;
        }

        [Fact]
        public void PartitionTablesAreReadFromTheDiskFile()
        {
            MbrSystemDisk(0);
            GptSystemDisk();
            // Disk 0 ends up GPT, because GptSystemDisk overwrote the MBR file, while disk 1 keeps
            // the MBR layout.
            disks.Mbr(1, 4 * MiB, (0x27, 1 * MiB, MiB / 2), (0x07, 3 * MiB / 2, 2 * MiB));
            var mbr = utils.getDiskPartition(1);
            Assert.Equal(PartitionStyle.MBR, mbr.PartitionStyle);
            // All four MBR slots are listed, with the two unused ones as zeros. Starts come back
            // in bytes: the stored sectors 2048 and 3072 give 1048576 and 1572864.
            Assert.Equal(new long[] { MiB, 3 * MiB / 2, 0, 0 }, mbr.PartitionEntry.Select(p => p.StartingOffset));
            Assert.Equal(new long[] { MiB / 2, 2 * MiB, 0, 0 }, mbr.PartitionEntry.Select(p => p.PartitionLength));
            Assert.Equal(Constants.PARTITION_MBR_RECOVERY, mbr.PartitionEntry[0].Mbr.PartitionType);
            var gpt = utils.getDiskPartition(0);
            Assert.Equal(PartitionStyle.GPT, gpt.PartitionStyle);
            // The GPT layout lists only its three written entries, and the ESP type reads as the
            // system GUID.
            Assert.Equal(new[] { Constants.PARTITION_SYSTEM_GUID, Constants.PARTITION_BASIC_DATA_GUID, Constants.PARTITION_BASIC_DATA_GUID }, gpt.PartitionEntry.Select(p => p.Gpt.PartitionType));
            Assert.Equal(new long[] { MiB, 3 * MiB / 2, 7 * MiB / 2 }, gpt.PartitionEntry.Select(p => p.StartingOffset));
            Assert.Equal(2 * MiB, gpt.PartitionEntry[2].PartitionLength);
            // Only disk 0 holds C:, so only it is a system disk; its volumes are C: and D:.
            DiskInfo system = utils.getDiskInfos("System").Single();
            Assert.Equal(new[] { "C:", "D:" }, system.mountDevice.Select(m => m.volumeName));
            Assert.Equal(2, utils.getDiskInfos("Disk").Count);
        }

        [Theory]
        [InlineData("backup.img")]
        [InlineData("backup.bin")]
        public void BackupWritesThePackedImageAndItsHeader(string name)
        {
            MbrSystemDisk();
            // A name without ".img" gets it, so the header does not overwrite the image.
            string path = Backup(name) + (name.EndsWith(".img") ? "" : ".img");
            byte[] image = File.ReadAllBytes(path);
            // First sector, the raw recovery partition, then C:'s used clusters (all of them here).
            Assert.Equal(512 + MiB / 2 + 2 * MiB, image.Length);
            // The image is 2621952 bytes: 512 + 524288 + 2097152, in that order, which these three
            // checks follow.
            Assert.Equal(disks.Read(0, 0, 512), image.Take(512));
            Assert.Equal(disks.Read(0, MiB, MiB / 2), image.Skip(512).Take((int)(MiB / 2)));
            Assert.Equal(disks.Read(0, 3 * MiB / 2, 2 * MiB), image.Skip((int)(512 + MiB / 2)));
            // The header sits beside the image with _partition inserted: backup.img gives
            // backup_partition.img, and backup.bin.img gives backup.bin_partition.img.
            ImageHeader header = utils.recoveryPartitionToImage(path.Replace(".img", "_partition.img"));
            Assert.Equal(4 * MiB, header.diskSize);
            Assert.Equal(2, header.mbrPartition.PartitionCount);
            Assert.Equal(2 * MiB, (long)header.mountDevices.Single().bitmapAllocated);
            // The stored CRC matches the image's first 512 bytes, which are the copied first
            // sector.
            Assert.Equal(DiskFiles.Crc(image, 0, 512), header.imageCrc32);
        }

        [Fact]
        public void OneByOneBackupWritesEachPartitionToItsOwnFile()
        {
            MbrSystemDisk();
            string path = Path.Combine(disks.Folder, "backup.img");
            var performer = new BackupPerformer(utils.getDiskInfos("System").Single(), path, false);
            performer.BackupedSectorsOfItem += (total, block) => { };
            performer.BackupPartitionCount += (current, total) => { };
            performer.PerformBackupOneByOne();
            Assert.False(performer.HadError);
            // In one-by-one mode each part gets its own file: _mbr for the first sector, then _0
            // and _1 by partition index.
            Assert.Equal(disks.Read(0, 0, 512), File.ReadAllBytes(Path.Combine(disks.Folder, "backup_mbr.img")));
            Assert.Equal(disks.Read(0, MiB, MiB / 2), File.ReadAllBytes(Path.Combine(disks.Folder, "backup_0.img")));
            // C:'s clusters are all in use, up to its last one.
            Assert.Equal(disks.Read(0, 3 * MiB / 2, 2 * MiB), File.ReadAllBytes(Path.Combine(disks.Folder, "backup_1.img")));
            // Here the header is read from the given path itself, not from a _partition file.
            Assert.Equal(2 * MiB, (long)utils.recoveryPartitionToImage(path).mountDevices.Single().bitmapAllocated);
        }

        [Fact]
        public void DamagedOrMissingImageFailsTheChecksum()
        {
            MbrSystemDisk();
            string path = Backup();
            ImageHeader header = utils.recoveryPartitionToImage(path);
            using (var fs = new FileStream(path, FileMode.Open))
            {
                // This flips a byte 100 past imageCrcOffset. XOR 0xFF always changes the byte, and
                // Position-- undoes the step that ReadByte took.
                fs.Position = header.imageCrcOffset + 100;
                int b = fs.ReadByte();
                fs.Position--;
                fs.WriteByte((byte)(b ^ 0xFF));
            }
            Assert.False(utils.getChecksum(header, path));
            File.Delete(path);
            // With the image gone, the check returns false rather than throwing; a header path
            // that does not exist gives null.
            Assert.False(utils.getChecksum(header, path));
            Assert.Null(utils.recoveryPartitionToImage(Path.Combine(disks.Folder, "none.img")));
        }

        [Theory]
        [InlineData("mbr")]
        [InlineData("gpt")]
        [InlineData("mbr, recovery partitions after C:")]
        public void RecoveryWritesThePartitionsBack(string disk)
        {
            bool gpt = disk == "gpt";
            if (gpt) GptSystemDisk(); else if (disk == "mbr") MbrSystemDisk();
            else disks.Mbr(0, 4 * MiB, (0x07, 1 * MiB, 1 * MiB), (0x27, 2 * MiB, MiB / 2), (0x27, 5 * MiB / 2, MiB / 2));
            long size = new FileInfo(disks.Path(0)).Length;
            // The target is a blank disk exactly as large as the source.
            disks.Blank(1, size);
            Recovery(Backup());
            var layout = utils.getDiskPartition(0);
            // On GPT, the 34 sectors are the protective MBR, the header and the 32 entry sectors;
            // they must match byte for byte.
            Assert.Equal(disks.Read(0, 0, gpt ? 34 * 512 : 512), disks.Read(1, 0, gpt ? 34 * 512 : 512));
            // Unused MBR slots have length 0 and are skipped.
            foreach (var entry in layout.PartitionEntry.Where(p => p.PartitionLength > 0))
            {
                Assert.Equal(disks.Read(0, entry.StartingOffset, entry.PartitionLength), disks.Read(1, entry.StartingOffset, entry.PartitionLength));
            }
        }

        [Fact]
        public void CancelStopsTheRecovery()
        {
            MbrSystemDisk();
            disks.Blank(1, 4 * MiB);
            // The first report with a nonzero block starts the cancel; the returned task is
            // discarded.
            var performer = Recovery(Backup(), (p, block) => { if (block > 0) _ = p.CancelAsync(); });
            Assert.True(performer.HasBeenCanceled);
            Assert.False(performer.HadError);
            Assert.False(performer.IsRunning);
            // One chunk of C: was written, the rest was not.
            Assert.Equal(disks.Read(0, 3 * MiB / 2, MiB), disks.Read(1, 3 * MiB / 2, MiB));
            // C: starts at 1572864, so 5 * MiB / 2 is the byte just past its first 1 MiB chunk;
            // from there on, the blank target still reads zeros.
            Assert.Equal(new byte[MiB], disks.Read(1, 5 * MiB / 2, MiB));
        }

        ClonePerformer Clone(bool bigToSmall)
        {
            DiskInfo source = utils.getDiskInfos("System").Single();
            DiskInfo target = utils.getDiskInfos("Disk").Single(d => d.diskItem.diskValue == 1);
            utils.InitialPartition(1, "");
            // bigToSmall fills two constructor arguments, and the target's own size is passed as
            // the size to fit.
            var performer = new ClonePerformer(source, target, bigToSmall, bigToSmall, false, target.physicalDisk.Size);
            Exception failure = null;
            performer.CloneFailed += e => failure = e;
            performer.CloneFinished += () => { };
            performer.ClonedSectorsOfItem += (total, block) => { };
            performer.ClonePartitionCount += (current, total) => { };
            performer.PerformClone();
            Assert.Null(failure);
            return performer;
        }

        [Fact]
        public void CloneCopiesEveryPartition()
        {
            MbrSystemDisk();
            disks.Blank(1, 4 * MiB);
            Clone(false);
            Assert.Equal(disks.Read(0, 0, 512), disks.Read(1, 0, 512));
            // The range from 1 MiB to 3.5 MiB covers the recovery partition and C:.
            Assert.Equal(disks.Read(0, MiB, 5 * MiB / 2), disks.Read(1, MiB, 5 * MiB / 2));
        }

        [Fact]
        public void CloneToSmallerDiskKeepsOnlyTheSystemPartitions()
        {
            GptSystemDisk();
            disks.Blank(1, 4 * MiB);
            // D: would end at 5.5 MiB, past the end of the 4 MiB target, so only the ESP and C:
            // are expected on it.
            Clone(true);
            var layout = utils.getDiskPartition(1);
            Assert.Equal(new[] { Constants.PARTITION_SYSTEM_GUID, Constants.PARTITION_BASIC_DATA_GUID }, layout.PartitionEntry.Select(p => p.Gpt.PartitionType));
            Assert.Equal(disks.Read(0, MiB, 5 * MiB / 2), disks.Read(1, MiB, 5 * MiB / 2));
            // The GPT header fits the smaller disk and its CRCs are valid.
            byte[] table = disks.Read(1, 0, 34 * 512);
            // The backup-header LBA is the target's last sector, 8191 for 4 MiB, not the source's
            // 12287.
            Assert.Equal(4 * MiB / 512 - 1, BitConverter.ToInt64(table, 512 + 32));
            Assert.Equal(DiskFiles.Crc(table, 1024, 128 * 128), BitConverter.ToUInt32(table, 512 + 88));
            uint headerCrc = BitConverter.ToUInt32(table, 512 + 16);
            // The header CRC is defined with its own field set to zero, so the field is cleared
            // before recomputing, as DiskFiles.Gpt does.
            Array.Clear(table, 512 + 16, 4);
            Assert.Equal(DiskFiles.Crc(table, 512, 92), headerCrc);
        }

        [Fact]
        public void AboutShowsTheAssemblysOwnTexts()
        {
            var about = new SettingViewModel();
            Assert.Equal("Duplicator", about.AppName);
            Assert.Equal("Version " + typeof(SettingViewModel).Assembly.GetName().Version.ToString(3), about.AppVersion);
            Assert.False(string.IsNullOrEmpty(about.AppFull));
            Assert.Contains("Copyright", about.AppCopyright);
            Assert.False(string.IsNullOrEmpty(about.AppReleaseNote));
        }
    }
}
