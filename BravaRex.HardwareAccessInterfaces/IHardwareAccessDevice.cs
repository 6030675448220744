/*
 * A device exposes its tuning controls, flags for default values, realtime use and promiscuous
 * listening, and a Write by control id that returns a WriteResult.
 */
using System.Collections.Generic;
using BravaRex.Common;

namespace BravaRex.HardwareAccessInterfaces
{
    public interface IHardwareAccessDevice
    {
        bool SuppliesDefaultValue { get; }
        bool IsRealTimeDevice { get; }
        bool PromiscuousListener { get; }
        WriteResult Write(uint controlId, decimal value);
        IEnumerable<TuningControlData> TuningControls { get; }
    }

    /// <summary>
    /// DontCare is a third outcome beside Success and Failure.
    /// </summary>
    public enum WriteResult
    {
        DontCare,
        Success,
        Failure
    }
}
