/*
 * Reads a simulation description, either as text from a resource embedded in the executing
 * assembly or as ready-made lists, and turns it into ACPI Source Language text for a PTMD device.
 * Load fills the four fields, and GenerateAsl and its helper generators only read them, so Load
 * must run first. The text format is a set of '@'-separated tables, each with a bracketed header
 * line followed by rows that TableReader parses. The path-taking constructor chains reading,
 * loading, generating and writing, and it logs any exception instead of throwing. Defining
 * CODE_ANALYSIS keeps the SuppressMessage attribute, which is conditional on that symbol.
 */
#define CODE_ANALYSIS

namespace BravaRex.HardwareServices.SystemSimulator
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using BravaRex.Common;

    /// <summary>
    /// Converts the given input file to ASL code.
    /// </summary>
    public class AslGenerator
    {
        /// <summary>
        /// Stays null until a [BIOS] table or list is loaded. Load(string) reports success only
        /// when this is set, and the generators treat null as an empty list.
        /// </summary>
        private List<BiosDeviceInput> biosData;
        /// <summary>
        /// Keyed by the profile number taken from a "[DISCRETE.n]" header. The list-based Load
        /// replaces the whole dictionary, possibly with null, and GenerateGdsv allows for that.
        /// </summary>
        private Dictionary<uint, List<RawDiscreteInput>> discreteBiosData = new Dictionary<uint, List<RawDiscreteInput>>();
        /// <summary>
        /// Keyed by the number from "[XMP.n]". Only keys 0 to 2 reach the generated GXDV method.
        /// </summary>
        private Dictionary<uint, List<RawXmpInput>> xmpItems = new Dictionary<uint, List<RawXmpInput>>();
        /// <summary>
        /// Only the first address is ever emitted, by GSCV.
        /// </summary>
        private List<SmiAddress> smiAddresses;

        /// <summary>
        /// Initializes a new instance of the <see cref="AslGenerator"/> class from a file with simulation file open.
        /// </summary>
        /// <param name="inputFileName"> Input text file to process.</param>
        /// <param name="outputFilePath"> Ouptut path for generated ASL remapping with simulation</param>
        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "Returnable disposable pattern correctly implemented, CA2000 rule analysis is broken in VS2010")]
        public AslGenerator(string inputFileName, string outputFilePath)
        {
            // Declared outside the try so that the finally block can dispose it even if Write
            // throws.
            StreamWriter writer = null;
            try
            {
                string aslCode = string.Empty;

                // inputFileName names a manifest resource, not a disk file. An unknown name gives
                // a null stream, so the StreamReader constructor throws and no output file is
                // created.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(inputFileName))
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string fileInput = reader.ReadToEnd();
                        // The result of Load is ignored, so ASL is still written without a [BIOS]
                        // table, just with an empty BUFF and no real-time branches.
                        Load(fileInput);
                        aslCode = GenerateAsl();
                    }
                }

                writer = File.CreateText(outputFilePath);
                writer.Write(aslCode);
                // The finally block disposes the writer again after this Close, and a second
                // dispose of a closed StreamWriter does nothing. The CA2202 suppression covers
                // this.
                writer.Close();
            }
            catch (Exception e)
            {
                // Resource, parse and write failures all end here, so the caller has no signal
                // that the conversion failed.
                Log.LogError(e, "Exception occurred during ASL conversion");
            }
            finally
            {
                if (writer != null)
                {
                    writer.Dispose();
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AslGenerator"/> class.
        /// </summary>
        public AslGenerator()
        {
        }

        /// <summary>
        /// Represents an SMI address from the simulation.
        /// </summary>
        public class SmiAddress
        {
            /// <summary>
            /// Gets or sets the address.
            /// </summary>
            /// <value>The address.</value>
            public int Address { get; set; }
        }

        /// <summary>
        /// Load the simulation.
        /// </summary>
        /// <param name="bios">Bios input from simulation.</param>
        /// <param name="smiAddrList">List of addresses to simulate from simulation.</param>
        /// <param name="discreteSettings">Discrete settings from simulation.</param>
        /// <returns> True if loaded, false if failed.</returns>
        public bool Load(
            List<BiosDeviceInput> bios,
            List<SmiAddress> smiAddrList,
            Dictionary<uint, List<RawDiscreteInput>> discreteSettings)
        {
            // Stores the caller's references as they are. It leaves xmpItems untouched, so XMP
            // profiles from an earlier text load are still emitted.
            this.smiAddresses = smiAddrList;
            this.biosData = bios;
            this.discreteBiosData = discreteSettings;

            return true;
        }

        /// <summary>
        /// Reads and sets the simulation content.
        /// </summary>
        /// <param name="data">Raw simulation file content that should already be read.</param>
        /// <returns>True on success, false on failure.</returns>
        public bool Load(string data)
        {
            if (data == null)
            {
                return false;
            }

            try
            {
                // For example, "[BIOS]\r\n...@[DISCRETE.3]\r\n..." gives two tables, and each is
                // classified by its first line.
                string[] tables = data.Split(new char[] { '@' });
                foreach (string table in tables)
                {
                    // Lines must end with Environment.NewLine, because other line endings are not
                    // split. Blank lines are dropped before the header is picked.
                    string[] tableLines = table.Trim().Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                    if (tableLines.Count() > 0)
                    {
                        string tableText = string.Empty;
                        // Starts at 1 so the header line is left out of the rows given to
                        // TableReader.
                        for (int i = 1; i < tableLines.Count(); i++)
                        {
                            tableText += tableLines[i] + Environment.NewLine;
                        }

                        // The header checks are separate ifs rather than else-ifs. A header
                        // therefore matches every test it satisfies, and the DISCRETE and XMP
                        // tests use Contains, not equality.
                        if (tableLines[0].Trim() == "[SMIADDRESS]")
                        {
                            Log.LogInformation("Smi simulation found");
                            this.smiAddresses = TableReader<SmiAddress>.ReadItems(tableText);
                        }

                        if (tableLines[0].Trim() == "[BIOS]")
                        {
                            Log.LogInformation("Bios simulation found");
                            this.biosData = TableReader<BiosDeviceInput>.ReadItems(tableText);
                        }

                        if (tableLines[0].Trim().Contains("DISCRETE"))
                        {
                            string profile = tableLines[0].Trim();
                            // Example: "[DISCRETE.3]" loses "[DISCRETE." and "]" to leave "3",
                            // giving key 3. A header with no number throws FormatException, which
                            // stops parsing of all the tables that follow.
                            profile = profile.Replace("[DISCRETE.", string.Empty);
                            profile = profile.Replace("]", string.Empty);
                            uint profId = Convert.ToUInt32(profile);

                            List<RawDiscreteInput> hwProfile = TableReader<RawDiscreteInput>.ReadItems(tableText);
                            // Uses the indexer, so a repeated profile number overwrites the
                            // earlier table instead of throwing.
                            this.discreteBiosData[profId] = hwProfile;
                        }

                        if (tableLines[0].Trim().Contains("XMP"))
                        {
                            string profile = tableLines[0].Trim();
                            // Example: "[XMP.1]" becomes "1", stored under key 1.
                            profile = profile.Replace("[XMP.", string.Empty);
                            profile = profile.Replace("]", string.Empty);
                            uint profId = Convert.ToUInt32(profile);

                            List<RawXmpInput> hwProfile = TableReader<RawXmpInput>.ReadItems(tableText);
                            this.xmpItems[profId] = hwProfile;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Tables parsed before the failing one remain in the fields, so loading can be
                // partial.
                Log.LogError(e, "Exception occurred loading simulation file");
            }

            // Fields are never reset, so biosData from an earlier Load also counts as success
            // here.
            if (this.biosData != null)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Generates ASL code from intermediate simulation setup.
        /// </summary>
        /// <returns>String containing the ASL code.</returns>
        public string GenerateAsl()
        {
            // The header opens the Device block, and only the closing brace appended at the end
            // shuts it. Each generator adds its own tab indentation inside that block.
            string output = string.Empty;
            output += GeneratePtmdHeader();
            output += this.GenerateBiosBuffer();
            output += GenerateGaci();
            output += this.GenerateGdsv();
            output += this.GenerateGxdv();
            output += this.GenerateGscv();
            output += this.GenerateCdrd();
            output += this.GenerateCdwr();
            output += "\r\n}\r\n";

            return output;
        }

        /// <summary>
        /// Emits bytes in BitConverter order, low byte first on little-endian hosts, as unpadded
        /// lowercase hex. Example: 0x1234 with 2 bytes gives "0x34, 0x12, ". Sizes 1 and 2 drop the
        /// high bits, and any other size returns an empty string. Every byte is followed by ", ".
        /// </summary>
        private static string GetByteString(uint value, int numBytes)
        {
            string result = string.Empty;
            byte[] bytes = null;

            switch (numBytes)
            {
                case 1:
                    bytes = new byte[] { (byte)value };
                    break;
                case 2:
                    bytes = BitConverter.GetBytes((ushort)value);
                    break;
                case 4:
                    bytes = BitConverter.GetBytes(value);
                    break;
            }

            if (bytes != null)
            {
                foreach (var val in bytes)
                {
                    result += "0x" + val.ToString("x") + ", ";
                }
            }

            return result;
        }

        private static string GeneratePtmdHeader()
        {
            string result = string.Empty;
            string newline = "\r\n\t";

            // Leaves the Device brace open, to be closed at the end of GenerateAsl.
            result += "Device(PTMD)" + "\r\n" + "{" + newline;
            result += "Name(_HID, EISAID(\"INT3394\"))" + newline;
            result += "Name(_CID, EISAID(\"PNP0C02\"))" + newline;
            result += "Name(IVER, 0x00010000)" + newline;

            return result;
        }

        private static string GenerateGaci()
        {
            string result = string.Empty;
            string newline = "\r\n\t";
            string newlineTab = newline + "\t";

            // The returned package pairs a zero error code with the whole BUFF built by
            // GenerateBiosBuffer.
            result += "Method(GACI, 0x0, NotSerialized, 0, PkgObj)" + newline;
            result += "{" + newlineTab;
            result += "Name(RPKG, Package(0x2){}) // Return Package" + newlineTab;
            result += "Store(0x00, Index(RPKG, 0)) // Error Code" + newlineTab;
            result += "Store(BUFF, Index(RPKG, 1)) // Data buffer" + newlineTab;
            result += "Return(RPKG)" + newline;
            result += "}\r\n" + newline;

            return result;
        }

        private string GenerateBiosBuffer()
        {
            string result = string.Empty;
            string newline = "\r\n\t";
            string newlineTab = newline + "\t";

            // Buffer() has no explicit size, so the ASL size comes from the initializer list.
            result += "Name(BUFF, Buffer()" + newline;
            result += "{" + newlineTab;

            if (this.biosData != null)
            {
                foreach (var bios in this.biosData)
                {
                    // Each device adds a 28-byte record: 4 bytes Id, 2 bytes NumItems, 1 byte
                    // Precision, 1 byte Flags, then 4 bytes each for Default, MinData, MaxData,
                    // MinDisplay and MaxDisplay.
                    result += GetByteString(bios.Id, 4) + " // Control Id" + newlineTab;
                    result += GetByteString(bios.NumItems, 2) + " // Num values" + newlineTab;
                    result += GetByteString(bios.Precision, 1) + " // Precision" + newlineTab;
                    result += GetByteString(bios.Flags, 1) + " // Flags" + newlineTab;
                    result += GetByteString(bios.Default, 4) + " // Default" + newlineTab;
                    result += GetByteString(bios.MinData, 4) + " // Min data value" + newlineTab;
                    result += GetByteString(bios.MaxData, 4) + " // Max data value" + newlineTab;
                    result += GetByteString(bios.MinDisplay, 4) + " // Min display value" + newlineTab;
                    result += GetByteString(bios.MaxDisplay, 4) + " // Max display value\r\n" + newlineTab;
                }
            }

            result += newline + "})\r\n" + newline;

            return result;
        }

        private string GenerateGscv()
        {
            string result = string.Empty;
            string newline = "\r\n\t";
            string newlineTab = newline + "\t";

            result += "Method(GSCV, 0x0, NotSerialized, 0, PkgObj)" + newline;
            result += "{" + newlineTab;

            result += "Return(Package(0x1)" + newlineTab;
            result += "{" + newlineTab;
            // With no SMI addresses, the package holds 0xFFFF instead of an address.
            if (this.smiAddresses != null && this.smiAddresses.Count > 0)
            {
                result += "0x" + this.smiAddresses[0].Address.ToString("x");
            }
            else
            {
                result += "0xFFFF";
            }

            result += newlineTab + "})" + newline;

            result += "}\r\n" + newline;

            return result;
        }

        private string GenerateGdsv()
        {
            string result = string.Empty;
            string newline = "\r\n\t";
            string newlineTab = newline + "\t";
            string newlineTab3 = newlineTab + "\t";

            result += "Method(GDSV, 0x1, Serialized, 0, PkgObj, IntObj)" + newline;
            result += "{" + newlineTab;

            if (this.discreteBiosData != null)
            {
                // Each discrete profile becomes an If branch that compares Arg0 with the profile
                // key in decimal. Its buffer holds 8 bytes per item: the data value, then the
                // display value.
                foreach (KeyValuePair<uint, List<RawDiscreteInput>> kvp in this.discreteBiosData)
                {
                    result += "If(LEqual(Arg0, " + kvp.Key + "))" + newlineTab;
                    result += "{" + newlineTab;
                    result += "Return(Package(0x2)" + newlineTab;
                    result += "{" + newlineTab3;
                    result += "0x0, // Error code" + newlineTab3;
                    result += "Buffer()" + newlineTab3;
                    result += "{" + newlineTab3;
                    foreach (var item in kvp.Value)
                    {
                        result += GetByteString(item.ActualBiosValue, 4) + " // Data value" + newlineTab3;
                        result += GetByteString(item.ActualDisplayValue, 4) + " // Display value" + newlineTab3;
                    }

                    result += "}" + newlineTab + "})" + newlineTab + "}\r\n" + newlineTab;
                }
            }

            // Reached when Arg0 matches no profile, including when there are no profiles at all.
            result += "Return(Package(0x1)" + newlineTab;
            result += "{" + newlineTab;
            result += AcpiHwConstants.DiscreteNotSupportedError + " // Error code for continuous settings";
            result += newlineTab + "})" + newline + "}\r\n" + newline;

            return result;
        }

        private string GenerateGxdv()
        {
            string result = string.Empty;
            string newline = "\r\n\t";
            string newlineTab = newline + "\t";
            string newlineTab3 = newlineTab + "\t";

            result += "Method(GXDV, 0x1, Serialized, 0, PkgObj, IntObj)" + newline;
            result += "{" + newlineTab;

            if (this.xmpItems != null && this.xmpItems.Count > 0)
            {
                foreach (KeyValuePair<uint, List<RawXmpInput>> kvp in this.xmpItems)
                {
                    // Keys above 2 are skipped with no branch, so calls for them fall through to
                    // the invalid-profile-type return.
                    if (kvp.Key >= 0 && kvp.Key <= 2)
                    {
                        result += "If(LEqual(Arg0, " + kvp.Key + "))" + newlineTab;
                        result += "{" + newlineTab;
                        result += "Return(Package(0x2)" + newlineTab;
                        result += "{" + newlineTab3;
                        result += "0x0, // Error code" + newlineTab3;
                        result += "Buffer()" + newlineTab3;
                        result += "{" + newlineTab3;
                        foreach (var item in kvp.Value)
                        {
                            // Each XMP item adds 8 bytes: a 2-byte Id, a zero reserved byte, a
                            // 1-byte Precision and a 4-byte display value.
                            result += GetByteString(item.Id, 2) + " // Control Id" + newlineTab3;
                            result += GetByteString(0, 1) + " // Reserved" + newlineTab3;
                            result += GetByteString(item.Precision, 1) + " // Precision" + newlineTab3;
                            result += GetByteString(item.DisplayValue, 4) + " // Display value" + newlineTab3;
                        }

                        result += "}" + newlineTab + "})" + newlineTab + "}\r\n" + newlineTab;
                    }
                }

                // This fallback is used only when at least one XMP profile was loaded. With none,
                // the method returns the not-supported error instead.
                result += "Return(Package(0x1)" + newlineTab;
                result += "{" + newlineTab;
                result += AcpiHwConstants.InvalidProfileTypeError + " // Invalid profile type";
                result += newlineTab + "})" + newline + "}\r\n" + newline;
            }
            else
            {
                // Not supported
                result += "Return(Package(0x1)" + newlineTab;
                result += "{" + newlineTab;
                result += AcpiHwConstants.XmpNotSupportedError + " // XMP not supported";
                result += newlineTab + "})" + newline + "}\r\n" + newline;
            }

            return result;
        }

        private string GenerateCdrd()
        {
            string result = string.Empty;
            string newline = "\r\n\t";
            string newlineTab = newline + "\t";
            string newlineTab3 = newlineTab + "\t";

            result += "Method(CDRD, 0x1, Serialized, 0, PkgObj, IntObj)" + newline;
            result += "{" + newlineTab;

            // Only devices whose Flags equals exactly 1 get a read branch. Other flag values fall
            // through to the 0x01 return.
            foreach (var bios in this.biosData ?? new List<BiosDeviceInput>())
            {
                if (bios.Flags == 1u)
                {
                    result += "If(LEqual(Arg0, " + bios.Id + "))" + newlineTab;
                    result += "{" + newlineTab;
                    result += "Return(Package(0x2)" + newlineTab;
                    result += "{" + newlineTab3;
                    result += "0x0, // Error code" + newlineTab3;
                    // RealtimeActiveValue is a long, so a negative value prints as 16
                    // two's-complement hex digits. For example, -1 gives 0xffffffffffffffff.
                    result += "0x" + bios.RealtimeActiveValue.ToString("x") + ", // Current device value";
                    result += newlineTab + "})" + newlineTab + "}\r\n" + newlineTab;
                }
            }

            result += "Return(Package(0x1)" + newlineTab;
            result += "{" + newlineTab;
            result += "0x01 // Non real time device read requested";
            result += newlineTab + "})" + newline + "}\r\n" + newline;

            return result;
        }

        private string GenerateCdwr()
        {
            string result = string.Empty;
            string newline = "\r\n\t";
            string newlineTab = newline + "\t";

            result += "Method(CDWR, 0x2, Serialized, 0, PkgObj, {IntObj, IntObj})" + newline;
            result += "{" + newlineTab;
            // Uses the same Flags == 1 filter as CDRD, so a device is either readable and writable
            // or neither.
            foreach (var bios in this.biosData ?? new List<BiosDeviceInput>())
            {
                if (bios.Flags == 1u)
                {
                    // The value in Arg1 is never examined. A matching Id simply returns 0, and any
                    // other Id returns 0x01.
                    result += "If(LEqual(Arg0, " + bios.Id.ToString() + "))" + newlineTab;
                    result += "{" + newlineTab;
                    result += "Return(0) // Error code" + newlineTab;
                    result += "}\r\n" + newlineTab;
                }
            }

            result += "Return(0x01) // Write to non real time device" + newline;
            result += "}\r\n" + newline;

            return result;
        }
    }
}
