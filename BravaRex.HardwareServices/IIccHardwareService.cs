/*
 * Clock lookup goes from a usage to its clock IDs, then from one ID to its frequencies or its
 * runtime setting.
 */
using System.Collections.Generic;

namespace BravaRex.HardwareServices
{
	public interface IIccHardwareService
	{
		IEnumerable<uint> GetClockId( IccClockUsage usage );
		IEnumerable<ulong> GetClockFrequencies( uint clockId );

		ulong ReadRuntimeClockSetting( uint clockId );
		void SetRuntimeClockSetting( uint clockId, ulong frequency );
	}
}
