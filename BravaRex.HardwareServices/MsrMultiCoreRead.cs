/*
 * A packed 24-byte multi-core read request: a 64-bit affinity at offset 0, followed by four 32-bit
 * values, Msr0 to Msr3, at offsets 8, 12, 16 and 20. IMsrService.WriteRawMultiCoreMsr also takes
 * its address as a uint, the same width as these fields.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace BravaRex.HardwareServices
{
	[Serializable]
	[StructLayout( LayoutKind.Explicit, Pack = 1 )]
	[SuppressMessage( "Microsoft.Portability", "CA1900:ValueTypeFieldsShouldBePortable", MessageId = "Msr0", Justification = "Item doesn't need to be portable" )]
	[SuppressMessage( "Microsoft.Portability", "CA1900:ValueTypeFieldsShouldBePortable", MessageId = "Msr1", Justification = "Item doesn't need to be portable" )]
	[SuppressMessage( "Microsoft.Portability", "CA1900:ValueTypeFieldsShouldBePortable", MessageId = "Msr2", Justification = "Item doesn't need to be portable" )]
	[SuppressMessage( "Microsoft.Portability", "CA1900:ValueTypeFieldsShouldBePortable", MessageId = "Msr3", Justification = "Item doesn't need to be portable" )]
	[SuppressMessage( "Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Struct is not compared" )]
	public struct MsrMultiCoreRead
	{
		[FieldOffset( 0 )]
		public ulong Affinity;

		/// <summary>
		/// There are always four fixed slots, so a request that uses fewer of them still occupies
		/// all 24 bytes, and any unused slot keeps whatever value it was given, zero by default.
		/// </summary>
		[FieldOffset( 8 )]
		public uint Msr0;

		[FieldOffset( 12 )]
		public uint Msr1;

		[FieldOffset( 16 )]
		public uint Msr2;

		[FieldOffset( 20 )]
		public uint Msr3;
	}
}
