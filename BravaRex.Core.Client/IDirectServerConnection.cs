namespace BravaRex.Core.Client
{
    /// <summary>
    /// Represents an interface for interfacing with the core server code directly.  This exists for external usage to bypass the service
    /// calls that the client and server make.
    /// </summary>
    public interface IDirectServerConnection
    {
        /// <summary>
        /// Gets the monitoring connection.
        /// </summary>
        IXtuMonitoring Monitoring { get; }

        /// <summary>
        /// Gets the service info connection.
        /// </summary>
        IXtuServiceInfo ServiceInfo { get; }

        /// <summary>
        /// Gets the tuning connection.
        /// </summary>
        IXtuTuning Tuning { get; }

        /// <summary>
        /// Initializes this server instance
        /// </summary>
        void Initialize();

        /// <summary>
        /// Stops this server instance.
        /// </summary>
        void Stop();

        /// <summary>
        /// Updates the simulation file.
        /// </summary>
        /// <param name="path">The path.</param>
        void UpdateSimulationFile(string path);
    }
}
