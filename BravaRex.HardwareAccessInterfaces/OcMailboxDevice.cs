using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccess;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareAccessInterfaces
{
    /// <summary>
    /// The overclocking mailbox's run-time controls, each where its domain's capabilities have it: the ring and
    /// graphics ratios (up to the domain's overclocking ratio limit), the voltage modes (1 = static), the graphics
    /// override voltage (V) and the voltage offsets (mV). Defaults are the values read when the device was created.
    /// </summary>
    public class OcMailboxDevice : IHardwareAccessDevice
    {
        private static readonly Dictionary<uint, MailboxFieldId> Controls = new Dictionary<uint, MailboxFieldId>
        {
            { ControlId.IACORE_VOLTAGE_MODE, MailboxFieldId.IaCoreVoltageMode },
            { ControlId.IACORE_VOLTAGE_OFFSET, MailboxFieldId.IaCoreVoltageOffset },
            { ControlId.GRAPHICS_RATIO, MailboxFieldId.GtMaxRatio },
            { ControlId.GRAPHICS_VOLTAGE_MODE, MailboxFieldId.GtVoltageMode },
            { ControlId.GRAPHICS_VOLTAGE_OVERRIDE, MailboxFieldId.GtVoltageTarget },
            { ControlId.GRAPHICS_VOLTAGE_OFFSET, MailboxFieldId.GtVoltageOffset },
            { ControlId.UNCORE_PERFORMANCE_RATIO, MailboxFieldId.RingMaxRatio },
            { ControlId.RING_VOLTAGE_MODE, MailboxFieldId.RingVoltageMode },
            { ControlId.RING_VOLTAGE_OFFSET, MailboxFieldId.RingVoltageOffset },
        };

        private static readonly Dictionary<MailboxFieldId, MailboxFieldId> RatioLimits = new Dictionary<MailboxFieldId, MailboxFieldId>
        {
            { MailboxFieldId.GtMaxRatio, MailboxFieldId.GtOcRatioLimit },
            { MailboxFieldId.RingMaxRatio, MailboxFieldId.RingOcRatioLimit },
        };

        private readonly IOcMailboxAccess mailboxAccess;
        private readonly Dictionary<uint, decimal> defaults = new Dictionary<uint, decimal>();
        private readonly Dictionary<uint, List<decimal>> supportedValues = new Dictionary<uint, List<decimal>>();

        public OcMailboxDevice(IOcMailboxAccess mailboxAccess)
        {
            this.mailboxAccess = mailboxAccess;
            foreach (var pair in Controls.Where(v => mailboxAccess.IsMailboxValidForThisPlatform(v.Value)))
            {
                MailboxFieldInfo info = mailboxAccess.GetFieldInfo(pair.Value);
                MailboxFieldId limit;
                uint count = RatioLimits.TryGetValue(pair.Value, out limit) ? mailboxAccess.ReadMailboxValue(limit) + 1 : 1u << info.NumBits;
                this.supportedValues[pair.Key] = Enumerable.Range(0, (int)count).Select(v => ToDisplay(info, (uint)v)).Distinct().OrderBy(v => v).ToList();
                this.defaults[pair.Key] = ToDisplay(info, mailboxAccess.ReadMailboxValue(pair.Value));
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
                return this.defaults.Select(pair =>
                {
                    MailboxFieldId mailboxField = Controls[pair.Key];
                    decimal active = ToDisplay(this.mailboxAccess.GetFieldInfo(mailboxField), this.mailboxAccess.ReadMailboxValue(mailboxField));
                    return new TuningControlData
                    {
                        ControlId = pair.Key,
                        Settable = true,
                        RebootRequired = false,
                        Default = pair.Value,
                        Active = active,
                        AtBoot = active,
                        SupportedValues = this.supportedValues[pair.Key]
                    };
                }).ToList();
            }
        }

        public WriteResult Write(uint controlId, decimal value)
        {
            if (!this.defaults.ContainsKey(controlId))
            {
                return WriteResult.DontCare;
            }

            if (!this.supportedValues[controlId].Contains(value))
            {
                return WriteResult.Failure;
            }

            MailboxFieldId field = Controls[controlId];
            uint code = this.mailboxAccess.WriteMailboxValue(field, ToHardware(this.mailboxAccess.GetFieldInfo(field), value));
            if (code != (uint)MailboxCompletionCode.Pass)
            {
                Log.LogError("OC mailbox write of control {0} = {1} completed with {2}", controlId, value, code);
                return WriteResult.Failure;
            }

            return WriteResult.Success;
        }

        /// <summary>
        /// Voltages are in 1/1024 V: the 11-bit offsets (signed) shown in whole mV, the 12-bit targets in V to the mV;
        /// either way a shown value writes back as the raw value it came from.
        /// </summary>
        private static decimal ToDisplay(MailboxFieldInfo info, uint raw)
        {
            if (info.NumBits == 11)
            {
                int signed = raw >= 1024 ? (int)raw - 2048 : (int)raw;
                return Math.Round(signed * 1000m / 1024m);
            }

            return info.NumBits == 12 ? Math.Round(raw * 1000m / 1024m) / 1000m : raw;
        }

        private static uint ToHardware(MailboxFieldInfo info, decimal value)
        {
            if (info.NumBits == 11 || info.NumBits == 12)
            {
                decimal millivolts = info.NumBits == 12 ? value * 1000m : value;
                return (uint)(int)Math.Round(millivolts * 1024m / 1000m) & ((1u << info.NumBits) - 1);
            }

            return (uint)value;
        }
    }
}
