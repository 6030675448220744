namespace BravaRex.XtuApplication
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using BravaRex.Common;

    /// <summary>
    /// Provides tuning controls to the applicaiton
    /// </summary>
    public interface ITuning
    {
        /// <summary>
        /// Gets all Tuning Controls
        /// </summary>
        IEnumerable<ProposableTuningControl> AvailableControls { get; }

        /// <summary>
        /// Activates all proposed changes for tuning
        /// </summary>
        /// <returns>True if all proposals were valid and activated; otherwise False</returns>
        bool ActivateChanges(bool forceReboot);

        /// <summary>
        /// Discards all proposed changes that were not activated
        /// </summary>
        /// <param name="changeList">List of controls that staged for modification</param>
        void DiscardChanges(out IList<TuningProposalResult> changeList);

        /// <summary>
        /// Proposes new changes for tuning control values
        /// </summary>
        /// <param name="proposal">The new values for the controls(s)trying to be changed</param>
        /// <param name="proposalDelta">List of all controls that would be modified by changes made prior to the activation request.  
        /// May vary from the proposal due to dependant changes</param>
        /// <returns>True if the proposed changes are valid and pending a sucessful activation request; otherwise False</returns>
        /// <remarks>Certain legacy control changes may require a reboot</remarks>
        bool ProposeChange(IList<TuningProposal> proposal, out IList<TuningProposalResult> proposalDelta, out bool requiresReboot);

        /// <summary>
        /// Reboots the platform
        /// </summary>
        void Reboot();

        /// <summary>
        /// Gets Full XMP profile set
        /// </summary>
        /// <returns>Collection of List of Tuning proposal which describe profile characteristics</returns>
        List<List<TuningProposal>> GetXmpProfiles();

        /// <summary>
        /// Retrieves a list of valid and recognized ATA drives to be used for the daemon configuration
        /// </summary>
        /// <returns>List of ATA drives</returns>
        List<IAtaDrive> GetDrives();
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
