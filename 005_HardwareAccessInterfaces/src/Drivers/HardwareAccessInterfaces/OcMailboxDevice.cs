using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccess;

namespace BravaRex.HardwareAccessInterfaces
{
    /// <summary>
    /// The overclocking mailbox's run-time controls: per domain the ratio, the voltage mode (1 = override), the
    /// override voltage and the voltage offset (both in mV), each where the domain's capabilities have it. Defaults
    /// are the values read when the device was created.
    /// </summary>
    public class OcMailboxDevice : IHardwareAccessDevice
    {
        private static readonly Dictionary<uint, MailboxFieldId> Controls = new Dictionary<uint, MailboxFieldId>
        {
            { ControlId.IACORE_VOLTAGE_MODE, MailboxFieldId.IaCoreVoltageMode },
            { ControlId.TURBO_VOLTAGE_OVERRIDE, MailboxFieldId.IaCoreVoltageTarget },
            { ControlId.IACORE_VOLTAGE_OFFSET, MailboxFieldId.IaCoreVoltageOffset },
            { ControlId.GRAPHICS_RATIO, MailboxFieldId.GtMaxRatio },
            { ControlId.GRAPHICS_VOLTAGE_MODE, MailboxFieldId.GtVoltageMode },
            { ControlId.GRAPHICS_VOLTAGE_OVERRIDE, MailboxFieldId.GtVoltageTarget },
            { ControlId.GRAPHICS_VOLTAGE_OFFSET, MailboxFieldId.GtVoltageOffset },
            { ControlId.UNCORE_PERFORMANCE_RATIO, MailboxFieldId.RingMaxRatio },
            { ControlId.RING_VOLTAGE_MODE, MailboxFieldId.RingVoltageMode },
            { ControlId.RING_VOLTAGE_OFFSET, MailboxFieldId.RingVoltageOffset },
        };

        private readonly IOcMailboxAccess mailboxAccess;
        private readonly Dictionary<uint, decimal> defaults = new Dictionary<uint, decimal>();

        public OcMailboxDevice(IOcMailboxAccess mailboxAccess)
        {
            this.mailboxAccess = mailboxAccess;
            foreach (var pair in Controls.Where(v => mailboxAccess.IsMailboxValidForThisPlatform(v.Value)))
            {
                this.defaults[pair.Key] = this.ToDisplay(pair.Value, mailboxAccess.ReadMailboxValue(pair.Value));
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
                    MailboxFieldId field = Controls[pair.Key];
                    decimal active = this.ToDisplay(field, this.mailboxAccess.ReadMailboxValue(field));
                    return new TuningControlData
                    {
                        ControlId = pair.Key,
                        Settable = true,
                        RebootRequired = false,
                        Default = pair.Value,
                        Active = active,
                        AtBoot = active,
                        SupportedValues = this.SupportedValues(field)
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

            MailboxFieldId field = Controls[controlId];
            uint code = this.mailboxAccess.WriteMailboxValue(field, this.ToHardware(field, value));
            if (code != 0)
            {
                Log.LogError("OC mailbox write of control {0} = {1} completed with {2}", controlId, value, code);
                return WriteResult.Failure;
            }

            return WriteResult.Success;
        }

        /// <summary>
        /// Every value the field's bits hold, as displayed.
        /// </summary>
        private List<decimal> SupportedValues(MailboxFieldId field)
        {
            int bits = this.mailboxAccess.GetFieldInfo(field).NumBits;
            return Enumerable.Range(0, 1 << bits).Select(v => this.ToDisplay(field, (uint)v)).Distinct().OrderBy(v => v).ToList();
        }

        /// <summary>
        /// Voltages are in 1/1024 V (offsets signed): shown in whole mV, which round-trip to the same raw value.
        /// </summary>
        private decimal ToDisplay(MailboxFieldId field, uint raw)
        {
            MailboxFieldInfo info = this.mailboxAccess.GetFieldInfo(field);
            if (info.NumBits == 11)
            {
                int signed = raw >= 1024 ? (int)raw - 2048 : (int)raw;
                return Math.Round(signed * 1000m / 1024m);
            }

            return info.NumBits == 12 ? Math.Round(raw * 1000m / 1024m) : raw;
        }

        private uint ToHardware(MailboxFieldId field, decimal value)
        {
            MailboxFieldInfo info = this.mailboxAccess.GetFieldInfo(field);
            if (info.NumBits == 11 || info.NumBits == 12)
            {
                return (uint)(int)Math.Round(value * 1024m / 1000m) & ((1u << info.NumBits) - 1);
            }

            return (uint)value;
        }
    }
}
