/*
 * Platform description: an Initialize call plus read-only values for unlock, turbo, EIST, config
 * TDP and memory ratio support, processor family and model, physical and logical core counts,
 * allowed OC turbo bins and microcode update.
 */
namespace BravaRex.HardwareAccess
{
    public interface IPlatformInformation
    {
        void Initialize();

        bool IsUnlockedPart { get; }
        bool IsTurboCapable { get; }
        bool EistIsEnabled { get; }
        bool TurboIsEnabled { get; }
        bool IsConfigTdpSupported { get; }
        bool IsMemoryRatioMultiplierSupported { get; }

        Common.ProcessorFamily ProcessorFamily { get; }

        Common.ProcessorModel ProcessorModel { get; }

        uint NumPhysicalCpuCores { get; }

        uint NumLogicalCpuCores { get; }
        
        int NumAllowedOCTurboBins { get; }

        int MicrocodeUpdate { get; }
    }
}
