/*
 * Reads CPU core and free memory figures through WMI queries for startup logging.
 */
using System.Linq;
using System.Management;

namespace MewDownloader
{
    class SystemInformationUtil
    {
        #region Get system Information
        public static int GetCPUCoreCount()
        {
            int coreCount = 0;
            using ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_Processor");
            using var items = searcher.Get();
            foreach (ManagementBaseObject item in items)
            {
                var currentCoreCount = item["NumberOfCores"];
                if(currentCoreCount != null)
                {
                    // Sums the cores of every Win32_Processor instance, so two sockets with 8
                    // cores each give 16. A missing value adds nothing.
                    coreCount += int.Parse(currentCoreCount.ToString());
                }
            }

            // Returns 0 when no instance reports a core count.
            return coreCount;
        }

        public static long GetAvailablePhysicalMemory()
        {
            long AvailablePhysicalMemory = 0;
            using ManagementClass managementClass = new ManagementClass("Win32_OperatingSystem");
            using var instances = managementClass.GetInstances();
            foreach (var o in instances)
            {
                var FreePhysicalMemory = o["FreePhysicalMemory"];
                if(FreePhysicalMemory != null)
                {
                    // FreePhysicalMemory is in kilobytes, so 8,388,608 becomes 8,589,934,592
                    // bytes.
                    AvailablePhysicalMemory += 1024*long.Parse(FreePhysicalMemory.ToString());
                }
            }

            return AvailablePhysicalMemory;
        }
        #endregion
    }
}
