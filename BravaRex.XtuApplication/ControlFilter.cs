using System.Collections.Generic;
using BravaRex.Common;
using BravaRex.HardwareAccess;
using System.Linq;

namespace BravaRex.XtuApplication
{
    public class ControlFilter : IControlFilter
    {
        static readonly decimal SandyBridgeMaxRatio = 59M;
        static readonly decimal SandyBridgeEMaxRatio = 57M;
        static readonly decimal IvyBridgeMaxRatio = 63M;
        static readonly decimal HaswellMaxRatio = 80M;

        readonly IPlatformInformation platformInfo;

        public ControlFilter(IPlatformInformation platformInformation)
        {
            Contract.Assert(platformInformation != null, "platformInformation must not be null");
            this.platformInfo = platformInformation;
        }

        public IList<TuningControlData> FilterControlList(IList<TuningControlData> controlList)
        {
            var controls = controlList.ToList();

            // Filter for XOC supported bins.
            if (this.platformInfo.NumAllowedOCTurboBins > -1)
            {
                foreach (var ratioControl in controls.Where(v => v.ControlId.IsTurboRatioControl() || v.ControlId == ControlId.RatioProcessorCoreMax))
                {
                    // Keep the defaults but limit.
                    var values = ratioControl.SupportedValues.ToList();
                    values.RemoveAll(v => v > ratioControl.Default + this.platformInfo.NumAllowedOCTurboBins);
                    ratioControl.SupportedValues = values;
                }
            }

            // Filter max turbo ratio values based on SKU family to sanitize WMI calls.
            var processorFamilyMaxTurbo = GetMaximumTurboRatio(this.platformInfo.ProcessorFamily);
            foreach (var ratioControl in controls.Where(v => v.ControlId.IsTurboRatioControl() || v.ControlId == ControlId.RatioProcessorCoreMax))
            {
                var values = ratioControl.SupportedValues.ToList();
                values.RemoveAll(v => v > processorFamilyMaxTurbo);
                ratioControl.SupportedValues = values;
            }

            // Turbo OC Sync is merged into the surface level Max turbo frequency within the UI and therefore does not need to be accessible at this level.
            controls.RemoveAll(v => v.ControlId == ControlId.TURBO_OC_SYNC);

            return controls;
        }

        // Max Turbo frequency for supported processor families.
        static decimal GetMaximumTurboRatio(ProcessorFamily procFamily)
        {
            switch (procFamily)
            {
                case ProcessorFamily.SandyBridge:
                    return SandyBridgeMaxRatio;
                case ProcessorFamily.SandyBridgeE:
                    return SandyBridgeEMaxRatio;
                case ProcessorFamily.IvyBridge:
                    return IvyBridgeMaxRatio;
                case ProcessorFamily.Haswell:
                    return HaswellMaxRatio;
                default:
                    return decimal.MaxValue;
            }
        }
    }
}
