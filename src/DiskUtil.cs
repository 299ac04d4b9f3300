/*
 * Checks the free space on the drive that holds a path against a requested size plus a fixed
 * margin. It also logs the model and interface type of each disk found through WMI. Both methods
 * write their findings to the console.
 */
using System;
using System.IO;
using System.Management;

namespace MewDownloader
{
    class DiskUtil
    {
        /// <summary>
        /// A margin of 1 GiB (1,073,741,824 bytes) is kept free beyond the requested size.
        /// </summary>
        private const long DiskExtraStorageSize = 1024L * 1024 * 1024;

        #region Test Disk Storage
        public static bool DiskStorageCheck(string localAppRoot, long sizeIncrement)
        {
            var rootPath = Path.GetPathRoot(localAppRoot);
            var allDrives = DriveInfo.GetDrives();
            foreach (var drive in allDrives)
            {
                // The path root, such as "D:\" or "d:\", against the drive name, in any case.
                if (string.Equals(rootPath, drive.Name, StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("[DiskUtil.DiskStorageCheck] Disk {0} AvailableFreeSpace: {1}, sizeIncrement: {2}, DiskExtraStorageSize:{3}", drive.Name, drive.AvailableFreeSpace, sizeIncrement, DiskExtraStorageSize);

                    // The comparison is strict. With sizeIncrement of 500 MiB, the drive needs
                    // more than 1,598,029,824 bytes free.
                    if (drive.AvailableFreeSpace > sizeIncrement + DiskExtraStorageSize)
                    {
                        Console.WriteLine("[DiskUtil.DiskStorageCheck] Storage enough.");
                        return true;
                    }
                    else
                    {
                        Console.WriteLine("[DiskUtil.DiskStorageCheck] Storage not enough.");
                        return false;
                    } 
                }
            }

            // Reached when the path root matches no drive name, as for a relative path with no
            // drive letter. This counts as not enough space.
            Console.WriteLine("[DiskUtil.DiskStorageCheck] There is no disk fit this path {0}.", localAppRoot);
            return false;
        }
        #endregion
        
        #region PrintDiskModel
        public static void PrintDiskModel()
        {
            using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
            using var disks = searcher.Get();
            foreach (var wmi_HD in disks)
            {
                var diskModel = wmi_HD["Model"];
                var interfaceType = wmi_HD["InterfaceType"];
                // A disk that lacks either property is skipped rather than printed with blanks.
                if (null != diskModel && null != interfaceType)
                {
                    Console.WriteLine("[DiskUtil.PrintDiskModel.Info] Disk model: {0}, interface type: {1}",
                        diskModel.ToString(), interfaceType.ToString());
                }
            }
        }
        #endregion
    }
}
