/*
 * A log entry for one SMI read or write, as SmiMethodCallType selects, holding the data buffer,
 * the return code, any exception and a time stamp.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace BravaRex.HardwareServices
{
	public class SmiMethodCallRecord
	{
		public SmiMethodCallType MethodCall { get; set; }
		public Exception ExceptionThrown { get; set; }

		[SuppressMessage( "Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "Don't care if it is modifiable" )]
		public byte[] DataValue { get; set; }
		public uint ReturnCode { get; set; }
		public DateTime TimeStamp { get; set; }
	}
}
