/*
 * Exposes sensor and fan controller descriptions and reads one sensor by monitor ID. It sets a
 * controller's duty cycle or automatic mode, returning a bool, and can start or stop monitoring.
 */
using System.Collections.Generic;

namespace BravaRex.HardwareServices
{
	public interface IThermalHardwareService
	{
		IEnumerable<ISensorHardwareData> SensorData { get; }
		IEnumerable<IControllerHardwareData> FanControllerData { get; }

		decimal ReadSensorData( uint monitorId );

		void StartMonitoring();
		void StopMonitoring();

		bool WriteControllerDutyCycle( uint controllerId, bool automatic, decimal dutyCycle );
    }
}
