/*
 * Drive access: lists drives, reads a field of a drive as a ulong, writes one with an int result,
 * and looks up field info by AtaFieldId.
 */
using System.Collections.Generic;

namespace BravaRex.HardwareAccessInterfaces
{
    public interface IAtaAccess
    {
        List<Common.IAtaDrive> Drives { get; }
        ulong ReadAtaField(Common.IAtaDrive drive, Common.AtaFieldId id);
        int WriteAtaField(Common.IAtaDrive drive, Common.AtaFieldId id, ulong value);
        Common.AtaFieldInfo GetFieldInfo(Common.AtaFieldId id);
    }
}
