/*
 * Names each call that can be recorded. Its eleven members match, one to one, the methods of
 * IAcpiHardwareService and IAcpiMonitoringService.
 */
namespace BravaRex.HardwareServices
{
	public enum AcpiMethodCallType
	{
		GetAvailableControls,
		GetSupportedDiscreteValues,
		GetXmpData,
		GetSmiCommandValue,
		Read,
		Write,
		GetTemperatureSensorData,
		GetVoltageSensorData,
		GetFanSensorData,
		GetSamplingPeriod,
		GetInterfaceVersion
	}
}
