// Stand-in for Microsoft.VisualBasic.Devices.ComputerInfo (Microsoft.VisualBasic.dll, which Debian's Mono does not
// ship): only the members this project calls, read from /proc/meminfo.
namespace Microsoft.VisualBasic.Devices
{
    using System;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// The machine's memory.
    /// </summary>
    public class ComputerInfo
    {
        /// <summary>
        /// Installed memory in bytes (MemTotal).
        /// </summary>
        public ulong TotalPhysicalMemory
        {
            get { return ReadMemInfo("MemTotal"); }
        }

        /// <summary>
        /// Memory in bytes that programs can still get without swapping (MemAvailable).
        /// </summary>
        public ulong AvailablePhysicalMemory
        {
            get { return ReadMemInfo("MemAvailable"); }
        }

        /// <summary>
        /// Reads one "Name:   123 kB" line of /proc/meminfo, in bytes.
        /// </summary>
        private static ulong ReadMemInfo(string name)
        {
            string line = File.ReadLines("/proc/meminfo").FirstOrDefault(l => l.StartsWith(name + ":", StringComparison.Ordinal));
            if (line == null)
            {
                throw new InvalidOperationException(name + " not found in /proc/meminfo");
            }

            return ulong.Parse(line.Substring(name.Length + 1).Trim().Split(' ')[0]) * 1024;
        }
    }
}
