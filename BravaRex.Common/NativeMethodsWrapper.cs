namespace BravaRex.Common
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Threading;
    using Microsoft.Win32.SafeHandles;

    /// <summary>
    /// The kernel32 file and I/O control calls.
    /// </summary>
    public interface INativeMethodsWrapper
    {
        /// <summary>
        /// Opens a file or device; the handle is invalid where it can't be opened.
        /// </summary>
        SafeFileHandle CreateFile(string fileName, FileAccess access, FileShare share, IntPtr securityAttributes, FileMode mode, FileAttributes attributes, IntPtr template);

        /// <summary>
        /// Sends an I/O control to a device. Returns 0 on success, otherwise the Win32 error.
        /// </summary>
        long DeviceIoControl(SafeFileHandle device, uint ioControlCode, byte[] inBuffer, uint inBufferSize, ref byte[] outBuffer, uint outBufferSize, ref uint bytesReturned, ref NativeOverlapped overlapped);
    }

    /// <summary>
    /// Calls kernel32. Where there is no kernel32 (Mono on Linux) nothing opens and every I/O control fails with ERROR_NOT_SUPPORTED.
    /// </summary>
    public class NativeMethodsWrapper : INativeMethodsWrapper
    {
        private const uint GenericRead = 0x80000000;
        private const uint GenericWrite = 0x40000000;
        private const long ErrorNotSupported = 50;

        public SafeFileHandle CreateFile(string fileName, FileAccess access, FileShare share, IntPtr securityAttributes, FileMode mode, FileAttributes attributes, IntPtr template)
        {
            uint desiredAccess = ((access & FileAccess.Read) != 0 ? GenericRead : 0) | ((access & FileAccess.Write) != 0 ? GenericWrite : 0);
            try
            {
                // FileShare, FileMode and FileAttributes have the Win32 values
                return NativeCreateFile(fileName, desiredAccess, (uint)share, securityAttributes, (uint)mode, (uint)attributes, template);
            }
            catch (TypeLoadException)
            {
                return new SafeFileHandle(new IntPtr(-1), false);
            }
        }

        public long DeviceIoControl(SafeFileHandle device, uint ioControlCode, byte[] inBuffer, uint inBufferSize, ref byte[] outBuffer, uint outBufferSize, ref uint bytesReturned, ref NativeOverlapped overlapped)
        {
            try
            {
                return NativeDeviceIoControl(device, ioControlCode, inBuffer, inBufferSize, outBuffer, outBufferSize, ref bytesReturned, ref overlapped) ? 0 : Marshal.GetLastWin32Error();
            }
            catch (TypeLoadException)
            {
                return ErrorNotSupported;
            }
        }

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle NativeCreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr template);

        [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
        private static extern bool NativeDeviceIoControl(SafeFileHandle device, uint ioControlCode, byte[] inBuffer, uint inBufferSize, [Out] byte[] outBuffer, uint outBufferSize, ref uint bytesReturned, ref NativeOverlapped overlapped);
    }
}
