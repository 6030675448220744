/*
 * Converts between the flat byte buffers exchanged with the ACPI driver and lists of marshalled
 * structs, in From/To pairs that share one layout. The list formats reserve a 4-byte leading slot
 * (named as an error code in ToGetXmpData), then pack records back to back with a stride of
 * Marshal.SizeOf of the record type. The From methods skip that slot and the To methods leave it
 * zero. Monitor data instead uses an 8-byte header holding the total length and the record count,
 * and the BIOS setting is a single struct with no header. Record bytes pass through
 * StructSerializer in both directions.
 */
using System.Diagnostics.CodeAnalysis;

namespace BravaRex.HardwareServices
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using BravaRex.Common;

    public static class AcpiHardwareSerialization
    {
        /// <summary>
        /// The record count comes from the buffer length, not from a stored count. For a 40-byte
        /// buffer and a 12-byte record, (40 - 4) / 12 = 3 records are read at offsets 4, 16 and 28.
        /// Trailing bytes too few for a whole record are ignored. A buffer shorter than 4 bytes
        /// gives a count of zero or less, so the loop never runs and an empty list comes back.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Assertion covers this.")]
        public static IEnumerable<AcpiControlInfo> FromGetAvailableControls(byte[] data)
        {
            Contract.Assert(data != null, "Provided data array must not be null");

            List<AcpiControlInfo> controls = new List<AcpiControlInfo>();

            int availableDataSize = data.Length;
            int oneControlSize = Marshal.SizeOf(typeof(AcpiControlInfo));
            int controlCount = (availableDataSize - 4) / oneControlSize;
            for (int i = 0; i < controlCount; i++)
            {
                // Each record starts after the 4-byte leading slot, at a fixed stride of one
                // record size.
                int currentOffsetBytes = i * oneControlSize + 4;
                Contract.Assert(currentOffsetBytes < availableDataSize, "Current offset must be within the data's boundaries");
                AcpiControlInfo serializedInfo = StructSerializer.RawDeserialize<AcpiControlInfo>(data, currentOffsetBytes);
                controls.Add(serializedInfo);
            }

            return controls;
        }

        /// <summary>
        /// Builds the layout that FromGetAvailableControls reads: Count * record size + 4 bytes,
        /// with the first 4 left zero and record i at i * size + 4. Three 12-byte records give a
        /// 40-byte buffer with records at 4, 16 and 28. An empty sequence yields a 4-byte buffer of
        /// zeros.
        /// </summary>
        public static byte[] ToGetAvailableControls(IEnumerable<AcpiControlInfo> controls)
        {
            Contract.Assert(controls != null, "Provided control enumeration must not be null");

            // ToList enumerates the sequence once, so the capacity computed from Count and the
            // indexed loop see the same items.
            List<AcpiControlInfo> allControls = controls.ToList();
            int oneControlSize = Marshal.SizeOf(typeof(AcpiControlInfo));
            int requiredCapacity = allControls.Count * oneControlSize + 4;
            byte[] resultBuffer = new byte[requiredCapacity];

            for (int i = 0; i < allControls.Count; i++)
            {
                byte[] serializedInfo = StructSerializer.RawSerialize(allControls[i]);
                // Exactly one record size of bytes is copied; Array.Copy throws if the serialized
                // array is shorter than that.
                System.Array.Copy(serializedInfo, 0, resultBuffer, i * oneControlSize + 4, oneControlSize);
            }

            return resultBuffer;
        }

        /// <summary>
        /// Uses the same length-derived count and 4-byte skip as FromGetAvailableControls, with the
        /// stride taken from AcpiDiscreteValue.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Assertion covers this.")]
        public static IEnumerable<AcpiDiscreteValue> FromGetSupportedDiscreteValues(byte[] data)
        {
            Contract.Assert(data != null, "Provided data array must not be null");

            List<AcpiDiscreteValue> values = new List<AcpiDiscreteValue>();

            int availableDataSize = data.Length;
            int oneControlSize = Marshal.SizeOf(typeof(AcpiDiscreteValue));
            int controlCount = (availableDataSize - 4) / oneControlSize;
            for (int i = 0; i < controlCount; i++)
            {
                int currentOffsetBytes = i * oneControlSize + 4;
                Contract.Assert(currentOffsetBytes < availableDataSize, "Current offset must be within the data's boundaries");
                AcpiDiscreteValue serializedInfo = StructSerializer.RawDeserialize<AcpiDiscreteValue>(data, currentOffsetBytes);
                values.Add(serializedInfo);
            }

            return values;
        }

        /// <summary>
        /// Mirror of FromGetSupportedDiscreteValues: the leading 4 bytes stay zero and the values
        /// are packed at 4 + i * size.
        /// </summary>
        public static byte[] ToGetSupportedDiscreteValues(IEnumerable<AcpiDiscreteValue> values)
        {
            Contract.Assert(values != null, "Provided control id enumeration must not be null");

            List<AcpiDiscreteValue> allValues = values.ToList();
            int oneValueSize = Marshal.SizeOf(typeof(AcpiDiscreteValue));
            int requiredCapacity = allValues.Count * oneValueSize + 4;
            byte[] resultBuffer = new byte[requiredCapacity];

            for (int i = 0; i < allValues.Count; i++)
            {
                byte[] serializedInfo = StructSerializer.RawSerialize(allValues[i]);
                System.Array.Copy(serializedInfo, 0, resultBuffer, i * oneValueSize + 4, oneValueSize);
            }

            return resultBuffer;
        }

        /// <summary>
        /// Uses the same layout again with XmpDisplayValue records. The leading 4 bytes, which
        /// ToGetXmpData names the error code, are skipped and not returned.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Assertion covers this.")]
        public static IEnumerable<XmpDisplayValue> FromGetXmpData(byte[] data)
        {
            Contract.Assert(data != null, "Provided data array must not be null");

            int oneValueSize = Marshal.SizeOf(typeof(XmpDisplayValue));

            List<XmpDisplayValue> fetchedValues = new List<XmpDisplayValue>();
            int availableBufferSize = data.Length;
            int valueCount = (availableBufferSize - 4) / oneValueSize;
            for (int i = 0; i < valueCount; i++)
            {
                int currentOffsetBytes = i * oneValueSize + 4;
                Contract.Assert(currentOffsetBytes < availableBufferSize, "Current offset must be within the data's boundaries");
                XmpDisplayValue serializedInfo = StructSerializer.RawDeserialize<XmpDisplayValue>(data, currentOffsetBytes);
                fetchedValues.Add(serializedInfo);
            }

            return fetchedValues;
        }

        public static byte[] ToGetXmpData(IEnumerable<XmpDisplayValue> values)
        {
            Contract.Assert(values != null, "Provided control id enumeration must not be null");

            // Names the leading slot that the other list layouts in this class also reserve; its
            // bytes are left zero here.
            const int NumberOfBytesForTheErrorCode = 4;
            List<XmpDisplayValue> allValues = values.ToList();

            int oneValueSize = Marshal.SizeOf(typeof(XmpDisplayValue));
            int requiredCapacity = allValues.Count * oneValueSize + NumberOfBytesForTheErrorCode;
            byte[] resultBuffer = new byte[requiredCapacity];

            for (int i = 0; i < allValues.Count; i++)
            {
                byte[] serializedInfo = StructSerializer.RawSerialize(allValues[i]);
                System.Array.Copy(serializedInfo, 0, resultBuffer, i * oneValueSize + NumberOfBytesForTheErrorCode, oneValueSize);
            }

            return resultBuffer;
        }

        /// <summary>
        /// The buffer holds exactly one AcpiBiosRead at offset 0 with no leading slot. The
        /// assertion demands a length equal to the marshalled size, not merely at least that size.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Assertion covers this.")]
        public static AcpiBiosRead FromReadBiosSetting(byte[] data)
        {
            Contract.Assert(data != null, "Provided data array must not be null");

            int dataLength = data.Length;
            int dataSize = Marshal.SizeOf(typeof(AcpiBiosRead));

            Contract.Assert(dataSize == dataLength, "Size of buffer should equal size of acpi read setting structure");
            return StructSerializer.RawDeserialize<AcpiBiosRead>(data, 0);
        }

        /// <summary>
        /// Produces a buffer of exactly Marshal.SizeOf(AcpiBiosRead) bytes. Array.Copy takes the
        /// first dataSize bytes of the serialized form and throws if it is shorter.
        /// </summary>
        public static byte[] ToReadBiosSetting(AcpiBiosRead setting)
        {
            int dataSize = Marshal.SizeOf(typeof(AcpiBiosRead));
            byte[] resultBuffer = new byte[dataSize];

            byte[] serializedInfo = StructSerializer.RawSerialize(setting);
            System.Array.Copy(serializedInfo, resultBuffer, dataSize);

            return resultBuffer;
        }

        /// <summary>
        /// Unlike the other list readers, this one reads the count from the buffer itself. Bytes
        /// 4..7 hold the count as an Int32, records start at offset 8, and bytes 0..3 are not read.
        /// With a count of 2 and a 16-byte record, records are read at offsets 8 and 24.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Assertion covers this.")]
        public static IEnumerable<AcpiMonitorInfo> FromGetMonitorData(byte[] data)
        {
            Contract.Assert(data != null, "Provided data array must not be null");

            List<AcpiMonitorInfo> controls = new List<AcpiMonitorInfo>();

            int availableDataSize = data.Length;
            int oneControlSize = Marshal.SizeOf(typeof(AcpiMonitorInfo));
            // BitConverter uses the machine's byte order, the same order ToGetMonitorData writes
            // in.
            int controlCount = System.BitConverter.ToInt32(data, 4);
            for (int i = 0; i < controlCount; i++)
            {
                int currentOffsetBytes = i * oneControlSize + 8;
                Contract.Assert(currentOffsetBytes < availableDataSize, "Current offset must be within the data's boundaries");
                AcpiMonitorInfo serializedInfo = StructSerializer.RawDeserialize<AcpiMonitorInfo>(data, currentOffsetBytes);
                controls.Add(serializedInfo);
            }

            return controls;
        }

        /// <summary>
        /// Writes an 8-byte header and then the records at 8 + i * size. For 2 records of 16 bytes,
        /// the buffer is 40 bytes, the header holds 40 and 2, and the records sit at 8 and 24.
        /// </summary>
        public static byte[] ToGetMonitorData(IEnumerable<AcpiMonitorInfo> monitors)
        {
            Contract.Assert(monitors != null, "Provided control enumeration must not be null");

            List<AcpiMonitorInfo> allMonitors = monitors.ToList();
            int oneControlSize = Marshal.SizeOf(typeof(AcpiMonitorInfo));
            int requiredCapacity = allMonitors.Count * oneControlSize + 8;
            byte[] resultBuffer = new byte[requiredCapacity];

            // The length stored at offset 0 is the whole buffer including the header, not just the
            // record bytes.
            System.BitConverter.GetBytes(resultBuffer.Length).CopyTo(resultBuffer, 0);
            System.BitConverter.GetBytes(allMonitors.Count).CopyTo(resultBuffer, 4);

            for (int i = 0; i < allMonitors.Count; i++)
            {
                byte[] serializedInfo = StructSerializer.RawSerialize(allMonitors[i]);
                System.Array.Copy(serializedInfo, 0, resultBuffer, i * oneControlSize + 8, oneControlSize);
            }

            return resultBuffer;
        }
    }
}
