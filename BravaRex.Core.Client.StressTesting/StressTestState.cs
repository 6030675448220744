/*
 * Lists the outcomes a stress test can report; None is the zero default.
 */
namespace BravaRex.Core.Client.StressTesting
{
	public enum StressTestState
	{
		None = 0,
	    Running,
		Completed,
		Cancelled,
		Failed,
		ThrottleDetected,
		FrequencyReqdNotMet
	};
}
