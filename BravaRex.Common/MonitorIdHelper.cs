namespace BravaRex.Common
{
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// Names of monitor ids for logs.
    /// </summary>
    public static class MonitorIdHelper
    {
        /// <summary>
        /// The processor monitors; the board sensors (0xA1.., 0xA2.., 0xA4.., 0xA5..) are named by their hex id.
        /// </summary>
        private static readonly Dictionary<uint, string> Names = new Dictionary<uint, string>
        {
            { 1, "PackagePower" }, { 2, "CoreVoltage" }, { 3, "ProcessorUtilization" }, { 4, "ThermalThrottling" },
            { 5, "CoreFrequency" }, { 6, "RingFrequency" }, { 7, "Core0Temperature" }, { 8, "Core1Temperature" },
            { 9, "Core2Temperature" }, { 10, "Core3Temperature" }, { 11, "Core4Temperature" },
            { 12, "Core5Temperature" }, { 13, "Core6Temperature" }, { 14, "Core7Temperature" },
            { 15, "ReferenceClock" }, { 16, "GraphicsVoltage" }, { 17, "GraphicsFrequency" },
            { 0xA1000001, "PackageTemperature" }
        };

        /// <summary>
        /// The id for logs: "Name (id)" for a processor monitor, else the hex id.
        /// </summary>
        public static string MonitorIdToString(uint monitorId)
        {
            string name;
            return Names.TryGetValue(monitorId, out name)
                ? string.Format(CultureInfo.InvariantCulture, "{0} ({1})", name, monitorId)
                : string.Format(CultureInfo.InvariantCulture, "0x{0:X8}", monitorId);
        }
    }
}
