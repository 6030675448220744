using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;

namespace BravaRex.HardwareServices
{
    public class NullMsrService : IMsrService
    {
        public NullMsrService()
        {
        }

        public string Version
        {
            get { return "0.0.0.0"; }
        }

        public ulong ReadRawMsr(ulong address)
        {
            return 0;
        }

        public List<uint> ReadCpuInfo(uint cpuInfoType)
        {
            // Returns one zero entry, not an empty list, so callers that read the first element
            // still get a value.
            return new List<uint> { 0 };
        }

        public CpuPerCoreIdResults ReadPerCoreCpuInfo(ulong affinity, int infoType, int infoParam)
        {
            return new CpuPerCoreIdResults();
        }

        public uint WriteRawMsr(ulong address, ulong value)
        {
            return 0;
        }

        public MsrMultiCoreReadOutput ReadRawMultiCoreMsr(byte[] input)
        {
            return new MsrMultiCoreReadOutput();
        }

        public uint WriteRawMultiCoreMsr(uint address, ulong affinity, ulong andMask, ulong dataOrMask)
        {
            return 0;
        }
    }
}
