/*
 * Wraps the client stress-testing interface for the UI. Initialize resolves it and copies the
 * available tests into UI objects whose Id is the enum name of the test type; StartTest maps that
 * name back to a type, and GetStatus turns the service state into progress. Only one test is
 * tracked at a time: session ids are ignored, StartTest always reports "1", and StopTest and Close
 * both cancel the current test. Initialize must run before any other call.
 */
using System;
using System.Collections.Generic;

using BravaRex.Core.Client;
using BravaRex.Core.Client.StressTesting;
using BravaRex.Common;
using PerfTuneCommon.Interfaces;
using PerfTuneCommon.DataClasses;

namespace Xtu3ServiceLayer
{
    public class Xtu3StressTestModel : IStressTestModel
    {
        IClientStressTesting stressTesting;

        /// <summary>
        /// Filled by Initialize; calling it twice appends a second copy of every test.
        /// GetAvailableTests returns this same instance, not a copy.
        /// </summary>
        List<PerfTuneCommon.DataClasses.StressTest> availableTests = new List<PerfTuneCommon.DataClasses.StressTest>();

        public bool Initialize()
        {
            stressTesting = IoC.Resolve<IClientLibrary>().StressTesting;

            // There is a type mismatch between Services type and data class type
            foreach (StressTestInfo test in stressTesting.AvailableTests)
            {
                this.availableTests.Add(new PerfTuneCommon.DataClasses.StressTest()
                {
                    Id = test.TestType.ToString(),
                    Description = test.Description,
                    Name = test.Name
                });
            }
            return true;
        }

        public List<PerfTuneCommon.DataClasses.StressTest> GetAvailableTests()
        {
            return availableTests;
        }

        public bool StartTest(string testId, TimeSpan duration, out string testSessionId)
        {
            testSessionId = "1";
            // The id must equal the enum name exactly, case included; any id other than the three
            // mapped types leaves None and returns false without contacting the service.
            StressTestType testType = StressTestType.None;

            // Map id to Services' type
            if (testId == StressTestType.GraphicsTest.ToString())
            {
                testType = StressTestType.GraphicsTest;
            }
            // Map id to Services' type
            if (testId == StressTestType.CpuTest.ToString())
            {
                testType = StressTestType.CpuTest;
            }
            if (testId == StressTestType.MemoryTest.ToString())
            {
                testType = StressTestType.MemoryTest;
            }

            if (testType == StressTestType.None)
            {
                return false;
            }

            // Pass the UI StartTest call as interactive mode to Services
            return stressTesting.StartTest(testType, duration, false);
        }

        /// <summary>
        /// Ignores the session id and always reports success.
        /// </summary>
        public bool StopTest(string testSessionId)
        {
            stressTesting.CancelTest();

            return true;
        }

        public StressTestProgress GetStatus(string testSessionId)
        {
            BravaRex.Core.Client.StressTestStatus serviceStatus = stressTesting.CurrentStatus;
            StressTestProgress status = new StressTestProgress();

            // States not listed here return a progress object with default values.
            switch (stressTesting.CurrentStatus.TestState)
            {
                // Throttling counts as a finished, failed test and is also flagged as a thermal
                // failure.
                case StressTestState.ThrottleDetected:
                    status.Status = PerfTuneCommon.DataClasses.StressTestStatus.Completed;
                    status.Passed = false;
                    status.ThermalFailure = true;
                    break;

                case StressTestState.Failed:
                case StressTestState.FrequencyReqdNotMet:
                    status.Status = PerfTuneCommon.DataClasses.StressTestStatus.Completed;
                    status.Passed = false;
                    break;

                case StressTestState.Cancelled:
                    // A cancelled test is reported as Undefined, with Passed left at its default.
                    status.Status = PerfTuneCommon.DataClasses.StressTestStatus.Undefined;
                    break;
                case StressTestState.Completed:
                    status.Status = PerfTuneCommon.DataClasses.StressTestStatus.Completed;
                    status.Passed = true;
                    status.PercentComplete = 100;
                    break;
                case StressTestState.Running:
                    // Progress is elapsed over elapsed plus remaining, so 30 s elapsed and 90 s
                    // remaining gives 100 * 30 / 120 = 25; if both are zero the double division
                    // gives NaN.
                    status.PercentComplete = ((100 * serviceStatus.TimeElapsed.TotalSeconds) / (serviceStatus.TimeElapsed.TotalSeconds + serviceStatus.TimeRemaining.TotalSeconds));
                    status.Status = PerfTuneCommon.DataClasses.StressTestStatus.Running;
                    break;
            }
            return status;
        }

        /// <summary>
        /// Close instance of connection to Servies native client.
        /// </summary>
        public void Close()
        {
            stressTesting.CancelTest();
        }
    }
}
