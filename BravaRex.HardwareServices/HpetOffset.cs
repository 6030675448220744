/*
 * Register selectors passed to IHpetService, with values 0, 1 and 2.
 */
namespace BravaRex.HardwareServices
{
	public enum HpetOffset : uint
	{
		HpetGeneral,
		HpetConfig,
		HpetCounter,
	}
}
