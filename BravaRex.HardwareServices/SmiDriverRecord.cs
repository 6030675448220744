/*
 * A value-type log entry for one SMI driver call, kept in ISmiHardwareService.HardwareRecords. It
 * holds input and output byte arrays, a control code, a 64-bit return value, an error code and the
 * port byte. Because it is a struct, an element read from the list is a copy.
 */
using System.Diagnostics.CodeAnalysis;

namespace BravaRex.HardwareServices
{
	[SuppressMessage( "Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Not compared" )]
	public struct SmiDriverRecord
	{
		[SuppressMessage( "Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "No" )]
		public byte[] OutputData { get; set; }
		[SuppressMessage( "Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "No" )]
		public byte[] InputData { get; set; }

		public int ControlCode { get; set; }
		public long ReturnValue { get; set; }
		public int ErrorCode { get; set; }
		public byte SmiPortValue { get; set; }
	}
}
