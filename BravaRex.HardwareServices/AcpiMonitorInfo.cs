/*
 * A packed 16-byte sensor entry: usage and unique identifiers at offsets 0 and 4, the current
 * reading at offset 8, and a reserved word at offset 12 that completes the 16 bytes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace BravaRex.HardwareServices
{
	[Serializable]
	[StructLayout( LayoutKind.Explicit, Pack = 1 )]
	[SuppressMessage( "Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Struct is not compared" )]
	public struct AcpiMonitorInfo
	{
		[FieldOffset( 0 )]
		public uint UsageId;
		[FieldOffset( 4 )]
		public uint UniqueId;
		[FieldOffset( 8 )]
		public uint CurrentValue;
		[FieldOffset( 12 )]
		public uint Reserved;
	}
}
