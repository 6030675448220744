namespace BravaRex.Core.Client.StressTesting
{
    using BravaRex.Common;

    /// <summary>
    /// The control ids that the stress tests read for the expected turbo frequency (the numbers of ControlId).
    /// </summary>
    public enum TuningControl : uint
    {
        HostClock = ControlId.BclkFreq,
        HostClockRatio = ControlId.RatioBclkFreq,
        TwoLoadTurboRatio = ControlId.CORE_FACTOR2,
        FourLoadTurboRatio = ControlId.CORE_FACTOR4,
        SixLoadTurboRatio = ControlId.CORE_FACTOR6,
        RuntimeOverride = ControlId.RatioProcessorCoreMax
    }
}
