using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccess;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareAccessInterfaces
{
    /// <summary>
    /// The BIOS settings: the controls ACPI describes that the SMI settings buffer holds. A write goes into the
    /// buffer and takes effect at the next boot; the BIOS supplies the defaults.
    /// </summary>
    public class BiosDevice : IHardwareAccessDevice
    {
        private readonly IAcpiHwInit acpiHwInit;
        private readonly ISmiHardwareService smiService;

        public BiosDevice(IAcpiHwInit acpiHwInit, ISmiHardwareService smiService)
        {
            this.acpiHwInit = acpiHwInit;
            this.smiService = smiService;
        }

        public bool SuppliesDefaultValue
        {
            get { return true; }
        }

        public bool IsRealTimeDevice
        {
            get { return false; }
        }

        public bool PromiscuousListener
        {
            get { return false; }
        }

        /// <summary>
        /// The controls with their values as the SMI buffer holds them now.
        /// </summary>
        public IEnumerable<TuningControlData> TuningControls
        {
            get
            {
                var settings = this.ReadSettings();
                var controls = new List<TuningControlData>();
                foreach (var control in this.acpiHwInit.AvailableControls)
                {
                    var setting = settings.Where(v => v.ControlId == control.ControlId).ToList();
                    if (setting.Count == 0)
                    {
                        continue;
                    }

                    decimal active = AcpiHwInit.DisplayOf(control, setting[0].SettingValue);
                    controls.Add(new TuningControlData
                    {
                        ControlId = control.ControlId,
                        Settable = true,
                        RebootRequired = true,
                        SupportsDynamicMode = control.SupportsDynamicMode,
                        Default = AcpiHwInit.DisplayOf(control, control.DefaultBiosValue),
                        Active = active,
                        AtBoot = active,
                        SupportedValues = control.SupportedValues.Select(v => v.DisplayValue).ToList()
                    });
                }

                return controls;
            }
        }

        /// <summary>
        /// Stores the BIOS value of a display value in the SMI settings buffer.
        /// </summary>
        public WriteResult Write(uint controlId, decimal value)
        {
            var control = this.acpiHwInit.AvailableControls.FirstOrDefault(v => v.ControlId == controlId);
            if (control == null)
            {
                return WriteResult.DontCare;
            }

            uint? hardwareValue = AcpiHwInit.HardwareOf(control, value);
            byte[] buffer = this.smiService.ReadValues();
            if (hardwareValue == null || buffer == null)
            {
                Log.LogError("BIOS write of control {0} = {1}: no such value or no settings buffer", controlId, value);
                return WriteResult.Failure;
            }

            var settings = SmiHardwareSerialization.FromReadValues(buffer).ToList();
            int index = settings.FindIndex(v => v.ControlId == controlId);
            if (index < 0)
            {
                return WriteResult.Failure;
            }

            settings[index] = new SmiSettingEntry { ControlId = controlId, SettingValue = hardwareValue.Value };
            var header = StructSerializer.RawDeserialize<SmiSettingsHeader>(buffer, 0);
            uint status = this.smiService.WriteValues(SmiHardwareSerialization.ToReadValues(header, settings));
            return status == 0 ? WriteResult.Success : WriteResult.Failure;
        }

        private List<SmiSettingEntry> ReadSettings()
        {
            byte[] buffer = this.smiService.ReadValues();
            return buffer == null ? new List<SmiSettingEntry>() : SmiHardwareSerialization.FromReadValues(buffer).ToList();
        }
    }
}
