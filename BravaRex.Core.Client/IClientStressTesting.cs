namespace BravaRex.Core.Client
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Indicates the type of stress test, used to request which stress test to execute
    /// </summary>
    public enum StressTestType
    {
        /// <summary>
        /// No test selected
        /// </summary>
        None,

        /// <summary>
        /// Cpu stress test
        /// </summary>
        CpuTest,
        
        /// <summary>
        /// Memory stress test
        /// </summary>
        MemoryTest,

        /// <summary>
        /// Graphics stress test
        /// </summary>
        GraphicsTest,
    }

    /// <summary>
    /// Interface for client stress tests, providers are specified during construction
    /// </summary>
    public interface IClientStressTesting
    {
        /// <summary>
        /// Gets the current status.
        /// </summary>
        StressTestStatus CurrentStatus { get; }

        /// <summary>
        /// Gets the available tests.
        /// </summary>
        List<StressTestInfo> AvailableTests { get; }

        /// <summary>
        /// Starts the test.
        /// </summary>
        /// <param name="testType">Type of the test.</param>
        /// <param name="duration">The duration.</param>
        /// <param name="performFrequencyChecks">if set to <c>true</c> [perform frequency checks].</param>
        /// <returns>Returns true if successfully started</returns>
        bool StartTest(StressTestType testType, TimeSpan duration, bool performFrequencyChecks);

        /// <summary>
        /// Cancels the current test
        /// </summary>
        void CancelTest();
    }
}
