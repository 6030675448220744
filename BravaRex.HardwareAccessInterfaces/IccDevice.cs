using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccess;

namespace BravaRex.HardwareAccessInterfaces
{
    /// <summary>
    /// The clock generator's tunable clocks (the reference clock) as run-time controls in MHz; the default is the
    /// frequency the clock had when first read.
    /// </summary>
    public class IccDevice : IHardwareAccessDevice
    {
        private readonly IIccTuningAccess iccAccess;

        public IccDevice(IIccTuningAccess iccAccess)
        {
            this.iccAccess = iccAccess;
        }

        public bool SuppliesDefaultValue
        {
            get { return false; }
        }

        public bool IsRealTimeDevice
        {
            get { return true; }
        }

        public bool PromiscuousListener
        {
            get { return false; }
        }

        public IEnumerable<TuningControlData> TuningControls
        {
            get
            {
                return this.iccAccess.SupportedClocks.Select(v => new TuningControlData
                {
                    ControlId = v.ControlId,
                    Settable = true,
                    RebootRequired = false,
                    Default = v.BootValue,
                    Active = v.CurrentValue,
                    AtBoot = v.BootValue,
                    SupportedValues = v.SupportedFrequencies.Select(f => f.DisplayFrequency).ToList()
                }).ToList();
            }
        }

        public WriteResult Write(uint controlId, decimal value)
        {
            if (!this.iccAccess.SupportedClocks.Any(v => v.ControlId == controlId))
            {
                return WriteResult.DontCare;
            }

            return this.iccAccess.WriteClock(controlId, value) ? WriteResult.Success : WriteResult.Failure;
        }
    }
}
