/*
 * Exposes the logged AcpiMethodCallRecord entries as a mutable, indexed list.
 */
using System.Collections.Generic;

namespace BravaRex.HardwareServices
{
	public interface IAcpiHardwareRecording
	{
		IList<AcpiMethodCallRecord> AcpiHardwareRecord { get; }
	}
}
