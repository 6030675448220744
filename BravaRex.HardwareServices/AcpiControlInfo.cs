/*
 * Describes one control as a packed 28-byte record. The explicit offsets fix the byte layout
 * whatever order the fields are declared in. Two single bytes at offsets 6 and 7 sit between the
 * 16-bit count and the 32-bit values.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace BravaRex.HardwareServices
{
	[Serializable]
	[StructLayout( LayoutKind.Explicit, Pack = 1 )]
	[SuppressMessage( "Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Struct is not compared" )]
	public struct AcpiControlInfo
	{
		[FieldOffset( 0 )]
		public uint Id;
		[FieldOffset( 4 )]
		public ushort ValueCount;
		[FieldOffset( 6 )]
		public byte Precision;
		[FieldOffset( 7 )]
		public byte Flags;
		[FieldOffset( 8 )]
		public uint DefaultValue;
		/// <summary>
		/// The BIOS range and the display range are separate pairs covering offsets 12 to 27, and
		/// every bound is 32-bit unsigned.
		/// </summary>
		[FieldOffset( 12 )]
		public uint MinimumBiosValue;
		[FieldOffset( 16 )]
		public uint MaximumBiosValue;
		[FieldOffset( 20 )]
		public uint MinimumDisplayValue;
		[FieldOffset( 24 )]
		public uint MaximumDisplayValue;
	}
}
