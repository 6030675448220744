namespace BravaRex.Common
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The typed forms of IDriverWrapper.DeviceIoControl. Each returns 0 on success, otherwise the Win32 error.
    /// </summary>
    public static class DriverWrapperExtensions
    {
        /// <summary>
        /// Sends an optional 4-byte input and fills the given output buffer.
        /// </summary>
        public static long DeviceIoControl(this IDriverWrapper driver, uint ioControlCode, uint? input, ref byte[] output)
        {
            byte[] inBuffer = input.HasValue ? BitConverter.GetBytes(input.Value) : null;
            uint bytesReturned = 0;
            return driver.DeviceIoControl(ioControlCode, inBuffer, inBuffer == null ? 0u : (uint)inBuffer.Length, ref output, (uint)output.Length, ref bytesReturned, IntPtr.Zero);
        }

        /// <summary>
        /// Sends no input and reads a structure back.
        /// </summary>
        public static long DeviceIoControl<TOut>(this IDriverWrapper driver, uint ioControlCode, out TOut output) where TOut : struct
        {
            return DeviceIoControl(driver, ioControlCode, (object)null, out output);
        }

        /// <summary>
        /// Sends a structure (or nothing, for null) and reads a structure back.
        /// </summary>
        public static long DeviceIoControl<TOut>(this IDriverWrapper driver, uint ioControlCode, object input, out TOut output) where TOut : struct
        {
            byte[] inBuffer = input == null ? null : StructSerializer.RawSerialize(input);
            byte[] outBuffer = new byte[Marshal.SizeOf(typeof(TOut))];
            uint bytesReturned = 0;
            long status = driver.DeviceIoControl(ioControlCode, inBuffer, inBuffer == null ? 0u : (uint)inBuffer.Length, ref outBuffer, (uint)outBuffer.Length, ref bytesReturned, IntPtr.Zero);
            output = StructSerializer.RawDeserialize<TOut>(outBuffer, 0);
            return status;
        }
    }
}
