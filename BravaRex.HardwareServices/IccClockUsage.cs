/*
 * Clock usages passed to IIccHardwareService.GetClockId, with values running 0 to 10.
 */
namespace BravaRex.HardwareServices
{
	public enum IccClockUsage
	{
		BCLK,
		DMI,
		PEG,
		PCIE,
		PCI33,
		Reserved0,
		SATA,
		USB3,
		Gfx,
		GfxBending,
		TwentySevenMhz
	}
}
