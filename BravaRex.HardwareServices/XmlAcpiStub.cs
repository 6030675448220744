using System;
using BravaRex.Common;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// The ACPI services where there is no ACPI driver: the buffers have the driver's layout and say that the BIOS offers
    /// no controls, no discrete values, no XMP profiles, no real-time controls and no sensors.
    /// </summary>
    public class XmlAcpiStub : IAcpiHardwareService, IAcpiMonitoringService
    {
        private const uint NotRealTimeError = 1;

        public XmlAcpiStub()
            : this(null)
        {
        }

        /// <param name="xmlFile">The XML data file of the older simulator, which BasicSystemSimulator replaced:
        /// callers pass null and nothing is read.</param>
        public XmlAcpiStub(string xmlFile)
        {
        }

        public void GetAvailableControls(out uint errorCode, out byte[] outBuffer)
        {
            errorCode = 0;
            outBuffer = AcpiHardwareSerialization.ToGetAvailableControls(new AcpiControlInfo[0]);
        }

        public void GetSupportedDiscreteValues(uint implementationType, out uint errorCode, out byte[] outBuffer)
        {
            errorCode = AcpiHwConstants.DiscreteNotSupportedError;
            outBuffer = BitConverter.GetBytes(errorCode);
        }

        public void GetXmpData(uint profileId, out uint errorCode, out byte[] outBuffer)
        {
            errorCode = AcpiHwConstants.XmpNotSupportedError;
            outBuffer = BitConverter.GetBytes(errorCode);
        }

        public uint GetSmiCommandValue()
        {
            return AcpiHwConstants.NoSmiCommand;
        }

        public byte[] Read(uint implementationType, out uint errorCode)
        {
            errorCode = NotRealTimeError;
            return AcpiHardwareSerialization.ToReadBiosSetting(new AcpiBiosRead { ErrorCode = errorCode });
        }

        public uint Write(uint implementationType, uint value, out uint errorCode)
        {
            errorCode = NotRealTimeError;
            return errorCode;
        }

        /// <returns>0: there is no ACPI tuning interface</returns>
        public uint GetInterfaceVersion()
        {
            return 0;
        }

        public byte[] GetTemperatureSensorData()
        {
            return AcpiHardwareSerialization.ToGetMonitorData(new AcpiMonitorInfo[0]);
        }

        public byte[] GetVoltageSensorData()
        {
            return AcpiHardwareSerialization.ToGetMonitorData(new AcpiMonitorInfo[0]);
        }

        public byte[] GetFanSensorData()
        {
            return AcpiHardwareSerialization.ToGetMonitorData(new AcpiMonitorInfo[0]);
        }

        public uint GetSamplingPeriod()
        {
            return 0;
        }
    }
}
