/*
 * SetSmiAddress takes a uint, although SmiDriverRecord keeps its port value as a single byte.
 */
using System.Collections.Generic;

namespace BravaRex.HardwareServices
{
	public interface ISmiHardwareService
	{
		List<SmiDriverRecord> HardwareRecords { get; }

		void SetSmiAddress( uint smiAddress );
		byte[] ReadValues();
		uint WriteValues( byte[] writeBuffer );
	}
}
