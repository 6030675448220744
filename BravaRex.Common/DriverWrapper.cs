namespace BravaRex.Common
{
    using System;
    using System.IO;
    using System.Threading;
    using Microsoft.Win32.SafeHandles;

    /// <summary>
    /// A kernel driver's device, reached through I/O controls.
    /// </summary>
    public interface IDriverWrapper
    {
        /// <summary>
        /// Gets a value indicating whether the driver's device is open.
        /// </summary>
        bool IsValid { get; }

        /// <summary>
        /// Sends an I/O control to the driver. Returns 0 on success, otherwise the Win32 error.
        /// </summary>
        long DeviceIoControl(uint ioControlCode, byte[] inBuffer, uint inBufferSize, ref byte[] outBuffer, uint outBufferSize, ref uint bytesReturned, IntPtr overlapped);
    }

    /// <summary>
    /// The IOC BIOS driver: MSR, CPUID, SMI, PCI, MCHBAR, HPET and OC mailbox calls.
    /// </summary>
    public interface IMsrDriverWrapper : IDriverWrapper
    {
    }

    /// <summary>
    /// The ACPI driver: the BIOS tuning and monitoring methods.
    /// </summary>
    public interface IAcpiDriverWrapper : IDriverWrapper
    {
    }

    /// <summary>
    /// Opens a driver's device through kernel32 and sends it I/O controls. Where the device can't be opened
    /// (no driver, or no kernel32 as under Mono) the wrapper is not valid and every call fails.
    /// </summary>
    public abstract class DriverWrapper : IDriverWrapper
    {
        private readonly INativeMethodsWrapper nativeMethods = new NativeMethodsWrapper();

        private readonly SafeFileHandle device;

        protected DriverWrapper(string devicePath)
        {
            this.device = this.nativeMethods.CreateFile(devicePath, FileAccess.ReadWrite, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, FileAttributes.Normal, IntPtr.Zero);
        }

        public bool IsValid
        {
            get { return !this.device.IsInvalid; }
        }

        public long DeviceIoControl(uint ioControlCode, byte[] inBuffer, uint inBufferSize, ref byte[] outBuffer, uint outBufferSize, ref uint bytesReturned, IntPtr overlapped)
        {
            // The device is opened for synchronous I/O, where the overlapped argument is not used.
            NativeOverlapped unused = new NativeOverlapped();
            return this.nativeMethods.DeviceIoControl(this.device, ioControlCode, inBuffer, inBufferSize, ref outBuffer, outBufferSize, ref bytesReturned, ref unused);
        }
    }

    /// <summary>
    /// The IOC BIOS driver's device.
    /// </summary>
    public class MsrDriverWrapper : DriverWrapper, IMsrDriverWrapper
    {
        public MsrDriverWrapper()
            : base(@"\\.\IocBios")
        {
        }
    }

    /// <summary>
    /// The ACPI driver's device.
    /// </summary>
    public class AcpiDriverWrapper : DriverWrapper, IAcpiDriverWrapper
    {
        public AcpiDriverWrapper()
            : base(@"\\.\XtuAcpi")
        {
        }
    }

    /// <summary>
    /// The PCH watchdog driver's device.
    /// </summary>
    public class WatchdogDriverWrapper : DriverWrapper
    {
        public WatchdogDriverWrapper()
            : base(@"\\.\PchWatchdog")
        {
        }
    }
}
