/*
 * A fixed, packed 8-byte read result: a 32-bit error code at offset 0, followed by the 32-bit
 * current value at offset 4.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace BravaRex.HardwareServices
{
	[Serializable]
	[StructLayout( LayoutKind.Explicit, Pack = 1 )]
	[SuppressMessage( "Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Struct is not compared" )]
	public struct AcpiBiosRead
	{
		[FieldOffset( 0 )]
		public uint ErrorCode;
		[FieldOffset( 4 )]
		public uint CurrentValue;
	}
}
