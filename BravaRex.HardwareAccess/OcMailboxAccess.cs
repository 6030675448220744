using System.Collections.Generic;
using BravaRex.Common;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// Overclocking mailbox fields by name. Per domain (the command's first parameter), command 0x01 reads the
    /// capabilities (bits 0-7 overclocking ratio limit, bit 8 ratio, bit 9 voltage override, bit 10 voltage offset) and commands
    /// 0x10/0x11 read/write the settings (bits 0-7 maximum ratio, 8-19 voltage target, 20 voltage mode
    /// (1 = override), 21-31 voltage offset; voltages in 1/1024 V).
    /// </summary>
    public class OcMailboxAccess : IOcMailboxAccess
    {
        private const byte ReadCapabilities = 0x01;
        private const byte ReadSettings = 0x10;
        private const byte WriteSettings = 0x11;
        private const byte RatioBit = 8;
        private const byte VoltageOverrideBit = 9;
        private const byte VoltageOffsetBit = 10;

        private static readonly Dictionary<MailboxFieldId, MailboxFieldInfo> Fields = new Dictionary<MailboxFieldId, MailboxFieldInfo>
        {
            { MailboxFieldId.IaCoreVoltageMode, Field(MailboxDomain.IaCore, 20, 1, VoltageOverrideBit) },
            { MailboxFieldId.IaCoreVoltageOffset, Field(MailboxDomain.IaCore, 21, 11, VoltageOffsetBit) },
            { MailboxFieldId.GtOcRatioLimit, Field(MailboxDomain.Gt, 0, 8, RatioBit, ReadCapabilities) },
            { MailboxFieldId.GtMaxRatio, Field(MailboxDomain.Gt, 0, 8, RatioBit) },
            { MailboxFieldId.GtVoltageTarget, Field(MailboxDomain.Gt, 8, 12, VoltageOverrideBit) },
            { MailboxFieldId.GtVoltageMode, Field(MailboxDomain.Gt, 20, 1, VoltageOverrideBit) },
            { MailboxFieldId.GtVoltageOffset, Field(MailboxDomain.Gt, 21, 11, VoltageOffsetBit) },
            { MailboxFieldId.RingOcRatioLimit, Field(MailboxDomain.Ring, 0, 8, RatioBit, ReadCapabilities) },
            { MailboxFieldId.RingMaxRatio, Field(MailboxDomain.Ring, 0, 8, RatioBit) },
            { MailboxFieldId.RingVoltageMode, Field(MailboxDomain.Ring, 20, 1, VoltageOverrideBit) },
            { MailboxFieldId.RingVoltageOffset, Field(MailboxDomain.Ring, 21, 11, VoltageOffsetBit) },
        };

        private readonly IOcMailboxService mailboxService;

        public OcMailboxAccess(IOcMailboxService mailboxService)
        {
            this.mailboxService = mailboxService;
        }

        public bool RatioSupported(MailboxDomain domain)
        {
            return this.HasCapability(domain, RatioBit);
        }

        public bool VoltageOverrideSupported(MailboxDomain domain)
        {
            return this.HasCapability(domain, VoltageOverrideBit);
        }

        public bool VoltageOffsetSupported(MailboxDomain domain)
        {
            return this.HasCapability(domain, VoltageOffsetBit);
        }

        public bool IsMailboxValidForThisPlatform(MailboxFieldId fieldId)
        {
            MailboxFieldInfo info = Fields[fieldId];
            return this.HasCapability(info.Domain, info.CapabilityBit);
        }

        public uint ReadWholeMailboxValue(MailboxFieldId fieldId)
        {
            MailboxFieldInfo info = Fields[fieldId];
            return this.mailboxService.ReadMailbox(new MailboxData { Command = info.ReadCommand, Param1 = (byte)info.Domain });
        }

        public uint ReadMailboxValue(MailboxFieldId fieldId)
        {
            MailboxFieldInfo info = Fields[fieldId];
            return (this.ReadWholeMailboxValue(fieldId) >> info.Offset) & Mask(info.NumBits);
        }

        /// <summary>
        /// Replaces the field's bits in the domain's settings; returns the mailbox completion code (0 = pass).
        /// </summary>
        public uint WriteMailboxValue(MailboxFieldId fieldId, uint value)
        {
            MailboxFieldInfo info = Fields[fieldId];
            uint mask = Mask(info.NumBits) << info.Offset;
            uint data = (this.ReadWholeMailboxValue(fieldId) & ~mask) | ((value << info.Offset) & mask);
            return this.mailboxService.WriteMailbox(new MailboxData { Data = data, Command = info.WriteCommand, Param1 = (byte)info.Domain });
        }

        public MailboxFieldInfo GetFieldInfo(MailboxFieldId id)
        {
            return Fields[id];
        }

        /// <summary>
        /// A settings field, or with the capabilities command a read-only capability field (no write command).
        /// </summary>
        private static MailboxFieldInfo Field(MailboxDomain domain, byte offset, byte numBits, byte capabilityBit, byte readCommand = ReadSettings)
        {
            return new MailboxFieldInfo
            {
                Domain = domain,
                ReadCommand = readCommand,
                WriteCommand = readCommand == ReadSettings ? WriteSettings : (byte)0,
                Offset = offset,
                NumBits = numBits,
                CapabilityBit = capabilityBit
            };
        }

        private static uint Mask(byte numBits)
        {
            return numBits >= 32 ? uint.MaxValue : (1u << numBits) - 1;
        }

        /// <summary>
        /// A domain's capability bit; false where the mailbox cannot be reached.
        /// </summary>
        private bool HasCapability(MailboxDomain domain, byte bit)
        {
            try
            {
                uint capabilities = this.mailboxService.ReadMailbox(new MailboxData { Command = ReadCapabilities, Param1 = (byte)domain });
                return ((capabilities >> bit) & 1) != 0;
            }
            catch (DriverAccessException e)
            {
                Log.LogWarning("OC mailbox capabilities of {0} unavailable: {1}", domain, e.Message);
                return false;
            }
        }
    }
}
