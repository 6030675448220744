namespace BravaRex.Common
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Converts structures and primitives to and from their marshalled bytes (the layout Marshal.SizeOf measures).
    /// </summary>
    public static class StructSerializer
    {
        public static byte[] RawSerialize(object value)
        {
            int size = Marshal.SizeOf(value);
            byte[] data = new byte[size];
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(value, buffer, false);
                Marshal.Copy(buffer, data, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }

            return data;
        }

        public static T RawDeserialize<T>(byte[] data, int offset)
        {
            int size = Marshal.SizeOf(typeof(T));
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(data, offset, buffer, size);
                return (T)Marshal.PtrToStructure(buffer, typeof(T));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
