/*
 * Sends ACPI driver requests through an IDriverWrapper, raising process privileges around each
 * call and turning driver statuses into results or errors. The list queries (available controls,
 * discrete values, XMP data) size their output in two passes. They first try a 4-byte buffer and,
 * if the driver reports overflow, retry once with the size it wrote into those 4 bytes. A data
 * error sends them to a private raw variant with its own control code, which starts at the
 * capacity reached so far. Every public method reads its error code or value from the first 4
 * output bytes and rethrows any failure as DriverAccessException.
 */
namespace BravaRex.HardwareServices
{
    using System;
    using System.Collections.Generic;
    using BravaRex.Common;
    using BravaRex.Common.Privileges;

    public class AcpiHardwareService : IAcpiHardwareService
    {
        /// <summary>
        /// These are the driver statuses with special handling. Overflow means the output buffer
        /// was too small and its first 4 bytes hold the needed size, and a data error sends the
        /// list queries to their raw variants. Any remaining non-success status is thrown.
        /// </summary>
        private const long StatusBufferOverflow = 234;
        private const long StatusDataError = 23;
        private const long StatusSuccess = 0;

#pragma warning disable 618
        /// <summary>
        /// I/O control codes for each driver request, built once per instance through
        /// DriverHelpers.CTL_CODE.
        /// </summary>
        private readonly uint ctlCodeGetSmiCommandValue = DriverHelpers.CTL_CODE(0x00022, 0x80F, 0, 0);
        private readonly uint ctlCodeGetAvailableControls = DriverHelpers.CTL_CODE(0x00022, 0x810, 0, 0);
        private readonly uint ctlCodeGetDiscreteValues = DriverHelpers.CTL_CODE(0x00022, 0x811, 0, 0);
        private readonly uint ctlCodeDeviceRead = DriverHelpers.CTL_CODE(0x00022, 0x80D, 0, 0);
        private readonly uint ctlCodeDeviceWrite = DriverHelpers.CTL_CODE(0x00022, 0x80E, 0, 0);
        private readonly uint ctlCodeGetXmpData = DriverHelpers.CTL_CODE(0x00022, 0x812, 0, 0);

        private readonly uint ctlCodeGetInterfaceVersion = DriverHelpers.CTL_CODE(0x00022, 0x801, 0, 0);

        /// <summary>
        /// Codes for the raw list queries; only the private fallback methods at the end of the
        /// class use them.
        /// </summary>
        private readonly uint ctlCodeGetRawAvailableControls = DriverHelpers.CTL_CODE(0x00022, 0x813, 0, 0);
        private readonly uint ctlCodeGetRawDiscreteValues = DriverHelpers.CTL_CODE(0x00022, 0x814, 0, 0);
        private readonly uint ctlCodeGetRawXmpData = DriverHelpers.CTL_CODE(0x00022, 0x815, 0, 0);

        /// <summary>
        /// The single wrapper every request goes through; only the constructors assign it.
        /// </summary>
        private IDriverWrapper acpiDriver;
#pragma warning restore 618

        /// <summary>
        /// Resolves the wrapper registered under the name AcpiDriverWrapper from the IoC container
        /// and passes it to the injecting constructor.
        /// </summary>
        public AcpiHardwareService()
            : this(IoC.Resolve<IDriverWrapper>("AcpiDriverWrapper"))
        {
        }

        /// <summary>
        /// Stores the supplied wrapper as is; every request method sends its control code through
        /// it.
        /// </summary>
        public AcpiHardwareService(IDriverWrapper driver)
        {
            this.acpiDriver = driver;
        }

        /// <summary>
        /// Returns the raw driver buffer for FromGetAvailableControls to parse, plus the error code
        /// taken from its first 4 bytes. Example: if the 4-byte call reports overflow with 40
        /// written in, a second call uses a 40-byte buffer. If that second call returns a data
        /// error, GetRawAvailableControls also starts at 40 bytes and supplies both out values.
        /// </summary>
        public void GetAvailableControls(out uint errorCode, out byte[] outBuffer)
        {
            try
            {
                // Compute a reasonably-sized buffer capacity
                const uint DefaultOutputBufferSize = 4;

                // If the data has an error code associated with it,
                // make sure the buffer size is at least big enough to hold one
                using (Privilege.ElevatePrivileges(new[] { "SeSystemEnvironmentPrivilege" }))
                {
                    // Capacity lives outside the overflow branch so the data-error fallback reuses
                    // whichever size was last requested.
                    uint capacity = DefaultOutputBufferSize;
                    outBuffer = new byte[capacity];

                    // Passes null as the input; the response comes back through the ref outBuffer.
                    long status = DriverWrapperExtensions.DeviceIoControl(this.acpiDriver, this.ctlCodeGetAvailableControls, null, ref outBuffer);
                    // The required size is read as a signed Int32 and cast. Only one retry is
                    // made, so a second overflow falls through to the throw below.
                    if (status == StatusBufferOverflow)
                    {
                        capacity = (uint)BitConverter.ToInt32(outBuffer, 0);
                        Contract.Assert(capacity >= DefaultOutputBufferSize, "Output buffer size must be large enough to hold an error code.");
                        outBuffer = new byte[capacity];
                        status = DriverWrapperExtensions.DeviceIoControl(this.acpiDriver, this.ctlCodeGetAvailableControls, null, ref outBuffer);
                    }

                    if (status != StatusSuccess)
                    {
                        Log.LogError("Non success status occurred calling get available controls: "+status);

                        // A data error does not throw here: the raw query fills both out
                        // parameters and the method returns early, so the errorCode line below is
                        // skipped.
                        if (status == StatusDataError)
                        {
                            // Make a best-effort to get some data from the raw interface.
                            this.GetRawAvailableControls(capacity, out errorCode, out outBuffer);
                            return;
                        }

                        // The status travels on this exception, but the catch below wraps it in
                        // another DriverAccessException, so callers find it on the inner
                        // exception.
                        throw new DriverAccessException(String.Format("GetAvailableControls failed with driver status code {0}", status), status);
                    }

                    // The error code is the leading 4 bytes that the serialization readers skip.
                    errorCode = BitConverter.ToUInt32(outBuffer, 0);
                }
            }
            catch (Exception exception)
            {
                // Every exception is logged and rewrapped here, including the
                // DriverAccessException thrown above and any thrown by the raw fallback. On the
                // fallback path this gives two layers of wrapping.
                Log.LogError(exception, "Exception occurred retrieving available controls from ACPI driver");
                throw new DriverAccessException("Fatal exception occurred retrieving available controls from ACPI driver", exception);
            }
        }

        /// <summary>
        /// Uses the same two-pass sizing and data-error fallback as GetAvailableControls, but sends
        /// implementationType as the input so the driver answers for that control ID.
        /// </summary>
        public void GetSupportedDiscreteValues(uint implementationType, out uint errorCode, out byte[] outBuffer)
        {
            try
            {
                // Compute a reasonably-sized buffer capacity
                const uint DefaultOutputBufferSize = 4;

                // If the data has an error code associated with it,
                // make sure the buffer size is at least big enough to hold one
                using (Privilege.ElevatePrivileges(new[] { "SeSystemEnvironmentPrivilege" }))
                {
                    uint capacity = DefaultOutputBufferSize;
                    outBuffer = new byte[capacity];

                    // implementationType is the only input and is passed where the other queries
                    // pass null.
                    long status = DriverWrapperExtensions.DeviceIoControl(this.acpiDriver, this.ctlCodeGetDiscreteValues, implementationType, ref outBuffer);
                    if (status == StatusBufferOverflow)
                    {
                        // The size is read directly as UInt32 here, while the other queries cast
                        // from Int32; both read the same 4 bytes.
                        capacity = BitConverter.ToUInt32(outBuffer, 0);
                        Contract.Assert(capacity >= DefaultOutputBufferSize, "Output buffer size must be large enough to hold an error code.");
                        outBuffer = new byte[capacity];
                        status = DriverWrapperExtensions.DeviceIoControl(this.acpiDriver, this.ctlCodeGetDiscreteValues, implementationType, ref outBuffer);
                    }

                    if (status != StatusSuccess)
                    {
                        Log.LogError("Non Success status occurred calling get discrete values: "+status);

                        // The fallback receives the same implementationType along with the
                        // capacity reached so far.
                        if (status == StatusDataError)
                        {
                            // Make a best-effort to get some data from the raw interface.
                            this.GetRawSupportedDiscreteValues(implementationType, capacity, out errorCode, out outBuffer);
                            return;
                        }

                        throw new DriverAccessException(String.Format("GetSupportedDiscreteValues failed with driver status code {0}", status), status);
                    }

                    errorCode = BitConverter.ToUInt32(outBuffer, 0);
                }
            }
            catch (Exception exception)
            {
                Log.LogError(exception, "Exception occurred retrieving supported discrete values list from ACPI driver for control ID " + implementationType);
                throw new DriverAccessException("Fatal exception occurred retrieving supported discrete values list from ACPI driver for control ID " + implementationType, exception);
            }
        }

        /// <summary>
        /// Keyed by profileId, this follows the same sizing, fallback and wrapping as the other
        /// list queries. The buffer it returns is the layout FromGetXmpData reads.
        /// </summary>
        public void GetXmpData(uint profileId, out uint errorCode, out byte[] outBuffer)
        {
            try
            {
                // Compute a reasonably-sized buffer capacity
                const uint DefaultOutputBufferSize = 4;

                // If the data has an error code associated with it,
                // make sure the buffer size is at least big enough to hold one
                using (Privilege.ElevatePrivileges(new[] { "SeSystemEnvironmentPrivilege" }))
                {
                    uint capacity = DefaultOutputBufferSize;
                    outBuffer = new byte[capacity];

                    long status = DriverWrapperExtensions.DeviceIoControl(this.acpiDriver, this.ctlCodeGetXmpData, profileId, ref outBuffer);
                    if (status == StatusBufferOverflow)
                    {
                        capacity = (uint)BitConverter.ToInt32(outBuffer, 0);
                        Contract.Assert(capacity >= DefaultOutputBufferSize, "Output buffer size must be large enough to hold an error code.");
                        outBuffer = new byte[capacity];
                        status = DriverWrapperExtensions.DeviceIoControl(this.acpiDriver, this.ctlCodeGetXmpData, profileId, ref outBuffer);
                    }

                    if (status != StatusSuccess)
                    {
                        Log.LogError("Non success status occurred calling get XMP data: "+status);

                        // A fallback for this profile starts the raw query at the current
                        // capacity, 4 bytes or the size reported by the overflow.
                        if (status == StatusDataError)
                        {
                            // Make a best-effort to get some data from the raw interface.
                            this.GetRawXmpData(profileId, capacity, out errorCode, out outBuffer);
                            return;
                        }

                        throw new DriverAccessException(String.Format("GetXmpData failed with driver status code {0}", status), status);
                    }

                    errorCode = BitConverter.ToUInt32(outBuffer, 0);
                }
            }
            catch (Exception exception)
            {
                Log.LogError(exception, "Exception occurred retrieving XMP data from ACPI driver for profile " + profileId);
                throw new DriverAccessException("Fatal exception occurred retrieving XMP data from ACPI driver for profile " + profileId, exception);
            }
        }

        /// <summary>
        /// A single-pass query: the 4-byte buffer is never resized, so an overflow status is thrown
        /// like any other non-success.
        /// </summary>
        public uint GetSmiCommandValue()
        {
            byte[] outBuffer;

            // Compute a reasonably-sized buffer capacity
            const uint outputBufferSize = 4;

            try
            {
                using (Privilege.ElevatePrivileges(new[] { "SeSystemEnvironmentPrivilege" }))
                {
                    outBuffer = new byte[outputBufferSize];

                    long status = DriverWrapperExtensions.DeviceIoControl(this.acpiDriver, this.ctlCodeGetSmiCommandValue, null, ref outBuffer);
                    if (status != StatusSuccess)
                    {
                        Log.LogError("Non Success status occurred calling get smi command: "+status);
                        throw new DriverAccessException(String.Format("GetSmiCommandValue failed with driver status code {0}", status), status);
                    }

                    // The whole 4-byte response is the value returned.
                    return BitConverter.ToUInt32(outBuffer, 0);
                }
            }
            catch (Exception exception)
            {
                Log.LogError(exception, "Exception occurred retrieving SMI command value from ACPI driver");
                throw new DriverAccessException( "Fatal exception occurred retrieving SMI command value from ACPI driver", exception);
            }

        }

        /// <summary>
        /// Reads the setting for implementationType into a fixed 8-byte buffer and returns the
        /// whole buffer. Its first 4 bytes are also decoded into errorCode, and no resizing is
        /// attempted.
        /// </summary>
        public byte[] Read(uint implementationType, out uint errorCode)
        {
            byte[] outBuffer;

            try
            {
                using (Privilege.ElevatePrivileges(new[] { "SeSystemEnvironmentPrivilege" }))
                {
                    outBuffer = new byte[8];

                    long status = DriverWrapperExtensions.DeviceIoControl(this.acpiDriver, this.ctlCodeDeviceRead, implementationType, ref outBuffer);
                    if (status != StatusSuccess)
                    {
                        Log.LogError("Non Success status occurred calling real time acpi read: "+status);
                        throw new DriverAccessException(String.Format("Bios setting read failed with driver status code {0}", status), status);
                    }

                    // The error-code bytes stay in the returned buffer; errorCode is a decoded
                    // copy of them.
                    errorCode = BitConverter.ToUInt32(outBuffer, 0);

                    return outBuffer;
                }

            }
            catch (Exception exception)
            {
                Log.LogError(exception, "Exception occurred retrieving ACPI real time info from driver for control ID " + implementationType);
                throw new DriverAccessException("Fatal exception occurred retrieving ACPI real time info from driver for control ID " + implementationType, exception);
            }
        }

        /// <summary>
        /// Sends implementationType and value as an 8-byte input and reads back a 4-byte error
        /// code, which is both returned and assigned to errorCode. The elevation adds
        /// SeAuditPrivilege to the privilege the other methods use.
        /// </summary>
        public uint Write(uint implementationType, uint value, out uint errorCode)
        {
            // Only one Write at a time runs on an instance; the reads and queries take no lock and
            // can run alongside it.
            lock (this)
            {
                try
                {
                    Log.LogInformation("About to elevate privileges prior to ACPI CDWR Write");

                    using (Privilege.ElevatePrivileges(new[] { "SeSystemEnvironmentPrivilege", "SeAuditPrivilege" }))
                    {
                        // Input layout is implementationType in bytes 0..3 and value in bytes
                        // 4..7, in machine byte order. Type 5 with value 1 on a little-endian
                        // machine gives 05 00 00 00 01 00 00 00.
                        byte[] inBuffer = new byte[8];
                        BitConverter.GetBytes(implementationType).CopyTo(inBuffer, 0);
                        BitConverter.GetBytes(value).CopyTo(inBuffer, 4);

                        // Receives the driver's bytes-returned count; nothing reads it afterwards.
                        uint discard = 0;

                        byte[] outBuffer = new byte[4];
                        // Calls the wrapper's full DeviceIoControl rather than the extension
                        // helper, passing both buffer lengths explicitly and IntPtr.Zero as the
                        // final argument.
                        long status = this.acpiDriver.DeviceIoControl(this.ctlCodeDeviceWrite, inBuffer, (uint)inBuffer.Length, ref outBuffer, (uint)outBuffer.Length, ref discard, IntPtr.Zero);
                        if (status != StatusSuccess)
                        {
                            Log.LogError("Non Success status occurred calling real time acpi write for control Id "+implementationType +" with value "+value+": "+ status);
                            throw new DriverAccessException(String.Format("Bios setting write failed with driver status code {0}", status), status);
                        }

                        // Any driver-reported write result arrives here with a success status, so
                        // the caller has to check the returned code as well as catch exceptions.
                        errorCode = BitConverter.ToUInt32(outBuffer, 0);

                        return errorCode;
                    }
                }
                catch (Exception exception)
                {
                    Log.LogError(exception, "Exception occurred writing to acpi real time control Id: "+ implementationType + " with value: "+value);
                    throw new DriverAccessException("ACPI Real Time Write failure (CDWR)", exception);
                }
            }
        }

        /// <summary>
        /// A single 4-byte query with no retry. Result starts at 0, but every failure path throws,
        /// so a failed call never returns that 0.
        /// </summary>
        public uint GetInterfaceVersion()
        {
            byte[] outBuffer;
            uint Result = 0;

            try
            {
                using (Privilege.ElevatePrivileges(new[] { "SeSystemEnvironmentPrivilege" }))
                {
                    const uint NumberOfBytesForResponse = 4;

                    outBuffer = new byte[NumberOfBytesForResponse];

                    long status = DriverWrapperExtensions.DeviceIoControl(this.acpiDriver, this.ctlCodeGetInterfaceVersion, null, ref outBuffer);
                    if (status != StatusSuccess)
                    {
                        Log.LogError("Non Success status occurred retrieving interface version: "+ status);
                        throw new DriverAccessException(String.Format("GetInterfaceVersion failed with driver status code {0}", status), status);
                    }

                    Result = BitConverter.ToUInt32(outBuffer, 0);
                }
            }
            catch (Exception exception)
            {
                Log.LogError(exception, "Exception occurred retrieving interface version from ACPI driver");
                throw new DriverAccessException("Fatal exception occurred retrieving interface version from ACPI driver", exception);
            }

            return Result;
        }

        /// <summary>
        /// Fallback for GetAvailableControls after a data error, using the raw control code. It
        /// starts from the caller's bufferSize, allows one overflow retry, and throws on any other
        /// non-success instead of falling back again. Example: called with 40, it allocates 40
        /// bytes; if the driver still reports overflow with 64, it retries once with 64.
        /// </summary>
        private void GetRawAvailableControls(uint bufferSize, out uint errorCode, out byte[] buffer)
        {
            try
            {
                using (Privilege.ElevatePrivileges(new[] { "SeSystemEnvironmentPrivilege" }))
                {
                    Contract.Assert(bufferSize >= 4, "Output buffer size must be large enough to hold an error code.");
                    // The 4-byte floor holds even if the assertion lets a smaller size through, so
                    // reading the error code at offset 0 stays within the buffer.
                    buffer = bufferSize >= 4 ? new byte[bufferSize] : new byte[4];
                    long status = DriverWrapperExtensions.DeviceIoControl(this.acpiDriver, this.ctlCodeGetRawAvailableControls, null, ref buffer);
                    if (status == StatusBufferOverflow)
                    {
                        // The overflow size is read from the raw buffer the same way as in the
                        // main query.
                        bufferSize = (uint)BitConverter.ToInt32(buffer, 0);
                        Contract.Assert(bufferSize >= 4, "Output buffer size must be large enough to hold an error code.");
                        buffer = new byte[bufferSize];
                        status = DriverWrapperExtensions.DeviceIoControl(this.acpiDriver, this.ctlCodeGetRawAvailableControls, null, ref buffer);
                    }

                    if (status != StatusSuccess)
                    {
                        Log.LogError("Non success status occurred calling get raw available controls: " + status);
                        throw new DriverAccessException(String.Format("GetRawAvailableControls failed with driver status code {0}", status), status);
                    }

                    errorCode = BitConverter.ToUInt32(buffer, 0);
                }
            }
            catch (Exception exception)
            {
                Log.LogError(exception, "Exception occurred retrieving raw available controls from driver");
                throw new DriverAccessException("Fatal exception occurred retrieving raw available controls from driver", exception);
            }
        }

        /// <summary>
        /// Raw counterpart of GetSupportedDiscreteValues, with implementationType sent as input and
        /// the same starting size, 4-byte floor and single overflow retry as
        /// GetRawAvailableControls.
        /// </summary>
        private void GetRawSupportedDiscreteValues(uint implementationType, uint bufferSize, out uint errorCode, out byte[] buffer)
        {
            try
            {
                using (Privilege.ElevatePrivileges(new[] { "SeSystemEnvironmentPrivilege" }))
                {
                    Contract.Assert(bufferSize >= 4, "Output buffer size must be large enough to hold an error code.");
                    buffer = bufferSize >= 4 ? new byte[bufferSize] : new byte[4];
                    long status = DriverWrapperExtensions.DeviceIoControl(this.acpiDriver, this.ctlCodeGetRawDiscreteValues, implementationType, ref buffer);
                    if (status == StatusBufferOverflow)
                    {
                        bufferSize = BitConverter.ToUInt32(buffer, 0);
                        Contract.Assert(bufferSize >= 4, "Output buffer size must be large enough to hold an error code.");
                        buffer = new byte[bufferSize];
                        status = DriverWrapperExtensions.DeviceIoControl(this.acpiDriver, this.ctlCodeGetRawDiscreteValues, implementationType, ref buffer);
                    }

                    if (status != StatusSuccess)
                    {
                        Log.LogError("Non Success status occurred calling get raw discrete values: "+ status);
                        throw new DriverAccessException(String.Format("GetRawSupportedDiscreteValues failed with driver status code {0}", status), status);
                    }

                    errorCode = BitConverter.ToUInt32(buffer, 0);
                }
            }
            catch (Exception exception)
            {
                Log.LogError(exception, "Exception occurred retrieving raw supported discrete value list from driver for control ID " + implementationType);
                throw new DriverAccessException("Fatal exception occurred retrieving raw supported discrete value list from driver for control ID " + implementationType, exception);
            }
        }

        /// <summary>
        /// Raw counterpart of GetXmpData, keyed by profileId, with the same starting size, 4-byte
        /// floor and single overflow retry.
        /// </summary>
        private void GetRawXmpData(uint profileId, uint bufferSize, out uint errorCode, out byte[] buffer)
        {
            try
            {
                using (Privilege.ElevatePrivileges(new[] { "SeSystemEnvironmentPrivilege" }))
                {
                    Contract.Assert(bufferSize >= 4, "Output buffer size must be large enough to hold an error code.");
                    buffer = bufferSize >= 4 ? new byte[bufferSize] : new byte[4];
                    long status = DriverWrapperExtensions.DeviceIoControl(this.acpiDriver, this.ctlCodeGetRawXmpData, profileId, ref buffer);
                    if (status == StatusBufferOverflow)
                    {
                        bufferSize = (uint)BitConverter.ToInt32(buffer, 0);
                        Contract.Assert(bufferSize >= 4, "Output buffer size must be large enough to hold an error code.");
                        buffer = new byte[bufferSize];
                        status = DriverWrapperExtensions.DeviceIoControl(this.acpiDriver, this.ctlCodeGetRawXmpData, profileId, ref buffer);
                    }

                    if (status != StatusSuccess)
                    {
                        Log.LogError("Non success status occurred calling get raw XMP data: "+ status);
                        throw new DriverAccessException(String.Format("GetRawXmpData failed with driver status code {0}", status), status);
                    }

                    // This becomes GetXmpData's errorCode, since GetXmpData returns right after
                    // this call.
                    errorCode = BitConverter.ToUInt32(buffer, 0);
                }
            }
            catch (Exception exception)
            {
                Log.LogError(exception, "Exception occurred retrieving raw XMP data from ACPI driver for profile " + profileId);
                throw new DriverAccessException("Fatal exception occurred retrieving raw XMP data from ACPI driver for profile " + profileId, exception);
            }
        }
    }
}
