/*
 * Settable record of one simulated ACPI monitor: its two IDs, a raw current value, and an optional
 * simulated range.
 */
namespace BravaRex.HardwareServices.SystemSimulator
{
    public class RawAcpiMonitor
    {
        public uint UsageId { get; set; }
        public uint UniqueId { get; set; }
        
        // non-adjusted current data
        public uint CurrentValue { get; set; }

        public bool SimulateMonitor { get; set; }
        public uint SimulationMin { get; set; }
        public uint SimulationMax { get; set; }
    }
}
