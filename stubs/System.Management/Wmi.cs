// Stand-in for WMI (System.Management), which Mono does not implement: it answers the three queries
// that MewDownloader makes from what this machine's /proc and /sys tell.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementBaseObject
    {
        readonly Dictionary<string, object> properties;

        public ManagementBaseObject(Dictionary<string, object> inProperties)
        {
            properties = inProperties;
        }

        /// <summary>
        /// A property name that the object lacks gives null in this stub, unlike System.Management,
        /// which throws a ManagementException.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                object value;
                return properties.TryGetValue(propertyName, out value) ? value : null;
            }
        }

        /// <summary>
        /// Win32_Processor: one a socket. Win32_OperatingSystem: free memory in KB.
        /// Win32_DiskDrive: one a block device that has a device behind it.
        /// </summary>
        internal static ManagementObjectCollection Query(string className)
        {
            var result = new ManagementObjectCollection();
            // Any class but these three gives an empty collection here, whereas WMI answers every
            // class it has and throws on an unknown one.
            switch (className.ToLowerInvariant())
            {
                case "win32_processor":
                    var sockets = new Dictionary<string, string>();
                    string physicalId = "0";
                    foreach (var pair in ReadPairs("/proc/cpuinfo"))
                    {
                        if ("physical id" == pair.Key) physicalId = pair.Value;
                        if ("cpu cores" == pair.Key) sockets[physicalId] = pair.Value;
                    }
                    result.AddRange(sockets.Values.Select(cores => new ManagementBaseObject(
                        new Dictionary<string, object> { { "NumberOfCores", uint.Parse(cores) } })));
                    break;
                case "win32_operatingsystem":
                    var memAvailable = ReadPairs("/proc/meminfo").First(pair => "MemAvailable" == pair.Key).Value;
                    result.Add(new ManagementBaseObject(new Dictionary<string, object>
                        { { "FreePhysicalMemory", ulong.Parse(memAvailable.Split(' ')[0]) } }));
                    break;
                case "win32_diskdrive":
                    foreach (var block in Directory.GetDirectories("/sys/block").Where(d => Directory.Exists(d + "/device")))
                    {
                        string modelFile = block + "/device/model";
                        string modalias = block + "/device/modalias";
                        result.Add(new ManagementBaseObject(new Dictionary<string, object>
                        {
                            { "Model", File.Exists(modelFile) ? File.ReadAllText(modelFile).Trim() : Path.GetFileName(block) },
                            { "InterfaceType", File.Exists(modalias) ? File.ReadAllText(modalias).Split(':')[0].ToUpperInvariant() : null }
                        }));
                    }
                    break;
            }
            return result;
        }

        static IEnumerable<KeyValuePair<string, string>> ReadPairs(string path)
        {
            return File.ReadAllLines(path).Where(line => line.Contains(":")).Select(line => new KeyValuePair<string, string>(
                line.Substring(0, line.IndexOf(':')).Trim(), line.Substring(line.IndexOf(':') + 1).Trim()));
        }
    }

    /// <summary>
    /// The answers of a query. Nothing is held open here, so Dispose has nothing to release.
    /// </summary>
    public class ManagementObjectCollection : List<ManagementBaseObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string className;

        /// <summary>
        /// Takes "SELECT * FROM ClassName".
        /// </summary>
        public ManagementObjectSearcher(string queryString)
        {
            // Only the last word is kept, so a WHERE clause, which WMI's WQL honours, is ignored
            // in this stub.
            className = queryString.Trim().Split(' ').Last();
        }

        public ManagementObjectCollection Get()
        {
            return ManagementBaseObject.Query(className);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementClass : IDisposable
    {
        readonly string className;

        public ManagementClass(string path)
        {
            className = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            return ManagementBaseObject.Query(className);
        }

        public void Dispose()
        {
        }
    }
}
