using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using BravaRex.Common;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Provides helper methods for converting between serialized buffer representations
    /// of the SMI service request/response data structures.
    /// </summary>
    public static class SmiHardwareSerialization
    {
        private const uint Bd2Signature = 0x32444224; // '$BD2' read as a little endian value

        /// <summary>
        /// Returns an initialized SmiSettingsHeader that can be passed to ToReadValues()
        /// </summary>
        /// <returns>An initialized SmiSettingsHeader
        /// to pass to ToReadValues()</returns>
        public static SmiSettingsHeader GetBiosSettingHeader()
        {
            // Only the signature and revision 2.0 are set; BiosSettingCount and Length stay zero
            // until ToReadValues fills them in.
            return new SmiSettingsHeader
            {
                Signature = Bd2Signature,
                MajorRevision = 2,
                MinorRevision = 0
            };
        }

        /// <summary>
        /// Converts a buffer representing a SmiSettingsHeader
        /// into individual SmiSettingEntry elements
        /// </summary>
        /// <param name="readValuesData">Buffer of SmiSettingsHeader + SmiSettingEntry[n]</param>
        /// <returns>SmiSettingsEntry set for the readValuesData</returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Covered by assertion")]
        public static IEnumerable<SmiSettingEntry> FromReadValues(byte[] readValuesData)
        {
            Contract.Assert(readValuesData != null, "readValueData must not be null");

            List<SmiSettingEntry> entries = new List<SmiSettingEntry>();

            int length = readValuesData.Length;
            // Sizes come from the marshalled layout, not the managed object, so offsets match the
            // raw buffer bytes.
            int headerLength = Marshal.SizeOf(typeof(SmiSettingsHeader));

            // A buffer shorter than one header returns an empty list and logs nothing.
            if (length >= headerLength)
            {
                SmiSettingsHeader header = StructSerializer.RawDeserialize<SmiSettingsHeader>(
                    readValuesData, 0);

                int entryLength = Marshal.SizeOf(typeof(SmiSettingEntry));

                // validate the length is correct so we don't read past the end of the buffer
                if ((header.BiosSettingCount * entryLength) + headerLength <= length)
                {
                    // For example, with a 16-byte header and 8-byte entries, a count of 3 needs at
                    // least 40 bytes, read at offsets 16, 24 and 32.
                    for (int i = 0; i < header.BiosSettingCount; i++)
                    {
                        int offset = headerLength + (i * entryLength);
                        SmiSettingEntry entry = StructSerializer.RawDeserialize<SmiSettingEntry>(readValuesData, offset);
                        entries.Add(entry);
                    }
                }
                else
                {
                    // The result is then empty rather than a partial list, even if some entries
                    // would fit.
                    Log.LogError("Data length must be large enough to contain all setting entries");
                }
            }

            return entries;
        }

        /// <summary>
        /// Converts a set of SmiSettingEntry elements into a buffer representation
        /// that can be sent to the SmiHardware service WriteBiosSettings() call
        /// </summary>
        /// <param name="biosEntries">Set of SmiSettingEntry elements</param>
        /// <returns>Buffer representation that can be passed to the SmiHardware
        /// service WriteBiosSettings() call</returns>
        public static byte[] ToReadValues(IEnumerable<SmiSettingEntry> biosEntries)
        {
            // A default header leaves Signature and the revisions at zero; pass
            // GetBiosSettingHeader() to get a populated one.
            return ToReadValues(new SmiSettingsHeader(), biosEntries);
        }

        /// <summary>
        /// Converts a SmiSettingsHeader and set of SmiSettingEntry elements into a
        /// buffer representation that can be sent to the SmiHardware service WriteBiosSettings()
        /// call
        /// </summary>
        /// <param name="smiHeader">SmiHeader to send.</param>
        /// <param name="biosEntries">Set of SmiSettingEntry elements</param>
        /// <returns>Buffer representation that can be passed to the SmiHardware
        /// service WriteBiosSettings() call</returns>
        public static byte[] ToReadValues(SmiSettingsHeader smiHeader, IEnumerable<SmiSettingEntry> biosEntries)
        {
            Contract.Assert(biosEntries != null, "biosEntries must not be null");

            // The entries are materialized once, so the count and indexed access see the same
            // elements.
            var list = biosEntries.ToList();

            int length = list.Count;
            int headerSize = Marshal.SizeOf(typeof(SmiSettingsHeader));
            int entrySize = Marshal.SizeOf(typeof(SmiSettingEntry));

            byte[] data = new byte[headerSize + (entrySize * length)];

            // Any count or length already in smiHeader is overwritten so that both always match
            // the buffer being built.
            smiHeader.BiosSettingCount = (uint)length;
            // Length covers the header plus all entries; with a 16-byte header and 3 entries of 8
            // bytes it is 40.
            smiHeader.Length = (uint)data.Length;
            var headerBuffer = StructSerializer.RawSerialize(smiHeader);

            Array.Copy(headerBuffer, 0, data, 0, headerSize);

            for (int i = 0; i < length; i++)
            {
                var entry = StructSerializer.RawSerialize(list[i]);
                // Each entry is placed right after the previous one with no padding, which is the
                // layout FromReadValues expects.
                Array.Copy(entry, 0, data, headerSize + (i * entrySize), entrySize);
            }

            return data;
        }
    }
}
