/*
 * A packed 8-byte display entry: a 16-bit control identifier, a reserved byte, a precision byte at
 * offset 3, and the 32-bit display value at offset 4. Unlike AcpiControlInfo.Id, its ControlId is
 * only 16 bits wide.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace BravaRex.HardwareServices
{
	[Serializable]
	[StructLayout( LayoutKind.Explicit, Pack = 1 )]
	[SuppressMessage( "Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Struct is not compared" )]
	public struct XmpDisplayValue
	{
		[FieldOffset( 0 )]
		public ushort ControlId;
		[FieldOffset( 2 )]
		public byte Reserved;
		[FieldOffset( 3 )]
		public byte Precision;
		[FieldOffset( 4 )]
		public uint DisplayValue;
    }
}
