namespace BravaRex.Core.Client
{
    using System.Collections.Generic;

    /// <summary>
    /// Represents the monitoring connection.
    /// </summary>
    public interface IMonitoringConnection
    {
        /// <summary>
        /// Gets the available monitors.
        /// </summary>
        /// <returns>A list of monitoring items</returns>
        List<ClientMonitor> GetAvailableMonitors();

        /// <summary>
        /// Gets the value at the given id.
        /// </summary>
        /// <param name="id">The monitor ID.</param>
        /// <returns>Returns the value of the monitor specified by the passed ID.</returns>
        decimal? GetValue(uint id);

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        void Initialize(bool directConnect);

        /// <summary>
        /// Closes this instance.
        /// </summary>
        void Close();

        /// <summary>
        /// Pings this instance.
        /// </summary>
        void Ping();
    }
}
