namespace BravaRex.Core.Client.StressTesting
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using BravaRex.Common;

    /// <summary>
    /// Graphics test class: runs the stress program in its graphics mode.
    /// </summary>
    public class GraphicsTest : StressTestBase
    {
        /// <summary>
        /// Graphics test executable name
        /// </summary>
        private const string GraphicsTestExecName = "PerfTuneStressTest.exe";

        /// <summary>
        /// Initializes a new instance of the <see cref="GraphicsTest" /> class.
        /// </summary>
        public GraphicsTest()
        {
            this.TestExecutablePath = Path.Combine(FileSystemCommon.XtuBinariesDirectory, GraphicsTestExecName);
        }

        /// <summary>
        /// Gets the process args: the graphics mode for up to an hour (the test stops it at its duration).
        /// </summary>
        /// <returns>List of strings for process arguments</returns>
        protected override List<string> GetProcessArgs()
        {
            return new List<string>() { string.Format("GFX {0}", Convert.ToString(new TimeSpan(1, 0, 0))) };
        }
    }
}
