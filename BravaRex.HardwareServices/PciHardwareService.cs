/*
 * Reads and writes PCI data through the BIOS driver wrapper with DeviceIoControl, elevating
 * SeSystemEnvironmentPrivilege for the length of each call. A read sends the address as a 4-byte
 * value and deserializes an 8-byte reply as a ulong. A write sends a serialized PciWrite struct
 * and returns a 4-byte result. Writes are serialized by lock(this) and reads take no lock. Any
 * failure, including a non-zero driver status, is logged and rethrown as DriverAccessException.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using BravaRex.Common;
using BravaRex.Common.Privileges;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Provides access to the PCI hardware.
    /// </summary>
    public class PciHardwareService : IPciHardwareService
    {
        /// <summary>
        /// Set once in the constructor; the parameterless constructor resolves it from the IoC
        /// container.
        /// </summary>
        private IDriverWrapper biosDriver;

        /// <summary>
        /// Default constructor
        /// </summary>
        public PciHardwareService()
            : this(IoC.Resolve<IDriverWrapper>())
        {
        }

        /// <summary>
        /// Constructor that takes a driver wrapper for testing
        /// </summary>
        /// <param name="driver">Driver to use to commmand hardware</param>
        public PciHardwareService(IDriverWrapper driver)
        {
            Contract.Assert(driver != null, "biosdriver must not be null.");

            biosDriver = driver;
        }

        /// <see cref="IPciHardwareService.ReadPciData(PciAddress)"/>
        public ulong ReadPciData(PciAddress address)
        {
            try
            {
                string[] requiredPrivileges = new[] { "SeSystemEnvironmentPrivilege" };
                
                using (Privilege privilege = Privilege.ElevatePrivileges(requiredPrivileges))
                {
                    // The number is handed to DriverHelpers.CreateCode to form the read control
                    // code; the write path does the same with its own number.
                    uint readPciDataIoctl = DriverHelpers.CreateCode(0x913);

                    // Only the uint form of the address is sent: an address converting to
                    // 0x00080010 goes out as bytes 10 00 08 00 on a little-endian machine.
                    byte[] addressBytes = BitConverter.GetBytes((uint)address);
                    uint returned = 0;
                    // Eight-byte output buffer, zeroed at creation; all eight bytes are
                    // deserialized as the ulong result.
                    byte[] pciDataBytes = new byte[8];

                    long response = biosDriver.DeviceIoControl(
                        readPciDataIoctl, addressBytes, (uint)addressBytes.Length,
                        ref pciDataBytes, (uint)pciDataBytes.Length, ref returned, IntPtr.Zero);

                    // Any non-zero response counts as failure; the throw is caught below, and the
                    // address goes into the log before the exception is rewrapped.
                    if (response != 0)
                    {
                        Log.LogError("Read PCI query to driver failed for {0}", address);
                        throw new DriverAccessException("PCI read query failed.");
                    }

                    return StructSerializer.RawDeserialize<ulong>(pciDataBytes, 0);
                }
            }
            catch (Exception e)
            {
                Log.LogError(e, string.Format("Exception occurred reading from PCI {0}", address));
                throw new DriverAccessException("Read from PCI address space failure", e);
            }
        }

        /// <see cref="IPciHardwareService.WritePciData(PciAddress, ulong)"/>
        public uint WritePciData(PciAddress address, ulong value)
        {
            // Writes on one instance run one at a time; reads do not take this lock.
            lock (this)
            {
                try
                {
                    string[] requiredPrivileges = new[] { "SeSystemEnvironmentPrivilege" };
                    Log.LogInformation("About to elevate privileges prior to PCI Write");

                    using (Privilege privilege = Privilege.ElevatePrivileges(requiredPrivileges))
                    {
                        uint writePciDataIoctl = DriverHelpers.CreateCode(0x916);

                        // Address and value travel together in a single input buffer.
                        byte[] dataWrite = StructSerializer.RawSerialize(
                            new PciWrite()
                            {
                                Address = address,
                                WriteValue = value
                            });

                        uint returned = 0;
                        uint defaultResult = 0;

                        // Four-byte output buffer, starting at zero, for the driver's result.
                        byte[] retBytes = BitConverter.GetBytes(defaultResult);

                        long response = biosDriver.DeviceIoControl(
                            writePciDataIoctl, dataWrite, (uint)dataWrite.Length,
                            ref retBytes, (uint)retBytes.Length, ref returned, IntPtr.Zero);

                        if (response != 0)
                        {
                            Log.LogError("Write PCI query to driver failed for {0} with value {1}", address, value);
                            throw new DriverAccessException("PCI write query failed.");
                        }

                        // The four result bytes are read as a uint and returned unchanged.
                        defaultResult = StructSerializer.RawDeserialize<uint>(retBytes, 0);

                        return defaultResult;
                    }
                }
                catch (Exception e)
                {
                    Log.LogError(e, string.Format("Exception occurred writing to PCI {0} with value {1}", address, value));
                    throw new DriverAccessException("Write to PCI address space failure", e);
                }
            }
        }
    }
}
