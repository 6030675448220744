namespace BravaRex.Core.Client
{
    /// <summary>
    /// Represents the interface for connecting to the service information layer of the server.
    /// </summary>
    public interface IServiceInfoConnection
    {
        /// <summary>
        /// Initializes this instance.
        /// </summary>
        void Initialize(bool directConnect);

        /// <summary>
        /// Determines whether the watchdog is running.
        /// </summary>
        /// <returns>Returns true if the watchdog is running, otherwise returns false.</returns>
        bool IsWatchdogRunning();

        /// <summary>
        /// Tries to lookup a service item and convert it to an int.
        /// </summary>
        /// <param name="itemId">The item id.</param>
        /// <param name="value">The int value.</param>
        /// <returns>Returns true if the lookup was successful</returns>
        bool TryLookupIntItem(string itemId, out int value);

        /// <summary>
        /// Tries to lookup a service string value.
        /// </summary>
        /// <param name="itemId">The item id.</param>
        /// <param name="value">The string value.</param>
        /// <returns>Returns true if the lookup was successful.</returns>
        bool TryLookupItem(string itemId, out string value);
    }
}
