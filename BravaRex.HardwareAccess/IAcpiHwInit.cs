/*
 * Exposes the available control descriptions and an SMI address, both read-only.
 */
using System.Collections.Generic;

namespace BravaRex.HardwareAccess
{
    public interface IAcpiHwInit
    {
        IEnumerable<AcpiHardwareControlData> AvailableControls { get; }
        uint SmiAddress { get; }
    }
}
