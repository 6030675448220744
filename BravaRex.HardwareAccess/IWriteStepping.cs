/*
 * StepChange returns a sequence of decimal values for a control and a target write value.
 */
using System.Collections.Generic;

namespace BravaRex.HardwareAccess
{
    public interface IWriteStepping
    {
        IEnumerable<decimal> StepChange(Common.TuningControlData tuningControlData, decimal writeValue);
    }
}
