namespace BravaRex.XtuApplication
{
    using System.Collections.Generic;

    /// <summary>
    /// Interface class that defines the persistence device for the application
    /// </summary>
    public interface IAppPersistenceDevice
    {
        /// <summary>
        /// Loads settings from a persistent file, if it exists
        /// </summary>
        /// <param name="hardwareKey">Current hardware key</param>
        void LoadSettings(string hardwareKey);

        /// <summary>
        /// Returns a list of tuning proposals that represent the runtime platform changes
        /// that should be persisted.
        /// </summary>
        IEnumerable<TuningProposal> PlatformChanges { get; }

        /// <summary>
        /// Returns a list of tuning proposals that represent the boot-time platform changes
        /// that should be persisted, which correspond to the actual changes made by XTU itself
        /// </summary>
        IEnumerable<TuningProposal> BootValues { get; }

        /// <summary>
        /// Commits the specified changes to disk
        /// </summary>
        /// <param name="hardwareKey">Current hardware key</param>
        /// <param name="tuningState">Current state of the tuning controls</param>
        void CommitChanges(string hardwareKey, IEnumerable<ProposableTuningControl> tuningState);

        /// <summary>
        /// Prevents the changes from being written to disk
        /// </summary>
        /// <remarks>This method should prevent any updates to the config settings
        /// such as clear changes, remove change, and commit changes as well; it should be used
        /// only by the watchdog, and once set this should require a platform reboot to revert to an
        /// unlocked state.
        /// </remarks>
        void LockWriteChanges();

        /// <summary>
        /// Clears all platform changes (boot-time or runtime)
        /// </summary>
        void ClearChanges();

        /// <summary>
        /// Removes a specific control from the platform changes
        /// </summary>
        /// <param name="controlId">ID of control to remove</param>
        void RemoveChange(uint controlId);

        /// <summary>
        /// Unlocks the ability to make changes in the device
        /// </summary>
        void UnlockWriteChanges();
    }
}
