using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccess;

namespace BravaRex.HardwareAccessInterfaces
{
    /// <summary>
    /// The processor's run-time MSR controls: the turbo ratio limits of a turbo capable processor (one per active
    /// core count that TURBO_RATIO_LIMIT fills; settable where PLATFORM_INFO says they are programmable) and the power
    /// limit locks (read-only: a lock clears only at reset). Defaults are the values read when the device was created.
    /// </summary>
    public class MsrDevice : IHardwareAccessDevice
    {
        private const decimal MaximumRatio = 255;

        private static readonly uint[] RatioControls =
        {
            ControlId.CORE_FACTOR, ControlId.CORE_FACTOR2, ControlId.CORE_FACTOR3,
            ControlId.CORE_FACTOR4, ControlId.CORE_FACTOR5, ControlId.CORE_FACTOR6
        };

        private static readonly MsrFieldId[] RatioFields =
        {
            MsrFieldId.TURBO_RATIO_LIMIT_1C, MsrFieldId.TURBO_RATIO_LIMIT_2C, MsrFieldId.TURBO_RATIO_LIMIT_3C,
            MsrFieldId.TURBO_RATIO_LIMIT_4C, MsrFieldId.TURBO_RATIO_LIMIT_5C, MsrFieldId.TURBO_RATIO_LIMIT_6C
        };

        private static readonly Dictionary<uint, MsrFieldId> LockControls = new Dictionary<uint, MsrFieldId>
        {
            { ControlId.PKG_TDP_LOCK, MsrFieldId.PKG_TDP_LOCK },
            { ControlId.CORE_IA_TDP_LOCK, MsrFieldId.PLATFORM_POWER_IA_LIMIT },
            { ControlId.CORE_GFX_TDP_LOCK, MsrFieldId.PLATFORM_POWER_GFX_LIMIT },
        };

        private readonly IMsrAccess msrAccess;
        private readonly Dictionary<uint, MsrFieldId> fields = new Dictionary<uint, MsrFieldId>();
        private readonly Dictionary<uint, decimal> defaults = new Dictionary<uint, decimal>();
        private readonly List<decimal> ratioValues = new List<decimal>();

        public MsrDevice(IMsrAccess msrAccess, IPlatformInformation platformInformation)
        {
            this.msrAccess = msrAccess;
            if (platformInformation.IsTurboCapable)
            {
                for (int i = 0; i < RatioControls.Length && msrAccess.ReadMsr(RatioFields[i]) != 0; i++)
                {
                    this.fields[RatioControls[i]] = RatioFields[i];
                }

                if (msrAccess.ReadMsr(MsrFieldId.PLATFORM_INFO_PROGRAMMABLE_RATIO_LIMIT) != 0)
                {
                    decimal lowest = System.Math.Max(1, msrAccess.ReadMsr(MsrFieldId.PLATFORM_INFO_MAX_NON_TURBO_RATIO));
                    for (decimal ratio = lowest; ratio <= MaximumRatio; ratio++)
                    {
                        this.ratioValues.Add(ratio);
                    }
                }
            }

            foreach (var pair in LockControls.Where(v => msrAccess.IsMsrValidForThisPlatform(v.Value)))
            {
                this.fields[pair.Key] = pair.Value;
            }

            foreach (var pair in this.fields)
            {
                this.defaults[pair.Key] = msrAccess.ReadMsr(pair.Value);
            }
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
                return this.fields.Select(pair =>
                {
                    bool lockControl = LockControls.ContainsKey(pair.Key);
                    decimal active = this.msrAccess.ReadMsr(pair.Value);
                    return new TuningControlData
                    {
                        ControlId = pair.Key,
                        Settable = !lockControl && this.ratioValues.Count > 0,
                        RebootRequired = lockControl,
                        Default = this.defaults[pair.Key],
                        Active = active,
                        AtBoot = active,
                        SupportedValues = lockControl ? new List<decimal> { 0, 1 } : this.ratioValues.ToList()
                    };
                }).ToList();
            }
        }

        /// <summary>
        /// Writes a settable ratio limit into its MSR field.
        /// </summary>
        public WriteResult Write(uint controlId, decimal value)
        {
            MsrFieldId field;
            if (!this.fields.TryGetValue(controlId, out field))
            {
                return WriteResult.DontCare;
            }

            if (LockControls.ContainsKey(controlId) || !this.ratioValues.Contains(value))
            {
                Log.LogError("MSR control {0} cannot be set to {1}", controlId, value);
                return WriteResult.Failure;
            }

            return this.msrAccess.WriteMsr(field, (ulong)value) == 0 ? WriteResult.Success : WriteResult.Failure;
        }
    }
}
