namespace BravaRex.Core.Client
{
    using System;
    using System.IO;

    /// <summary>
    /// Runs the core server in this process, so that the connections reach its objects without the service.
    /// </summary>
    public class DirectServerConnection : IDirectServerConnection
    {
        /// <summary>
        /// The simulation file used when none is given.
        /// </summary>
        private const string DefaultSimulationFile = "Xtu_Simulation.xml";

        /// <summary>
        /// The in-process server.
        /// </summary>
        private readonly ICoreServer server = new CoreServer();

        /// <summary>
        /// The simulation file the server loads; null for the machine's own hardware.
        /// </summary>
        private string simulationFile;

        /// <summary>
        /// Gets the server's monitoring object.
        /// </summary>
        public IXtuMonitoring Monitoring
        {
            get { return this.server.Monitoring; }
        }

        /// <summary>
        /// Gets the server's service information object.
        /// </summary>
        public IXtuServiceInfo ServiceInfo
        {
            get { return this.server.ServiceInformation; }
        }

        /// <summary>
        /// Gets the server's tuning object.
        /// </summary>
        public IXtuTuning Tuning
        {
            get { return this.server.Tuning; }
        }

        /// <summary>
        /// Initializes the server over the simulation file; it hosts no endpoints.
        /// </summary>
        public void Initialize()
        {
            this.server.Initialize(this.simulationFile);
        }

        /// <summary>
        /// Stops the server.
        /// </summary>
        public void Stop()
        {
            this.server.Stop();
        }

        /// <summary>
        /// Sets the simulation file: a path relative to the program's folder or a full path; null for Xtu_Simulation.xml
        /// in the program's folder, where there is one.
        /// </summary>
        public void UpdateSimulationFile(string path)
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, string.IsNullOrEmpty(path) ? DefaultSimulationFile : path);
            this.simulationFile = string.IsNullOrEmpty(path) && !File.Exists(file) ? null : file;
        }
    }
}
