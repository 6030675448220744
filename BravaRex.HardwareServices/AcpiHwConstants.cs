/*
 * Shared numeric codes. DiscreteNotSupportedError and InvalidProfileTypeError are both 1, so an
 * error code only has meaning together with the call that produced it.
 */
namespace BravaRex.HardwareServices
{
	public static class AcpiHwConstants
	{
		public const ushort DiscreteValuesFlag = 0xFFFF;
		public const uint DiscreteNotSupportedError = 1;
		public const uint XmpNotSupportedError = 2;

		public const uint InvalidProfileTypeError = 1;

		public const uint NoSmiCommand = 0xFFFF;
	}
}
