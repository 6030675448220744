// Stands in for Interop.IccProxy, the COM interop library of the platform's integrated clock control (ICC), which
// can't be had here. It holds only the types and members that IccProxyService calls, and answers every call with
// FEATURE_NOT_SUPPORTED, as the library does on a platform without runtime clock control.
namespace Interop.IccProxy
{
    /// <summary>
    /// Status of an ICC library call.
    /// </summary>
    public enum _ICC_LIB_STATUS
    {
        SUCCESS,
        FEATURE_NOT_SUPPORTED
    }

    /// <summary>
    /// What a clock drives; the values are those of BravaRex.HardwareServices.IccClockUsage, which the caller casts.
    /// </summary>
    public enum _ICC_CLOCK_USAGE
    {
    }

    /// <summary>
    /// A clock's frequency range.
    /// </summary>
    public struct _ICC_CLOCK_RANGES
    {
        public uint FrequencyMin;
        public uint FrequencyMax;
    }

    /// <summary>
    /// A clock's current settings.
    /// </summary>
    public struct _ICC_CLOCK_SETTINGS
    {
        public uint Frequency;
        public uint SscMode;
        public uint SscPercent;
        public uint DmiPegRatio;
    }

    /// <summary>
    /// The clock-control calls.
    /// </summary>
    public interface IIccProxyClockManipulations
    {
        _ICC_LIB_STATUS IccLibGetClockId(_ICC_CLOCK_USAGE usage, out uint clockIdMask);

        _ICC_LIB_STATUS IccLibGetClockRanges(byte clockId, out _ICC_CLOCK_RANGES ranges);

        _ICC_LIB_STATUS IccLibGetNextFrequency(byte clockId, uint frequency, out uint nextFrequency);

        _ICC_LIB_STATUS IccLibGetCurrentClockSettings(byte clockId, out _ICC_CLOCK_SETTINGS settings);

        _ICC_LIB_STATUS IccLibSetCurrentClockSettings(byte clockId, _ICC_CLOCK_SETTINGS settings);
    }

    /// <summary>
    /// The library's clock-control object: no clock can be controlled here.
    /// </summary>
    public class IccProxyClockManipulationsClass : IIccProxyClockManipulations
    {
        public _ICC_LIB_STATUS IccLibGetClockId(_ICC_CLOCK_USAGE usage, out uint clockIdMask)
        {
            clockIdMask = 0;
            return _ICC_LIB_STATUS.FEATURE_NOT_SUPPORTED;
        }

        public _ICC_LIB_STATUS IccLibGetClockRanges(byte clockId, out _ICC_CLOCK_RANGES ranges)
        {
            ranges = new _ICC_CLOCK_RANGES();
            return _ICC_LIB_STATUS.FEATURE_NOT_SUPPORTED;
        }

        public _ICC_LIB_STATUS IccLibGetNextFrequency(byte clockId, uint frequency, out uint nextFrequency)
        {
            nextFrequency = 0;
            return _ICC_LIB_STATUS.FEATURE_NOT_SUPPORTED;
        }

        public _ICC_LIB_STATUS IccLibGetCurrentClockSettings(byte clockId, out _ICC_CLOCK_SETTINGS settings)
        {
            settings = new _ICC_CLOCK_SETTINGS();
            return _ICC_LIB_STATUS.FEATURE_NOT_SUPPORTED;
        }

        public _ICC_LIB_STATUS IccLibSetCurrentClockSettings(byte clockId, _ICC_CLOCK_SETTINGS settings)
        {
            return _ICC_LIB_STATUS.FEATURE_NOT_SUPPORTED;
        }
    }
}
