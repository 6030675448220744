/*
 * Eight ATA register bytes packed in sequence: features, sector count, sector number, cylinder low
 * and high, drive/head and command, then a reserved byte that keeps the size at eight.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace BravaRex.HardwareServicesInterfaces
{
	[StructLayout( LayoutKind.Sequential, Pack = 1 )]
	[SuppressMessage( "Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification= "Struct is not compared" )]
	[Serializable]
	public struct TaskFile
	{
		public byte FeaturesReg;
		public byte SectorCountReg;
		public byte SectorNumberReg;
		public byte CylLowReg;
		public byte CylHighReg;
		public byte DriveHeadReg;
		public byte CommandReg;
		public byte Reserved;
    }
}
