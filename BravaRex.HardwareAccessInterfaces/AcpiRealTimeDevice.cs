using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccess;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareAccessInterfaces
{
    /// <summary>
    /// The BIOS controls that ACPI reads and writes at run time (CDRD/CDWR): a write takes effect at once.
    /// </summary>
    public class AcpiRealTimeDevice : IHardwareAccessDevice
    {
        private readonly IAcpiHwInit acpiHwInit;
        private readonly IAcpiHardwareService acpiService;

        public AcpiRealTimeDevice(IAcpiHwInit acpiHwInit, IAcpiHardwareService acpiService)
        {
            this.acpiHwInit = acpiHwInit;
            this.acpiService = acpiService;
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

        /// <summary>
        /// The real-time controls that read, with their current values.
        /// </summary>
        public IEnumerable<TuningControlData> TuningControls
        {
            get
            {
                var controls = new List<TuningControlData>();
                foreach (var control in this.acpiHwInit.AvailableControls.Where(v => v.SupportsRealtime))
                {
                    uint errorCode;
                    byte[] buffer = this.acpiService.Read(control.ControlId, out errorCode);
                    if (errorCode != 0 || buffer == null)
                    {
                        continue;
                    }

                    decimal active = AcpiHwInit.DisplayOf(control, AcpiHardwareSerialization.FromReadBiosSetting(buffer).CurrentValue);
                    controls.Add(new TuningControlData
                    {
                        ControlId = control.ControlId,
                        Settable = true,
                        RebootRequired = false,
                        Default = AcpiHwInit.DisplayOf(control, control.DefaultBiosValue),
                        Active = active,
                        AtBoot = active,
                        SupportedValues = control.SupportedValues.Select(v => v.DisplayValue).ToList()
                    });
                }

                return controls;
            }
        }

        public WriteResult Write(uint controlId, decimal value)
        {
            var control = this.acpiHwInit.AvailableControls.FirstOrDefault(v => v.ControlId == controlId && v.SupportsRealtime);
            if (control == null)
            {
                return WriteResult.DontCare;
            }

            uint? hardwareValue = AcpiHwInit.HardwareOf(control, value);
            if (hardwareValue == null)
            {
                return WriteResult.Failure;
            }

            uint errorCode;
            uint status = this.acpiService.Write(controlId, hardwareValue.Value, out errorCode);
            if (status != 0 || errorCode != 0)
            {
                Log.LogError("ACPI real-time write of control {0} = {1} failed: {2}/{3}", controlId, value, status, errorCode);
                return WriteResult.Failure;
            }

            return WriteResult.Success;
        }
    }
}
