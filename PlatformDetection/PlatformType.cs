/*
 * Form factor detection reports; Unknown unless a matched entry names one.
 */
namespace PlatformDetection
{
    public enum PlatformType
    {
        Desktop,
        Mobile,
        Unknown
    }
}
