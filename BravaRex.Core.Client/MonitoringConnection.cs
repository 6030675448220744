namespace BravaRex.Core.Client
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.ServiceModel;
    using BravaRex.Common;
    using XtuMetadata;

    /// <summary>
    /// Connects to the monitoring server: lists the monitors with their metadata and reads their values.
    /// </summary>
    public class MonitoringConnection : IMonitoringConnection
    {
        /// <summary>
        /// Names and units of the monitors.
        /// </summary>
        private readonly MonitorMetadataManager monitorMetadata = new MonitorMetadataManager();

        /// <summary>
        /// The monitoring connection
        /// </summary>
        private IXtuMonitoring monitoringConnection;

        /// <summary>
        /// The server in this process in direct-connect mode; null over the named pipe.
        /// </summary>
        private IDirectServerConnection directServer;

        /// <summary>
        /// Loads the monitor metadata, connects directly or over the named pipe and opens this process's monitoring session.
        /// </summary>
        public void Initialize(bool directConnect)
        {
            this.monitorMetadata.Initialize();
            this.directServer = directConnect ? IoC.Resolve<IDirectServerConnection>() : null;
            this.Connect();
        }

        /// <summary>
        /// Connects and opens this process's monitoring session.
        /// </summary>
        private void Connect()
        {
            IXtuMonitoring theService = this.directServer != null
                ? this.directServer.Monitoring
                : new ChannelFactory<IXtuMonitoring>(new NetNamedPipeBinding(), "net.pipe://localhost/ExtremeTuningUtility/Monitoring").CreateChannel();
            try
            {
                if (theService.Connect(Process.GetCurrentProcess().Id))
                {
                    Log.LogInformation("Monitoring connection established to server");
                    this.monitoringConnection = theService;
                    return;
                }

                Log.LogError("Monitoring connection attempt to XTU server returned false");
            }
            catch (Exception e)
            {
                Log.LogError(e, "Exception occurred attempting to connect to XTU monitoring server");
            }

            var channel = theService as ICommunicationObject;
            if (channel != null)
            {
                channel.Abort();
            }
        }

        /// <summary>
        /// Gets the monitors with their metadata.
        /// </summary>
        public List<ClientMonitor> GetAvailableMonitors()
        {
            this.FollowDirectServer();
            return this.monitoringConnection.GetMonitorIds().Select(m =>
            {
                MonitorMetadata metadata;
                this.monitorMetadata.TryGetMonitor(m.Id, out metadata);
                return new ClientMonitor { Id = m.Id, Minimum = m.Minimum, Maximum = m.Maximum, Name = metadata.Name, Units = metadata.Units, FormatString = metadata.FormatString };
            }).ToList();
        }

        /// <summary>
        /// Gets the current value of a monitor.
        /// </summary>
        public decimal? GetValue(uint id)
        {
            this.FollowDirectServer();
            return this.monitoringConnection.GetValue(id);
        }

        /// <summary>
        /// Keeps the monitoring session alive; throws when the server is gone.
        /// </summary>
        public void Ping()
        {
            this.FollowDirectServer();
            this.monitoringConnection.Ping();
        }

        /// <summary>
        /// Closes the named pipe channel.
        /// </summary>
        public void Close()
        {
            var channel = this.monitoringConnection as ICommunicationObject;
            if (channel != null)
            {
                try
                {
                    channel.Close();
                }
                catch (Exception e)
                {
                    Log.LogError(e, "Exception occurred closing the monitoring connection");
                    channel.Abort();
                }
            }

            this.monitoringConnection = null;
        }

        /// <summary>
        /// In direct-connect mode, connects to the server in this process again once the simulated reboot has restarted it.
        /// </summary>
        private void FollowDirectServer()
        {
            if (this.directServer != null && this.monitoringConnection != this.directServer.Monitoring)
            {
                this.Connect();
            }
        }
    }
}
