using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// The processor's facts, read once by Initialize from CPUID and MSRs.
    /// </summary>
    public class PlatformInformation : IPlatformInformation
    {
        /// <summary>
        /// FLEX_RATIO's overclocking bins value of a fully unlocked part.
        /// </summary>
        private const uint UnlimitedOcBins = 7;

        private readonly IMsrAccess msrAccess;

        public PlatformInformation(IMsrAccess msrAccess)
        {
            this.msrAccess = msrAccess;
        }

        public bool IsUnlockedPart { get; private set; }

        public bool IsTurboCapable { get; private set; }

        public bool EistIsEnabled { get; private set; }

        public bool TurboIsEnabled { get; private set; }

        public bool IsConfigTdpSupported { get; private set; }

        public bool IsMemoryRatioMultiplierSupported { get; private set; }

        public ProcessorFamily ProcessorFamily { get; private set; }

        public ProcessorModel ProcessorModel { get; private set; }

        public uint NumPhysicalCpuCores { get; private set; }

        public uint NumLogicalCpuCores { get; private set; }

        /// <summary>
        /// Turbo bins above the fused ratios; -1 for a fully unlocked part.
        /// </summary>
        public int NumAllowedOCTurboBins { get; private set; }

        public int MicrocodeUpdate { get; private set; }

        public void Initialize()
        {
            this.ProcessorFamily = this.msrAccess.GetProcessorFamily();
            this.ProcessorModel = this.msrAccess.GetProcessorModel();
            this.NumPhysicalCpuCores = (uint)this.msrAccess.ReadMsr(MsrFieldId.CORE_THREAD_COUNT_CORES);
            this.NumLogicalCpuCores = (uint)this.msrAccess.ReadMsr(MsrFieldId.CORE_THREAD_COUNT_THREADS);
            this.MicrocodeUpdate = (int)this.msrAccess.ReadMsr(MsrFieldId.BIOS_SIGN_ID_MICROCODE);

            uint ocBins = (uint)this.msrAccess.ReadMsr(MsrFieldId.FLEX_RATIO_OC_BINS);
            this.IsUnlockedPart = ocBins > 0;
            this.NumAllowedOCTurboBins = ocBins == UnlimitedOcBins ? -1 : (int)ocBins;

            // CPUID.06H:EAX[1] reports turbo only while IA32_MISC_ENABLE[38] (turbo disable) is clear.
            var thermalPower = this.msrAccess.ReadCpuInfo(6);
            bool turboReported = thermalPower.Count > 0 && (thermalPower[0] & 0x2) != 0;
            bool turboDisabled = this.msrAccess.ReadMsr(MsrFieldId.MISC_ENABLE_TURBO_DISABLE) != 0;
            this.IsTurboCapable = turboReported || turboDisabled;
            this.TurboIsEnabled = this.IsTurboCapable && !turboDisabled;
            this.EistIsEnabled = this.msrAccess.ReadMsr(MsrFieldId.MISC_ENABLE_EIST) != 0;

            this.IsConfigTdpSupported = this.msrAccess.ReadMsr(MsrFieldId.PLATFORM_INFO_CONFIG_TDP_LEVELS) != 0;
            this.IsMemoryRatioMultiplierSupported = this.ProcessorModel >= ProcessorModel.IVYBRIDGE;

            Log.LogInformation(
                "Platform: {0}/{1}, {2} cores, {3} threads, turbo {4}/{5}, EIST {6}, OC bins {7}",
                this.ProcessorFamily,
                this.ProcessorModel,
                this.NumPhysicalCpuCores,
                this.NumLogicalCpuCores,
                this.IsTurboCapable,
                this.TurboIsEnabled,
                this.EistIsEnabled,
                ocBins);
        }
    }
}
