namespace BravaRex.Core.Client.StressTesting
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using BravaRex.Common;
    using BravaRex.Core.Client.Utilities;
    using Microsoft.VisualBasic.Devices;

    /// <summary>
    /// A stress test class for Linpack, refactored for client-side usage.
    /// </summary>
    public class TestLinPac : StressTestBase
    {
        /// <summary>
        /// Cpu test id used to lookup name and exepath
        /// </summary>
        private const string CpuTestId = "CpuStressTest";

        /// <summary>
        /// The Cpu test exe name
        /// </summary>
        private string cpuTestExecName;

        /// <summary>
        /// Collection of cached buffers used in stress test.
        /// </summary>
        private Dictionary<ulong, string> ramBuffer;

        /// <summary>
        /// Number of logical cores
        /// </summary>
        private uint numLogicalCores;

        /// <summary>
        /// The client library
        /// </summary>
        private IClientLibrary clientLibrary;

        /// <summary>
        /// Initializes a new instance of the <see cref="TestLinPac" /> class.
        /// </summary>
        public TestLinPac()
            : this(IoC.Resolve<IClientLibrary>())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TestLinPac" /> class.
        /// </summary>
        public TestLinPac(IClientLibrary client)
        {
            this.clientLibrary = client;
        }

        /// <summary>
        /// Gets or sets a value indicating whether to test memory.
        /// </summary>
        /// <value><c>true</c> if [test memory]; otherwise, <c>false</c>.</value>
        public bool TestMemory { get; set; }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public void Initialize()
        {
            this.ramBuffer = new Dictionary<ulong, string>();

            // Determine whether the intel linpack executable for 64 bit processors should be used
            if ((IntPtr.Size * 8) == 64 || Is64BitOS())
            {
                Log.LogInformation("Detected 64bit OS for LinPack stress test.");

                this.cpuTestExecName = Path.Combine(FileSystemCommon.XtuBinariesDirectory, "linpack_xeon64.exe");
            }
            else
            {
                Log.LogInformation("Detected 32bit OS for LinPack stress test.");

                this.cpuTestExecName = Path.Combine(FileSystemCommon.XtuBinariesDirectory, "linpack_xeon32.exe");
            }

            // Assign important variables to the base class
            this.TestExecutablePath = Path.Combine(PathToExecutingAssembly, this.cpuTestExecName);
            Log.LogInformation("Cpu stress test path set to: {0}", this.TestExecutablePath);

            this.ProcessPrivelegeLevel = Sid.Medium;
            Log.LogInformation("Cpu stress test privlege level set to: {0}", this.ProcessPrivelegeLevel);

            try
            {
                int numCores = 0;

                if (!this.clientLibrary.ServiceInfo.TryLookupIntItem("NumLogicalCpuCores", out numCores))
                {
                    Log.LogError("Unable to determine number of logical cores for stress test, this will cause severe problems, defaulting to 4");
                    this.numLogicalCores = 4;
                }
                else
                {
                    this.numLogicalCores = (uint)numCores;
                }
            }
            catch (Exception e)
            {
                Log.LogError(e, "Exception getting number of cores");
                this.numLogicalCores = 4;
            }
        }

        /// <summary>
        /// Clears the <see cref="ramBuffer" />.
        /// </summary>
        public override void Cancel()
        {
            base.Cancel();
            this.ramBuffer.Clear();
        }

        /// <summary>
        /// Supplies the full path and name of an arguments file used when launching the executable.
        /// </summary>
        /// <returns>List of arguments for the linpack stressor process</returns>
        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "Item not disposed multiple times")]
        protected override List<string> GetProcessArgs()
        {
            string path = Path.Combine(FileSystemCommon.XtuTempDirectory, "linpack_input_data");
            ulong availableMemory = 0;

            try
            {
                ComputerInfo ci = new ComputerInfo();
                long usableMax = long.MaxValue;

                // Determine if we don't have enough free space, if so use total AvailablePhysicalMemory
                if (ci.AvailablePhysicalMemory < (ulong)usableMax)
                {
                    usableMax = (long)ci.AvailablePhysicalMemory;
                }

                availableMemory = (ulong)(usableMax * 0.85);
            }
            catch (Exception e)
            {
                Log.LogError(e, "Exception occurred trying to obtain available memory");
            }

            ulong problemCount = 1;
            ulong numOfTest = Convert.ToUInt64(Math.Sqrt(availableMemory / 8));

            if (numOfTest > 14000)
            {
                numOfTest = 14000;
            }

            if (numOfTest < 4096)
            {
                numOfTest = 4096;
            }

            if (!this.TestMemory)
            {
                numOfTest = 4096;
            }

            // let's compute matrix order(mo) as equivalent to 0.85*(memory size in bytes),
            // which should not exceed 4K*N (threshold from J.Dongarra).
            // Hence, mo = sqrt( 0.85 * availableMemory / 8 )
            // (0.85x is b/c the available memory could still go away when running the test)
            // Lastly, the buffer space is 8*(mo^2)bytes.
            // If (8*(mo^2)) > availableMemory, the results may not be accurate.
            string numCores = Convert.ToString(this.numLogicalCores, CultureInfo.InvariantCulture);
            Environment.SetEnvironmentVariable("MKL_DYNAMIC", "FALSE");
            Environment.SetEnvironmentVariable("OMP_NUM_THREADS", numCores);

            // size of leading dimensions in matrix calc.  Min 4096
            int ld = 1000000;

            // I/O method
            uint iobuf = 4;

            Log.LogInformation("Creating input data file for linpack test.");

            // Generate the linpack bench mark input (data) file used for the given test conditions.
            // NOTE:(current version of Linpack Lib for Xeon will
            //		accept only 32 characters (not counting the quotes) as a valid path)
            try
            {
                Log.LogInformation("Path for new input data file: {0}", path);

                // Create an empty file on write mode.  Overwrite if it already exists
                using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough))
                {
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        using (StreamWriter writer = sw)
                        {
                            // Header is first three lines of the file
                            string linpackInputFile = "Intel(R) LINPACK data file\r\nIntel(R) LINPACK data\r\n" +
                                                      string.Format(CultureInfo.InvariantCulture, "{0}\r\n", problemCount);
                            for (ulong loop = 0; loop < problemCount; loop++)
                            {
                                linpackInputFile += string.Format(CultureInfo.InvariantCulture, "{0} ", numOfTest);
                            }

                            linpackInputFile += "\r\n";

                            for (ulong loop = 0; loop < problemCount; loop++)
                            {
                                linpackInputFile += string.Format(CultureInfo.InvariantCulture, "{0} ", numOfTest);
                            }

                            linpackInputFile += "\r\n";

                            for (ulong loop = 0; loop < problemCount; loop++)
                            {
                                linpackInputFile += string.Format(CultureInfo.InvariantCulture, "{0} ", ld);
                            }

                            linpackInputFile += "\r\n";

                            for (ulong loop = 0; loop < problemCount; loop++)
                            {
                                linpackInputFile += string.Format(CultureInfo.InvariantCulture, "{0} ", iobuf);
                            }

                            linpackInputFile += "\r\n";
                            writer.Write(linpackInputFile);
                            writer.Flush();
                            writer.Close();

                            Log.LogInformation("Linpack input data file path: {0}", Path.GetFullPath(path));

                            // AT THIS POINT WE SHOULD HAVE A VALID PATH TO THE LINPACK INPUT DATA FILE
                            // Subtle error that won't be readily identified, cannot have empty spaces on the path, cannot have a path longer than 32 chars
                            path = "\"" + path + "\"";

                            // Send the quoted input data file path as the test specific argument
                            return new List<string>() { path };
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogError(e, "Error while creating LinPack input file");
            }

            return null;
        }

        /// <summary>
        /// Determines whether this OS is 64 bit.
        /// </summary>
        /// <returns><c>true</c> if this instance is 64 bit; otherwise, <c>false</c>.</returns>
        private static bool Is64BitOS()
        {
            if ((Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor >= 1) ||
                Environment.OSVersion.Version.Major >= 6)
            {
                string envVar = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
                if (envVar == "AMD64")
                {
                    return true;
                }

                if (envVar == "x86")
                {
                    envVar = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432");
                    if (!string.IsNullOrEmpty(envVar) && envVar == "AMD64")
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
