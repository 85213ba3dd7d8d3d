/*
 * Stand-in for RawDiskLib: raw reads and writes on physical drives, shadow-copy volumes and plain
 * files. Devices are the files of DiskAccessLibrary.Win32.DiskFolder: PhysicalDrive N is the
 * whole disk file, HardDisk N is the volume whose drive letter is 'A' + N (the number that the
 * VSS stand-in puts at the end of a snapshot root). Reads stay inside the window that Length sets
 * from the current Position; every read and write goes through the buffer given to the
 * constructor, starting at its index 0.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using DiskAccessLibrary.Win32;

namespace RawDiskLib
{
    public enum DiskType
    {
        PhysicalDrive,
        HardDisk
    }

    public class RawDiskIO : IDisposable
    {
        internal class Device
        {
            public string Path;
            public long DeviceOffset;
            public long DeviceLength;
            public int BytePerCluster;
        }

        static readonly ConcurrentDictionary<IntPtr, Device> _devices = new ConcurrentDictionary<IntPtr, Device>();
        static long _nextHandle = 0x1000;

        internal static Device DeviceOf(IntPtr handle)
        {
            return _devices[handle];
        }

        private readonly byte[] _buffer;
        private FileStream _read;
        private FileStream _write;
        private Device _device;
        private long _position;
        private long _windowStart;
        private long _length;

        public IntPtr pHandleRead { get; private set; }

        public RawDiskIO(byte[] buffer)
        {
            _buffer = buffer;
        }

        public int BytePerCluster
        {
            get { return _device == null ? DiskFolder.BytesPerSector : _device.BytePerCluster; }
        }

        public long Position
        {
            get { return _position; }
            set { _position = value; }
        }

        /// <summary>The number of bytes that may be read from the Position at which it was set.</summary>
        public long Length
        {
            get { return _length; }
            set { _length = value; _windowStart = _position; }
        }

        public void OpenForReading(DiskType type, int index, FileAccess access)
        {
            _device = new Device { BytePerCluster = DiskFolder.BytesPerSector };
            if (type == DiskType.PhysicalDrive)
            {
                _device.Path = DiskFolder.DiskPath(index);
                _device.DeviceLength = new FileInfo(_device.Path).Length;
            }
            else
            {
                DiskFolderVolume volume = DiskFolder.Volume((char)('A' + index));
                if (volume == null)
                    throw new IOException("Volume device " + index + " not found.");
                _device.Path = DiskFolder.DiskPath(volume.DiskIndex);
                _device.DeviceOffset = volume.StartingOffset;
                _device.DeviceLength = volume.Length;
            }
            _read = new FileStream(_device.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (type == DiskType.HardDisk)
                _device.BytePerCluster = ClusterSize();
            pHandleRead = new IntPtr(Interlocked.Increment(ref _nextHandle));
            _devices[pHandleRead] = _device;
            _position = 0;
            _windowStart = 0;
            _length = _device.DeviceLength;
        }

        /// <summary>Cluster size from a FAT or NTFS boot sector, else one sector.</summary>
        private int ClusterSize()
        {
            byte[] boot = new byte[512];
            _read.Position = _device.DeviceOffset;
            if (_read.Read(boot, 0, boot.Length) < boot.Length)
                return DiskFolder.BytesPerSector;
            int bytesPerSector = BitConverter.ToUInt16(boot, 11);
            int sectorsPerCluster = boot[13];
            bool valid = bytesPerSector >= 512 && bytesPerSector <= 4096 && (bytesPerSector & (bytesPerSector - 1)) == 0
                && sectorsPerCluster > 0 && (sectorsPerCluster & (sectorsPerCluster - 1)) == 0;
            return valid ? bytesPerSector * sectorsPerCluster : DiskFolder.BytesPerSector;
        }

        public void OpenForWriting(string path)
        {
            string mapped = DiskFolder.MapPath(path);
            _write = new FileStream(mapped, mapped == path ? FileMode.Create : FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            _position = 0;
        }

        public int ReadBlocks(int count)
        {
            long end = Math.Min(_windowStart + _length, _device.DeviceLength);
            int wanted = (int)Math.Max(0, Math.Min(Math.Min(count, _buffer.Length), end - _position));
            _read.Position = _device.DeviceOffset + _position;
            int done = 0, n;
            while (done < wanted && (n = _read.Read(_buffer, done, wanted - done)) > 0) done += n;
            _position += done;
            return done;
        }

        public void WriteBlocks(int count)
        {
            _write.Position = _position;
            _write.Write(_buffer, 0, count);
            _position += count;
        }

        public void Dispose()
        {
            if (pHandleRead != IntPtr.Zero)
                _devices.TryRemove(pHandleRead, out _);
            _read?.Dispose();
            _write?.Dispose();
        }
    }
}
