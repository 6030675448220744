/*
 * The result of IMsrService.ReadPerCoreCpuInfo: a 64-bit affinity mask at offset 0, and a managed
 * array of CpuPerCoreInfo entries referenced from offset 8.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace BravaRex.HardwareServices
{
	[StructLayout( LayoutKind.Explicit, Pack = 1 )]
	[SuppressMessage( "Microsoft.Portability", "CA1900:ValueTypeFieldsShouldBePortable", MessageId = "CpuInfo", Justification = "Item doesn't need to be portable" )]
	[SuppressMessage( "Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Struct is not compared" )]
	public struct CpuPerCoreIdResults
	{
		[FieldOffset( 0 )]
		public ulong Affinity;
		[FieldOffset( 8 )]
		public CpuPerCoreInfo[] CpuInfo;
	}
}
