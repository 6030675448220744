// Stand-in for the tuning UI's contract (PerfTuneCommon); not part of this project.
namespace PerfTuneCommon.Interfaces
{
    using System;
    using System.Collections.Generic;
    using PerfTuneCommon.DataClasses;

    /// <summary>
    /// Stress tests: list, start, stop, progress.
    /// </summary>
    public interface IStressTestModel
    {
        bool Initialize();

        List<StressTest> GetAvailableTests();

        bool StartTest(string testId, TimeSpan duration, out string testSessionId);

        bool StopTest(string testSessionId);

        StressTestProgress GetStatus(string testSessionId);

        void Close();
    }
}
