/*
 * Reads and writes MCHBAR registers through a driver wrapper. Each call serializes an offset
 * request struct and sends it with DeviceIoControl inside a privilege-elevation scope. The first
 * four reply bytes are then decoded as a uint. The parameterless constructor takes its wrapper
 * from the IoC container, while the other receives one directly. Writes are serialized on the
 * instance lock and reads are not. Any failure is logged and rethrown as DriverAccessException
 * carrying the cause.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using BravaRex.Common;
using BravaRex.Common.Privileges;

namespace BravaRex.HardwareServices
{
    public class MchBarHardwareService : IMchBarService
    {
        private IDriverWrapper biosDriver;

        /// <summary>
        /// Uses whatever IDriverWrapper the IoC container resolves, then applies the same null
        /// check as the other constructor.
        /// </summary>
        public MchBarHardwareService() : this(Common.IoC.Resolve<IDriverWrapper>())
        {
        }

        public MchBarHardwareService(IDriverWrapper driver)
        {
            Common.Contract.Assert(driver != null, "biosdriver must not be null.");

            this.biosDriver = driver;
        }

        public uint ReadMchBarOffset(MchBarOffset offset, uint dataWidthInBytes)
        {

            try
            {
                using (Privilege.ElevatePrivileges(new string[] { "SeSystemEnvironmentPrivilege" }))
                {
                    uint code = DriverHelpers.CreateCode(2324u);

                    MchbarOffsetRead inputOffset = new MchbarOffsetRead();
                    inputOffset.Offset = offset;
                    // Keeps the bit count below from overflowing; a width of 4 becomes a
                    // ReadLength of 32.
                    Common.Contract.Assert(dataWidthInBytes < UInt32.MaxValue / 8,
                        "DataWidthInBytes should not cause an integer overflow when converted to bit size");
                    inputOffset.ReadLength = dataWidthInBytes * 8;


                    byte[] inBuf = Common.StructSerializer.RawSerialize(inputOffset);

                    uint bytesReturned = 0;
                    // The buffer has ReadLength bytes, so a width of 4 allocates 32 bytes, though
                    // only the first four are decoded below.
                    byte[] outputByte = new byte[inputOffset.ReadLength];

                    long result = biosDriver.DeviceIoControl(code,
                                            inBuf,
                                            (uint)inBuf.Length,
                                            ref outputByte,
                                            (uint) outputByte.Length,
                                            ref bytesReturned,
                                            new IntPtr());

                    // A nonzero wrapper result is a failure. The exception thrown here is caught
                    // by the outer handler, logged a second time and wrapped.
                    if (result != 0)
                    {
                        Common.Log.LogError("Read MCHBAR offset query to driver failed for offset: " + offset);
                        throw new Common.DriverAccessException("MCHBAR offset read query failed.");
                    }

                    // Only bytes 0 to 3 are decoded, so the result holds at most 32 bits whatever
                    // width was requested.
                    return Common.StructSerializer.RawDeserialize<UInt32>(outputByte, 0);
                }
            }
            catch (Exception ex)
            {
                Common.Log.LogError(ex, "Exception occurred reading from MCHBAR offset: " + offset + " and datawidth: " + dataWidthInBytes);
                throw new Common.DriverAccessException("Read from MCHBAR offset failure", ex);
            }
        }

        public uint WriteMchBarOffset(MchBarOffset offset, uint value, uint dataWidthInBytes)
        {
            // Two writes on one instance cannot interleave their driver calls; ReadMchBarOffset
            // runs without this lock.
            lock (this)
            {
                Common.Log.LogInformation("MCH-BAR-WRITE - {0} - Value: {1:X4} - Width: {2}", offset, value, dataWidthInBytes);
                try
                {
                    Common.Log.LogInformation("About to elevate privileges prior to MCHBAR Write");

                    using (Privilege.ElevatePrivileges(new string[] { "SeSystemEnvironmentPrivilege" }))
                    {
                        uint ioctl = DriverHelpers.CreateCode(2325u);

                        byte[] inBuf = Common.StructSerializer.RawSerialize(new MchbarOffsetWrite
                        {
                            Offset = offset,
                            WriteLength = dataWidthInBytes,
                            WriteData = value
                        });

                        uint bytesReturned = 0;
                        UInt32 result = 0;
                        // Four zero bytes that receive the driver's 32-bit reply, which is decoded
                        // and returned.
                        byte[] outBuf = BitConverter.GetBytes(result);

                        long ret = biosDriver.DeviceIoControl(ioctl, inBuf, (uint)inBuf.Length, ref outBuf, (uint)outBuf.Length, ref bytesReturned, new IntPtr());
                        if (ret != 0)
                        {
                            Common.Log.LogError("MCHBAR Offset Write Failed: Offset = {0}, Value = {1:X8}, DataWidth = {2}, Result = {3}", offset, value, dataWidthInBytes, ret);
                            throw new Common.DriverAccessException("MCHBAR offset write query failed.");
                        }

                        result = Common.StructSerializer.RawDeserialize<UInt32>(outBuf, 0);

                        return result;
                    }
                }
                catch (Exception ex)
                {
                    Common.Log.LogError(ex, "Exception occurred writing to MCHBAR offset: " + offset + " with value: " + value + " and datawidth: " + dataWidthInBytes);
                    throw new Common.DriverAccessException("Write to MCHBAR offset failure", ex);
                }
            }
        }
    }
}
