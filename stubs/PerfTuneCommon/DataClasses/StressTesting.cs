// Stand-in for the tuning UI's contract (PerfTuneCommon); not part of this project.
namespace PerfTuneCommon.DataClasses
{
    /// <summary>
    /// Where a stress test is.
    /// </summary>
    public enum StressTestStatus
    {
        Undefined,
        Running,
        Completed
    }

    /// <summary>
    /// A stress test the UI can start.
    /// </summary>
    public class StressTest
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }
    }

    /// <summary>
    /// A running or finished stress test's state.
    /// </summary>
    public class StressTestProgress
    {
        public StressTestStatus Status { get; set; }

        public bool Passed { get; set; }

        public bool ThermalFailure { get; set; }

        public double PercentComplete { get; set; }
    }
}
