/*
 * A mutable log entry for one ACPI call. It holds the AcpiMethodCallType that ran, its inputs, the
 * returned bytes, status and error codes, any exception, and a time stamp. IAcpiHardwareRecording
 * exposes a list of these entries.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace BravaRex.HardwareServices
{
	public class AcpiMethodCallRecord
	{
		public AcpiMethodCallType MethodCall { get; set; }
		public uint ImplementationType { get; set; }
		public uint ProfileType { get; set; }
		public uint WriteValue { get; set; }

		public Exception ExceptionThrown { get; set; }

		[SuppressMessage( "Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "Don't care if it is modifiable" )]
		public byte[] ReturnValue { get; set; }
		public DateTime TimeStamp { get; set; }

		public long StatusCode { get; set; }
		public uint ErrorCode { get; set; }
	}
}
