// Test helper: stand-in disks (PhysicalDrive<N>.img) in a temporary DUPLICATOR_DISKS folder.
using System;
using System.IO;
using System.Text;

namespace Duplicator.Tests
{
    /// <summary>
    /// Each instance owns a fresh folder under the temp path and points DUPLICATOR_DISKS at it
    /// until Dispose, so every disk file a test writes lands there and goes away with it.
    /// </summary>
    public sealed class DiskFiles : IDisposable
    {
        public const long MiB = 1024 * 1024;
        /// <summary>
        /// These are the standard GPT partition type GUIDs for the EFI system partition and for
        /// basic data; Gpt writes them as each entry's type.
        /// </summary>
        public static readonly Guid Esp = new Guid("c12a7328-f81f-11d2-ba4b-00a0c93ec93b");
        public static readonly Guid BasicData = new Guid("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7");
        public readonly string Folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dup-" + Guid.NewGuid().ToString("N"));

        public DiskFiles()
        {
            Directory.CreateDirectory(Folder);
            // The variable is process-wide, so two instances alive at once would overwrite each
            // other's setting; the test assembly turns off parallel runs.
            Environment.SetEnvironmentVariable("DUPLICATOR_DISKS", Folder);
        }

        public string Path(int index) => System.IO.Path.Combine(Folder, "PhysicalDrive" + index + ".img");

        public byte[] Read(int index, long offset, long length)
        {
            var bytes = new byte[length];
            // It loads the whole image and copies one slice; a range past the end of the file
            // makes Array.Copy throw.
            Array.Copy(File.ReadAllBytes(Path(index)), offset, bytes, 0, length);
            return bytes;
        }

        public void Blank(int index, long size) => File.WriteAllBytes(Path(index), new byte[size]);

        /// <summary>An MBR disk of random data; each partition is (type, start, length) in bytes.</summary>
        public void Mbr(int index, long size, params (byte type, long start, long length)[] parts)
        {
            byte[] disk = RandomDisk(size, parts.Length);
            for (int i = 0; i < parts.Length; i++)
            {
                // Entry i of the MBR table starts at 446 + 16 i. The type is at +4, the first
                // sector at +8 and the sector count at +12, both counted in 512-byte sectors, so a
                // start of 1 MiB is stored as 2048.
                int at = 446 + i * 16;
                disk[at + 4] = parts[i].type;
                BitConverter.TryWriteBytes(new Span<byte>(disk, at + 8, 4), (uint)(parts[i].start / 512));
                BitConverter.TryWriteBytes(new Span<byte>(disk, at + 12, 4), (uint)(parts[i].length / 512));
                BootSector(disk, parts[i].start);
            }
            File.WriteAllBytes(Path(index), disk);
        }

        /// <summary>A GPT disk of random data behind a protective MBR.</summary>
        public void Gpt(int index, long size, params (Guid type, long start, long length)[] parts)
        {
            byte[] disk = RandomDisk(size, 0);
            // This is the index of the last 512-byte sector: a 6 MiB disk has 12288 sectors, so
            // last is 12287. It fills the protective MBR's size field and the header's backup LBA,
            // and less 33 it gives the last usable LBA.
            long last = size / 512 - 1;
            disk[446 + 4] = 0xEE;
            BitConverter.TryWriteBytes(new Span<byte>(disk, 446 + 8, 4), 1u);
            BitConverter.TryWriteBytes(new Span<byte>(disk, 446 + 12, 4), (uint)last);
            // This zeroes the header sector and the 32 sectors of entries (128 entries of 128
            // bytes each), so unused entries and the header CRC field start at zero.
            Array.Clear(disk, 512, 33 * 512);
            Encoding.ASCII.GetBytes("EFI PART").CopyTo(disk, 512);
            BitConverter.TryWriteBytes(new Span<byte>(disk, 512 + 8, 4), 0x10000);
            BitConverter.TryWriteBytes(new Span<byte>(disk, 512 + 12, 4), 92);
            BitConverter.TryWriteBytes(new Span<byte>(disk, 512 + 24, 8), 1L);
            BitConverter.TryWriteBytes(new Span<byte>(disk, 512 + 32, 8), last);
            BitConverter.TryWriteBytes(new Span<byte>(disk, 512 + 40, 8), 34L);
            BitConverter.TryWriteBytes(new Span<byte>(disk, 512 + 48, 8), last - 33);
            Guid.NewGuid().ToByteArray().CopyTo(disk, 512 + 56);
            BitConverter.TryWriteBytes(new Span<byte>(disk, 512 + 72, 8), 2L);
            BitConverter.TryWriteBytes(new Span<byte>(disk, 512 + 80, 4), 128);
            BitConverter.TryWriteBytes(new Span<byte>(disk, 512 + 84, 4), 128);
            for (int i = 0; i < parts.Length; i++)
            {
                int at = 1024 + i * 128;
                parts[i].type.ToByteArray().CopyTo(disk, at);
                Guid.NewGuid().ToByteArray().CopyTo(disk, at + 16);
                BitConverter.TryWriteBytes(new Span<byte>(disk, at + 32, 8), parts[i].start / 512);
                // The last LBA is inclusive: a start of 1 MiB and a length of 0.5 MiB give sectors
                // 2048 to 3071.
                BitConverter.TryWriteBytes(new Span<byte>(disk, at + 40, 8), (parts[i].start + parts[i].length) / 512 - 1);
                BootSector(disk, parts[i].start);
            }
            // The entry-array CRC is stored first because it lies inside the 92-byte header that
            // the header CRC covers. That header CRC is taken while its own field is still zero.
            BitConverter.TryWriteBytes(new Span<byte>(disk, 512 + 88, 4), Crc(disk, 1024, 128 * 128));
            BitConverter.TryWriteBytes(new Span<byte>(disk, 512 + 16, 4), Crc(disk, 512, 92));
            File.WriteAllBytes(Path(index), disk);
        }

        public static uint Crc(byte[] bytes, int offset, int count) => System.IO.Hashing.Crc32.HashToUInt32(new ReadOnlySpan<byte>(bytes, offset, count));

        private static byte[] RandomDisk(long size, int seed)
        {
            byte[] disk = new byte[size];
            // The seed depends only on the size and the partition count (0 for Gpt), so the same
            // call gives the same bytes each time.
            new Random(seed + (int)size).NextBytes(disk);
            Array.Clear(disk, 0, 512);
            disk[510] = 0x55;
            disk[511] = 0xAA;
            return disk;
        }

        /// <summary>A boot sector whose BPB gives 4096-byte clusters (512 bytes a sector, 8 a cluster).</summary>
        private static void BootSector(byte[] disk, long start)
        {
            BitConverter.TryWriteBytes(new Span<byte>(disk, (int)start + 11, 2), (ushort)512);
            disk[start + 13] = 8;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DUPLICATOR_DISKS", null);
            // An IOException, such as one from a disk file still open, leaves the folder behind
            // instead of failing the test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
