/*
 * Size formatting and drive capacity look-ups for the screens.
 */
using System;
using System.IO;

namespace Duplicator.Helpers
{
    public static class Help
    {
        /// <summary>Bytes as a readable size: 1536 gives "1.50 KB", 500 gives "500 B".</summary>
        public static string GetSizeString(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
            double size = bytes;
            int unit = 0;
            while (Math.Abs(size) >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return unit == 0 ? bytes + " B" : string.Format("{0:0.00} {1}", size, units[unit]);
        }

        /// <summary>Total bytes of a drive such as "C:", or 0 when it is not ready or not there.</summary>
        public static ulong DriveTotalBytes(string volumeName)
        {
            DriveInfo drive = Drive(volumeName);
            return drive == null ? 0 : (ulong)drive.TotalSize;
        }

        /// <summary>Used bytes (total less free) of a drive such as "C:", or 0.</summary>
        public static ulong DriveUsedBytes(string volumeName)
        {
            DriveInfo drive = Drive(volumeName);
            return drive == null ? 0 : (ulong)(drive.TotalSize - drive.TotalFreeSpace);
        }

        private static DriveInfo Drive(string volumeName)
        {
            try
            {
                DriveInfo drive = new DriveInfo(volumeName.Substring(0, 1));
                return drive.IsReady ? drive : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
