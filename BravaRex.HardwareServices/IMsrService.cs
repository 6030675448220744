/*
 * Raw and per-core register access. Multi-core reads take a single input byte array, while
 * multi-core writes take the address, affinity and two masks as separate values.
 */
using System.Collections.Generic;

namespace BravaRex.HardwareServices
{
	public interface IMsrService
	{
		string Version { get; }

		ulong ReadRawMsr( ulong address );
		List<uint> ReadCpuInfo( uint cpuInfoType );

		CpuPerCoreIdResults ReadPerCoreCpuInfo( ulong affinity, int infoType, int infoParam );

		uint WriteRawMsr( ulong address, ulong value );

		MsrMultiCoreReadOutput ReadRawMultiCoreMsr( byte[] input );

		uint WriteRawMultiCoreMsr( uint address, ulong affinity, ulong andMask, ulong dataOrMask );
	}
}
