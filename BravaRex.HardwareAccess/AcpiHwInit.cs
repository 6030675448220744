using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// The BIOS tuning controls that ACPI describes (GACI, with GDSV for discrete values) and the SMI command port (GSCV),
    /// read once.
    /// </summary>
    public class AcpiHwInit : IAcpiHwInit
    {
        private const byte RealtimeFlag = 0x1;
        private const byte DynamicModeFlag = 0x2;

        private readonly IAcpiHardwareService acpiService;
        private List<AcpiHardwareControlData> controls;

        public AcpiHwInit(IAcpiHardwareService acpiService)
        {
            this.acpiService = acpiService;
        }

        public IEnumerable<AcpiHardwareControlData> AvailableControls
        {
            get { return this.controls ?? (this.controls = this.ReadControls()); }
        }

        public uint SmiAddress
        {
            get { return this.acpiService.GetSmiCommandValue(); }
        }

        /// <summary>
        /// A BIOS display value as a number: a signed 32-bit value with precision decimal places.
        /// </summary>
        internal static decimal ToDisplay(decimal value, uint precision)
        {
            for (uint i = 0; i < precision; i++)
            {
                value /= 10;
            }

            return value;
        }

        internal static decimal ToDisplay(uint value, uint precision)
        {
            return ToDisplay((decimal)(int)value, precision);
        }

        /// <summary>
        /// The display value of a BIOS value, or of the nearest BIOS value the control has.
        /// </summary>
        internal static decimal DisplayOf(AcpiHardwareControlData control, uint hardwareValue)
        {
            var setting = control.SupportedValues.FirstOrDefault(v => v.HardwareValue == hardwareValue)
                ?? control.SupportedValues.OrderBy(v => Math.Abs((long)v.HardwareValue - hardwareValue)).First();
            return setting.DisplayValue;
        }

        /// <summary>
        /// The BIOS value of a display value, or null when the control has no such value.
        /// </summary>
        internal static uint? HardwareOf(AcpiHardwareControlData control, decimal displayValue)
        {
            var setting = control.SupportedValues.FirstOrDefault(v => v.DisplayValue == displayValue);
            return setting == null ? (uint?)null : setting.HardwareValue;
        }

        private List<AcpiHardwareControlData> ReadControls()
        {
            uint errorCode;
            byte[] buffer;
            this.acpiService.GetAvailableControls(out errorCode, out buffer);
            if (errorCode != 0 || buffer == null)
            {
                Log.LogWarning("ACPI reported no tuning controls (error {0})", errorCode);
                return new List<AcpiHardwareControlData>();
            }

            var result = new List<AcpiHardwareControlData>();
            foreach (AcpiControlInfo info in AcpiHardwareSerialization.FromGetAvailableControls(buffer))
            {
                var values = this.ReadDiscreteValues(info) ?? RangeValues(info);
                if (values.Count == 0)
                {
                    continue;
                }

                result.Add(new AcpiHardwareControlData
                {
                    ControlId = info.Id,
                    DefaultBiosValue = info.DefaultValue,
                    SupportsRealtime = (info.Flags & RealtimeFlag) != 0,
                    SupportsDynamicMode = (info.Flags & DynamicModeFlag) != 0,
                    SupportedValues = values
                });
            }

            Log.LogInformation("ACPI describes {0} tuning controls", result.Count);
            return result;
        }

        private List<AcpiHardwareControlSetting> ReadDiscreteValues(AcpiControlInfo info)
        {
            uint errorCode;
            byte[] buffer;
            this.acpiService.GetSupportedDiscreteValues(info.Id, out errorCode, out buffer);
            if (errorCode != 0 || buffer == null)
            {
                return null;
            }

            return AcpiHardwareSerialization.FromGetSupportedDiscreteValues(buffer)
                .Select(v => new AcpiHardwareControlSetting { HardwareValue = v.BiosValue, DisplayValue = ToDisplay(v.DisplayValue, info.Precision) })
                .ToList();
        }

        /// <summary>
        /// ValueCount BIOS values evenly spaced from the minimum to the maximum, each displayed as
        /// MinDisplay + (bios - MinData) * (MaxDisplay - MinDisplay) / (MaxData - MinData).
        /// </summary>
        private static List<AcpiHardwareControlSetting> RangeValues(AcpiControlInfo info)
        {
            var values = new List<AcpiHardwareControlSetting>();
            int count = info.ValueCount == AcpiHwConstants.DiscreteValuesFlag ? 0 : info.ValueCount;
            long hardwareSpan = (long)info.MaximumBiosValue - info.MinimumBiosValue;
            decimal displaySpan = (decimal)(int)info.MaximumDisplayValue - (int)info.MinimumDisplayValue;
            for (int i = 0; i < count; i++)
            {
                long hardware = info.MinimumBiosValue + (count == 1 ? 0 : hardwareSpan * i / (count - 1));
                decimal display = (int)info.MinimumDisplayValue + (hardwareSpan == 0 ? 0 : (hardware - info.MinimumBiosValue) * displaySpan / hardwareSpan);
                values.Add(new AcpiHardwareControlSetting { HardwareValue = (uint)hardware, DisplayValue = ToDisplay(display, info.Precision) });
            }

            return values;
        }
    }
}
