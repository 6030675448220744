namespace BravaRex.Core.Client
{
    using System.Collections.Generic;
    using PerfTuneCommon.DataClasses;
    using BravaRex.Core.Client.AutoTuning;

    /// <summary>
    /// Library class for XtuService clients.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Cutting dispose chain")]
    public class ClientLibrary : IClientLibrary
    {
        private bool initialized;

        private IServiceInfoConnection serviceInfoConnection;
        private IMonitoringConnection monitoringConnection;
        private IClientStressTesting stressTesting;
        private IClientTuningProfiles profiles;
        private ITuningConnection tuningConnection;
        private IAutoTuning autoTuner;

        /// <summary>
        /// Gets a value indicating whether the client responds to client calls in the same receive thread.
        /// </summary>
        public bool DirectConnect
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the automated tuning connection object.
        /// </summary>
        /// <value>An <see cref="IAutoTuning"/> object.</value>
        public IAutoTuning AutoTuning
        {
            get
            {
                lock (this)
                {
                    if (this.autoTuner == null)
                    {
                        this.autoTuner = new BravaRex.Core.Client.AutoTuning.AutoTuning(this.Tuning, this.StressTesting, this.Profiles, new AutoTuneDb());
                        this.autoTuner.Initialize();
                    }

                    return this.autoTuner;
                }
            }
        }

        /// <summary>
        /// Gets the tuning connection object.
        /// </summary>
        /// <value>A TuningConnection object.</value>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "This is a dumb warning")]
        public ITuningConnection Tuning
        {
            get
            {
                lock (this)
                {
                    if (this.tuningConnection == null)
                    {
                        this.tuningConnection = new TuningConnection();
                        this.tuningConnection.Initialize(this.DirectConnect);
                    }

                    return this.tuningConnection;
                }
            }
        }

        /// <summary>
        /// Gets the monitoring connection object.
        /// </summary>
        /// <value>A <see cref="IMonitoringConnection"/> object.</value>
        public IMonitoringConnection Monitoring
        {
            get
            {
                lock (this)
                {
                    if (this.monitoringConnection == null)
                    {
                        this.monitoringConnection = new MonitoringConnection();
                        this.monitoringConnection.Initialize(this.DirectConnect);
                    }

                    return this.monitoringConnection;
                }
            }
        }

        /// <summary>
        /// Gets the Service Info connection object.
        /// </summary>
        /// <value>The service info connection.</value>
        public IServiceInfoConnection ServiceInfo
        {
            get
            {
                lock(this)
                {
                    if (this.serviceInfoConnection == null)
                    {
                        this.serviceInfoConnection = new ServiceInfoConnection();
                        this.serviceInfoConnection.Initialize(this.DirectConnect);
                    }

                    return this.serviceInfoConnection;
                }
            }
        }

        /// <summary>
        /// Gets the stress testing object for placing the system under various loads.
        /// </summary>
        /// <value>The stress testing object.</value>
        public IClientStressTesting StressTesting
        {
            get
            {
                lock (this)
                {
                    if (this.stressTesting == null)
                    {
                        var graphics = BravaRex.Common.IoC.Resolve<IIntelGraphicsTuningModel>();

                        // Determine if integrated graphics is present, if it is, we can test
                        // more things
                        IServiceInfoConnection serviceInfo = this.ServiceInfo;
                        bool integratedGraphicsPresent = false;
                        string graphicsPresent;
                        if (serviceInfo != null && serviceInfo.TryLookupItem("IsIntegratedGraphicsPresent", out graphicsPresent))
                        {
                            if (graphicsPresent != null && graphicsPresent == bool.TrueString)
                            {
                                integratedGraphicsPresent = true;
                            }
                        }

                        integratedGraphicsPresent = integratedGraphicsPresent || graphics.GraphicsSupported;
                        
                        this.stressTesting = new ClientStressTesting(integratedGraphicsPresent, this, graphics);
                    }

                    return this.stressTesting;
                }
            }
        }

        /// <summary>
        /// Gets the interface to the tuning profiles.
        /// </summary>
        /// <value>An IClientTuningProfiles interface.</value>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Bad SCA Warning")]
        public IClientTuningProfiles Profiles
        {
            get
            {
                lock (this)
                {
                    if (this.profiles == null)
                    {
                        this.profiles = new ClientTuningProfiles();
                        this.profiles.Initialize(string.Empty);
                    }
                }

                return this.profiles;
            }
        }

        /// <summary>
        /// Gets list of all the available system info.
        /// </summary>
        /// <returns>List of ClientSystemInfoItem.</returns>
        public List<ClientSystemInfoItem> GetAvailableSystemInfo()
        {
            return ClientSystemInfo.GetAvailableSystemInfo();
        }

        /// <summary>
        /// Gets a list a Hardware details retrieved from system info
        /// </summary>
        /// <returns>List of XTU Hardware items</returns>
        public List<HardwareItem> GetHardware()
        {
            List<HardwareItem> xtuHardware = new List<HardwareItem>();
            foreach (ClientSystemInfoItem item in GetAvailableSystemInfo())
            {
                if (item.Name != "XTU Session Id")
                {
                    HardwareItem xtuItem = new HardwareItem()
                    {
                        Name = item.Name,
                        Value = item.Value,
                        Category = item.Category,
                        Id = item.Id
                    };
                    xtuHardware.Add(xtuItem);
                }
            }

            return xtuHardware;
        }
        
        /// <summary>
        /// Initializes the specified use direct connect.
        /// </summary>
        /// <param name="useDirectConnect">if set to <c>true</c> [use direct connect].</param>
        /// <param name="simulationFile">The simulation file.</param>
        public void Initialize(bool useDirectConnect, string simulationFile)
        {
            if (this.initialized)
            {
                return;
            }

            this.initialized = true;

            if (useDirectConnect)
            {
                this.DirectConnect = true;
                var directConnect = new DirectServerConnection();
                directConnect.UpdateSimulationFile(simulationFile);
                directConnect.Initialize();
                BravaRex.Common.IoC.RegisterInstance<IDirectServerConnection>(directConnect);
            }

            // Inject service singletons that need to be shared
            BravaRex.Common.IoC.RegisterSingleton<IIntelGraphicsTuningModel, IntelGraphicsTuningModel>();
        }

        /// <summary>
        /// Closes all of the communication channels.
        /// </summary>
        public void Close()
        {
            if (this.tuningConnection != null)
            {
                this.tuningConnection.Close();
            }

            if (this.monitoringConnection != null)
            {
                this.monitoringConnection.Close();
            }

            if (this.stressTesting != null)
            {
                this.stressTesting.CancelTest();
            }

            if (this.autoTuner != null)
            {
                this.autoTuner.Cancel();
            }

            if (this.DirectConnect)
            {
                BravaRex.Common.IoC.Resolve<IDirectServerConnection>().Stop();
            }
        }
    }
}
