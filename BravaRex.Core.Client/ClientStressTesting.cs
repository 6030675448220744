namespace BravaRex.Core.Client
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using BravaRex.Common;
    using BravaRex.Core.Client.StressTesting;

    /// <summary>
    /// Status of the stress test
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Not compared")]
    public struct StressTestStatus
    {
        /// <summary>
        /// Gets or sets the time elapsed.
        /// </summary>
        /// <value>The time elapsed.</value>
        public TimeSpan TimeElapsed
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the time remaining.
        /// </summary>
        /// <value>The time remaining.</value>
        public TimeSpan TimeRemaining
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the state of the test.
        /// </summary>
        /// <value>The state of the test.</value>
        public StressTestState TestState
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Struct holding information about available stress tests.
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Not compard")]
    public struct StressTestInfo
    {
        /// <summary>
        /// Gets or sets the type of the test.
        /// </summary>
        /// <value>The type of the test.</value>
        public StressTestType TestType
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the name of the test.
        /// </summary>
        /// <value>The name of the test.</value>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        public string Description
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Client object for stress testing the system.
    /// </summary>
    public class ClientStressTesting : IClientStressTesting
    {
        // Single stress test
        private StressTestBase currentTest;

        // Integrated graphics present
        private bool integratedGraphicsPresent;

        // Method for reading the turbo frequency
        private Func<decimal?> turboFreqReadMethod;

        // Method for reading the processor temperature
        private Func<decimal?> procTempReadMethod;

        // Library reference
        private IClientLibrary clientLib;

        /// <summary>
        /// Initializes a new instance of the ClientStressTesting class.
        /// </summary>
        /// <param name="integratedGraphics">if set to <c>true</c> [integrated graphics].</param>
        /// <param name="clientLibrary">The client library.</param>
        public ClientStressTesting(bool integratedGraphics, IClientLibrary clientLibrary, IIntelGraphicsTuningModel graphicsTuning)
        {
            if (clientLibrary != null)
            {
                IMonitoringConnection monConn = clientLibrary.Monitoring;
                Contract.Assert(monConn != null, "Monitoring connection object must not be null");
                Contract.Assert(graphicsTuning != null, "graphicsTuning object must not be null");

                if (monConn.GetAvailableMonitors().Contains(v => v.Id == 5u))
                {
                    this.turboFreqReadMethod = () =>
                    {
                        return monConn.GetValue(5u).Value / 1000000.0M;
                    };
                }

                if (monConn.GetAvailableMonitors().Contains(v => v.Id == 2701131777u))
                {
                    this.procTempReadMethod = () =>
                    {
                        return monConn.GetValue(2701131777u).Value;
                    };
                }
            }

            this.clientLib = clientLibrary;
            this.integratedGraphicsPresent = integratedGraphics;
        }

        /// <summary>
        /// Gets a list of available stress tests.
        /// </summary>
        /// <value>The available tests.</value>
        public List<StressTestInfo> AvailableTests
        {
            get
            {
                List<StressTestInfo> availTests = new List<StressTestInfo>();

                // Add the tests that are available regardless of system settings
                availTests.Add(new StressTestInfo() { TestType = StressTestType.CpuTest, Name = "CPU Stress Test", Description = "Places the system's processor under load to test for stability." });
                availTests.Add(new StressTestInfo() { TestType = StressTestType.MemoryTest, Name = "Memory Stress Test", Description = "Places the system's memory under load to test for stability." });

                // Add the tests that require integrated graphics, if present
                if (this.integratedGraphicsPresent)
                {
                    availTests.Add(new StressTestInfo() { TestType = StressTestType.GraphicsTest, Name = "Graphics Stress Test", Description = "Places the system's integrated graphics under load to test for stability." });
                }

                return availTests;
            }
        }

        /// <summary>
        /// Gets the current status of the running stress test or Unknown 
        /// if no test is currently running.
        /// </summary>
        /// <value>The current status.</value>
        public StressTestStatus CurrentStatus
        {
            get
            {
                lock (this)
                {
                    StressTestStatus status = new StressTestStatus()
                    {
                        TestState = StressTestState.None
                    };

                    if (this.currentTest != null)
                    {
                        status.TimeElapsed = this.currentTest.TimeElapsed;
                        status.TimeRemaining = this.currentTest.TimeRemaining;
                        status.TestState = this.currentTest.TestState;
                    }

                    return status;
                }
            }
        }

        /// <summary>
        /// Starts the specified test.
        /// </summary>
        /// <param name="testType">Type of the test.</param>
        /// <param name="duration">The duration.</param>
        /// <param name="performFrequencyChecks">if set to <c>true</c> [frequency checks].</param>
        /// <returns><c>true</c>, if successful <c>false</c> otherwise.</returns>
        public bool StartTest(StressTestType testType, TimeSpan duration, bool performFrequencyChecks)
        {
            lock (this)
            {
                BravaRex.Common.Log.LogInformation("Starting Stress Test - Type: {0}, Duration: {1}, Frequency Check: {2}", testType, duration, performFrequencyChecks);
                if (this.currentTest != null
                    && this.currentTest.TestState == StressTestState.Running)
                {
                    return false;
                }

                switch (testType)
                {
                    case StressTestType.CpuTest:
                        var cpuTest = new TestLinPac(this.clientLib);
                        cpuTest.Initialize();
                        this.currentTest = cpuTest;
                        break;

                    case StressTestType.MemoryTest:
                        var memoryTest = new TestLinPac(this.clientLib);
                        memoryTest.Initialize();
                        memoryTest.TestMemory = true;
                        this.currentTest = memoryTest;
                        break;

                    case StressTestType.GraphicsTest:
                        this.currentTest = new GraphicsTest();
                        break;

                    default:
                        return false;
                }

                if (this.currentTest != null)
                {
                    Func<decimal?> freqReadMethod = null;
                    decimal expectedTurboFreq = 0;
                    // Enable only if test is processor specific and full verification was requested.
                    if (performFrequencyChecks)
                    {
                        switch (testType)
                        {
                            case StressTestType.CpuTest:
                            case StressTestType.MemoryTest:
                                expectedTurboFreq = this.GetExpectedTurboFrequency();
                                BravaRex.Common.Log.LogInformation("Stress test expected turbo frequency is {0} MHz (Zero = Unknown & Check Disabled).", expectedTurboFreq);
                                if (expectedTurboFreq != 0)
                                {
                                    freqReadMethod = this.turboFreqReadMethod;
                                }

                                break;
                        }
                    }

                    this.currentTest.Start(duration, this.procTempReadMethod, expectedTurboFreq, freqReadMethod);
                    return true;
                }

                return true;
            }
        }

        /// <summary>
        /// Cancels a stress test if one is currently running.
        /// </summary>
        public void CancelTest()
        {
            lock (this)
            {
                if (this.currentTest == null)
                {
                    return;
                }

                if (this.currentTest.TestState == StressTestState.Running)
                {
                    this.currentTest.Cancel();
                    this.currentTest = null;
                }
            }
        }

        /// <summary>
        /// Gets the expected turbo frequency based on the control settings.
        /// </summary>
        /// <returns>Expected processor speed.</returns>
        private decimal GetExpectedTurboFrequency()
        {
            // Get the controls to check
            ITuningConnection tuning = this.clientLib.Tuning;
            Contract.Assert(tuning != null, "Tuning connection must not be null");

            decimal expectedFreq = 0.0M;
            decimal turboRatio = 0.0M;
            List<ClientTuningControl> availCtrls = tuning.GetAvailableControls();

            // Grab the turbo ratio controls
            ClientTuningControl rtCtrl = availCtrls.SingleOrDefault(v => v.Id == (uint)TuningControl.RuntimeOverride);
            ClientTuningControl sixLoadCtrl = availCtrls.SingleOrDefault(v => v.Id == (uint)TuningControl.SixLoadTurboRatio);
            ClientTuningControl fourLoadCtrl = availCtrls.SingleOrDefault(v => v.Id == (uint)TuningControl.FourLoadTurboRatio);
            ClientTuningControl twoLoadCtrl = availCtrls.SingleOrDefault(v => v.Id == (uint)TuningControl.TwoLoadTurboRatio);
            if (rtCtrl != null)
            {
                turboRatio = rtCtrl.ActiveValue;
                BravaRex.Common.Log.LogInformation("Using run-time turbo override active value of {0} to determine expected frequency.", turboRatio);
            }
            else if (sixLoadCtrl != null) 
            {
                turboRatio = sixLoadCtrl.ActiveValue;
                BravaRex.Common.Log.LogInformation("Using six-core turbo ratio active value of {0} to determine expected frequency.", turboRatio);
            }
            else if (fourLoadCtrl != null)
            {
                turboRatio = fourLoadCtrl.ActiveValue;
                BravaRex.Common.Log.LogInformation("Using four-core turbo ratio active value of {0} to determine expected frequency.", turboRatio);
            }
            else if (twoLoadCtrl != null)
            {
                turboRatio = twoLoadCtrl.ActiveValue;
                BravaRex.Common.Log.LogInformation("Using two-core turbo ratio active value of {0} to determine expected frequency.", turboRatio);
            }

            ClientTuningControl hostClockCtrl = availCtrls.SingleOrDefault(v => v.Id == (uint)TuningControl.HostClock);
            
            // Leverage the new ratio control if available.
            ClientTuningControl hostClockRatioCtrl = availCtrls.SingleOrDefault(v => v.Id == (uint)TuningControl.HostClockRatio);
            decimal multiplier = 1;
            if (hostClockRatioCtrl != null)
            {
                multiplier = hostClockRatioCtrl.ActiveValue;
                BravaRex.Common.Log.LogInformation("Factoring in host clock ratio value of {0} into expected frequency calculation.", multiplier);
            }
            
            // Multiple host clock control by ratio control to get expected turbo frequency.
            if (hostClockCtrl != null)
            {
                BravaRex.Common.Log.LogInformation("Using host clock active value of {0} to determine expected frequency.", hostClockCtrl.ActiveValue);
                expectedFreq = (turboRatio * hostClockCtrl.ActiveValue * multiplier) - ((hostClockCtrl.ActiveValue * multiplier) / 2.0M); // Reduced expected by 0.5 due to legacy code.
            }
            else
            {
                BravaRex.Common.Log.LogInformation("Host clock control not present for expected frequency calculation. Returning zero to disable.");
            }

            return expectedFreq;
        }
    }
}
