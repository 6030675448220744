/*
 * A packed 8-byte pair that maps a BIOS value at offset 0 to a display value at offset 4, matching
 * the BIOS and display split used by AcpiControlInfo.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace BravaRex.HardwareServices
{
	[Serializable]
	[StructLayout( LayoutKind.Explicit, Pack = 1 )]
	[SuppressMessage( "Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Struct is not compared" )]
	public struct AcpiDiscreteValue
	{
		[FieldOffset( 0 )]
		public uint BiosValue;
		[FieldOffset( 4 )]
		public uint DisplayValue;
	}
}
