/*
 * GetAllDrives takes five AtaFieldInfo descriptors. SubmitCommand returns an int and passes its
 * result back through the out value, and VerifySupportsOC works from a log descriptor and the
 * 48-bit flag.
 */
using System.Collections.Generic;
using BravaRex.Common;

namespace BravaRex.HardwareServicesInterfaces
{
	public interface IAtaService
	{
		List<IAtaDrive> GetAllDrives( AtaFieldInfo identify, AtaFieldInfo driveModel, AtaFieldInfo serialNum, AtaFieldInfo supports48, AtaFieldInfo firmware );

		int SubmitCommand( IAtaDrive drive, byte command, ulong address, ushort numSectors, ulong input, bool readFlag, int length, int offset, out ulong value );

		void RemoveFileHandle( IAtaDrive drive );

		bool VerifySupportsOC( IAtaDrive drive, AtaFieldInfo logDir, bool supports48 );
	}
}
