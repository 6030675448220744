/*
 * Processor families detection can report; Unknown means no collected device ID matched.
 */
namespace PlatformDetection
{
    public enum ProcessorName
    {
        Haswell,
        IvyBridge,
        SandyBridgeE,
        SandyBridge,
        Bloomfield,
        LynnfieldClarkfield,
        Gulftown,
        Clarkdale,
        Other,
        Unknown
    }
}
