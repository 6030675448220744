/*
 * Platform families detection can report; Unknown is what remains when no device ID matches.
 */
namespace PlatformDetection
{
    public enum PlatformName
    {
        Haswell,
        IvyBridge,
        SandyBridgeE,
        SandyBridge,
        Nehalem,
        Other,
        Unknown
    }
}
