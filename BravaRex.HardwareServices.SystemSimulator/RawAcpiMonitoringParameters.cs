/*
 * Holds one sampling period for simulated ACPI monitoring, with no units given.
 */
namespace BravaRex.HardwareServices.SystemSimulator
{
    public class RawAcpiMonitoringParameters
    {
        public uint SamplingPeriod { get; set; }
    }
}
