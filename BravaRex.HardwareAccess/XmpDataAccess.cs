using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// The memory XMP profiles that the BIOS reports through ACPI (profiles 1 and 2), read once.
    /// </summary>
    public class XmpDataAccess : IXmpDataAccess
    {
        private readonly IAcpiHardwareService acpiService;
        private List<XmpControlData> profile1;
        private List<XmpControlData> profile2;

        public XmpDataAccess(IAcpiHardwareService acpiService)
        {
            this.acpiService = acpiService;
        }

        /// <summary>
        /// Profile 1's values; empty when the BIOS has none.
        /// </summary>
        public IEnumerable<XmpControlData> Profile1Values
        {
            get { return this.profile1 ?? (this.profile1 = this.ReadProfile(1)); }
        }

        public IEnumerable<XmpControlData> Profile2Values
        {
            get { return this.profile2 ?? (this.profile2 = this.ReadProfile(2)); }
        }

        private List<XmpControlData> ReadProfile(uint profileId)
        {
            uint errorCode;
            byte[] buffer;
            this.acpiService.GetXmpData(profileId, out errorCode, out buffer);
            if (errorCode != 0 || buffer == null)
            {
                Log.LogInformation("No XMP profile {0} (error {1})", profileId, errorCode);
                return new List<XmpControlData>();
            }

            return AcpiHardwareSerialization.FromGetXmpData(buffer).Select(v => new XmpControlData
            {
                ControlId = v.ControlId,
                Precision = v.Precision,
                Value = v.DisplayValue,
                FormattedValue = AcpiHwInit.ToDisplay(v.DisplayValue, v.Precision)
            }).ToList();
        }
    }
}
