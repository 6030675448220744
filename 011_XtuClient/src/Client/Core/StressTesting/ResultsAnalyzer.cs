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
		FrequencyReqdNotMet,

		// The UI service layer's names; StressTestBase reports the states above.
		Thermal,
		Error,
		Cancelling,
		Active
	};
}
