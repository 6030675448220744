/*
 * Does no hardware access: reads return null, so callers must handle a null array, and writes only
 * log and return 0.
 */
using System.Diagnostics.CodeAnalysis;

namespace BravaRex.HardwareServices
{
    public class NullHpetService : IHpetService
    {
        public byte[] ReadHpetOffset(HpetOffset offset, uint dataWidthInBytes)
        {
            return null;
        }

        public uint WriteHpetOffset(HpetOffset offset, ulong value, uint dataWidthInBytes)
        {
            Common.Log.LogInformation("WriteHpetOffset called for offset: " + offset + " for value: " + value);
            return 0;
        }

    }
}
