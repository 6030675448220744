/*
 * The read-only fan controller identifier, automatic-mode flag and manual duty cycle.
 */
namespace BravaRex.HardwareServices
{
	public interface IControllerHardwareData
	{
		uint FanControllerId { get; }
		bool Automatic { get; }
		decimal ManualDutyCycle { get; }
	}
}
