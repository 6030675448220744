using System.Collections.Generic;
using BravaRex.Common;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareAccessInterfaces
{
    /// <summary>
    /// MSR fields by name over the MSR service, and the processor's identity from CPUID leaf 1.
    /// </summary>
    public class MsrAccess : IMsrAccess
    {
        private static readonly Dictionary<MsrFieldId, MsrFieldInfo> Fields = new Dictionary<MsrFieldId, MsrFieldInfo>
        {
            { MsrFieldId.CORE_THREAD_COUNT_THREADS, Field(0x35, 0, 16) },
            { MsrFieldId.CORE_THREAD_COUNT_CORES, Field(0x35, 16, 16) },
            { MsrFieldId.BIOS_SIGN_ID_MICROCODE, Field(0x8B, 32, 32) },
            { MsrFieldId.PLATFORM_INFO_MAX_NON_TURBO_RATIO, Field(0xCE, 8, 8) },
            { MsrFieldId.PLATFORM_INFO_PROGRAMMABLE_RATIO_LIMIT, Field(0xCE, 28, 1) },
            { MsrFieldId.PLATFORM_INFO_CONFIG_TDP_LEVELS, Field(0xCE, 33, 2, ProcessorModel.IVYBRIDGE) },
            { MsrFieldId.FLEX_RATIO_OC_BINS, Field(0x194, 17, 3) },
            { MsrFieldId.PERF_STATUS_RATIO, Field(0x198, 8, 8) },
            { MsrFieldId.PERF_STATUS_VOLTAGE, Field(0x198, 32, 16, ProcessorModel.SANDYBRIDGE) },
            { MsrFieldId.THERM_STATUS_READOUT, Field(0x19C, 16, 7) },
            { MsrFieldId.MISC_ENABLE_EIST, Field(0x1A0, 16, 1) },
            { MsrFieldId.MISC_ENABLE_TURBO_DISABLE, Field(0x1A0, 38, 1) },
            { MsrFieldId.TEMPERATURE_TARGET_TJ_MAX, Field(0x1A2, 16, 8) },
            { MsrFieldId.TURBO_RATIO_LIMIT_1C, Field(0x1AD, 0, 8) },
            { MsrFieldId.TURBO_RATIO_LIMIT_2C, Field(0x1AD, 8, 8) },
            { MsrFieldId.TURBO_RATIO_LIMIT_3C, Field(0x1AD, 16, 8) },
            { MsrFieldId.TURBO_RATIO_LIMIT_4C, Field(0x1AD, 24, 8) },
            { MsrFieldId.TURBO_RATIO_LIMIT_5C, Field(0x1AD, 32, 8) },
            { MsrFieldId.TURBO_RATIO_LIMIT_6C, Field(0x1AD, 40, 8) },
            { MsrFieldId.MCH_BAR_PKG_POWER_SKU_UNIT_MSR, Field(0x606, 0, 4, ProcessorModel.SANDYBRIDGE) },
            { MsrFieldId.MCH_BAR_TURBO_POWER_LIMIT_MSR, Field(0x610, 15, 1, ProcessorModel.SANDYBRIDGE) },
            { MsrFieldId.PKG_TDP_LOCK, Field(0x610, 63, 1, ProcessorModel.SANDYBRIDGE) },
            { MsrFieldId.PLATFORM_POWER_IA_LIMIT, Field(0x638, 31, 1, ProcessorModel.SANDYBRIDGE) },
            { MsrFieldId.PLATFORM_POWER_GFX_LIMIT, Field(0x640, 31, 1, ProcessorModel.SANDYBRIDGE) },
        };

        private readonly IMsrService msrService;

        public MsrAccess(IMsrService msrService)
        {
            this.msrService = msrService;
        }

        /// <summary>
        /// Reads a field; a field this processor does not have reads 0.
        /// </summary>
        public ulong ReadMsr(MsrFieldId fieldId)
        {
            if (!this.IsMsrValidForThisPlatform(fieldId))
            {
                return 0;
            }

            MsrFieldInfo info = Fields[fieldId];
            return this.ReadMsr(info.Address, info.Offset, info.NumBits);
        }

        public ulong ReadMsr(ulong address, byte offset, byte numBits)
        {
            return (this.msrService.ReadRawMsr(address) >> offset) & Mask(numBits);
        }

        public ulong ReadMsr(ulong address)
        {
            return this.msrService.ReadRawMsr(address);
        }

        /// <summary>
        /// Replaces the field's bits in its register, keeping the others; returns the service status (0 = success).
        /// </summary>
        public uint WriteMsr(MsrFieldId fieldId, ulong value)
        {
            MsrFieldInfo info = Fields[fieldId];
            ulong mask = Mask(info.NumBits) << info.Offset;
            ulong raw = this.msrService.ReadRawMsr(info.Address);
            return this.msrService.WriteRawMsr(info.Address, (raw & ~mask) | ((value << info.Offset) & mask));
        }

        public MsrMultiCoreReadOutput ReadMultiCoreMsr(MsrMultiCoreRead input)
        {
            return this.msrService.ReadRawMultiCoreMsr(StructSerializer.RawSerialize(input));
        }

        public uint WriteMultiCoreMsr(MsrFieldId fieldId, ulong affinity, ulong andMask, ulong dataOrMask)
        {
            return this.msrService.WriteRawMultiCoreMsr((uint)Fields[fieldId].Address, affinity, andMask, dataOrMask);
        }

        public List<uint> ReadCpuInfo(uint infoType)
        {
            return this.msrService.ReadCpuInfo(infoType);
        }

        public CpuPerCoreIdResults ReadPerCoreCpuInfo(ulong affinity, int infoType, int infoParam)
        {
            return this.msrService.ReadPerCoreCpuInfo(affinity, infoType, infoParam);
        }

        public MsrFieldInfo GetFieldInfo(MsrFieldId id)
        {
            return Fields[id];
        }

        /// <summary>
        /// The CPUID leaf 1 signature and feature words.
        /// </summary>
        public string ReadRawInfo()
        {
            List<uint> info = this.ReadCpuInfo(1);
            return string.Format("CPUID 1: {0}", string.Join(" ", info.ConvertAll(v => v.ToString("X8")).ToArray()));
        }

        public ProcessorFamily GetProcessorFamily()
        {
            switch (this.GetDisplayModel())
            {
                case 0x2A:
                    return ProcessorFamily.SandyBridge;
                case 0x2D:
                    return ProcessorFamily.SandyBridgeE;
                case 0x3A:
                case 0x3E:
                    return ProcessorFamily.IvyBridge;
                case 0x3C:
                case 0x3F:
                case 0x45:
                case 0x46:
                    return ProcessorFamily.Haswell;
                default:
                    return ProcessorFamily.Unknown;
            }
        }

        public ProcessorModel GetProcessorModel()
        {
            switch (this.GetDisplayModel())
            {
                case 0x2A:
                case 0x2D:
                    return ProcessorModel.SANDYBRIDGE;
                case 0x3A:
                case 0x3E:
                    return ProcessorModel.IVYBRIDGE;
                case 0x3C:
                case 0x3F:
                case 0x45:
                case 0x46:
                    return ProcessorModel.HASWELL;
                case 0x3D:
                case 0x47:
                case 0x4F:
                case 0x56:
                    return ProcessorModel.BROADWELL;
                default:
                    return ProcessorModel.UNKNOWN;
            }
        }

        public uint GetProcessorStepping()
        {
            return this.ReadSignature() & 0xF;
        }

        /// <summary>
        /// True when the table has the field and this processor model is not older than the field.
        /// </summary>
        public bool IsMsrValidForThisPlatform(MsrFieldId fieldId)
        {
            MsrFieldInfo info;
            return Fields.TryGetValue(fieldId, out info)
                && (info.FirstModel == ProcessorModel.UNKNOWN || this.GetProcessorModel() >= info.FirstModel);
        }

        private static MsrFieldInfo Field(ulong address, byte offset, byte numBits, ProcessorModel firstModel = ProcessorModel.UNKNOWN)
        {
            return new MsrFieldInfo { Address = address, Offset = offset, NumBits = numBits, FirstModel = firstModel };
        }

        private static ulong Mask(byte numBits)
        {
            return numBits >= 64 ? ulong.MaxValue : (1UL << numBits) - 1;
        }

        private uint ReadSignature()
        {
            List<uint> info = this.ReadCpuInfo(1);
            return info.Count > 0 ? info[0] : 0;
        }

        /// <summary>
        /// The family 6 model number (extended model in the high nibble); 0 for other families.
        /// </summary>
        private uint GetDisplayModel()
        {
            uint signature = this.ReadSignature();
            return ((signature >> 8) & 0xF) == 6 ? ((signature >> 4) & 0xF) | ((signature >> 12) & 0xF0) : 0;
        }
    }
}
