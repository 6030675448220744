/*
 * A packed 8-byte mailbox command. It holds a 32-bit data word at offset 0, the command and two
 * parameter bytes at offsets 4 to 6, and a reserved byte at offset 7. It has the same size and
 * data position as MailboxReturn, so both share one 8-byte shape.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace BravaRex.HardwareServices
{
	[StructLayout( LayoutKind.Explicit, Pack = 1 )]
	[SuppressMessage( "Microsoft.Portability", "CA1900:ValueTypeFieldsShouldBePortable", MessageId = "Param1", Justification = "Item doesn't need to be portable" )]
	[SuppressMessage( "Microsoft.Portability", "CA1900:ValueTypeFieldsShouldBePortable", MessageId = "Param2", Justification = "Item doesn't need to be portable" )]
	[SuppressMessage( "Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Struct is not compared" )]
	public struct MailboxData
	{
		[FieldOffset( 0 )]
		public uint Data;
		[FieldOffset( 4 )]
		public byte Command;
		[FieldOffset( 5 )]
		public byte Param1;
		[FieldOffset( 6 )]
		public byte Param2;
		[FieldOffset( 7 )]
		public byte Reserved;
	}
}
