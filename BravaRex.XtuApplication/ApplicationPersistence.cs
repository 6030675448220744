namespace BravaRex.XtuApplication
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using Common;
    using HardwareAccess;
    using Unity;

    /// <summary>
    /// <para>
    /// Class ApplicationPersistence. This class implements the <see cref="BravaRex.XtuApplication.IApplicationPersistence"/>
    /// interface.
    /// </para>
    /// <para>
    /// This component is responsible for enabling persistence of application turning state. The current
    /// persistence database is provided by a companion object that is passed to the class at instantiation
    /// time as a parameter.
    /// </para>
    /// </summary>
    public class ApplicationPersistence : IApplicationPersistence
    {
        /// <summary>
        /// Stores a reference to the application persistence database.
        /// </summary>
        private IAppPersistenceDevice persistenceDevice;

        /// <summary>
        /// Stores a reference to the service state notification system.
        /// </summary>
        private IServiceStateNotification stateNotifier;

        /// <summary>
        /// Stores a reference to the tuning system.
        /// </summary>
        private ITuning tuningSystem;

        /// <summary>
        /// Stores a reference to the watchdog access object.
        /// </summary>
        private IWatchdogAccess watchdogAccess;

        /// <summary>
        /// Stores a reference to the service information provider.
        /// </summary>
        private IServiceInformation serviceInfo;

        /// <summary>
        /// Stores a flag to indicate whether or not persistence restoration is active.
        /// </summary>
        private bool enableRestore;

        /// <summary>
        /// Stores the hardware key.
        /// </summary>
        private string hardwareKey;

        /// <summary>
        /// Stores a reference to the most recently "saved" proposal. If a proposal
        /// is saved, then it will be restored on the next activation sequence.
        /// </summary>
        private IList<TuningProposal> savedProposal;

        /// <summary>
        /// Initializes a new instance of the <see cref="BravaRex.XtuApplication.ApplicationPersistence"/> class.
        /// </summary>
        /// <param name="persistenceDevice">Persistence Device.</param>
        /// <param name="stateNotifier">State Notifier.</param>
        /// <param name="tuningSystem">Tuning System.</param>
        /// <param name="watchdogAccess">Watchdog Access.</param>
        /// <param name="serviceInfo">Service Information.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Handled by Assert")]
        public ApplicationPersistence(
            IAppPersistenceDevice persistenceDevice,
            IServiceStateNotification stateNotifier,
            ITuning tuningSystem,
            IWatchdogAccess watchdogAccess,
            IServiceInformation serviceInfo)
        {
            Contract.Assert(persistenceDevice != null, "persistenceDevice must not be null");
            Contract.Assert(stateNotifier != null, "stateNotifier must not be null");
            Contract.Assert(tuningSystem != null, "tuningSystem must not be null");
            Contract.Assert(watchdogAccess != null, "watchdogAccess must not be null");
            Contract.Assert(serviceInfo != null, "serviceInfo must not be null");

            this.persistenceDevice = persistenceDevice;
            this.stateNotifier = stateNotifier;
            this.tuningSystem = tuningSystem;
            this.watchdogAccess = watchdogAccess;
            this.serviceInfo = serviceInfo;

            this.stateNotifier.OnServiceShutDown += this.OnServiceShutDown;
            this.stateNotifier.OnSystemEnteringSuspend += this.OnSystemEnteringSuspend;
            this.stateNotifier.OnSystemResumingFromSuspend += this.OnSystemResumingFromSuspend;
        }

        /// <summary>
        /// Performs component initialization; also restores application state if applicable.
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            this.enableRestore = this.watchdogAccess.WatchdogPresent;
            this.hardwareKey = this.serviceInfo.SystemHardwareFingerprint;

            this.persistenceDevice.LoadSettings(this.hardwareKey);
            this.persistenceDevice.UnlockWriteChanges();

            Log.LogInformation("Initializing Application Persistence Component");
            Log.LogInformation("Application Persistence Enabled: {0}", this.enableRestore);

            if (this.watchdogAccess.Failed)
            {
                Log.LogInformation("Watchdog flag indicates a recovery - persisted changes will be purged");
                this.persistenceDevice.ClearChanges();
            }

            if (this.enableRestore)
            {
                this.ValidateRestoreOperation(this.persistenceDevice.PlatformChanges, this.persistenceDevice.BootValues);

                //// Attempt restoration, and clear persistence store if it fails.

                if (!this.RestorePersistedSettings(this.persistenceDevice.PlatformChanges))
                {
                    Log.LogInformation("Failed to restore persisted settings: persistence database will be cleared.");
                    this.persistenceDevice.ClearChanges();
                }
            }
        }

        /// <summary>
        /// We need to ensure that non-applicable state is removed from the persisted state. For example, if a
        /// control is presented in the list of proposable controls returned by the XTU service, but has supported values
        /// that are not what was on a previous boot, then we need to consider it as a stale setting, and remove it from
        /// our persisted database.
        /// </summary>
        /// <param name="proposedRestore">A list of proposed changes that will be made to the system upon restore.</param>
        /// <param name="previousBootValues">The CurrentXXX control values recorded at the time of system boot.</param>
        private void ValidateRestoreOperation(IEnumerable<TuningProposal> proposedRestore, IEnumerable<TuningProposal> previousBootValues)
        {
            Contract.Assert(proposedRestore != null, "proposedRestore must not be null");
            Contract.Assert(previousBootValues != null, "previousBootValues must not be null");

            foreach (TuningProposal proposedItem in proposedRestore.ToList())
            {
                ProposableTuningControl instance = this.tuningSystem.AvailableControls.FirstOrDefault(v => v.ControlId == proposedItem.ControlId);

                if (instance == null)
                {
                    Log.LogWarning(
                        "-> Control {0} is no longer present, and is being removed from the application persistence device.",
                        ControlIdHelper.ControlIdToString(proposedItem.ControlId));
                    this.persistenceDevice.RemoveChange(proposedItem.ControlId);
                    continue;
                }

                if (instance.RebootRequired)
                {
                    Log.LogWarning(
                        "-> Control {0} requires a reboot, and cannot be changed in real-time; it is being removed from the application persistence device.",
                        ControlIdHelper.ControlIdToString(proposedItem.ControlId));
                    this.persistenceDevice.RemoveChange(proposedItem.ControlId);
                    continue;
                }

                bool hasBootValue = previousBootValues.Contains(v => v.ControlId == proposedItem.ControlId);

                if (!hasBootValue)
                {
                    Log.LogWarning(
                        "-> Control {0} does not have a boot value record, and is being removed from " +
                        "the application persistence device.",
                        ControlIdHelper.ControlIdToString(proposedItem.ControlId));
                    this.persistenceDevice.RemoveChange(proposedItem.ControlId);
                    continue;
                }

                TuningProposal lastBootValue = previousBootValues.FirstOrDefault(v => v.ControlId == proposedItem.ControlId);

                if (lastBootValue.ProposedValue != instance.AtBoot)
                {
                    Log.LogWarning(
                        "-> Control {0} has a boot value record of {1}, but booted with {2}; control will be removed from " +
                        "the application persistence device.",
                        ControlIdHelper.ControlIdToString(proposedItem.ControlId),
                        lastBootValue.ProposedValue,
                        instance.AtBoot);
                    this.persistenceDevice.RemoveChange(proposedItem.ControlId);
                    continue;
                }

                Contract.Assert(instance.SupportedValues != null, "SupportedValues collection must not be null");

                if (!instance.SupportedValues.Contains(proposedItem.ProposedValue))
                {
                    Log.LogWarning(
                        "-> Control {0} does not support the value {1}; control will be removed from the application persistence device.",
                        ControlIdHelper.ControlIdToString(proposedItem.ControlId),
                        proposedItem.ProposedValue);
                    this.persistenceDevice.RemoveChange(proposedItem.ControlId);
                    continue;
                }
            }
        }

        /// <summary>
        /// Restores the saved proposal, if we have one.
        /// </summary>
        private void RestoreSavedProposal()
        {
            if (this.savedProposal != null && this.savedProposal.Count > 0)
            {
                Log.LogInformation("Application Persistence -> Restoring Saved Proposal");

                bool requireReboot = false;
                IList<TuningProposalResult> proposalResult = null;

                this.tuningSystem.DiscardChanges(out proposalResult);
                bool validCall = this.tuningSystem.ProposeChange(this.savedProposal, out proposalResult, out requireReboot);

                if (!validCall)
                {
                    Log.LogInformation("Attempting to restore saved proposal failed; proposal reported failure.");
                }
            }
        }

        /// <summary>
        /// Rolls back the current tuning configuration to system boot settings (with the exception of turning
        /// controls that do not permit transitions without a reboot). This is accomplished by creating a proposal
        /// using the values in the <see cref="TuningControlData.AtBoot"/> field of all controls that are presently
        /// settable. This method also caches a snapshot of any state that the system is currently using, as well as
        /// having uncommitted writes, as that state will need to be restored at resume-time.
        /// </summary>
        /// <returns>Returns a Boolean indicating the result of attempting to transition to "boot" state.
        /// True indicates success; false indicates failure.</returns>
        private bool RollBackToAtBootSettings()
        {
            //// Create the rollback proposal.

            IList<TuningProposal> rollbackProposalList = this.tuningSystem.AvailableControls.Where(v =>
                v.Settable && v.AtBoot != v.Active).Select(p => new TuningProposal()
                {
                    ControlId = p.ControlId,
                    ProposedValue = p.AtBoot
                }).ToList();

            //// Cache any proposed values that we might have for re-application on resume.

            IList<TuningProposal> outstandingProposals = this.tuningSystem.AvailableControls.Where(v =>
                v.Settable && v.Proposed != v.Active).Select(p => new TuningProposal()
                {
                    ControlId = p.ControlId,
                    ProposedValue = p.Proposed
                }).ToList();

            if (rollbackProposalList.Count > 0)
            {
                Log.LogInformation(
                    "Application Persistence -> Restoring Boot Settings, Total of {0} Changes, Saving {1} Proposed Changes",
                    rollbackProposalList.Count, outstandingProposals.Count);
                this.savedProposal = outstandingProposals;

                //// Commit the rollback proposal.

                bool requireReboot = false;
                IList<TuningProposalResult> proposalResult = null;

                this.tuningSystem.DiscardChanges(out proposalResult);
                bool validCall = this.tuningSystem.ProposeChange(rollbackProposalList, out proposalResult, out requireReboot);

                if (!validCall)
                {
                    Log.LogError("Attempting to restore boot settings failed; proposal reported a failure.");
                    this.tuningSystem.DiscardChanges(out proposalResult);
                    return false;
                }

                //// We shouldn't have a reboot required at this point (we shouldn't have put a control into a
                //// reboot required position in the first place!)

                if (requireReboot)
                {
                    Log.LogError("Attempting to restore boot settings failed; to get back to the boot profile would require a reboot. This is an unexpected configuration.");
                    this.tuningSystem.DiscardChanges(out proposalResult);
                    return false;
                }

                //// Lock write changes to ensure that our last-known boot values don't get overwritten.

                this.persistenceDevice.LockWriteChanges();

                bool success = this.tuningSystem.ActivateChanges(false);

                if (!success)
                {
                    Log.LogError("Attempting to restore boot settings failed; activate reported a failure.");
                    this.tuningSystem.DiscardChanges(out proposalResult);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Restores state backed by our persistence device into the tuning system itself.
        /// </summary>
        /// <param name="settingList">Setting list to restore.</param>
        /// <returns>Returns a Boolean indicating the success or failure of the proposal operation that takes
        /// the state backed by the persistence device, and applies it to the platform; a true return indicates success,
        /// a false indicates failure.</returns>
        private bool RestorePersistedSettings(IEnumerable<TuningProposal> settingList)
        {
            Log.LogInformation("Application Persistence -> Restoring Persisted Settings, Total of {0} Changes", settingList.Count());

            if (settingList.Count() > 0)
            {
                IList<TuningProposalResult> proposalResult = null;
                bool requireReboot = false;

                bool validCall = this.tuningSystem.ProposeChange(settingList.ToList(), out proposalResult, out requireReboot);

                if (validCall)
                {
                    if (requireReboot)
                    {
                        Log.LogWarning("Proposed changes require a reboot; persisted settings will not be re-applied.");
                        this.tuningSystem.DiscardChanges(out proposalResult);
                        return false;
                    }

                    Log.LogInformation("Persistence restore operation validated - Activating Changes");

                    bool success = this.tuningSystem.ActivateChanges(false);

                    if (!success)
                    {
                        Log.LogWarning("Could not activate setting changes; settings will not be re-applied.");
                        this.tuningSystem.DiscardChanges(out proposalResult);
                    }

                    return success;
                }

                Log.LogWarning("Proposed setting changes failed validation; settings will not be re-applied.");
                this.tuningSystem.DiscardChanges(out proposalResult);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Called when the system resumes from a sleep state.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event arguments.</param>
        private void OnSystemResumingFromSuspend(object sender, EventArgs e)
        {
            Log.LogInformation("Application Persistence -> Received System Resume Notification");

            if (this.RestorePersistedSettings(this.persistenceDevice.PlatformChanges))
            {
                this.RestoreSavedProposal();
            }
            else
            {
                //// If we can't restore the persisted settings we have, then we'll get them cleared out because we were not
                //// able to use them.

                Log.LogInformation("Failed restoration of persisted settings; clearing application persistence store.");
                this.persistenceDevice.ClearChanges();
            }

            //// The saved proposal belongs to this resume only.

            this.savedProposal = null;

            //// Restore writes to the database, and ensure that our state in the database gets propagated.

            this.persistenceDevice.UnlockWriteChanges();
        }

        /// <summary>
        /// Called when the system transitions to sleep.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event arguments.</param>
        private void OnSystemEnteringSuspend(object sender, EventArgs e)
        {
            Log.LogInformation("Application Persistence -> Received System Suspend Notification");

            //// Roll back to boot settings before going down.

            this.RollBackToAtBootSettings();
        }

        /// <summary>
        /// Called when the service is shutting down.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event arguments.</param>
        private void OnServiceShutDown(object sender, EventArgs e)
        {
            Log.LogInformation("Application Persistence -> Received Service Shutdown Notification");
            this.persistenceDevice.CommitChanges(this.hardwareKey, this.tuningSystem.AvailableControls);
        }
    }
}
