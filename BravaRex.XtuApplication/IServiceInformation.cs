namespace BravaRex.XtuApplication
{
    using System.Collections.Generic;

    /// <summary>
    /// Information about the XTU Service Layer
    /// </summary>
    public interface IServiceInformation
    {
        /// <summary>
        /// Gets unique hardware fingerprint 
        /// </summary>
        string SystemHardwareFingerprint { get; }

        /// <summary>
        /// Retrieves key value pairs of version information about the service and watchdog
        /// </summary>
        /// <returns>A dictionary of the key value pairs of version infromation</returns>
        Dictionary<string, string> GetServiceInformation();

        /// <summary>
        /// Returns true if the watchdog (XTUProbe.exe) process is running; otherwise return false
        /// </summary>
        /// <returns>True if watchdog/probe is running; otherwise false</returns>
        bool IsWatchdogRunning();
    }
}
