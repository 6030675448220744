/*
 * Reads return a 64-bit value, and writes return a uint.
 */
namespace BravaRex.HardwareServices
{
	public interface IPciHardwareService
	{
		ulong ReadPciData( PciAddress address );
		uint WritePciData( PciAddress address, ulong value );
	}
}
