/*
 * Exposes the logged SmiMethodCallRecord entries as a mutable, indexed list.
 */
using System.Collections.Generic;

namespace BravaRex.HardwareServices
{
	public interface ISmiHardwareRecording
	{
		IList<SmiMethodCallRecord> SmiHardwareRecord { get; }
	}
}
