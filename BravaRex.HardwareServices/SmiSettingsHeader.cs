/*
 * A packed 16-byte header: a 32-bit signature and length, 16-bit major and minor revisions at
 * offsets 8 and 10, and a 32-bit BiosSettingCount at offset 12.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace BravaRex.HardwareServices
{
	[Serializable]
	[StructLayout( LayoutKind.Explicit, Pack = 1 )]
	[SuppressMessage( "Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Struct is not compared" )]
	public struct SmiSettingsHeader
	{
		[FieldOffset( 0 )]
		public uint Signature;
		[FieldOffset( 4 )]
		public uint Length;
		[FieldOffset( 8 )]
		public ushort MajorRevision;
		[FieldOffset( 10 )]
		public ushort MinorRevision;
		[FieldOffset( 12 )]
		public uint BiosSettingCount;
	}
}
