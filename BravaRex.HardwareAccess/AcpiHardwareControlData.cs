/*
 * Plain data types for a tunable control: its id, BIOS default, realtime and dynamic-mode flags,
 * and the raw values it accepts, each paired with a decimal display value.
 */
using System.Collections.Generic;

namespace BravaRex.HardwareAccess
{
    public class AcpiHardwareControlData
    {
        public uint ControlId { get; set; }
        public uint DefaultBiosValue { get; set; }
        public bool SupportsRealtime { get; set; }
        public bool SupportsDynamicMode { get; set; }
        public IEnumerable<AcpiHardwareControlSetting> SupportedValues { get; set; }
    }


    public class AcpiHardwareControlSetting
    {
        public uint HardwareValue { get; set; }
        public decimal DisplayValue { get; set; }
    }

}
