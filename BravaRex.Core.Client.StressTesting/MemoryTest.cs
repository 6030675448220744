namespace BravaRex.Core.Client.StressTesting
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using BravaRex.Common;

    /// <summary>
    /// Memory test class for usage on client machine.
    /// </summary>
    public class MemoryTest : StressTestBase
    {
        /// <summary>
        /// Memory test executable name
        /// </summary>
        private const string MemoryTestExecName = "PerfTuneStressTest.exe";

        /// <summary>
        /// Default memory buffer size
        /// </summary>
        private const int DefaultMemoryBuffer = 409600;

        /// <summary>
        /// Initializes a new instance of the <see cref="MemoryTest" /> class.
        /// </summary>
        public MemoryTest()
        {
            TestExecutablePath = Path.Combine(FileSystemCommon.XtuBinariesDirectory, MemoryTestExecName);
        }

        /// <summary>
        /// Gets the process args.
        /// </summary>
        /// <returns>List of strings for process arguments</returns>
        protected override List<string> GetProcessArgs()
        {
            // The whole command is a single argument string, for example "MEM 01:00:00 409600":
            // this method always passes a run length of one hour, and the buffer size comes from
            // DefaultMemoryBuffer.
            return new List<string>() { string.Format("MEM {0} {1}", Convert.ToString(new TimeSpan(1, 0, 0)), Convert.ToString(DefaultMemoryBuffer)) };
        }
    }
}
