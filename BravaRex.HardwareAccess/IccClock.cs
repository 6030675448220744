/*
 * Describes one clock: control id and clock id, current and boot values kept both as decimals and
 * as raw ulong clock values, and its frequency mappings.
 */
using System.Collections.Generic;

namespace BravaRex.HardwareAccess
{
    public class IccClock 
    {
        public uint ControlId { get; set; }
        public uint IccClockId { get; set; }
        public decimal CurrentValue { get; set; }
        public ulong CurrentClockValue { get; set; }
        public decimal BootValue { get; set; }
        public ulong BootClockValue { get; set; }
        public IEnumerable<IccClockFrequencyMapping> SupportedFrequencies { get; set; }
    }
}
