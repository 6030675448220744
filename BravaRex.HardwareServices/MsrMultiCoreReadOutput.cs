/*
 * The result of IMsrService.ReadRawMultiCoreMsr: tick count, time stamp and affinity as 64-bit
 * values at offsets 0, 8 and 16, then a jagged array of 64-bit values referenced from offset 24.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace BravaRex.HardwareServices
{
	[Serializable]
	[StructLayout( LayoutKind.Explicit, Pack = 1 )]
	[SuppressMessage( "Microsoft.Portability", "CA1900:ValueTypeFieldsShouldBePortable", MessageId = "MsrData", Justification = "Item doesn't need to be portable" )]
	[SuppressMessage( "Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Struct is not compared" )]
	public struct MsrMultiCoreReadOutput
	{
		[FieldOffset( 0 )]
		public ulong TickCount;

		[FieldOffset( 8 )]
		public ulong TimeStamp;

		[FieldOffset( 16 )]
		public ulong Affinity;

		[FieldOffset( 24 )]
		public ulong[][] MsrData;
	}
}
