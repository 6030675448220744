/*
 * A packed 8-byte mailbox reply: the 32-bit data word at offset 0, then a completion byte at
 * offset 4 whose values MailboxCompletionCode names, followed by three reserved bytes that
 * complete the eight.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace BravaRex.HardwareServices
{
	[StructLayout( LayoutKind.Explicit, Pack = 1 )]
	[SuppressMessage( "Microsoft.Portability", "CA1900:ValueTypeFieldsShouldBePortable", MessageId = "Reserved", Justification = "Item doesn't need to be portable" )]
	[SuppressMessage( "Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Struct is not compared" )]
	public struct MailboxReturn
	{
		[FieldOffset( 0 )]
		public uint Data;
		[FieldOffset( 4 )]
		public byte CompletionCode;
		[FieldOffset( 5 )]
		public byte Reserved0;
		[FieldOffset( 6 )]
		public byte Reserved1;
		[FieldOffset( 7 )]
		public byte Reserved2;
	}
}
