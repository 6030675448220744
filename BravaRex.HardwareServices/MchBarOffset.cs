/*
 * Selectors for IMchBarService reads and writes, with values running 0 to 5.
 */
namespace BravaRex.HardwareServices
{
	public enum MchBarOffset : uint
	{
		TurboGraphicsFrequency,
		MemoryFrequency,
		RealTimeMaxTurboRatio,
		ShortTurboPowerLimit,
		ExtendedTurboPowerLimit,
		BClkRatio,
	}
}
