namespace BravaRex.Common
{
    using System.Collections.Generic;

    /// <summary>
    /// A tuning control's state as a device supplies it.
    /// </summary>
    public class TuningControlData
    {
        public uint ControlId { get; set; }

        public decimal Active { get; set; }

        public decimal Default { get; set; }

        public decimal AtBoot { get; set; }

        public bool Settable { get; set; }

        public bool RebootRequired { get; set; }

        public bool SupportsDynamicMode { get; set; }

        public IEnumerable<decimal> SupportedValues { get; set; }
    }

    /// <summary>
    /// A hardware monitor that a monitor device supplies.
    /// </summary>
    public class HardwareMonitorData
    {
        public HardwareMonitorData(uint monitorId)
        {
            this.MonitorId = monitorId;
        }

        public uint MonitorId { get; private set; }
    }
}
