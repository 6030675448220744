/*
 * Register access: reads by field id, by address, or by address with an offset and bit count;
 * writes by field id to one core or, with affinity and two masks, to several; CPU info and
 * per-core queries; field info and platform validity by MsrFieldId; raw info text; and processor
 * family, model and stepping.
 */
using System.Collections.Generic;
using BravaRex.Common;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareAccessInterfaces
{
    public interface IMsrAccess
    {
        ulong ReadMsr(MsrFieldId fieldId);
        ulong ReadMsr(ulong address, byte offset, byte numBits);
        ulong ReadMsr(ulong address);
        uint WriteMsr(MsrFieldId fieldId, ulong value);
        MsrMultiCoreReadOutput ReadMultiCoreMsr(MsrMultiCoreRead input);
        uint WriteMultiCoreMsr(MsrFieldId fieldId, ulong affinity, ulong andMask, ulong dataOrMask);
        List<uint> ReadCpuInfo(uint infoType);
        CpuPerCoreIdResults ReadPerCoreCpuInfo(ulong affinity, int infoType, int infoParam);
        MsrFieldInfo GetFieldInfo(MsrFieldId id);
        string ReadRawInfo();
        ProcessorFamily GetProcessorFamily();
        ProcessorModel GetProcessorModel();
        uint GetProcessorStepping();
        bool IsMsrValidForThisPlatform(MsrFieldId fieldId);
    }
}
