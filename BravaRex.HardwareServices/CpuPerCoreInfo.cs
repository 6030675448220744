/*
 * Four 32-bit registers packed into 16 bytes, used as the element type of
 * CpuPerCoreIdResults.CpuInfo. The fields are signed int, so a value with its top bit set reads as
 * negative.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace BravaRex.HardwareServices
{
	[StructLayout( LayoutKind.Explicit, Pack = 1 )]
	[SuppressMessage( "Microsoft.Portability", "CA1900:ValueTypeFieldsShouldBePortable", MessageId = "CpuInfoArray", Justification = "Item doesn't need to be portable" )]
	[SuppressMessage( "Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Struct is not compared" )]
	public struct CpuPerCoreInfo
	{
		[FieldOffset( 0 )]
		public int CpuInfo0;
		[FieldOffset( 4 )]
		public int CpuInfo1;
		[FieldOffset( 8 )]
		public int CpuInfo2;
		[FieldOffset( 12 )]
		public int CpuInfo3;
	}
}
