/*
 * Answers MCHBAR requests without hardware. Reads return 0xFF for BClkRatio and 0 for any other
 * offset, and writes only log the offset and value and return 0.
 */
using System.Diagnostics.CodeAnalysis;

namespace BravaRex.HardwareServices
{
    public class NullMchbarService : IMchBarService
    {
        public uint ReadMchBarOffset(MchBarOffset offset, uint dataWidthInBytes)
        {
            if (offset == MchBarOffset.BClkRatio)
                return 0xFF;
            return 0;
        }

        public uint WriteMchBarOffset(MchBarOffset offset, uint value, uint dataWidthInBytes)
        {
            Common.Log.LogInformation("WriteMchbarOffset called for offset: " + offset + " for value: " + value);
            return 0;
        }
    }
}
