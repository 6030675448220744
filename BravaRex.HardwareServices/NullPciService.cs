using BravaRex.Common;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Null implementation of PciService
    /// </summary>
    public class NullPciService : IPciHardwareService
    {
        /// <summary>
        /// Nulled ReadPciData
        /// </summary>
        /// <param name="address">Address to pretend-read</param>
        /// <returns>0</returns>
        public ulong ReadPciData(PciAddress address)
        {
            // Every read yields 0, so callers cannot tell this from real data that happens to be
            // zero.
            return 0;
        }

        /// <summary>
        /// Nulled WritePciData()
        /// </summary>
        /// <param name="address">Address to pretend-write</param>
        /// <param name="value">Value to pretend-write</param>
        /// <returns>0</returns>
        public uint WritePciData(PciAddress address, ulong value)
        {
            // Writes are only logged, never performed, and the 0 returned reflects no hardware
            // status.
            Log.LogInformation("WritePciData called for {0} for value {1}", address, value);
            return 0;
        }
    }
}
