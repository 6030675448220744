namespace BravaRex.XtuApplication
{
    using System.Collections.Generic;
    using BravaRex.Common;

    /// <summary>
    /// Provides HW monitoring of registers to the application
    /// </summary>
    public interface IMonitoring
    {
        /// <summary>
        /// Gets monitoring IDs with names and units
        /// </summary>
        IEnumerable<HardwareMonitorData> AvailableControls { get; }

        /// <summary>
        /// Gets the most recent monitored values of the provided control.
        /// </summary>
        /// <remarks>Description of keys can be found in the UX contract</remarks>
        Dictionary<uint, decimal> CurrentValues { get; }

        /// <summary>
        /// Gets a value indicating whether the monitoring service is running
        /// </summary>
        bool IsRunning { get; }

        /// <summary>
        /// Starts the monitoring service
        /// </summary>
        void Start();

        /// <summary>
        /// Stops the monitoring service
        /// </summary>
        void Stop();
    }
}
