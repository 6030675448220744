/*
 * Exposes the control values of two profiles as separate read-only sequences.
 */
using System.Collections.Generic;

namespace BravaRex.HardwareAccess
{
    public interface IXmpDataAccess
    {
        IEnumerable<XmpControlData> Profile1Values { get; }
        IEnumerable<XmpControlData> Profile2Values { get; }
    }
}
