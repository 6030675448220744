/*
 * Carries one auto-tuning progress event. As a struct, it is copied on assignment. AutoTuneDb
 * stores it as text and rebuilds it on read, so EventTime keeps its DateTimeKind and enum fields
 * are stored by name.
 */
#region using

using System;
using System.Diagnostics.CodeAnalysis;
using BravaRex.Common;
using BravaRex.Core.Client.StressTesting;

#endregion

namespace BravaRex.Core.Client.AutoTuning
{
    [SuppressMessage("Microsoft.Performance",
                     "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes",
                     Justification = "Not being compared")]
    public struct AutoTuneProgress
    {
        public AutoTuneState State { get; set; }
        public string SessionId { get; set; }
        public DateTime EventTime { get; set; }
        public string Message { get; set; }
        public AutoTuneStep Step { get; set; }
        public int StepNumber { get; set; }
        public decimal TuningValue { get; set; }
        public StressTestState StressState { get; set; }
        public decimal Multiplier { get; set; }
        public uint ControlId { get; set; }
    }
}
