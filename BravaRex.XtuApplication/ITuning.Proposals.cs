namespace BravaRex.XtuApplication
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using BravaRex.Common;

    /// <summary>
    /// Provides tuning controls to the applicaiton
    /// </summary>
    public partial interface ITuning
    {
    }

    /// <summary>
    /// Describes a tuning control and its proposed value to be tuned
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Structs are currently not compared")]
    public struct TuningProposal
    {
        /// <summary>
        /// Control ID.
        /// </summary>
        public uint ControlId;

        /// <summary>
        /// Proposed Value
        /// </summary>
        public decimal ProposedValue;
    }

    /// <summary>
    /// Describes a tuning control and its proposed value to be tuned along with the result enabled field
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Structs are currently not compared")]
    public struct TuningProposalResult
    {
        /// <summary>
        /// Control ID.
        /// </summary>
        public uint ControlId;

        /// <summary>
        /// Proposed Value
        /// </summary>
        public decimal ProposedValue;

        /// <summary>
        /// Gets or sets a value indicating whether control is enabled.
        /// </summary>
        public bool Enabled;
    }

    /// <summary>
    /// Tuning Control and its Proposed/Effective Value
    /// </summary>
    public class ProposableTuningControl : TuningControlData
    {
        /// <summary>
        /// Gets or sets the proposed value.
        /// </summary>
        public decimal Proposed { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether control is enabled.
        /// </summary>
        public bool Enabled { get; set; }
    }
}
