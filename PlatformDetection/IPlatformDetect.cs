/*
 * Read-only view of detected hardware facts: enum results for platform and processor, two flags
 * and several descriptive strings, with no method that starts detection.
 */
namespace PlatformDetection
{
    public interface IPlatformDetect
    {
        bool IsXtuSupported { get; }
        bool IsiGfxPresent { get; }
        PlatformType TypeOfPlatform { get; }
        PlatformName Platform { get; }
        ProcessorName Processor { get; }
        string MemoryInfoString { get; }
        string PlatformInfoString { get; }
        string MotherboardInfoString { get; }
        string CpuInfoString { get; }
    }
}
