namespace BravaRex.Core.Client
{
    using System.Collections.Generic;
    using BravaRex.Core.Client.AutoTuning;
    using PerfTuneCommon.DataClasses;

    /// <summary>
    /// Represents the primary connectors between the client and the service(connection classes are defined here)
    /// </summary>
    public interface IClientLibrary
    {
        /// <summary>
        /// Gets a value indicating whether [direct connect].
        /// </summary>
        /// <value><c>true</c> if [direct connect]; otherwise, <c>false</c>.</value>
        bool DirectConnect { get; }

        /// <summary>
        /// Gets the service information
        /// </summary>
        IServiceInfoConnection ServiceInfo { get; }

        /// <summary>
        /// Gets the tuning connection
        /// </summary>
        ITuningConnection Tuning { get; }

        /// <summary>
        /// Gets the monitoring connections
        /// </summary>
        IMonitoringConnection Monitoring { get; }
        
        /// <summary>
        /// Gets the client stress testing suite
        /// </summary>
        IClientStressTesting StressTesting { get; }

        /// <summary>
        /// Gets the client tuning profile suite
        /// </summary>
        IClientTuningProfiles Profiles { get; }

        /// <summary>
        /// Gets the AutoTuning class
        /// </summary>
        IAutoTuning AutoTuning { get; }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        /// <param name="useDirectConnect">if set to <c>true</c>, server will not be used and all requests will be direct.</param>
        /// <param name="simulationFile">Simulation file, can be either full path or relative path to execution location, null will default to using the Xtu_Simulation.xml file in the execution directory</param>
        void Initialize(bool useDirectConnect, string simulationFile);

        /// <summary>
        /// Gets the available system info.
        /// </summary>
        /// <returns>Returns a list of <see cref="ClientSystemInfoItem"/> object containing system information.</returns>
        List<ClientSystemInfoItem> GetAvailableSystemInfo();

        /// <summary>
        /// Gets the available hardware.
        /// </summary>
        /// <returns>Returns a list of <see cref="HardwareItem"/> object containing system information.</returns>
        List<HardwareItem> GetHardware();

        /// <summary>
        /// Closes all client connections to this object
        /// </summary>
        void Close();
    }
}
