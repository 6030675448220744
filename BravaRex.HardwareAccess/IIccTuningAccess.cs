/*
 * Lists supported clocks and writes a decimal value to the clock chosen by control id.
 */
using System.Collections.Generic;

namespace BravaRex.HardwareAccess
{
    public interface IIccTuningAccess
    {
        IEnumerable<IccClock> SupportedClocks { get; }
        bool WriteClock(uint controlId, decimal value);
    }
}
