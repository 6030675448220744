/*
 * Returns raw byte buffers for each sensor kind, plus a uint sampling period.
 */
namespace BravaRex.HardwareServices
{
	public interface IAcpiMonitoringService
	{
		byte[] GetTemperatureSensorData();
		byte[] GetVoltageSensorData();
		byte[] GetFanSensorData();
		uint GetSamplingPeriod();
	}
}
