namespace BravaRex.Core.Client
{
    using System.Collections.Generic;

    /// <summary>
    /// Represents the method that handles a tuning proposal response.
    /// </summary>
    /// <param name="proposalDelta">List of tuning proposal results.</param>
    /// <param name="requiresReboot">If set to <c>true</c> a reboot is required.</param>
    public delegate void ProposeChangesDelegate(List<ClientTuningProposalResult> proposalDelta, bool requiresReboot);

    /// <summary>
    /// Represents the interface for the Tuning connection that allows the client to perform changes on the server.
    /// </summary>
    public interface ITuningConnection
    {
        /// <summary>
        /// Represents an event that fires off when the control changes have taken effect.
        /// </summary>
        event System.Action OnApplyChanges;

        /// <summary>
        /// Represents an event that fires off when a tuning proposal response returns.
        /// </summary>
        event ProposeChangesDelegate OnProposeChanges;

        /// <summary>
        /// Applies the changes.
        /// </summary>
        /// <param name="forceRestart">if set to <c>true</c> [force restart].</param>
        /// <returns>Returns true if the changes were successfuly consumed</returns>
        bool ApplyChanges(bool forceRestart);

        /// <summary>
        /// Closes this instance.
        /// </summary>
        void Close();

        /// <summary>
        /// Discards the changes.
        /// </summary>
        /// <returns>All current tuning settings that're available.</returns>
        List<ClientTuningProposalResult> DiscardChanges();

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        void Dispose();

        /// <summary>
        /// Gets the available controls.
        /// </summary>
        /// <returns>A List of ControlDefinitions which indicates all available controls, some of which may or may not actually be used.</returns>
        List<ClientTuningControl> GetAvailableControls();

        /// <summary>
        /// Gets the default profile.
        /// </summary>
        /// <returns>Default settings indicating the defaults of the tuned system</returns>
        ClientTuningProfile GetDefaultProfile();

        /// <summary>
        /// Gets the xmp profiles.
        /// </summary>
        /// <returns>XMP profiles, each as a list of tuning proposals</returns>
        List<List<ClientTuningProposal>> GetXmpProfiles();

        /// <summary>
        /// Gets the drives.
        /// </summary>
        /// <returns>Available overlocking drives</returns>
        List<CoreDrive> GetDrives();

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        void Initialize(bool directConnect);
        
        /// <summary>
        /// Proposes the change.
        /// </summary>
        /// <param name="proposals">Tuning proposals to consume.</param>
        /// <param name="proposalDelta">The tuning settings that were changed.</param>
        /// <param name="requiresReboot">If set to <c>true</c> [requires reboot].</param>
        /// <returns>Returns true if proposals were successfully processed</returns>
        bool ProposeChange(List<ClientTuningProposal> proposals, out List<ClientTuningProposalResult> proposalDelta, out bool requiresReboot);

        /// <summary>
        /// Restarts the system; this action is required by certain server features to take affect.
        /// </summary>
        void Restart();
    }
}
