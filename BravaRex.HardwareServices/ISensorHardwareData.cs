/*
 * A read-only sensor identifier with its decimal minimum and maximum.
 */
namespace BravaRex.HardwareServices
{
	public interface ISensorHardwareData
	{
		uint MonitorId { get; }
		decimal Minimum { get; }
		decimal Maximum { get; }
	}
}
