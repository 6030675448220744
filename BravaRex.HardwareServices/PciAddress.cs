/*
 * Selectors for IPciHardwareService reads and writes, with values 0 and 1.
 */
namespace BravaRex.HardwareServices
{
	public enum PciAddress : uint
	{
		MchbarBase,
		RuntimeTurbo,
	}
}
