using System;
using System.Collections.Generic;
using BravaRex.Common;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Class for recording and aggregating the ACPI metrics from the ACPI Hardware Service.
    /// </summary>
    public class AcpiHardwareSvcRecorder : IAcpiHardwareService, IAcpiHardwareRecording
    {
        private readonly IAcpiHardwareService hardwareService;
        private readonly List<AcpiMethodCallRecord> acpiCallRecords = new List<AcpiMethodCallRecord>();

        /// <summary>
        /// Default constructor.  
        /// </summary>
        /// <param name="hardwareSvc">The ACPI Hardware Service implementation whose calls are recorded</param>
        public AcpiHardwareSvcRecorder(IAcpiHardwareService hardwareSvc)
        {
            Contract.Assert(hardwareSvc != null, "Provided hardware service must not be null");

            this.hardwareService = hardwareSvc;

            Log.LogInformation("ACPI Hardware Service Recorder Created and Initialized");
        }
        /// <summary>
        /// An IList interface representing the recorded AcpiMethodCall metrics
        /// </summary>
        public IList<AcpiMethodCallRecord> AcpiHardwareRecord
        {
            get
            {
                return this.acpiCallRecords;
            }
        }

        /// <summary>
        /// Retrieves a list of ACPI controls available on the platform. The list is represented as a packed
        /// array of structs, where each struct consists of 7 dwords (7 4-byte values).
        /// </summary>
        /// <returns>A packed array of structs.</returns>
        public void GetAvailableControls(out uint errorCode, out byte[] outBuffer)
        {
            errorCode = 0;
            outBuffer = null;
            AcpiMethodCallRecord record = new AcpiMethodCallRecord() { MethodCall = AcpiMethodCallType.GetAvailableControls, TimeStamp = DateTime.Now };
            try
            {
                this.hardwareService.GetAvailableControls(out errorCode, out outBuffer);
                record.ReturnValue = outBuffer;
                record.ErrorCode = errorCode;
            }
            catch (DriverAccessException dae)
            {
                record.StatusCode = dae.StatusCode;
                record.ReturnValue = outBuffer;
                record.ErrorCode = errorCode;
                record.ExceptionThrown = dae;
                throw;
            }
            catch (Exception ex)
            {
                record.ExceptionThrown = ex;
                throw;
            }
            finally
            {
                this.acpiCallRecords.Add(record);
            }
        }

        /// <summary>
        /// Retrieves the supported values for the discrete packages, given a package ID.
        /// </summary>
        /// <param name="implementationType">The implementation Type of the discrete package.</param>
        /// <returns>A byte array representing the supported values.</returns>
        public void GetSupportedDiscreteValues(uint implementationType, out uint errorCode, out byte[] outBuffer)
        {
            errorCode = 0;
            outBuffer = null;
            AcpiMethodCallRecord record = new AcpiMethodCallRecord() { MethodCall = AcpiMethodCallType.GetSupportedDiscreteValues, TimeStamp = DateTime.Now, ImplementationType = implementationType };
            try
            {
                this.hardwareService.GetSupportedDiscreteValues(implementationType, out errorCode, out outBuffer);
                record.ReturnValue = outBuffer;
                record.ErrorCode = errorCode;
            }
            catch (DriverAccessException dae)
            {
                record.StatusCode = dae.StatusCode;
                record.ReturnValue = outBuffer;
                record.ErrorCode = errorCode;
                record.ExceptionThrown = dae;
                throw;
            }
            catch (Exception ex)
            {
                record.ExceptionThrown = ex;
                throw;
            }
            finally
            {
                this.acpiCallRecords.Add(record);
            }
        }

        /// <summary>
        /// Retrieves the XMP profile of a given profile type.
        /// </summary>
        /// <param name="profileId">The profile type to query for support.</param>
        /// <returns>A byte array indicating the profile's value implications.</returns>
        public void GetXmpData(uint profileId, out uint errorCode, out byte[] outBuffer)
        {
            errorCode = 0;
            outBuffer = null;
            AcpiMethodCallRecord record = new AcpiMethodCallRecord() { MethodCall = AcpiMethodCallType.GetXmpData, TimeStamp = DateTime.Now, ProfileType = profileId };
            try
            {
                this.hardwareService.GetXmpData(profileId, out errorCode, out outBuffer);
                record.ReturnValue = outBuffer;
                record.ErrorCode = errorCode;
            }
            catch (DriverAccessException dae)
            {
                record.StatusCode = dae.StatusCode;
                record.ErrorCode = errorCode;
                record.ReturnValue = outBuffer;
                record.ExceptionThrown = dae;
                throw;
            }
            catch (Exception ex)
            {
                record.ExceptionThrown = ex;
                throw;
            }
            finally
            {
                this.acpiCallRecords.Add(record);
            }
        }

        /// <summary>
        /// Retrieves the SMI Command value.
        /// </summary>
        /// <returns>A 32-bit value representing the SMI Command opcode.</returns>
        public uint GetSmiCommandValue()
        {
            uint value = 0;
            AcpiMethodCallRecord record = new AcpiMethodCallRecord() { MethodCall = AcpiMethodCallType.GetSmiCommandValue, TimeStamp = DateTime.Now };
            try
            {
                value = this.hardwareService.GetSmiCommandValue();
                record.ReturnValue = BitConverter.GetBytes(value);
            }
            catch (DriverAccessException dae)
            {
                record.StatusCode = dae.StatusCode;
                record.ExceptionThrown = dae;
                throw;
            }
            catch (Exception ex)
            {
                record.ExceptionThrown = ex;
                throw;
            }
            finally
            {
                this.acpiCallRecords.Add(record);
            }
            return value;
        }

        /// <summary>
        /// Performs a read with respect to the implementation type provided.
        /// </summary>
        /// <param name="implementationType">The type of implementation for a discrete package.</param>
        /// <param name="errorCode">An out parameter for an error code if an error occurs within the platform.</param>
        /// <returns>A buffer representing the return values of this control read.</returns> 
        public byte[] Read(uint implementationType, out uint errorCode)
        {
            errorCode = 0;
            AcpiMethodCallRecord record = new AcpiMethodCallRecord() { MethodCall = AcpiMethodCallType.Read, TimeStamp = DateTime.Now, ImplementationType = implementationType };
            try
            {
                record.ReturnValue = this.hardwareService.Read(implementationType, out errorCode);
                record.ErrorCode = errorCode;
            }
            catch (DriverAccessException dae)
            {
                record.StatusCode = dae.StatusCode;
                record.ExceptionThrown = dae;
                throw;
            }
            catch (Exception ex)
            {
                record.ExceptionThrown = ex;
                throw;
            }
            finally
            {
                this.acpiCallRecords.Add(record);
            }
            return record.ReturnValue;
        }

        /// <summary>
        /// Writes a control value based on the implementation type.
        /// </summary>
        /// <param name="implementationType">The implementation type to be written to.</param>
        /// <param name="value">The value for the control offset to be set to.</param>
        /// <param name="errorCode">An error code if an error occurs during the write operation.</param>
        public uint Write(uint implementationType, uint value, out uint errorCode)
        {
            errorCode = 0;
            AcpiMethodCallRecord record = new AcpiMethodCallRecord() { MethodCall = AcpiMethodCallType.Write, TimeStamp = DateTime.Now, ImplementationType = implementationType, WriteValue = value };
            uint returnValue = 0;
            try
            {
                returnValue = this.hardwareService.Write(implementationType, value, out errorCode);
                record.ReturnValue = BitConverter.GetBytes(returnValue);
                record.ErrorCode = errorCode;
            }
            catch (DriverAccessException dae)
            {
                record.StatusCode = dae.StatusCode;
                record.ExceptionThrown = dae;
                throw;
            }
            catch (Exception ex)
            {
                record.ExceptionThrown = ex;
                throw;
            }
            finally
            {
                this.acpiCallRecords.Add(record);
            }
            return returnValue;
        }

        /// <summary>
        /// Returns the interface version supported by the service.
        /// </summary>
        /// <returns>A 32-bit value representing the interface version.</returns>
        public uint GetInterfaceVersion()
        {
            uint value = 0;
            AcpiMethodCallRecord record = new AcpiMethodCallRecord() { MethodCall = AcpiMethodCallType.GetInterfaceVersion, TimeStamp = DateTime.Now };
            try
            {
                value = this.hardwareService.GetInterfaceVersion();
                record.ReturnValue = BitConverter.GetBytes(value);
            }
            catch (DriverAccessException dae)
            {
                record.StatusCode = dae.StatusCode;
                record.ExceptionThrown = dae;
                throw;
            }
            catch (Exception ex)
            {
                record.ExceptionThrown = ex;
                throw;
            }
            finally
            {
                this.acpiCallRecords.Add(record);
            }
            return value;
        }
    }
}
