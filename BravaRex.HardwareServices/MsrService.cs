/*
 * Talks to an MSR driver wrapper for CPU-level queries. These cover the driver version,
 * CPUID-style info for the current or several cores, and reads and writes of model-specific
 * registers on one or many cores. Each operation builds a request struct or takes caller-made
 * bytes, sends it with DeviceIoControl and treats any nonzero result as failure. It then decodes
 * the reply at fixed offsets. Every driver call runs under the instance lock. Failures are logged
 * and rethrown as DriverAccessException wrapping the cause, except in Version, which logs and
 * returns an empty string.
 */
using System;
using System.Collections.Generic;
using BravaRex.Common;
using BravaRex.Common.Privileges;

namespace BravaRex.HardwareServices
{
    public class MsrService : IMsrService
    {
        /// <summary>
        /// Set once by a constructor and used by every query below.
        /// </summary>
        private IDriverWrapper biosDriver;

        /// <summary>
        /// Cache for the formatted version string; empty means no successful query has happened
        /// yet.
        /// </summary>
        private string driverVersion;

        /// <summary>
        /// Resolves the concrete MsrDriverWrapper type from the IoC container rather than the
        /// IDriverWrapper interface.
        /// </summary>
        public MsrService()
            : this(IoC.Resolve<MsrDriverWrapper>())
        {
        }

        public MsrService(IDriverWrapper driver)
        {
            this.biosDriver = driver;
            driverVersion = string.Empty;
        }

        public string Version
        {
            get
            {
                // Double-checked locking: the unlocked test skips the lock once a version is
                // cached, and the test inside the lock keeps two threads that both saw an empty
                // value from querying twice.
                if (string.IsNullOrEmpty(driverVersion))
                {
                    lock (this)
                    {
                        if (string.IsNullOrEmpty(driverVersion))
                        {
                            uint ioctl = DriverHelpers.CreateCode(2049u);
                            long output = 0;
                            // Starting at -1 means an exception in the query leaves the result
                            // nonzero. Nothing is cached, the property returns an empty string,
                            // and the next read of Version asks the driver again.
                            long result = -1;
                            try
                            {
                                result = biosDriver.DeviceIoControl(ioctl, out output);
                            }
                            catch (Exception ex)
                            {
                                Log.LogError(ex, "Exception occurred querying driver for version");
                            }

                            if (0 == result)
                            {
                                driverVersion = string.Format("{0}.{1}.{2}.{3}", (output & 0xFF000000) >> 24, (output & 0x00FF0000) >> 16, (output & 0x0000FF00) >> 8, output & 0x000000FF);
                            }
                        }
                    }
                }

                return driverVersion;
            }
        }

        public List<uint> ReadCpuInfo(uint cpuInfoType)
        {
            Common.Log.LogInformation("Read CPU INfo on MSR Service called for type: " + cpuInfoType);
            try
            {
                // The lock sits inside the try, so by the time a failure is logged and wrapped the
                // lock has already been released.
                lock (this)
                {
                    using (Privilege.ElevatePrivileges(new string[] { "SeSystemEnvironmentPrivilege" }))
                    {
                        uint code = DriverHelpers.CreateCode(2314u);

                        CpuIdRead inputCpu = new CpuIdRead();
                        inputCpu.InfoType = cpuInfoType;

                        // The request carries only InfoType. The reply buffer is sized by
                        // serializing an empty CpuIdRead so its length matches the struct it is
                        // decoded into.
                        byte[] inBuf = Common.StructSerializer.RawSerialize(inputCpu);
                        uint inBufLen = (uint)inBuf.Length;

                        CpuIdRead output = new CpuIdRead();
                        byte[] outBuf = Common.StructSerializer.RawSerialize(output);
                        uint outBufLen = (uint)outBuf.Length;

                        uint bytesReturned = 0;
                        System.IntPtr overlapped = new System.IntPtr();
                        long result = biosDriver.DeviceIoControl(code, inBuf, inBufLen, ref outBuf, outBufLen, ref bytesReturned, overlapped);

                        // The exception thrown here is caught by the outer handler, logged again
                        // and wrapped in a second DriverAccessException.
                        if (result != 0)
                        {
                            Common.Log.LogError("Non success returned from driver when attempting to read cpu info");
                            throw new Common.DriverAccessException("Driver query failed for cpu info");
                        }

                        output = Common.StructSerializer.RawDeserialize<CpuIdRead>(outBuf, 0);

                        // Fields are added in order as bytesReturned passes 0, 4, 8 and 12. Eight
                        // returned bytes yield CpuInfo0 and CpuInfo1, 16 or more yield all four,
                        // and 0 yields an empty list.
                        var returnValue = new List<uint>();
                        if (bytesReturned > 0) returnValue.Add(output.CpuInfo0);
                        if (bytesReturned > 4) returnValue.Add(output.CpuInfo1);
                        if (bytesReturned > 8) returnValue.Add(output.CpuInfo2);
                        if (bytesReturned > 12) returnValue.Add(output.CpuInfo3);

                        return returnValue;
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Log.LogError(ex, "Exception occurred query CPUInfo from driver");
                throw new Common.DriverAccessException("Fatal exception occurred querying CPUInfo from drvier", ex);
            }
        }

        public CpuPerCoreIdResults ReadPerCoreCpuInfo(ulong affinity, int infoType, int infoParam)
        {
            try
            {
                lock (this)
                {
                    using (Privilege.ElevatePrivileges(new string[] { "SeSystemEnvironmentPrivilege" }))
                    {
                        uint code = DriverHelpers.CreateCode(2322u);
                        uint bytesReturned = 0;

                        CpuPerCoreIdRead input = new CpuPerCoreIdRead();
                        input.Affinity = affinity;
                        input.InfoType = infoType;
                        input.InfoParam = infoParam;

                        byte[] inBuf = Common.StructSerializer.RawSerialize(input);

                        // 1032 bytes is an 8-byte header plus 64 records of 16 bytes, exactly what
                        // ConvertPerCoreCpuInfoOutput reads.
                        byte[] outBuf = new byte[1032];

                        long result = biosDriver.DeviceIoControl(code, inBuf, (uint)inBuf.Length,
                                                                 ref outBuf, (uint)outBuf.Length, ref bytesReturned, new System.IntPtr());

                        if (result != 0)
                        {
                            Common.Log.LogError("Read Per Core CPU Id query to driver failed");
                            throw new Common.DriverAccessException("Per Core CPU Id Query Failed");
                        }

                        // The whole buffer is decoded regardless of how many bytes the driver
                        // reported.
                        return ConvertPerCoreCpuInfoOutput(outBuf);
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Log.LogError(ex, "Exception occurred reading per core CPU info");
                throw new Common.DriverAccessException("Per Core CPU Info Query Failure", ex);
            }
        }

        /// <summary>
        /// Given a buffer containing data in the format returned by the CPUID instruction,
        /// constructs a new object representing that data.
        /// </summary>
        /// <param name="data">A buffer containing data in the form returned from CPUID.</param>
        /// <returns>An object constructed to mirror that provided.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0",
            Justification = "Assertion covers this.")]
        private static CpuPerCoreIdResults ConvertPerCoreCpuInfoOutput(byte[] data)
        {
            Common.Contract.Assert(data != null, "Provided data array must not be null");
            
            var toReturn = new CpuPerCoreIdResults();

            int dataLength = data.Length;
            // Always 64 records whatever affinity was requested. The last one starts at 8 + 63 ×
            // 16 = 1016 and ends at byte 1032.
            int numCores = 64;

            // Bytes 0 to 7 become Affinity, and the per-core records start right after at offset
            // 8.
            toReturn.Affinity = BitConverter.ToUInt64(data, 0);
            toReturn.CpuInfo = new CpuPerCoreInfo[numCores];

            int offset = 8; // how far to skip in buffer to get to array of data

            // read all cores
            for (int i = 0; i < numCores; i++)
            {
                // Each record needs 16 bytes from the current offset, so a buffer shorter than
                // 1032 bytes fails this check on some core.
                Common.Contract.Assert(offset + 16 <= dataLength, "Current offset must be within the data's boundaries");

                // Each record is four consecutive 32-bit values in machine byte order, stored as
                // CpuInfo0 through CpuInfo3.
                toReturn.CpuInfo[i].CpuInfo0 = BitConverter.ToInt32(data, offset);
                offset += 4;

                toReturn.CpuInfo[i].CpuInfo1 = BitConverter.ToInt32(data, offset);
                offset += 4;

                toReturn.CpuInfo[i].CpuInfo2 = BitConverter.ToInt32(data, offset);
                offset += 4;

                toReturn.CpuInfo[i].CpuInfo3 = BitConverter.ToInt32(data, offset);
                offset += 4;
            }

            return toReturn;
        }

        public ulong ReadRawMsr(ulong address)
        {
            try
            {
                lock (this)
                {
                    using (Privilege.ElevatePrivileges(new string[] { "SeSystemEnvironmentPrivilege" }))
                    {
                        uint code = DriverHelpers.CreateCode(2312u);

                        // The address is narrowed to 32 bits, so the upper half of the ulong is
                        // dropped; MsrByteRead is sent as zero.
                        byte[] input = Common.StructSerializer.RawSerialize(new MsrRead { MsrByteRead = 0, RegisterId = (uint)address });
                        uint inputLength = (uint)input.Length;

                        MsrReadOutput output = new MsrReadOutput();
                        // The reply buffer is sized from an empty MsrReadOutput so it decodes back
                        // into that struct.
                        byte[] outputBytes = Common.StructSerializer.RawSerialize(output);
                        uint outputLength = (uint)outputBytes.Length;
                        uint bytesReturned = 0;

                        long result = biosDriver.DeviceIoControl(code, input, inputLength,
                          ref outputBytes, outputLength, ref bytesReturned, new System.IntPtr());

                        // A nonzero result is thrown here, then caught below, logged with the
                        // address and wrapped.
                        if (result != 0)
                        {
                            Common.Log.LogError("Read MSR query to driver failed for address: " + address);
                            throw new Common.DriverAccessException("MSR Query Failed");
                        }

                        output = Common.StructSerializer.RawDeserialize<MsrReadOutput>(outputBytes, 0);

                        return output.MsrByteResult;
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Log.LogError(ex, "Exception occurred reading raw msr: " + address);
                throw new Common.DriverAccessException("MSR Query Failure", ex);
            }
        }

        public uint WriteRawMsr(ulong address, ulong value)
        {
            try
            {
                lock (this)
                {
                    using (Privilege.ElevatePrivileges(new string[] { "SeSystemEnvironmentPrivilege" }))
                    {
                        uint code = DriverHelpers.CreateCode(2316u);


                        // As in ReadRawMsr, only the low 32 bits of the address are sent, while
                        // the value keeps all 64 bits.
                        byte[] input = Common.StructSerializer.RawSerialize(new MsrWrite { RegisterId = (uint)address, MsrByteWrite = value });

                        uint result = 0;
                        // Serializing a zero uint gives a buffer for the driver's 32-bit reply,
                        // which is decoded and returned as is.
                        byte[] output = Common.StructSerializer.RawSerialize(result);
                        uint bytesReturned = 0;

                        long ret = biosDriver.DeviceIoControl(code, input, (uint)input.Length,
                          ref output, (uint)output.Length, ref bytesReturned, new System.IntPtr());

                        if (ret != 0)
                        {
                            Common.Log.LogError("Write MSR query to driver failed for address: " + address + " and value: " + value);
                            throw new Common.DriverAccessException("MSR Query Failed");
                        }

                        result = Common.StructSerializer.RawDeserialize<uint>(output, 0);

                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Log.LogError(ex, "Exception occurred writing raw msr: " + address + " with value: " + value);
                throw new Common.DriverAccessException("MSR Query Failure", ex);
            }
        }

        public MsrMultiCoreReadOutput ReadRawMultiCoreMsr(byte[] input)
        {
            try
            {
                lock (this)
                {
                    uint code = DriverHelpers.CreateCode(2321u);
                    uint bytesReturned = 0;
                    // 2072 bytes is a 24-byte header of three ulongs plus 4 blocks of 64 ulongs,
                    // the layout ConvertMultiCoreOutput reads.
                    var output = new byte[2072];

                    // The caller supplies an already-serialized request, which is passed
                    // unmodified. A null input skips the driver and returns an empty
                    // MsrMultiCoreReadOutput. This call is made without a privilege-elevation
                    // scope.
                    if (input != null)
                    {
                        long result = biosDriver.DeviceIoControl(code, input, (uint)input.Length,
                                                                 ref output, (uint)output.Length, ref bytesReturned, new System.IntPtr());

                        if (result != 0)
                        {
                            Common.Log.LogError("Read Multi Core MSR query to driver failed");
                            throw new Common.DriverAccessException("Multi Core MSR Query Failed");
                        }

                        // The full buffer is decoded whatever bytesReturned says.
                        return ConvertMultiCoreOutput(output);
                    }
                    else
                    {
                        return new MsrMultiCoreReadOutput();
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Log.LogError(ex, "Exception occurred reading multi core msrs");
                throw new Common.DriverAccessException("Multi Core MSR Query Failure", ex);
            }
        }

        public uint WriteRawMultiCoreMsr(uint address, ulong affinity, ulong andMask, ulong dataOrMask)
        {
            try
            {
                lock (this)
                {
                    Common.Log.LogInformation("About to elevate privileges prior to Multi Core MSR Write");

                    using (Privilege.ElevatePrivileges(new string[] { "SeSystemEnvironmentPrivilege" }))
                    {
                        uint code = DriverHelpers.CreateCode(2320u);


                        // The register address, target affinity and both masks are packed into a
                        // single request for the driver.
                        byte[] input = Common.StructSerializer.RawSerialize(new MsrMultiCoreWrite
                                                                                {
                                                                                    Address = address,
                                                                                    Affinity = affinity,
                                                                                    AndMask = andMask,
                                                                                    OrMask = dataOrMask,
                                                                                });

                        uint result = 0;
                        byte[] output = Common.StructSerializer.RawSerialize(result);
                        uint bytesReturned = 0;

                        long ret = biosDriver.DeviceIoControl(code, input, (uint)input.Length,
                          ref output, (uint)output.Length, ref bytesReturned, new System.IntPtr());

                        if (ret != 0)
                        {
                            Common.Log.LogError("Write Multi Core MSR query to driver failed for address: " + address);
                            throw new Common.DriverAccessException("MSR Multi Core Query Failed");
                        }

                        // The driver's 32-bit reply is decoded from the four-byte buffer and
                        // returned unchanged.
                        result = Common.StructSerializer.RawDeserialize<uint>(output, 0);

                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Log.LogError(ex, "Exception occurred writing to multiple cores for raw msr: " + address);
                throw new Common.DriverAccessException("MSR Multi Core Query Failure", ex);
            }
        }

        /// <summary>
        /// Given a buffer containing data in the format returned by MSRx84 ioctls,
        /// constructs a new object representing that data.
        /// </summary>
        /// <param name="data">A buffer containing data in the form returned from MsrX84.</param>
        /// <returns>An object constructed to mirror that provided.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0",
            Justification = "Assertion covers this.")]
        private static MsrMultiCoreReadOutput ConvertMultiCoreOutput(byte[] data)
        {
            // Runs only on the buffer allocated in ReadRawMultiCoreMsr, after a successful driver
            // call.
            Common.Contract.Assert(data != null, "Provided data array must not be null");
            
            var toReturn = new MsrMultiCoreReadOutput();
            
            int dataLength = data.Length;
            const int numReadBlocks = 4;    // hardcoded rather than using Driver Defined constants since DLL can be 
                                            // run without the driver and needs to not rely on its definitions
            const int numReads = 64;        // see above

            // Header: TickCount at offset 0, TimeStamp at 8, Affinity at 16; MSR values begin at
            // 24.
            toReturn.TickCount = BitConverter.ToUInt64(data, 0);
            toReturn.TimeStamp = BitConverter.ToUInt64(data, sizeof(ulong));
            toReturn.Affinity = BitConverter.ToUInt64(data, sizeof(ulong) + sizeof(ulong));
            toReturn.MsrData = new ulong[numReadBlocks][];

            for (int readIndex = 0; readIndex < numReadBlocks; readIndex++)
            {
                toReturn.MsrData[readIndex] = new ulong[numReads];

                for (int elementIndex = 0; elementIndex < numReads; elementIndex++)
                {
                    // Each block starts 512 bytes (64 × 8) after the previous one. Block 1,
                    // element 2 is at 24 + 16 + 512 = 552, and the last value, block 3 element 63,
                    // is at 2064 and ends at 2072.
                    int actualIndex = (elementIndex * sizeof(ulong) + 24 + (sizeof (ulong) * numReads * readIndex));

                    // The check covers only the start of each value; ToUInt64 still needs eight
                    // bytes from that position.
                    Common.Contract.Assert(actualIndex < dataLength, "Current offset must be within the data's boundaries");

                    toReturn.MsrData[readIndex][elementIndex] = BitConverter.ToUInt64(data, actualIndex);
                }
            }

            return toReturn;
        }
    }
}
