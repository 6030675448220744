using System;
using BravaRex.Common;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// IAcpiMonitoringService implementation for BD Agent that performs a set of IOCTLs to retrieve platform temps/volts/fan speeds.
    /// </summary>
    public class AcpiMonitoringService : IAcpiMonitoringService
    {
        /// <summary>
        /// Constant representing 234 in decimal.  Returned if provided buffer is too small.
        /// </summary>
        private const long StatusBufferOverflow = 234;

        /// <summary>
        /// Constant representing 0 in decimal.  Returned when successful.
        /// </summary>
        private const long StatusSuccess = 0;

        /// <summary>
        /// The driver wrapper interface
        /// </summary>
        private IDriverWrapper acpiDriver;

        /// <summary>
        /// The actual IOCTL value doing the work to retrieve the sampling period from the ACPI Driver.
        /// </summary>
        private readonly uint ctlCodeGetSamplingPeriod = DriverHelpers.CTL_CODE(34, 2048, 0, 0);

        /// <summary>
        /// The actual IOCTL value doing the work to retrieve the temperature data values returned from the ACPI Driver.
        /// </summary>
        private readonly uint ctlCodeGetTemperatureData = DriverHelpers.CTL_CODE(34, 2050, 0, 0);

        /// <summary>
        /// The actual IOCTL value doing the work to retrieve the numbers of temperature data values returned from the ACPI Driver.
        /// </summary>
        private readonly uint ctlCodeGetTempMonitorCount = DriverHelpers.CTL_CODE(34, 2053, 0, 0);

        /// <summary>
        /// The actual IOCTL value doing the work to retrieve the voltage data values returned from the ACPI Driver.
        /// </summary>
        private readonly uint ctlCodeGetVoltageData = DriverHelpers.CTL_CODE(34, 2051, 0, 0);
        /// <summary>
        /// The actual IOCTL value doing the work to retrieve the numbers of voltage data values returned from the ACPI Driver.
        /// </summary>
        private readonly uint ctlCodeGetVoltMonitorCount = DriverHelpers.CTL_CODE(34, 2052, 0, 0);

        /// <summary>
        /// The actual IOCTL value doing the work to retrieve the fan speed data values returned from the ACPI Driver.
        /// </summary>
        private readonly uint ctlCodeGetFanSpeedData = DriverHelpers.CTL_CODE(34, 2059, 0, 0);

        /// <summary>
        /// The actual IOCTL value doing the work to retrieve the numbers of fan speed data values returned from the ACPI Driver.
        /// </summary>
        private readonly uint ctlCodeGetFanMonitorCount = DriverHelpers.CTL_CODE(34, 2060, 0, 0);

        /// <summary>
        /// Constructor for this instance of the class.
        /// </summary>
        /// <param name="driverWrapper">An instance of a class that implements IDriverWrapper</param>
        public AcpiMonitoringService(IDriverWrapper driverWrapper)
        {
            // The check is made once here so the IOCTL methods can use acpiDriver without their
            // own null checks.
            Contract.Assert(driverWrapper != null, "Provided driver wrapper must not be null");

            this.acpiDriver = driverWrapper;
        }

        /// <summary>
        /// Retrieves temperature data from the platform and returns a byte buffer with temperature readings, names, locations, sensors and unit multiplier.
        /// </summary>
        /// <returns>A byte buffer containing the sensor data</returns>
        public byte[] GetTemperatureSensorData()
        {
            try
            {
                // Eight bytes, because the count reply is read as two UInt32 values at offsets 0
                // and 4. A shorter array would make the read at offset 4 throw.
                byte[] returnBuffer = new byte[8];
                long status;

                // Step 1, get the number of sensors
                // Pass NULL to the driver when ever possible. We don't require any input or output parameters for this.
                status = this.acpiDriver.DeviceIoControl(this.ctlCodeGetTempMonitorCount, null, ref returnBuffer);

                // Any non-zero status aborts, including the buffer-too-small status. There is no
                // retry with a larger buffer.
                if (status != StatusSuccess)
                {
                    Log.LogError("Non success status occurred while retrieving number of temperature monitors: " + status);
                    throw new DriverAccessException(string.Format("GetTemperatureSensorData failed with driver status code {0}", status), status);
                }

                // Alloc buffer accordingly based on the number of sensors in the platform for either temperatures or voltages
                // We are expecting a uint (4 Bytes) and count (Enum of Monitors)
                uint bufferSize = BitConverter.ToUInt32(returnBuffer, 0);
                // The count is read in the machine's byte order from bytes 4 to 7 of the reply.
                uint count = BitConverter.ToUInt32(returnBuffer, 4);

                // The allocation follows the monitor count alone: an 8-byte header plus 16 bytes
                // per monitor. For example, 3 monitors give 8 + 48 = 56 bytes.
                bufferSize = (8 + (16 * count));

                Contract.Assert(count >= 0, "Number of monitors should be zero or higher.");
                Contract.Assert(bufferSize >= (16 * count), "Output buffer size must be large enough to the number of monitors specified.");

                // Buffer for Temperature or Voltage Data
                returnBuffer = new byte[bufferSize];

                // This must follow the count request, because the data buffer is sized from that
                // count. The data request sends no input buffer.
                status = this.acpiDriver.DeviceIoControl(this.ctlCodeGetTemperatureData, null, ref returnBuffer);

                if (status != StatusSuccess)
                {
                    Log.LogError("Non success status occurred while retrieving temperature monitors: " + status);
                    throw new DriverAccessException(string.Format("GetTemperatureSensorData failed with driver status code {0}", status), status);
                }

                // The buffer goes back raw; callers parse the header and per-monitor records.
                // Because it is passed by ref, this is whatever array the wrapper left in
                // returnBuffer.
                return returnBuffer;
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception occurred retrieving temperature monitor data from ACPI driver");
                // Every exception is wrapped here, including the DriverAccessException thrown
                // above for a bad status, so callers get an outer DriverAccessException whose
                // inner exception carries the driver status.
                throw new DriverAccessException("Fatal exception occurred retrieving temperature monitor data from ACPI driver", ex);
            }
        }

        /// <summary>
        /// Retrieves voltage data from the platform and returns a byte buffer with voltage readings, names, locations, sensors and unit multiplier.
        /// </summary>
        /// <returns>A byte buffer containing the sensor data</returns>
        public byte[] GetVoltageSensorData()
        {
            // Same two-step sequence as the temperature query: first the count, then a data buffer
            // sized from it.
            try
            {
                byte[] returnBuffer = new byte[8];
                long status;

                // Step 1, get the number of sensors
                // Pass NULL to the driver when ever possible. We don't require any input or output parameters for this.
                status = this.acpiDriver.DeviceIoControl(this.ctlCodeGetVoltMonitorCount, null, ref returnBuffer);

                if (status != StatusSuccess)
                {
                    Log.LogError("Non success status occurred while retrieving number of voltage monitors: " + status);
                    throw new DriverAccessException(string.Format("GetVoltageSensorData failed with driver status code {0}", status), status);
                }

                // Alloc buffer accordingly based on the number of sensors in the platform for either temperatures or voltages
                // We are expecting a uint (4 Bytes) and count (Enum of Monitors)
                uint bufferSize = BitConverter.ToUInt32(returnBuffer, 0);
                uint count = BitConverter.ToUInt32(returnBuffer, 4);
                // Same size rule as for temperatures: 8 header bytes plus 16 bytes per voltage
                // monitor.
                bufferSize = (8 + (16 * count));
                Contract.Assert(count >= 0, "Number of monitors should be zero or higher.");
                Contract.Assert(bufferSize >= (16 * count), "Output buffer size must be large enough to the number of monitors specified.");

                // Buffer for Temperature or Voltage Data
                returnBuffer = new byte[bufferSize];

                // Sent only after a successful count request, so the buffer matches the reported
                // number of voltage monitors.
                status = this.acpiDriver.DeviceIoControl(this.ctlCodeGetVoltageData, null, ref returnBuffer);

                if (status != StatusSuccess)
                {
                    Log.LogError("Non success status occurred while retrieving voltage monitors: " + status);
                    throw new DriverAccessException(string.Format("GetVoltageSensorData failed with driver status code {0}", status), status);
                }

                return returnBuffer;
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception occurred retrieving voltage monitor data from ACPI driver");
                throw new DriverAccessException("Fatal exception occurred retrieving voltage monitor data from ACPI driver", ex);
            }
        }

        /// <summary>
        /// Retrieves fan speed data from the platform and returns a byte buffer with fan speed readings, names, locations, sensors and unit multiplier.
        /// </summary>
        /// <returns>A byte buffer containing the sensor data</returns>
        public byte[] GetFanSensorData()
        {
            // Same two-step sequence as the temperature query, using the fan IOCTL codes.
            try
            {
                byte[] returnBuffer = new byte[8];
                long status;

                // Step 1, get the number of sensors
                // Pass NULL to the driver when ever possible. We don't require any input or output parameters for this.
                status = this.acpiDriver.DeviceIoControl(this.ctlCodeGetFanMonitorCount, null, ref returnBuffer);

                if (status != StatusSuccess)
                {
                    Log.LogError("Non success status occurred while retrieving number of fan speed monitors: " + status);
                    throw new DriverAccessException(string.Format("GetFanSensorData failed with driver status code {0}", status), status);
                }

                // Alloc buffer accordingly based on the number of sensors in the platform for either temperatures or voltages
                // We are expecting a uint (4 Bytes) and count (Enum of Monitors)
                uint bufferSize = BitConverter.ToUInt32(returnBuffer, 0);
                uint count = BitConverter.ToUInt32(returnBuffer, 4);
                // Same size rule: 8 header bytes plus 16 bytes per fan monitor. For example, 2
                // fans give 40 bytes.
                bufferSize = (8 + (16 * count));
                Contract.Assert(count >= 0, "Number of monitors should be zero or higher.");
                Contract.Assert(bufferSize >= (16 * count), "Output buffer size must be large enough to the number of monitors specified.");

                // Buffer for Temperature or Voltage Data
                returnBuffer = new byte[bufferSize];

                // Step 2 We have our Size, now get our sensor data/information.
                status = this.acpiDriver.DeviceIoControl(this.ctlCodeGetFanSpeedData, null, ref returnBuffer);

                if (status != StatusSuccess)
                {
                    Log.LogError("Non success status occurred while retrieving fan speed monitors: " + status);
                    throw new DriverAccessException(string.Format("GetFanSensorData failed with driver status code {0}", status), status);
                }

                return returnBuffer;
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception occurred retrieving fan speed monitor data from ACPI driver");
                throw new DriverAccessException("Fatal exception occurred retrieving fan speed monitor data from ACPI driver", ex);
            }
        }

        /// <summary>
        /// Get API
        /// Request IOCTL Access to AcPi.sys
        /// </summary>
        /// <returns>The polling time for refreshing values in AcPi.sys</returns>
        public uint GetSamplingPeriod()
        {
            try
            {
                // Four bytes, since the sampling period comes back as a single UInt32.
                byte[] returnBuffer = new byte[4];
                long status;

                // Get Polling Time for Sensors. Will return UINT value as Byte Array
                status = this.acpiDriver.DeviceIoControl(this.ctlCodeGetSamplingPeriod, null, ref returnBuffer);

                if (status != StatusSuccess)
                {
                    Log.LogError("Non Success status occurred calling get monitor sampling period: " + status);
                    throw new DriverAccessException(string.Format("GetSamplingPeriod failed with driver status code {0}", status), status);
                }

                // Read from offset 0 in the machine's byte order. The value is the driver's
                // polling time for refreshing sensor values.
                return BitConverter.ToUInt32(returnBuffer, 0);
            }
            catch (Exception ex)
            {
                // The exception is logged before wrapping, so a status failure is logged both at
                // the status check and here.
                Log.LogError(ex, "Exception occurred retrieving sampling period from ACPI driver");
                throw new DriverAccessException("Fatal exception occurred retrieving sampling period from ACPI driver", ex);
            }
        }
    }
}
