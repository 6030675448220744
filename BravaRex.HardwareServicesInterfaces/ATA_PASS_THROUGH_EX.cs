/*
 * A sequential, byte-packed header for an ATA pass-through request. Declaration order alone sets
 * the layout, so reordering or resizing a field shifts every later offset. It ends with the
 * previous and current eight-byte TaskFile sets.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace BravaRex.HardwareServicesInterfaces
{
	[SuppressMessage( "Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification="Struct is not compared" )]
	[StructLayout( LayoutKind.Sequential, Pack = 1 )]
	[Serializable]
	public struct ATA_PASS_THROUGH_EX
	{
		public ushort Length;
		public ushort AtaFlags;
		public byte PathId;
		public byte TargetId;
		public byte Lun;
		public byte ReservedAsUchar;
		public uint DataTransferLength;
		public uint TimeOutValue;
		public uint ReservedAsUlong;
		public uint DataBufferOffset;
		public TaskFile PreviousTaskFile;
		public TaskFile CurrentTaskFile;
	}
}
